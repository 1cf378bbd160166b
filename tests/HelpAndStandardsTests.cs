using System.Diagnostics;
using System.Windows.Forms;
using QuareRio.SELNOVEL.Help;
using QuareRio.SELNOVEL.Services;
using QuareRio.SELNOVEL.UI;
using Xunit;

namespace QuareRio.LanbetroGpn.Tests;

/// <summary>
/// The custom standard editor, the workflow chooser and help, each driven as a user drives them:
/// a timer waits for the expected window to be the top one and then acts on it.
/// </summary>
[Collection("AppData")]
public sealed class HelpAndStandardsTests : IDisposable
{
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lanbetro-standard-" + Guid.NewGuid().ToString("N"));
    private readonly string? _savedRules;

    public HelpAndStandardsTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        _savedRules = File.Exists(CustomStandardStore.FilePath) ? File.ReadAllText(CustomStandardStore.FilePath) : null;
        CustomStandardStore.Save(Array.Empty<SizingRule>());
    }

    public void Dispose()
    {
        if (_savedRules == null) File.Delete(CustomStandardStore.FilePath);
        else File.WriteAllText(CustomStandardStore.FilePath, _savedRules);
        CustomStandardStore.Load();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void CustomStandardEditorAddsEditsRefusesOverlapAndSaves()
    {
        string? refused = null;
        using var editor = new CustomStandardEditor();
        Drive(() => editor.ShowDialog(),
            (f => f is CustomStandardEditor, f => Click(f, "+  Add Rule")),
            (f => f is SizingRuleDialog, f => Enter(f, 200, 600, 1500)),
            (f => f is CustomStandardEditor, f => Click(f, "+  Add Rule")),
            // 600 is the end of the first range too, so the ranges overlap.
            (f => f is SizingRuleDialog, f => Enter(f, 600, 900, 2000)),
            (f => f.Text == "Invalid sizing rule", f => { refused = f.Text; f.Close(); }),
            (f => f is CustomStandardEditor, f => Click(f, "Edit Rule")),
            (f => f is SizingRuleDialog d && d.Find<NumericUpDown>().Value == 200, f => Enter(f, 200, 600, 1800)),
            (f => f is CustomStandardEditor, f => Click(f, "✓  Save Standard")));

        Assert.Equal("Invalid sizing rule", refused);
        Assert.Equal(DialogResult.OK, editor.DialogResult);
        CustomStandardStore.Load();
        Assert.Equal("200-600 mm -> 1800 mm", Assert.Single(CustomStandardStore.Rules).ToString());
        Assert.Equal(1800, StructureSizeSchedule.GetTargetStructureDiameterMm(SpecStandard.Custom, 400));
    }

    [Fact]
    public void CustomStandardEditorWarnsOfAStoredFileThatCouldNotBeRead()
    {
        const string overlapping = "[{\"PipeDiameterFrom\":100,\"PipeDiameterTo\":300,\"ManholeDiameter\":1200},{\"PipeDiameterFrom\":250,\"PipeDiameterTo\":600,\"ManholeDiameter\":1500}]";
        File.WriteAllText(CustomStandardStore.FilePath, overlapping);
        CustomStandardStore.Load();
        string? warning = null;
        using var editor = new CustomStandardEditor();
        Drive(() => editor.ShowDialog(),
            (f => f.Text == "LANBETRO-GPN", f => { warning = f.Text; f.Close(); }),
            (f => f is CustomStandardEditor, f => Click(f, "Cancel")));

        Assert.Equal("LANBETRO-GPN", warning);
        Assert.Empty(CustomStandardStore.Rules);
        Assert.Contains("overlap", CustomStandardStore.LoadError);
        Assert.Equal(overlapping, File.ReadAllText(CustomStandardStore.FilePath));
    }

    [Theory]
    [InlineData("Export CSV", IntegratedWorkflow.ExportCsv)]
    [InlineData("Build Network From Current Drawing", IntegratedWorkflow.BuildFromDrawing)]
    [InlineData(null, IntegratedWorkflow.BuildFromCsv)]
    public void WorkflowDialogGivesTheChosenWorkflow(string? radio, IntegratedWorkflow expected)
    {
        using var dialog = new WorkflowSelectionDialog();
        Drive(() => dialog.ShowDialog(), (f => f is WorkflowSelectionDialog, f =>
        {
            if (radio != null) f.Find<RadioButton>(r => r.Text == radio).Checked = true;
            Click(f, "✓  Continue");
        }));

        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Assert.Equal(expected, dialog.SelectedWorkflow);
    }

    [Fact]
    public void HelpPagesShipAndAMissingPageIsReportedNotThrown()
    {
        foreach (var page in new[] { "index.html", "workflow.html", "build-main-network.html", "build-from-csv.html", "center-manhole.html",
                                     "standards.html", "build-laterals.html", "license.html" })
            Assert.True(File.Exists(HelpManager.GetPagePath(page)), page);

        string? report = null;
        Drive(() => HelpManager.Open("no-such-page.html"), (f => f.Text == "QuareRio Help", f => { report = f.Text; f.Close(); }));
        Assert.Equal("QuareRio Help", report);
    }

    private static void Click(Form form, string text) => form.Find<Button>(b => b.Text == text).PerformClick();

    private static void Enter(Form form, params decimal[] values)
    {
        var boxes = form.Controls.OfType<NumericUpDown>().ToList();
        for (int i = 0; i < values.Length; i++) boxes[i].Value = values[i];
        Click(form, "✓  OK");
    }

    /// <summary>
    /// Runs show (which opens a modal window) while each step waits for its window to be the top
    /// open form and then acts on it once, outside the timer tick so nested dialogs can open. After
    /// 30 s every form is closed, so a broken flow fails instead of hanging.
    /// </summary>
    private static void Drive(Action show, params (Func<Form, bool> when, Action<Form> act)[] steps)
    {
        var queue = new Queue<(Func<Form, bool> when, Action<Form> act)>(steps);
        var clock = Stopwatch.StartNew();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (clock.Elapsed.TotalSeconds > 30)
                foreach (var open in Application.OpenForms.Cast<Form>().Reverse().ToList()) open.Close();
            else if (top != null && queue.Count > 0 && queue.Peek().when(top))
            {
                var act = queue.Dequeue().act;
                top.BeginInvoke(new Action(() => act(top)));
            }
        };
        timer.Start();
        show();
        Assert.Empty(queue);
    }
}
