/*
 * Builds the three dialogs of network validation, all drawn with QaUi's shared layout helpers.
 * ValidationDialog gathers the run's choices and manages custom slope profiles, keeping a loaded
 * list that it writes back through SlopeProfileStore after each change. SlopeProfileDialog edits
 * one profile on a copy of its rules and returns a new profile only when the store's Valid check
 * accepts it. SlopeReportDialog lays a SlopeReport out as four count cards over a coloured table.
 * Layout numbers are 96-DPI units passed through QaUi.S.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using QuareRio.SELNOVEL.Help;
using QuareRio.SELNOVEL.UI;
namespace QuareRio.GPN.DesignQA;
/// <summary>
/// The chrome of the other dialogs: 96-DPI units shrunk to three quarters (AutoScaleMode off), a blue banner,
/// ▌ section labels over a one-pixel rule, flat blue buttons and a grey footer.
/// </summary>
static class QaUi
{
    /// <summary>
    /// Shared colours; Green, Red and Orange mark PASS, FAIL and NO RULE in the report.
    /// </summary>
    internal static readonly Color Blue = Color.FromArgb(31, 78, 121), Grey = Color.FromArgb(245, 246, 248), Green = Color.FromArgb(31, 133, 89), Orange = Color.FromArgb(190, 122, 20), Red = Color.FromArgb(180, 55, 55);
    internal static readonly Font Body = new("Segoe UI", 9F), Bold = new("Segoe UI", 9F, FontStyle.Bold), Title = new("Segoe UI", 15F, FontStyle.Bold), Small = new("Segoe UI", 7.5F, FontStyle.Italic), Metric = new("Segoe UI", 16F, FontStyle.Bold);
    /// <summary>
    /// Worked out again on each S call from a new desktop Graphics, so each size follows the DPI at
    /// that moment; at 96 DPI it is 0.75.
    /// </summary>
    static float Scale { get { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX / 96f * .75f; } }
    /// <summary>
    /// Turns layout units into pixels: at 96 DPI, S(560) is 420.
    /// </summary>
    internal static int S(int v) => (int)Math.Round(v * Scale);
    /// <summary>
    /// Gives the form its fixed look, adds the banner with title and subtitle, and sets the client
    /// area to w by h units; a subtitle longer than w-40 units is cut off with an ellipsis.
    /// </summary>
    internal static void Chrome(Form f, string text, string title, string sub, int w, int h, string help)
    {
        f.AutoScaleMode = AutoScaleMode.None; f.Text = text; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterScreen; f.MaximizeBox = f.MinimizeBox = f.ShowInTaskbar = false; f.BackColor = Color.White; f.Font = Body;
        var p = new Panel { Left = 0, Top = 0, Width = S(w), Height = S(72), BackColor = Blue };
        p.Controls.Add(new Label { Text = title, Font = Title, ForeColor = Color.White, Left = S(18), Top = S(6), AutoSize = true });
        p.Controls.Add(new Label { Text = sub, Font = Body, ForeColor = Color.White, Left = S(20), Top = S(40), Width = S(w - 40), Height = S(22), AutoEllipsis = true });
        f.Controls.Add(p); f.ClientSize = new Size(S(w), S(h)); HelpManager.Attach(f, help);
    }
    /// <summary>
    /// The rule runs from 18 to w-18, leaving the same 18-unit margin on each side.
    /// </summary>
    internal static void Section(Form f, string text, int top, int w) { f.Controls.Add(new Label { Text = "▌  " + text, Font = Bold, ForeColor = Blue, Left = S(18), Top = S(top), AutoSize = true }); f.Controls.Add(new Panel { Left = S(18), Top = S(top + 23), Width = S(w - 36), Height = 1, BackColor = Blue }); }
    /// <summary>
    /// Top is y+4 so the caption's text lines up with a control placed at y.
    /// </summary>
    internal static Label Label(string text, int x, int y, int w) => new() { Text = text, Font = Bold, ForeColor = Blue, Left = S(x), Top = S(y + 4), Width = S(w), Height = S(22) };
    /// <summary>
    /// A primary button has bold text and no border; the others have body text and a one-pixel grey
    /// border.
    /// </summary>
    internal static Button Button(string text, int x, int y, int w, bool primary = false) { var b = new Button { Text = text, Left = S(x), Top = S(y), Width = S(w), Height = S(36), BackColor = Blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = primary ? Bold : Body, Cursor = Cursors.Hand }; b.FlatAppearance.BorderSize = primary ? 0 : 1; b.FlatAppearance.BorderColor = Color.FromArgb(175, 175, 180); return b; }
    /// <summary>
    /// The footer panel is 72 units high; buttons keep their own positions inside it, and the note
    /// sits at 49, below buttons placed at 9 with their 36-unit height.
    /// </summary>
    internal static void Footer(Form f, int top, int w, string note, params Button[] buttons) { var p = new Panel { Left = 0, Top = S(top), Width = S(w), Height = S(72), BackColor = Grey }; p.Controls.AddRange(buttons); p.Controls.Add(new Label { Text = note, Font = Small, ForeColor = Color.FromArgb(145, 145, 155), Left = S(12), Top = S(49), AutoSize = true }); f.Controls.Add(p); }
    /// <summary>
    /// Makes a grid with single whole-row selection, no row headers and blue bold column headers;
    /// rows are 28 units high.
    /// </summary>
    internal static DataGridView Grid(int x, int y, int w, int h) { var g = new DataGridView { Left = S(x), Top = S(y), Width = S(w), Height = S(h), BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AllowUserToResizeRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, Font = Body, ColumnHeadersHeight = S(32), EnableHeadersVisualStyles = false }; g.RowTemplate.Height = S(28); g.ColumnHeadersDefaultCellStyle.BackColor = Blue; g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White; g.ColumnHeadersDefaultCellStyle.Font = Bold; return g; }
    internal static void Warn(IWin32Window owner, string m) => MessageBox.Show(owner, m, "LANBETRO-GPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
/// <summary>
/// LANBETRO-GPN-VALIDATE's settings: the network, the slope standard (the 1/D rule or a saved custom profile,
/// which are made, edited, deleted, imported and exported here through SlopeProfileStore), the surface for cover
/// or none, the required cover and the sample interval.
/// </summary>
public sealed class ValidationDialog : QuareRioThemedForm
{
    /// <summary>
    /// ToString gives the name, which the combo boxes display.
    /// </summary>
    public sealed record Choice(string Name, ObjectId Id) { public override string ToString() => Name; }
    /// <summary>
    /// The working list of saved profiles, loaded once; each change edits this list and then saves
    /// all of it.
    /// </summary>
    readonly List<CustomSlopeProfile> profiles = SlopeProfileStore.Load();
    readonly ComboBox network, standard, surface; readonly NumericUpDown cover, interval;
    public ObjectId NetworkId => ((Choice)network.SelectedItem).Id;
    public string NetworkName => ((Choice)network.SelectedItem).Name;
    public ObjectId SurfaceId => ((Choice)surface.SelectedItem).Id;
    public string SurfaceName => ((Choice)surface.SelectedItem).Name;
    /// <summary>
    /// The 1/D rule is already a standard and is returned as it is; any other selection is a saved
    /// profile and is wrapped in a CustomSlopeStandard.
    /// </summary>
    public IMinimumSlopeStandard Standard => standard.SelectedItem as IMinimumSlopeStandard ?? new CustomSlopeStandard((CustomSlopeProfile)standard.SelectedItem);
    public double Cover => (double)cover.Value;
    public double Interval => (double)interval.Value;
    /// <summary>
    /// networks must have at least one entry, because the network list is set to its first item.
    /// </summary>
    public ValidationDialog(IEnumerable<Choice> networks, IEnumerable<Choice> surfaces)
    {
        QaUi.Chrome(this, "LANBETRO-GPN | QuareRio | Validate Network", "VALIDATE NETWORK", "Gravity Sewer QA Design: minimum slope and cover, read-only", 560, 472, "validate.html");
        ComboBox Combo(string label, int y, IEnumerable<object> items) { Controls.Add(QaUi.Label(label, 18, y, 190)); var c = new ComboBox { Left = QaUi.S(210), Top = QaUi.S(y), Width = QaUi.S(332), DropDownStyle = ComboBoxStyle.DropDownList }; c.Items.AddRange(items.ToArray()); Controls.Add(c); return c; }
        // Two-decimal fields step by 0.1 and the others by 1, and every field tops out at 1000.
        NumericUpDown Number(string label, int y, decimal value, decimal min, int places) { Controls.Add(QaUi.Label(label, 18, y, 190)); var n = new NumericUpDown { Left = QaUi.S(210), Top = QaUi.S(y), Width = QaUi.S(120), Minimum = min, Maximum = 1000, DecimalPlaces = places, Increment = places == 2 ? .1m : 1, Value = value }; Controls.Add(n); return n; }
        QaUi.Section(this, "NETWORK AND SLOPE STANDARD", 84, 560);
        network = Combo("Pipe network", 120, networks); network.SelectedIndex = 0;
        // Profiles and the 1/D rule both have Name; a profile in the list is turned into its standard on Run.
        standard = Combo("Slope standard", 156, Array.Empty<object>()); standard.DisplayMember = "Name"; Fill(null);
        // Edit, Delete and Export act on the selected custom profile, while New Profile and Import
        // add one.
        var buttons = new[] { ("New Profile", (Action)(() => Edit(null))), ("Edit", () => { if (Selected() is { } p) Edit(p); }), ("Delete", Delete), ("Import…", Import), ("Export…", Export) };
        // Lays the five buttons 106 units apart from 18; each action runs inside a try block, so a
        // store or file error becomes a warning and the dialog stays open.
        for (int i = 0; i < buttons.Length; i++) { var (text, act) = buttons[i]; var b = QaUi.Button(text, 18 + i * 106, 194, 100); b.Click += (_, _) => { try { act(); } catch (Exception ex) { QaUi.Warn(this, ex.Message); } }; Controls.Add(b); }
        QaUi.Section(this, "COVER", 246, 560);
        // The first item is the no-surface choice with a null ObjectId; when any surface exists,
        // the first real one is preselected.
        surface = Combo("Surface for cover", 282, new[] { new Choice("(None - no cover check)", ObjectId.Null) }.Concat(surfaces)); surface.SelectedIndex = surface.Items.Count > 1 ? 1 : 0;
        // Required cover starts at 1.2 m with a floor of 0, and the sample interval starts at 10 m
        // with a floor of 0.1.
        cover = Number("Required cover (m)", 318, 1.2m, 0, 2);
        interval = Number("Sample interval (m)", 354, 10, .1m, 1);
        var run = QaUi.Button("✓  Run Checks", 282, 9, 152, true); var cancel = QaUi.Button("Cancel", 442, 9, 100);
        run.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); }; cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        QaUi.Footer(this, 400, 560, "Read-only: the drawing is not changed", run, cancel);
        AcceptButton = run; CancelButton = cancel;
    }
    /// <summary>
    /// Returns the selected custom profile, or warns and returns null when the 1/D rule is
    /// selected.
    /// </summary>
    CustomSlopeProfile? Selected() { if (standard.SelectedItem is CustomSlopeProfile p) return p; QaUi.Warn(this, "Select a custom profile in Slope standard."); return null; }
    /// <summary>
    /// The 1/D rule is always item 0, followed by the profiles in list order; with no profile
    /// given, item 0 is selected.
    /// </summary>
    void Fill(CustomSlopeProfile? select) { standard.Items.Clear(); standard.Items.Add(new OneOverDiameterStandard()); foreach (var p in profiles) standard.Items.Add(p); standard.SelectedItem = select ?? standard.Items[0]; }
    /// <summary>
    /// Replaces old in place when it is in the list and otherwise appends p; for a new profile old
    /// is null and IndexOf gives -1. The whole list is then saved and the drop-down refilled with p
    /// selected.
    /// </summary>
    void Keep(CustomSlopeProfile? old, CustomSlopeProfile p) { int i = profiles.IndexOf(old!); if (i >= 0) profiles[i] = p; else profiles.Add(p); SlopeProfileStore.Save(profiles); Fill(p); }
    /// <summary>
    /// Keep runs only when the profile dialog returns OK, which it does only after Valid accepts
    /// the profile.
    /// </summary>
    void Edit(CustomSlopeProfile? old) { using var d = new SlopeProfileDialog(old); if (d.ShowDialog(this) == DialogResult.OK) Keep(old, d.Profile!); }
    /// <summary>
    /// After the user confirms, the profile is removed, the list is saved and the selection goes
    /// back to the 1/D rule.
    /// </summary>
    void Delete() { if (Selected() is { } p && MessageBox.Show(this, $"Delete slope profile '{p.Name}'?", "LANBETRO-GPN", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { profiles.Remove(p); SlopeProfileStore.Save(profiles); Fill(null); } }
    void Import()
    {
        using var f = new OpenFileDialog { Title = "Import Slope Profile", Filter = "Slope profile (*.json)|*.json|All files (*.*)|*.*" };
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // A file that is not a valid profile is refused with Valid's message, and nothing is saved.
        var p = SlopeProfileStore.Import(f.FileName);
        if (!SlopeProfileStore.Valid(p!, out string m)) { QaUi.Warn(this, m); return; }
        // An accepted import is appended as a new entry and selected.
        Keep(null, p!);
    }
    /// <summary>
    /// The file name is prefilled with the profile name plus .json.
    /// </summary>
    void Export() { if (Selected() is not { } p) return; using var f = new SaveFileDialog { Title = "Export Slope Profile", Filter = "Slope profile (*.json)|*.json", FileName = p.Name + ".json" }; if (f.ShowDialog(this) == DialogResult.OK) SlopeProfileStore.Export(p, f.FileName); }
}
/// <summary>
/// Makes (profile null) or edits one custom slope profile: a name and its rules, a minimum slope per pipe diameter.
/// Save gives a new profile in Profile only when SlopeProfileStore.Valid accepts it; otherwise its message is shown.
/// </summary>
public sealed class SlopeProfileDialog : QuareRioThemedForm
{
    /// <summary>
    /// Set only when Save passes validation; it stays null after Cancel.
    /// </summary>
    public CustomSlopeProfile? Profile { get; private set; }
    public SlopeProfileDialog(CustomSlopeProfile? profile)
    {
        QaUi.Chrome(this, "LANBETRO-GPN | " + (profile is null ? "New Slope Profile" : "Edit Slope Profile"), "SLOPE PROFILE", "Minimum slope (%) by pipe diameter (mm)", 460, 540, "validate.html");
        Controls.Add(QaUi.Label("Profile name", 18, 88, 130));
        // A new profile starts with the name that a new CustomSlopeProfile has.
        var name = new TextBox { Left = QaUi.S(150), Top = QaUi.S(88), Width = QaUi.S(292), Text = profile?.Name ?? new CustomSlopeProfile().Name }; Controls.Add(name);
        // The rules are copied into new SlopeRule objects, so adding or removing rules here leaves
        // the passed profile's rules as they were.
        var rules = (profile?.Rules ?? new()).Select(r => new SlopeRule { DiameterMm = r.DiameterMm, MinimumSlopePercent = r.MinimumSlopePercent }).ToList();
        // Read-only: rules change only through Add Rule and Remove Rule.
        var grid = QaUi.Grid(18, 128, 424, 230); grid.ReadOnly = true; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Columns.Add("Diameter", "Pipe Diameter (mm)"); grid.Columns.Add("Slope", "Minimum Slope (%)"); Controls.Add(grid);
        // Rules are kept in diameter order; the grid is rebuilt from them after each change.
        void Rebuild() { rules.Sort((a, b) => a.DiameterMm.CompareTo(b.DiameterMm)); grid.Rows.Clear(); foreach (var r in rules) grid.Rows.Add(r.DiameterMm.ToString("0.###"), r.MinimumSlopePercent.ToString("0.###")); }
        // Diameter steps by 50 with no decimals and slope steps by 0.1 with three; both run from 0
        // to 10000.
        NumericUpDown Number(string label, int x, int places) { Controls.Add(QaUi.Label(label, x, 370, 110)); var n = new NumericUpDown { Left = QaUi.S(x + 112), Top = QaUi.S(370), Width = QaUi.S(92), Maximum = 10000, DecimalPlaces = places, Increment = places == 0 ? 50 : .1m }; Controls.Add(n); return n; }
        var dia = Number("Dia. (mm)", 18, 0); var slope = Number("Slope (%)", 238, 3);
        var add = QaUi.Button("+  Add Rule", 18, 406, 130, true); var remove = QaUi.Button("Remove Rule", 156, 406, 130);
        // The new rule is added as entered, with no merging of equal diameters, and Rebuild sorts
        // it into place.
        add.Click += (_, _) => { rules.Add(new SlopeRule { DiameterMm = (double)dia.Value, MinimumSlopePercent = (double)slope.Value }); Rebuild(); };
        // The selected row's index is also the rule's index, because Rebuild fills the grid in the
        // sorted rules' order.
        remove.Click += (_, _) => { if (grid.SelectedRows.Count > 0) { rules.RemoveAt(grid.SelectedRows[0].Index); Rebuild(); } };
        Controls.AddRange(new Control[] { add, remove });
        var save = QaUi.Button("✓  Save Profile", 198, 9, 146, true); var cancel = QaUi.Button("Cancel", 352, 9, 90);
        save.Click += (_, _) =>
        {
            // Built from a copy of the rules list and the trimmed name; an invalid profile leaves
            // the dialog open with Valid's message.
            var p = new CustomSlopeProfile { Name = name.Text.Trim(), Rules = rules.ToList() };
            if (!SlopeProfileStore.Valid(p, out string m)) { QaUi.Warn(this, m); return; }
            Profile = p; DialogResult = DialogResult.OK; Close();
        };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        QaUi.Footer(this, 468, 460, "Saved for future LANBETRO-GPN sessions", save, cancel);
        // Rebuild fills the grid with the starting rules in diameter order.
        AcceptButton = save; CancelButton = cancel; Rebuild();
    }
}
/// <summary>The SlopeReport: the Passed, Failed and NoRule counts over a table of its rows.</summary>
public sealed class SlopeReportDialog : QuareRioThemedForm
{
    public SlopeReportDialog(SlopeReport report, string subtitle)
    {
        QaUi.Chrome(this, "LANBETRO-GPN | Quality Assurance / Network Validation", "NETWORK VALIDATION", subtitle, 1120, 660, "validate.html");
        // Maps status text to colour; a row's Status, and its CoverStatus when set, must be one of
        // these three keys for the lookup to succeed.
        var status = new Dictionary<string, Color> { ["PASS"] = QaUi.Green, ["FAIL"] = QaUi.Red, ["NO RULE"] = QaUi.Orange };
        int x = 18;
        // Places four cards 274 units apart from 18: the total number of pipes, then passed,
        // failed and no rule.
        foreach (var (label, value, color) in new[] { ("PIPES", report.Rows.Count, QaUi.Blue), ("PASSED", report.Passed, QaUi.Green), ("FAILED", report.Failed, QaUi.Red), ("NO RULE", report.NoRule, QaUi.Orange) })
        {
            var card = new Panel { Left = QaUi.S(x), Top = QaUi.S(88), Width = QaUi.S(262), Height = QaUi.S(66), BackColor = Color.FromArgb(247, 249, 250) }; x += 274;
            card.Controls.Add(new Label { Text = value.ToString(), Font = QaUi.Metric, ForeColor = color, Left = QaUi.S(10), Top = QaUi.S(2), Width = QaUi.S(242), Height = QaUi.S(38), TextAlign = ContentAlignment.MiddleCenter });
            card.Controls.Add(new Label { Text = label, Font = QaUi.Small, ForeColor = Color.FromArgb(105, 105, 115), Left = QaUi.S(10), Top = QaUi.S(40), Width = QaUi.S(242), Height = QaUi.S(18), TextAlign = ContentAlignment.MiddleCenter });
            Controls.Add(card);
        }
        QaUi.Section(this, "PIPES", 166, 1120);
        var grid = QaUi.Grid(18, 200, 1084, 374); grid.ReadOnly = true; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells; grid.ScrollBars = ScrollBars.Both;
        // Column names are the headers without spaces, such as "MinCover(m)".
        foreach (var h in new[] { "Pipe", "Handle", "From", "To", "Dia (mm)", "Length (m)", "Slope (%)", "Required (%)", "Difference (%)", "Status", "Min Cover (m)", "Required Cover (m)", "Cover", "At Station (m)", "Message" }) grid.Columns.Add(h.Replace(" ", ""), h);
        foreach (var r in report.Rows)
        {
            // A row with no CoverStatus has no cover result, so its cover cells show "-".
            bool c = r.CoverStatus is not null;
            // A NO RULE row shows "-" for required slope and difference.
            int i = grid.Rows.Add(r.PipeName, r.Handle, r.From, r.To, r.DiameterMm.ToString("0.###"), r.Length.ToString("0.00"), r.ActualSlope.ToString("0.000"), r.Status == "NO RULE" ? "-" : r.RequiredSlope.ToString("0.000"), r.Status == "NO RULE" ? "-" : r.Difference.ToString("0.000"), r.Status, c ? r.MinimumCover.ToString("0.000") : "-", c ? r.RequiredCover.ToString("0.00") : "-", r.CoverStatus ?? "-", c ? r.MinCoverStation.ToString("0.00") : "-", r.Message.Trim());
            // Column 9 is Status and column 12 is Cover, each coloured from the status map.
            grid.Rows[i].Cells[9].Style.ForeColor = status[r.Status]; if (c) grid.Rows[i].Cells[12].Style.ForeColor = status[r.CoverStatus!];
        }
        Controls.Add(grid);
        var close = QaUi.Button("Close", 990, 9, 112, true);
        close.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        QaUi.Footer(this, 588, 1120, "QuareRio | Gravity Sewer QA Design record; read-only, the drawing was not changed", close);
        // Close is both the Accept and the Cancel button, so Enter and Esc both close the report;
        // clearing the selection once the form is shown leaves no row highlighted.
        AcceptButton = CancelButton = close; ActiveControl = close; Shown += (_, _) => grid.ClearSelection();
    }
}
