/*
 * Tests cover the slope and cover report from SlopeValidator.Run, slope lookup in the custom
 * standard, SlopeProfileStore validation and persistence, and the validation command driven
 * through scripted dialogs. Each test instance points XDG_CONFIG_HOME at a fresh temporary folder
 * and restores it in Dispose. Saved profiles therefore start empty and do not leak between tests.
 * Drawing builds a four-pipe network from CSV rows without a surface, and Run validates it with or
 * without the drawing's first surface.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using QuareRio.GPN.DesignQA;
using QuareRio.SELNOVEL.Services;
using Xunit;

namespace QuareRio.LanbetroGpn.Tests;

/// <summary>LANBETRO-GPN-VALIDATE: SlopeValidator.Run, the custom standard, SlopeProfileStore and the command.</summary>
[Collection("AppData")]
public sealed class ValidationTests : IDisposable
{
    /// <summary>
    /// The previous value is kept so Dispose can put it back.
    /// </summary>
    private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// A new name per instance. xUnit builds one instance per test, so every test gets its own
    /// folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lanbetro-qa-" + Guid.NewGuid().ToString("N"));
    public ValidationTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
    /// <summary>
    /// The folder is deleted only if a test created it.
    /// </summary>
    public void Dispose() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig); if (Directory.Exists(_folder)) Directory.Delete(_folder, true); }

    /// <summary>
    /// Rules exist for 300 mm (0.4 %) and 450 mm (0.3 %). The 200 mm pipes below have none.
    /// </summary>
    private static readonly CustomSlopeProfile Profile = new() { Name = "Site", Rules = { new SlopeRule { DiameterMm = 300, MinimumSlopePercent = 0.4 }, new SlopeRule { DiameterMm = 450, MinimumSlopePercent = 0.3 } } };

    // EG falls 0.0025 per metre east along y 2000 (105.15 at x 1000); the last pipe lies off the surface.
    private static (Document Doc, ObjectId Net) Drawing()
    {
        var doc = TestDrawing.Open();
        var civ = CivilDocument.GetCivilDocument(doc.Database);
        // Slopes in percent follow from invert drop over length. Pipe 1 drops 0.2 over 40 m (0.5).
        // Pipe 2 drops 0.08 over 40 (0.2). Pipe 3 drops 0.4 over 40 (1.0). Pipe 4 drops 0.5 over
        // 30 (about 1.67).
        var rows = CsvNetworkReader.Read(NetworkBuildTests.WriteCsv(
            "Main Line,300,MH-1,1000,2000,105.2,103.1,MH-2,1040,2000,105.0,102.9",
            "Main Line,300,MH-2,1040,2000,105.0,104.0,MH-3,1080,2000,105.0,103.92",
            "Line-3,200,MH-3,1080,2000,105.0,102.6,MH-4,1080,2040,105.0,102.2",
            "Line-4,200,MH-5,2000,3000,105.0,103.0,MH-6,2030,3000,105.0,102.5"), out _);
        var builder = new NetworkBuilder();
        using var tr = doc.Database.TransactionManager.StartTransaction();
        // Built without a surface, so rims come from the CSV.
        builder.Build(doc.Database, tr, civ, rows, NetworkBuildTests.Options(civ, tr, surface: false), "CALVOVEL-Test");
        // The commit is needed for the later read transactions in Run.
        tr.Commit();
        return (doc, builder.CreatedNetworkId);
    }

    private static SlopeReport Run(Document doc, ObjectId net, IMinimumSlopeStandard std, bool surface)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        // With no surface, null is passed and cover is not judged.
        var s = surface ? (Surface)tr.GetObject(CivilDocument.GetCivilDocument(doc.Database).GetSurfaceIds()[0], OpenMode.ForRead) : null;
        return SlopeValidator.Run(tr, (Network)tr.GetObject(net, OpenMode.ForRead), s, std, 1.2, 10);
    }

    [Fact]
    public void RunJudgesSlopeAgainstTheStandardAndCoverAlongThePipe()
    {
        var (doc, net) = Drawing();
        // The required slope is 100 / diameter. That gives 0.333 % for 300 mm, which pipe 2 (0.2)
        // misses, and 0.5 % for 200 mm, which pipes 3 and 4 meet.
        var r = Run(doc, net, new OneOverDiameterStandard(), surface: true).Rows;
        Assert.Equal(new[] { "PASS", "FAIL", "PASS", "PASS" }, r.Select(x => x.Status));
        Assert.Equal(("MH-1", "MH-2", 300.0, 40.0), (r[0].From, r[0].To, r[0].DiameterMm, r[0].Length));
        Assert.Equal((0.5, 100.0 / 300, 0.2), (Math.Round(r[0].ActualSlope, 9), r[0].RequiredSlope, Math.Round(r[1].ActualSlope, 9)));
        // Cover is ground less crown, the least of the samples, with its station; off the surface it stays unset.
        Assert.Equal(("PASS", 1.75, 0.0), (r[0].CoverStatus, Math.Round(r[0].MinimumCover, 9), r[0].MinCoverStation));
        // Pipe 2: at x 1080 the ground is 104.95 and the crown is 103.92 + 0.3, giving 0.73 at its
        // end, station 40.
        Assert.Equal(("FAIL", 0.73, 40.0), (r[1].CoverStatus, Math.Round(r[1].MinimumCover, 9), r[1].MinCoverStation));
        // Both failures are reported in one message, slope first and then cover.
        Assert.Equal("Actual slope is below the required minimum. Minimum cover is below the required cover.", r[1].Message);
        // Row 3 is the MH-5 to MH-6 pipe, which lies off the surface.
        Assert.Null(r[3].CoverStatus);
        var none = Run(doc, net, new OneOverDiameterStandard(), surface: false);
        Assert.All(none.Rows, x => Assert.Null(x.CoverStatus));
        // Without a surface, only slope counts: pipes 1, 3 and 4 pass and pipe 2 fails.
        Assert.Equal((3, 1, 0), (none.Passed, none.Failed, none.NoRule));
    }

    [Fact]
    public void CustomProfileGivesTheSlopeOfItsRuleAndNoRuleForOtherDiameters()
    {
        var std = new CustomSlopeStandard(Profile);
        Assert.Equal("Site", std.Name);
        // A diameter of 300.0004 still matches the 300 mm rule.
        Assert.True(std.TryGetMinimumSlope(300.0004, out double v));
        Assert.Equal(0.4, v);
        Assert.False(std.TryGetMinimumSlope(200, out _));
        // A zero diameter gives no 1/D minimum.
        Assert.False(new OneOverDiameterStandard().TryGetMinimumSlope(0, out _));
        var (doc, net) = Drawing();
        var report = Run(doc, net, std, surface: false);
        // Pipe 1 meets 0.4 and pipe 2 does not. Both 200 mm pipes have no rule and count as NO
        // RULE, not as failures.
        Assert.Equal(new[] { "PASS", "FAIL", "NO RULE", "NO RULE" }, report.Rows.Select(x => x.Status));
        Assert.Equal(("Diameter is not defined in the selected custom profile.", "Site"), (report.Rows[2].Message, report.Rows[2].Standard));
        Assert.Equal((1, 1, 2), (report.Passed, report.Failed, report.NoRule));
    }

    [Fact]
    public void StoreRefusesInvalidProfilesAndRoundTripsTheRest()
    {
        SlopeRule Rule(double d, double s) => new() { DiameterMm = d, MinimumSlopePercent = s };
        // Message keeps only the validation text and ignores the result flag.
        string Message(string name, params SlopeRule[] rules) { SlopeProfileStore.Valid(new CustomSlopeProfile { Name = name, Rules = rules.ToList() }, out string m); return m; }
        Assert.Equal("Enter a profile name.", Message(" ", Rule(300, 1)));
        Assert.Equal("Add at least one rule.", Message("P"));
        Assert.Equal("Diameter must be positive and slope cannot be negative.", Message("P", Rule(0, 1)));
        Assert.Equal("Diameter must be positive and slope cannot be negative.", Message("P", Rule(300, -0.1)));
        // 300 and 300.0001 count as the same diameter, matching the lookup tolerance above.
        Assert.Equal("Duplicate diameters are not allowed.", Message("P", Rule(300, 1), Rule(300.0001, 2)));
        Assert.True(SlopeProfileStore.Valid(Profile, out _));
        // A null profile gives false instead of throwing.
        Assert.False(SlopeProfileStore.Valid(null!, out _));

        // The fresh config folder holds no saved profiles yet.
        Assert.Empty(SlopeProfileStore.Load());
        SlopeProfileStore.Save(new() { Profile });
        Assert.Equal(0.3, Assert.Single(SlopeProfileStore.Load()).Rules[1].MinimumSlopePercent);
        string file = Path.Combine(_folder, "site.json");
        SlopeProfileStore.Export(Profile, file);
        var back = SlopeProfileStore.Import(file)!;
        Assert.Equal(("Site", 450.0), (back.Name, back.Rules[1].DiameterMm));
    }

    [Fact]
    public void CommandRunsTheChosenStandardReadOnlyAndShowsTheReport()
    {
        // Saving first puts "Site" into the dialog's profile list at index 1.
        SlopeProfileStore.Save(new() { Profile });
        var (doc, net) = Drawing();
        // The serialized drawing before the command, compared at the end.
        string before = Snapshot(doc);
        var cells = new List<string>(); var labels = new List<string>();
        // Answers are used in queue order. The first drives the options dialog, the second the
        // report dialog that follows it.
        TestDrawing.Answer(f =>
        {
            var combos = f.Controls.OfType<ComboBox>().ToList();
            combos[1].SelectedIndex = 1; // the saved profile "Site"
            combos[2].SelectedIndex = 1; // EG
            f.Find<Button>(b => b.Text.Contains("Run Checks")).PerformClick();
        });
        TestDrawing.Answer(f =>
        {
            // Column 9 holds the slope status and column 12 the cover status. Cover reads "-" for
            // the off-surface pipe.
            cells.AddRange(f.Find<DataGridView>().Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[9].Value}/{r.Cells[12].Value}"));
            labels.AddRange(f.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()).Select(l => l.Text));
            f.Find<Button>(b => b.Text == "Close").PerformClick();
        });
        // The command opens both dialogs, which use up the two queued answers.
        new ValidationCommands().ValidateNetwork();
        Assert.Equal(new[] { "PASS/PASS", "FAIL/FAIL", "NO RULE/PASS", "NO RULE/-" }, cells);
        // Each count label precedes its caption: 4 pipes, 1 passed, 1 failed, 2 with no rule.
        Assert.Equal(new[] { "NETWORK VALIDATION", "'CALVOVEL-Test' against 'Site', cover on 'EG'", "4", "PIPES", "1", "PASSED", "1", "FAILED", "2", "NO RULE" }, labels.Take(10));
        // An unchanged saved drawing shows the command wrote nothing.
        Assert.Equal(before, Snapshot(doc));
    }

    private static string Snapshot(Document doc)
    {
        string file = Path.GetTempFileName();
        // The drawing is saved to a temporary file and its text returned, so two snapshots compare
        // as plain strings.
        doc.Database.SaveAs(file);
        return File.ReadAllText(file);
    }
}
