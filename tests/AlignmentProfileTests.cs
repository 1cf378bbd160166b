/*
 * Checks the alignment, profile and profile-view builder against networks made from CSV rows in
 * the test drawing. Build runs the same sequence the CSV command runs, all inside one transaction
 * that it commits at the end: NetworkBuilder.Build, an optional hook,
 * AlignmentProfileBuilder.Build (fed the pipes created per row and a progress callback that
 * records phases), then FinalizeStructureElevations. Each test then opens a fresh transaction and
 * looks objects up by name through Named. It checks exclusion of branched and disconnected pipes,
 * reversal for low-to-high chains, and bridging of gaps. It also checks how views are placed when
 * they are split across columns.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using QuareRio.SELNOVEL.Services;
using QuareRio.SELNOVEL.UI;
using Xunit;

namespace QuareRio.LanbetroGpn.Tests;

/// <summary>
/// Classes in the same xunit collection are not run in parallel with one another, so these tests
/// never overlap with the others marked "AppData".
/// </summary>
[Collection("AppData")]
public class AlignmentProfileTests
{
    /// <summary>As LANBETRO-GPN-CSV joins the builders after its dialogs: network, then alignments and profiles, then the final elevations, on one transaction.</summary>
    private static (Database Db, AlignmentProfileBuilder Builder, List<string> Phases) Build(bool surface, Action<NetworkBuildOptions>? set, Action<Transaction, NetworkBuilder>? between, params string[] rows)
    {
        var doc = TestDrawing.Open();
        var db = doc.Database;
        var civ = CivilDocument.GetCivilDocument(db);
        var builder = new AlignmentProfileBuilder();
        var phases = new List<string>();
        using var tr = db.TransactionManager.StartTransaction();
        var opts = NetworkBuildTests.Options(civ, tr, surface);
        opts.AlignmentStyle = new NamedStyle { Id = civ.Styles.AlignmentStyles[0] };
        opts.AlignmentLabelSet = new NamedStyle { Id = civ.Styles.LabelSetStyles.AlignmentLabelSetStyles[0] };
        opts.ProfileStyle = new NamedStyle { Id = civ.Styles.ProfileStyles[0] };
        opts.ProfileViewStyle = new NamedStyle { Id = civ.Styles.ProfileViewStyles[0] };
        opts.ProfileViewBandSet = new NamedStyle { Id = civ.Styles.ProfileViewBandSetStyles[0] };
        (opts.PVClearance, opts.ColGap, opts.ProfileViewRangeMeters, opts.PortionGapMeters) = (200, 300, 50, 5);
        // Runs after the defaults above, so a test's overrides win.
        set?.Invoke(opts);
        var network = new NetworkBuilder();
        // Row errors from the reader are discarded here; every row passed in is expected to be
        // valid.
        network.Build(db, tr, civ, CsvNetworkReader.Read(NetworkBuildTests.WriteCsv(rows), out _), opts, opts.NetworkName);
        // Runs once the network exists and before any alignment is built, so pipe geometry can be
        // changed in between.
        between?.Invoke(tr, network);
        // Without a surface, the null id is passed and the ground line comes from the CSV rims, as
        // the low-to-high test checks.
        builder.Build(doc, tr, civ, network.CreatedNetworkId, surface ? civ.GetSurfaceIds()[0] : ObjectId.Null, Point3d.Origin, opts,
            network.CreatedPipesByRow, (phase, i, n) => phases.Add($"{phase} {i}/{n}"));
        network.FinalizeStructureElevations(tr);
        tr.Commit();
        return (db, builder, phases);
    }

    /// <summary>
    /// ToDictionary throws on a repeated name, so each object in the set must be named uniquely.
    /// </summary>
    private static Dictionary<string, T> Named<T>(Transaction tr, IEnumerable<ObjectId> ids) where T : Feature
        => ids.Select(id => (T)tr.GetObject(id, OpenMode.ForRead)).ToDictionary(o => o.Name);

    /// <summary>
    /// Stations are rounded to six places so sums such as 39.4 compare exactly; elevations are
    /// compared as they are.
    /// </summary>
    private static (double, double)[] Points(Profile p) => p.PVIs.Select(v => (Math.Round(v.Station, 6), v.Elevation)).ToArray();

    [Fact]
    public void CsvBuildGivesEachLineAnAlignmentWithFglAndInvProfilesAndAView()
    {
        // MH-5 to MH-2 makes a second pipe into MH-2, which is a branch. MH-7 to MH-8 touches no
        // other structure. The D row starts and ends at the same point.
        var (db, builder, phases) = Build(true, null, null,
            "Main Line,300,MH-1,1000,2000,105.2,103.1,MH-2,1040,2000,105.0,102.9",
            "Main Line,300,MH-2,1040,2000,105.0,102.8,MH-3,1080,2000,104.6,102.5",
            "Main Line,300,MH-5,1040,2040,105.1,103.0,MH-2,1040,2000,105.0,102.95",
            "Main Line,300,MH-7,1300,2000,104.0,101.0,MH-8,1340,2000,104.0,100.8",
            "Line-2,300,MH-3,1080,2000,104.6,102.4,MH-4,1080,1960,104.5,102.2",
            "D,300,D1,1000,2050,105,103,D2,1000,2050,105,103");

        // There are three phases because there are three distinct line names: Main Line, Line-2
        // and D.
        Assert.Equal(new[] { "Building alignments & profiles 1/3", "Building alignments & profiles 2/3", "Building alignments & profiles 3/3" }, phases);
        // There are four profiles, an FGL and an INV for each of the two alignments that succeed.
        Assert.Equal(4, builder.CreatedProfileCount);
        Assert.Contains(builder.Log, l => l.Contains("CONFLICT excluded branched pipe 'CO-(MH-5 TO MH-2)'"));
        Assert.Contains(builder.Log, l => l.Contains("CONFLICT excluded disconnected pipe 'CO-(MH-7 TO MH-8)'"));
        var summary = new BuildSummaryReport();
        summary.AddBuilderMessages(builder.Log);
        // A line of no length fails alone and leaves nothing; only that reaches the summary.
        Assert.Equal("alignment for line 'D' failed and was skipped: eInvalidInput: the alignment has no geometry", Assert.Single(summary.Warnings));

        using var tr = db.TransactionManager.StartTransaction();
        var alignments = Named<Alignment>(tr, CivilDocument.GetCivilDocument(db).GetAlignmentIds());
        Assert.Equal(new[] { "Line-2", "Main Line" }, alignments.Keys.OrderBy(k => k));
        var main = alignments["Main Line"];
        // The alignment runs MH-1 at X 1000, then MH-2 at 1040, then MH-3 at 1080, so it is 80
        // long and has one entity per kept pipe. The excluded pipes add nothing.
        Assert.Equal((80, 2), (main.Length, main.Entities.Count));
        var profiles = Named<Profile>(tr, main.GetProfileIds());
        // At MH-2, station 40 takes 102.8, the outgoing pipe's start invert, not the 102.9 at
        // which the first pipe arrives.
        Assert.Equal(new[] { (0.0, 103.1), (40, 102.8), (80, 102.5) }, Points(profiles["Main Line - INV"]));
        Assert.Equal((0.0, (105.5 + 104.8) / 2), Points(profiles["Main Line - FGL"])[0]);
        var view = (ProfileView)tr.GetObject(Assert.Single(main.GetProfileViewIds()), OpenMode.ForRead);
        // The view sits with its left edge at X 0 and its top at Y 0 from the origin insertion
        // point, and it covers the full 80 m.
        Assert.Equal((0.0, 0.0, 0.0, 80.0), (view.GeometricExtents.MinPoint.X, view.GeometricExtents.MaxPoint.Y, view.StationStart, view.StationEnd));
        var pipes = Named<Pipe>(tr, ((Network)tr.GetObject(CivilDocument.GetCivilDocument(db).GetPipeNetworkIds()[0], OpenMode.ForRead)).GetPipeIds());
        Assert.Contains(view.ObjectId, pipes["CO-(MH-2 TO MH-3)"].GetProfileViewsDisplayingMe());
        // The excluded branch pipe is not drawn in any profile view.
        Assert.Empty(pipes["CO-(MH-5 TO MH-2)"].GetProfileViewsDisplayingMe());
    }

    [Fact]
    public void LowToHighReversesTheChainBridgesGapsAlongThePipesAndTakesRimsWithoutSurface()
    {
        var (db, builder, _) = Build(false, o => o.HighToLow = false, (tr, network) =>
            {
                // The second pipe ends at the structure wall, 0.6 m short of MH-2's centre.
                var pipe = (Pipe)tr.GetObject(network.CreatedPipesByRow[1].PipeId, OpenMode.ForWrite);
                // This moves the second pipe's start 0.6 m east of MH-2's centre at X 1040,
                // leaving a gap between the two pipes along the chain.
                pipe.StartPoint = new Point3d(1040.6, 2000, pipe.StartPoint.Z);
            },
            "Main Line,300,MH-1,1000,2000,105.2,103.1,MH-2,1040,2000,105.0,102.9",
            "Main Line,300,MH-2,1040,2000,105.0,102.8,MH-3,1080,2000,104.6,102.5");

        Assert.Contains(builder.Log, l => l.Contains("1 gap(s) closed with real pipe geometry bridge(s)"));
        using var tr = db.TransactionManager.StartTransaction();
        var main = Named<Alignment>(tr, CivilDocument.GetCivilDocument(db).GetAlignmentIds())["Main Line"];
        // The chain is reversed to start at MH-3. The length is 39.4 (1080 to 1040.6), plus the
        // 0.6 bridge, plus 40, which gives 80 over three entities.
        Assert.Equal((80, 3), (Math.Round(main.Length, 6), main.Entities.Count));
        var profiles = Named<Profile>(tr, main.GetProfileIds());
        // At station 39.4 the moved pipe ends with invert 102.8; at 40, MH-2 carries the first
        // pipe's 102.9.
        Assert.Equal(new[] { (0.0, 102.5), (39.4, 102.8), (40, 102.9), (80, 103.1) }, Points(profiles["Main Line - INV"]));
        // With no surface, the ground line takes the CSV rims: 104.6, then 105.0 at both sides of
        // the bridge, then 105.2.
        Assert.Equal(new[] { (0.0, 104.6), (39.4, 105.0), (40, 105.0), (80, 105.2) }, Points(profiles["Main Line - FGL"]));
    }

    [Fact]
    public void SplitViewsSitOnOneLineAndAlignmentsFillColumns()
    {
        var (db, _, _) = Build(false, o => o.SplitProfileView = true, null,
            "A,300,A1,1000,2000,105,103,A2,1040,2000,105,102.8",
            "A,300,A2,1040,2000,105,102.8,A3,1080,2000,105,102.6",
            "B,300,B1,1000,2100,105,103,B2,1040,2100,105,102.8",
            "C,300,C1,1000,2200,105,103,C2,1040,2200,105,102.8");

        using var tr = db.TransactionManager.StartTransaction();
        var alignments = Named<Alignment>(tr, CivilDocument.GetCivilDocument(db).GetAlignmentIds());
        Assert.Equal(new[] { "A", "B", "C" }, alignments.Keys.OrderBy(k => k));
        var views = alignments.Values.SelectMany(a => Named<ProfileView>(tr, a.GetProfileViewIds()).Values).ToDictionary(v => v.Name, v => (v.StationStart, v.StationEnd, v.GeometricExtents));
        // A is 80 m long, which exceeds the 50 m range, so it splits into two views; B and C are
        // 40 m each and fit in one view.
        Assert.Equal(new[] { "A - PV 1", "A - PV 2", "B - PV 1", "C - PV 1" }, views.Keys.OrderBy(k => k));
        var (a1, a2, b, c) = (views["A - PV 1"], views["A - PV 2"], views["B - PV 1"].GeometricExtents, views["C - PV 1"].GeometricExtents);
        Assert.Equal((0.0, 50.0, 0.0, 0.0), (a1.StationStart, a1.StationEnd, a1.GeometricExtents.MinPoint.X, a1.GeometricExtents.MaxPoint.Y));
        Assert.Equal((50.0, 80.0, 55.0, 0.0), (a2.StationStart, a2.StationEnd, a2.GeometricExtents.MinPoint.X, a2.GeometricExtents.MaxPoint.Y));
        // B's column starts at X 0, and its top sits 200 below the lower of A's two views.
        Assert.Equal((0.0, Math.Min(a1.GeometricExtents.MinPoint.Y, a2.GeometricExtents.MinPoint.Y) - 200), (b.MinPoint.X, b.MaxPoint.Y));
        // C starts a new column 300 to the right of the right edge of A's second view.
        Assert.Equal((a2.GeometricExtents.MaxPoint.X + 300, 0.0), (c.MinPoint.X, c.MaxPoint.Y));
    }
}
