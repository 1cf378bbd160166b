/*
 * Shows a modal dialog for viewing, adding, editing and deleting manhole sizing rules, each of
 * which maps a range of largest connected pipe diameters to a manhole diameter, and saves them
 * through CustomStandardStore. The constructor clones every stored rule into a private working
 * list, so edits reach the store only when Save succeeds. Each add or edit builds a candidate list
 * and passes it to CustomStandardStore.Validate, and the change is committed only when no error
 * comes back. The grid is then rebound to the working list. Cancel closes with DialogResult.Cancel
 * and drops the working copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuareRio.SELNOVEL.Help;
using QuareRio.SELNOVEL.Services;

namespace QuareRio.SELNOVEL.UI;

public sealed class CustomStandardEditor : QuareRioThemedForm
{
    /// <summary>
    /// The working copy that the grid binds to directly. Add and edit keep it sorted by
    /// PipeDiameterFrom. Delete removes one entry and leaves the rest in order.
    /// </summary>
    private readonly List<SizingRule> _rules;
    private readonly DataGridView _grid;

    public CustomStandardEditor()
    {
        float dpi;
        using (var graphics = Graphics.FromHwnd(IntPtr.Zero)) dpi = graphics.DpiX;
        // At 96 DPI one layout unit is 0.75 px; at 144 DPI it is 144/96 × 0.75 = 1.125 px.
        float scale = dpi / 96f * 0.75f;
        // Every position and size below goes through this helper. For example, gm(620) at 96 DPI
        // gives round(465.0) = 465 px.
        int gm(int value) => (int)Math.Round(value * scale);

        var font = new Font("Segoe UI", 9f);
        var bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        var title = new Font("Segoe UI", 15f, FontStyle.Bold);
        var note = new Font("Segoe UI", 7.5f, FontStyle.Italic);
        var blue = Color.FromArgb(31, 78, 121);
        // Cloning means that editing or deleting here cannot change CustomStandardStore.Rules
        // before a save.
        _rules = CustomStandardStore.Rules.Select(r => r.Clone()).ToList();
        // A stored file that could not be read shows here as no rules; the user is told before
        // a save replaces it.
        if (CustomStandardStore.LoadError != null)
            Shown += (s, e) => MessageBox.Show(this, "The stored custom standard could not be read and is not shown:\n" + CustomStandardStore.LoadError + "\n\nSaving replaces it.\n" + CustomStandardStore.FilePath, "LANBETRO-GPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // Scaling is done by hand with gm, so WinForms is told not to apply its own scaling on top
        // of it.
        AutoScaleMode = AutoScaleMode.None;
        Text = "LANBETRO-GPN | Custom Structure Sizing Standard";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        BackColor = Color.White;
        Font = font;

        var banner = new Panel { Left = 0, Top = 0, Width = gm(620), Height = gm(76), BackColor = blue };
        banner.Controls.Add(new Label
        {
            Text = "CUSTOM STANDARD",
            Font = title,
            ForeColor = Color.White,
            Left = gm(16),
            Top = gm(6),
            Width = gm(588),
            Height = gm(30),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft
        });
        banner.Controls.Add(new Label
        {
            Text = "Manhole sizing rules by largest connected pipe diameter",
            Font = font,
            ForeColor = Color.White,
            Left = gm(18),
            Top = gm(38),
            Width = gm(584),
            Height = gm(22),
            AutoSize = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft
        });
        Controls.Add(banner);

        Controls.Add(new Label
        {
            Text = "▌  SIZING RULES",
            Font = bold,
            ForeColor = blue,
            Left = gm(16),
            Top = gm(84),
            AutoSize = true
        });
        Controls.Add(new Panel { Left = gm(16), Top = gm(108), Width = gm(588), Height = 1, BackColor = blue });

        // The grid is read-only and cannot add or delete rows itself. Every change goes through
        // the buttons and SizingRuleDialog, so each one is validated first.
        _grid = new DataGridView
        {
            Left = gm(16),
            Top = gm(120),
            Width = gm(588),
            Height = gm(280),
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoGenerateColumns = false,
            RowHeadersVisible = false,
            Font = font,
            ColumnHeadersHeight = gm(32),
            RowTemplate = { Height = gm(30) }
        };
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(31, 78, 121);
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _grid.ColumnHeadersDefaultCellStyle.Font = bold;
        // AutoGenerateColumns is off, so only these three columns appear. Each is bound by its
        // DataPropertyName to a SizingRule property.
        _grid.Columns.Add(MakeColumn("Pipe Diameter From (mm)", nameof(SizingRule.PipeDiameterFrom)));
        _grid.Columns.Add(MakeColumn("Pipe Diameter To (mm)", nameof(SizingRule.PipeDiameterTo)));
        _grid.Columns.Add(MakeColumn("Manhole Diameter (mm)", nameof(SizingRule.ManholeDiameter)));
        Controls.Add(_grid);

        // GButton takes unscaled layout units and applies gm itself.
        var btnAdd = GButton("+  Add Rule", 16, 414, 118, blue, Color.White);
        var btnEdit = GButton("Edit Rule", 142, 414, 110, Color.FromArgb(31, 78, 121), Color.White);
        var btnDelete = GButton("Delete Rule", 260, 414, 118, Color.FromArgb(31, 78, 121), Color.White);
        btnEdit.FlatAppearance.BorderColor = Color.FromArgb(175, 175, 180);
        btnDelete.FlatAppearance.BorderColor = Color.FromArgb(205, 150, 150);
        Controls.AddRange(new[] { btnAdd, btnEdit, btnDelete });

        Controls.Add(new Label
        {
            Text = "Ranges must ascend and must not overlap. Gaps are allowed but pipe diameters in a gap will stop creation with a clear error.",
            Left = gm(16),
            Top = gm(462),
            Width = gm(588),
            Height = gm(38),
            Font = note,
            ForeColor = Color.FromArgb(125, 125, 135)
        });

        var footer = new Panel { Left = 0, Top = gm(510), Width = gm(620), Height = gm(70), BackColor = Color.FromArgb(245, 246, 248) };
        var btnSave = GButton("✓  Save Standard", 332, 8, 170, blue, Color.White);
        var btnCancel = GButton("Cancel", 510, 8, 94, Color.FromArgb(31, 78, 121), Color.White);
        btnCancel.FlatAppearance.BorderColor = Color.FromArgb(175, 175, 180);
        footer.Controls.AddRange(new[] { btnSave, btnCancel });
        footer.Controls.Add(new Label
        {
            Text = "Saved automatically for future LANBETRO-GPN sessions",
            Font = note,
            ForeColor = Color.FromArgb(145, 145, 155),
            Left = gm(12),
            Top = gm(48),
            AutoSize = true
        });
        Controls.Add(footer);

        btnAdd.Click += (_, _) => AddRule();
        btnEdit.Click += (_, _) => EditRule();
        btnDelete.Click += (_, _) => DeleteRule();
        // Header cells report RowIndex -1, so double-clicking a header does not open the editor.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditRule(); };
        btnSave.Click += (_, _) => SaveRules();
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        DataGridViewTextBoxColumn MakeColumn(string headerText, string property)
        {
            var column = new DataGridViewTextBoxColumn
            {
                HeaderText = headerText,
                DataPropertyName = property,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "0.###" }
            };
            return column;
        }

        Button GButton(string text, int x, int y, int buttonWidth, Color back, Color fore)
        {
            var button = new Button
            {
                Text = text,
                Left = gm(x),
                Top = gm(y),
                Width = gm(buttonWidth),
                Height = gm(36),
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Font = bold,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false,
                TextAlign = ContentAlignment.MiddleCenter
            };
            button.FlatAppearance.BorderSize = back == blue ? 0 : 1;
            return button;
        }

        // Enter triggers Save Standard and Escape triggers Cancel.
        AcceptButton = btnSave;
        CancelButton = btnCancel;
        ClientSize = new Size(gm(620), gm(580));
        HelpManager.Attach(this, "standards.html");
        // Binds the cloned rules and selects the first row, if there is one.
        RefreshGrid();
    }

    /// <summary>
    /// Opens SizingRuleDialog with no rule and validates the whole set plus the new rule before
    /// adding it. A rejected rule is discarded and the list is left unchanged.
    /// </summary>
    private void AddRule()
    {
        using var dialog = new SizingRuleDialog(null);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var candidate = _rules.Concat(new[] { dialog.Rule }).ToList();
        if (!ValidateCandidate(candidate)) return;
        _rules.Add(dialog.Rule);
        // Re-sorts so the new rule sits in ascending order, then reselects it.
        SortAndRefresh(dialog.Rule);
    }

    /// <summary>
    /// Works on the selected row, or on a double-clicked row, since the double-click also selects
    /// that row.
    /// </summary>
    private void EditRule()
    {
        if (SelectedRule() is not { } selected)
        {
            MessageBox.Show(this, "Select a rule to edit.", "LANBETRO-GPN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new SizingRuleDialog(selected);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The selected rule is left out of the candidate so the edited version is not compared
        // against its own old range.
        var candidate = _rules.Where(r => r != selected).Concat(new[] { dialog.Rule }).ToList();
        if (!ValidateCandidate(candidate)) return;
        // The edited rule replaces the old one at its position before the list is re-sorted.
        int index = _rules.IndexOf(selected);
        _rules[index] = dialog.Rule;
        SortAndRefresh(dialog.Rule);
    }

    /// <summary>
    /// Asks for confirmation, then removes the rule without running validation. The rules that
    /// remain are checked again when the user saves.
    /// </summary>
    private void DeleteRule()
    {
        if (SelectedRule() is not { } selected)
        {
            MessageBox.Show(this, "Select a rule to delete.", "LANBETRO-GPN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, $"Delete rule {selected}?", "LANBETRO-GPN", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _rules.Remove(selected);
        RefreshGrid();
    }

    private void SaveRules()
    {
        // An empty set is refused here, before Validate is called.
        if (_rules.Count == 0)
        {
            MessageBox.Show(this, "Add at least one sizing rule before saving.", "LANBETRO-GPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Validates the whole list once more before it is written.
        if (!ValidateCandidate(_rules)) return;
        try
        {
            // If Save throws, the error is shown and the dialog stays open, so the user's edits
            // are kept.
            CustomStandardStore.Save(_rules);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not save custom standard", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// CustomStandardStore.Validate returns null for a valid set, or otherwise the message to show
    /// the user.
    /// </summary>
    private bool ValidateCandidate(IEnumerable<SizingRule> candidate)
    {
        var error = CustomStandardStore.Validate(candidate);
        if (error == null) return true;
        MessageBox.Show(this, error, "Invalid sizing rule", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    private SizingRule? SelectedRule()
    {
        // MultiSelect is off, so at most one row is selected. DataBoundItem is the same object
        // held in _rules, which is why IndexOf and Remove find it.
        return _grid.SelectedRows.Count == 0 ? null : _grid.SelectedRows[0].DataBoundItem as SizingRule;
    }

    /// <summary>
    /// Sorts ascending by PipeDiameterFrom, rebinds the grid, then selects the row whose bound item
    /// is the given rule, matched by reference.
    /// </summary>
    private void SortAndRefresh(SizingRule select)
    {
        _rules.Sort((a, b) => a.PipeDiameterFrom.CompareTo(b.PipeDiameterFrom));
        RefreshGrid();
        foreach (DataGridViewRow row in _grid.Rows)
            if (ReferenceEquals(row.DataBoundItem, select)) row.Selected = true;
    }

    private void RefreshGrid()
    {
        // Clearing DataSource before reassigning it forces a rebind. A plain List raises no change
        // notifications, so the grid would not otherwise show rows that were added, removed or
        // reordered.
        _grid.DataSource = null;
        _grid.DataSource = _rules;
        // Falls back to the first row so Edit and Delete still have a target after a rebind.
        if (_grid.Rows.Count > 0 && _grid.SelectedRows.Count == 0) _grid.Rows[0].Selected = true;
    }
}
