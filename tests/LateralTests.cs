using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using QuareRio.SELNOVEL.Laterals.Commands;
using QuareRio.SELNOVEL.Laterals.Models;
using QuareRio.SELNOVEL.Laterals.Scanning;
using QuareRio.SELNOVEL.Laterals.Validation;
using Xunit;

namespace QuareRio.LanbetroGpn.Tests;

[Collection("AppData")]
public class LateralTests
{
    /// <summary>The sample drawing with network "Main" (MH-1 at 1000,2000; "IC-2" far off) and block types IC and GT.</summary>
    private static Document Open()
    {
        var doc = TestDrawing.Open();
        var db = doc.Database;
        var civ = CivilDocument.GetCivilDocument(db);
        using var tr = db.TransactionManager.StartTransaction();
        string name = "Main";
        var net = (Network)tr.GetObject(Network.Create(civ, ref name), OpenMode.ForWrite);
        net.PartsListId = civ.Styles.PartsListSet.ToObjectIds()[0];
        var family = (PartFamily)tr.GetObject(((PartsList)tr.GetObject(net.PartsListId, OpenMode.ForRead)).GetPartFamilyIdsByDomain(DomainType.Structure)[0], OpenMode.ForRead);
        foreach (var (mh, x) in new[] { ("MH-1", 1000.0), ("IC-2", 1095.0) })
        {
            var id = ObjectId.Null;
            net.AddStructure(family.ObjectId, family[0], new Point3d(x, 2000, 105), 0, ref id, true);
            ((Structure)tr.GetObject(id, OpenMode.ForWrite)).Name = mh;
        }
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        foreach (var type in new[] { "IC", "GT" })
        {
            var def = new BlockTableRecord { Name = type };
            table.Add(def);
            def.AppendEntity(new Line(new Point3d(-0.5, -0.5, 0), new Point3d(0.5, 0.5, 0)));
        }
        tr.Commit();
        return doc;
    }

    private static void Insert(Document doc, string type, double x, double y)
        => doc.Add(new BlockReference(new Point3d(x, y, 0), doc.Get<BlockTable>(doc.Database.BlockTableId)[type]));

    private static string Line(Document doc, string layer, double x0, double y0, double x1, double y1)
    {
        var p = new Polyline { Layer = layer };
        p.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
        p.AddVertexAt(1, new Point2d(x1, y1), 0, 0, 0);
        return doc.Add(p).Handle.ToString();
    }

    private static LateralReadOnlySnapshot Scan(Document doc) => LateralReadOnlyScanner.Capture(doc.Database, CivilDocument.GetCivilDocument(doc.Database));

    private static LateralSettings Settings(LateralReadOnlySnapshot snapshot)
    {
        var net = snapshot.Networks[0];
        var settings = new LateralSettings { SelectedNetwork = net, SelectedSurface = snapshot.Surfaces[0], ConnectionTolerance = 0.1, OutletOffsetMeters = 0.1, SlopePercent = 2 };
        foreach (var group in snapshot.BlockGroups)
            settings.BlockMappings.Add(new LateralBlockMapping { BlockType = group.Type, IsSelected = true, NamingConvention = group.Type.EffectiveName + "-", StructurePart = net.StructureParts[0] });
        return settings;
    }

    [Fact]
    public void ValidatorKeepsDirectedChainsAndSkipsEachFaultWithItsReason()
    {
        var doc = Open();
        foreach (var (type, x, y) in new[] { ("IC", 1010, 2000), ("IC", 1020, 2000), ("GT", 1030, 2000), ("GT", 1000, 2010), ("IC", 1000, 2020), ("IC", 1040, 2000), ("IC", 1040.05, 2000),
                     ("IC", 1000, 2040), ("IC", 1000, 2050), ("IC", 1060, 2000), ("IC", 1070, 2000), ("IC", 1080, 2000), ("IC", 1090, 2000), ("IC", 1000, 2060) })
            Insert(doc, type, x, y);
        var valid = new[] { Line(doc, "LAT-200", 1030, 2000, 1020, 2000), Line(doc, "LAT-200", 1020, 2000, 1010, 2000), Line(doc, "LAT-300", 1010, 2000, 1000, 2000), Line(doc, "LAT-200", 1000, 2040, 1000, 2000) };
        var skipped = new Dictionary<string, string>
        {
            [Line(doc, "LATERAL", 1000, 2010, 1000, 2000)] = "No pipe diameter could be extracted from layer 'LATERAL'.",
            [Line(doc, "LAT-160", 1000, 2020, 1000, 2000)] = "indicates pipe Ø160 mm, but no matching Pipe Part",
            [Line(doc, "LAT-200", 1040.02, 2000, 1000, 2000)] = "StartPoint is ambiguous and matches more than one selected lateral block.",
            [Line(doc, "LAT-200", 1000, 2040, 1000, 2000)] = "Duplicate directed edge",
            [Line(doc, "LAT-200", 1000, 2050, 1000, 2000)] = "more than one outgoing",
            [Line(doc, "LAT-200", 1000, 2050, 1010, 2000)] = "more than one outgoing",
            [Line(doc, "LAT-200", 1060, 2000, 1070, 2000)] = "Directed loop",
            [Line(doc, "LAT-200", 1070, 2000, 1060, 2000)] = "Directed loop",
            [Line(doc, "LAT-200", 1080, 2000, 1090, 2000)] = "Branch does not ultimately reach",
            [Line(doc, "LAT-200", 1000, 2060, 1000, 2070)] = "EndPoint does not match",
        };
        Line(doc, "LAT-200", 950, 1950, 960, 1950);

        var result = DirectedLateralValidator.Validate(Scan(doc), Settings(Scan(doc)));

        Assert.Empty(result.Issues);
        Assert.Equal(valid, result.ValidEdges.Select(e => e.Polyline.Handle));
        foreach (var pair in skipped)
            Assert.Contains(pair.Value, result.Items.Single(i => !i.IsValid && i.Item == "Polyline " + pair.Key).Reason);
        Assert.Equal(1, result.IgnoredUnrelatedPolylineCount);
        var (blockToBlock, toMain) = (result.ValidEdges[0], result.ValidEdges[2]);
        Assert.Equal((LateralNodeKind.LateralBlock, LateralNodeKind.LateralBlock), (blockToBlock.Start.Kind, blockToBlock.End.Kind));
        Assert.Equal((LateralNodeKind.ExistingMainStructure, "MH-1", "300 mm"), (toMain.End.Kind, toMain.End.Name, toMain.PipePart!.SizeName));
    }

    [Fact]
    public void ValidatorReportsEverySettingsAndMappingError()
    {
        var doc = Open();
        Insert(doc, "IC", 1010, 2000);
        Insert(doc, "GT", 1020, 2000);
        Line(doc, "LAT-200", 1010, 2000, 1000, 2000);
        var snapshot = Scan(doc);

        Assert.Equal("Laterals settings are missing.", DirectedLateralValidator.Validate(snapshot, null!).Issues.Single().Message);
        var broken = DirectedLateralValidator.Validate(snapshot, new LateralSettings { BuildInSeparateNetwork = true, OutletOffsetMeters = -1, SlopePercent = -1 });
        Assert.Equal(6, broken.Issues.Count(i => i.Severity == LateralIssueSeverity.Error));
        Assert.Empty(broken.Items);
        Assert.Contains(DirectedLateralValidator.Validate(snapshot, new LateralSettings { SelectedNetwork = new ExistingNetworkInfo(), SelectedSurface = snapshot.Surfaces[0], ConnectionTolerance = 1 }).Issues,
            i => i.Message == "The selected network has no assigned Parts List.");

        var settings = Settings(snapshot);
        settings.BlockMappings[0].NamingConvention = " ";
        settings.BlockMappings[1].StructurePart = snapshot.Networks[0].PipeParts[0];
        var result = DirectedLateralValidator.Validate(snapshot, settings);
        Assert.Equal(new[] { "Selected block type 'GT' has no Naming Convention.", "Mapping for 'IC' is outside the selected network Parts List.", "No mapped lateral block types are selected." },
            result.Issues.Select(i => i.Message));
        Assert.Equal(1, result.IgnoredUnrelatedPolylineCount);
    }

    /// <summary>Chain P→Q→R→MH-1 (R drawn first, P last), S→MH-1, and T skipped for its layer.</summary>
    private static Document OpenChain()
    {
        var doc = Open();
        foreach (var (type, x, y) in new[] { ("IC", 1010, 2000), ("IC", 1020, 2000), ("IC", 1030, 2000), ("GT", 1000, 2010), ("GT", 1000, 2020) })
            Insert(doc, type, x, y);
        Line(doc, "LAT-200", 1030, 2000, 1020, 2000);
        Line(doc, "LAT-200", 1020, 2000, 1010, 2000);
        Line(doc, "LAT-300", 1010, 2000, 1000, 2000);
        Line(doc, "LAT-200", 1000, 2010, 1000, 2000);
        Line(doc, "LATERAL", 1000, 2020, 1000, 2000);
        return doc;
    }

    /// <summary>Runs the command: first OK with nothing selected, then both types mapped. Returns the settings status after the refused OK, the summary and its messages.</summary>
    private static (string Refused, string Summary, List<string> Messages) Run(bool separate)
    {
        string refused = "", summary = "";
        var messages = new List<string>();
        TestDrawing.Answer(form =>
        {
            form.Find<Button>(b => b.Name == "OK").PerformClick();
            refused = (form.DialogResult == DialogResult.OK ? "closed " : "") + form.Find<Label>(l => l.Text.Contains("valid,")).Text;
            foreach (var type in new[] { "IC", "GT" })
            {
                form.Find<CheckBox>(c => c.Name == "Selected " + type).Checked = true;
                form.Find<TextBox>(t => t.Name == "Naming " + type).Text = type + "-";
            }
            form.Find<CheckBox>(c => c.Name == "SeparateNetwork").Checked = separate;
            form.Find<Button>(b => b.Name == "OK").PerformClick();
        });
        TestDrawing.Answer(form =>
        {
            summary = form.Find<Label>(l => l.Text.StartsWith("Target Network")).Text;
            messages.AddRange(form.Find<DataGridView>().Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[1].Value + ": " + r.Cells[2].Value));
            form.Find<Button>(b => b.Text == "Close").PerformClick();
        });
        new LateralCommands().ValidateLaterals();
        Assert.Empty(Autodesk.AutoCAD.ApplicationServices.Application.DialogActions);
        return (refused, summary, messages);
    }

    private static Dictionary<string, T> Parts<T>(Document doc, string network) where T : Part
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var net = CivilDocument.GetCivilDocument(doc.Database).GetPipeNetworkIds().Cast<ObjectId>().Select(id => (Network)tr.GetObject(id, OpenMode.ForRead)).Single(n => n.Name == network);
        var ids = typeof(T) == typeof(Pipe) ? net.GetPipeIds() : net.GetStructureIds();
        return ids.Cast<ObjectId>().Select(id => (T)tr.GetObject(id, OpenMode.ForRead)).ToDictionary(p => p.Name);
    }

    [Fact]
    public void CommandBuildsLateralsIntoTheNetworkNamingUpstreamFirstAndReusesThem()
    {
        var doc = OpenChain();

        var (refused, summary, messages) = Run(separate: false);

        Assert.StartsWith("0 valid, 0 skipped, 5 unrelated", refused);
        Assert.Equal("Target Network: Main\r\nStructures Created: 4    Reused: 0\r\nPipes Created: 4    Connected at Both Ends: 4", summary);
        Assert.Empty(messages);
        var structures = Parts<Structure>(doc, "Main");
        // Upstream blocks get the low numbers; IC-2 is already taken in the network.
        Assert.Equal(new[] { "MH-1", "IC-2", "IC-1", "IC-3", "IC-4", "GT-1" }, structures.Keys);
        Assert.Equal(new[] { (1030.0, 2000.0), (1020, 2000), (1010, 2000), (1000, 2010) }, structures.Values.Skip(2).Select(s => (s.Location.X, s.Location.Y)));
        Assert.StartsWith("LATERAL | Source ", structures["GT-1"].Description);
        var surface = doc.Get<TinSurface>(CivilDocument.GetCivilDocument(doc.Database).GetSurfaceIds()[0]);
        Assert.Equal(surface.FindElevationAtXY(1030, 2000), structures["IC-1"].RimElevation, 6);
        var pipes = Parts<Pipe>(doc, "Main").Values.ToList();
        Assert.Equal((structures["IC-1"].ObjectId, structures["IC-3"].ObjectId), (pipes[0].StartStructureId, pipes[0].EndStructureId));
        Assert.Equal((structures["IC-4"].ObjectId, structures["MH-1"].ObjectId), (pipes[2].StartStructureId, pipes[2].EndStructureId));
        // Invert = sump + outlet offset, falling 2 % over 10 m; the points are pipe centres.
        Assert.Equal(structures["IC-1"].SumpElevation + 0.1 + 0.1, pipes[0].StartPoint.Z, 6);
        Assert.Equal(pipes[0].StartPoint.Z - 0.2, pipes[0].EndPoint.Z, 6);
        Assert.Equal("300 mm", pipes[2].PartSizeName);

        // Structures moved off their blocks keep their source: a second run reuses them and draws no pipe twice.
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var s in structures.Values.Skip(2)) ((Structure)tr.GetObject(s.ObjectId, OpenMode.ForWrite)).Location += new Vector3d(0, 1, 0);
            tr.Commit();
        }
        (_, summary, messages) = Run(separate: false);
        Assert.Equal("Target Network: Main\r\nStructures Created: 0    Reused: 4\r\nPipes Created: 0    Connected at Both Ends: 0", summary);
        Assert.Equal(4, messages.Count(m => m.EndsWith("duplicate creation was skipped.")));
        Assert.Equal(new[] { "MH-1", "IC-2", "IC-1", "IC-3", "IC-4", "GT-1" }, Parts<Structure>(doc, "Main").Keys);
        Assert.Equal(4, Parts<Pipe>(doc, "Main").Count);
    }

    [Fact]
    public void CommandBuildsASeparateNetworkLeavingMainEndsUnconnected()
    {
        var doc = OpenChain();

        var (_, summary, messages) = Run(separate: true);

        Assert.Equal("Target Network: Main - Laterals\r\nStructures Created: 4    Reused: 0\r\nPipes Created: 4    Connected at Both Ends: 2", summary);
        Assert.StartsWith("WARNING Lateral network: A separate lateral network was created using Parts List 'Standard'.", messages[0]);
        Assert.Equal(2, messages.Count(m => m.Contains("cross-network Civil connectivity is not supported")));
        Assert.Equal(new[] { "IC-1", "IC-2", "IC-3", "GT-1" }, Parts<Structure>(doc, "Main - Laterals").Keys);
        Assert.Equal(2, Parts<Structure>(doc, "Main").Count);
        Assert.True(Parts<Pipe>(doc, "Main - Laterals").Values.Last().EndStructureId.IsNull);
    }

    [Fact]
    public void CommandStopsWithoutANetwork()
    {
        TestDrawing.Open();
        TestDrawing.Answer(_ => throw new InvalidOperationException("no dialog expected"));
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { new LateralCommands().ValidateLaterals(); }
        finally { Console.SetOut(console); }
        Assert.Contains("Build Laterals requires an existing Civil 3D Pipe Network.", output.ToString());
        Assert.Single(Autodesk.AutoCAD.ApplicationServices.Application.DialogActions);
        Autodesk.AutoCAD.ApplicationServices.Application.DialogActions.Clear();
    }
}
