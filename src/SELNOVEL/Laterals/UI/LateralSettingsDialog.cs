/*
 * Collects the lateral settings from a read-only snapshot and checks them before anything is
 * built. The constructor fills the network, parts list and surface combos, the numeric fields and
 * one row per block group from the snapshot. The Validate and Build buttons both call
 * RunValidation, which packs the controls into a LateralSettings, runs DirectedLateralValidator on
 * it and lists the outcome in the grid. Build closes the dialog with OK only when that run
 * succeeds, and the caller then reads Result and Validation. Changing the network, the parts list
 * or the separate-network box refills every row's structure part list from whichever source is
 * active.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuareRio.SELNOVEL.Laterals.Models;
using QuareRio.SELNOVEL.Laterals.Validation;

namespace QuareRio.SELNOVEL.Laterals.UI
{
    /// <summary>
    /// Asks for the lateral settings and validates them against the snapshot. OK closes the dialog
    /// only when validation gives valid edges and no error issue; otherwise the list shows why.
    /// </summary>
    internal sealed class LateralSettingsDialog : QuareRio.SELNOVEL.UI.QuareRioThemedForm
    {
        /// <summary>
        /// Every validation run checks against this same snapshot, taken before the dialog opened,
        /// so the drawing is never read again while the dialog is open.
        /// </summary>
        private readonly LateralReadOnlySnapshot _snapshot;
        private readonly ComboBox _network;
        private readonly CheckBox _separate;
        private readonly ComboBox _partsList;
        private readonly ComboBox _surface;
        private readonly NumericUpDown _tolerance;
        private readonly NumericUpDown _outletOffset;
        private readonly NumericUpDown _slope;
        /// <summary>
        /// Each tuple ties one block group to its four row controls, in snapshot order.
        /// RunValidation turns every tuple into a mapping, whether its row is ticked or not.
        /// </summary>
        private readonly List<(LateralBlockGroup Group, CheckBox Selected, TextBox Naming, ComboBox Part, NumericUpDown Rotation)> _rows = new();
        private readonly DataGridView _grid;
        private readonly Label _status;

        /// <summary>
        /// Set on each validation run, not only on a successful Build, and null until the first
        /// run. A caller should check DialogResult before it trusts this value.
        /// </summary>
        internal LateralSettings? Result { get; private set; }
        /// <summary>
        /// Holds the result of the latest run, set together with Result.
        /// </summary>
        internal LateralValidationResult? Validation { get; private set; }

        internal LateralSettingsDialog(LateralReadOnlySnapshot snapshot)
        {
            _snapshot = snapshot;
            var blue = Color.FromArgb(31, 78, 121);

            Text = "LANBETRO-GPN | QuareRio | Where Tools Meet Logic";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1000, 760);
            MinimumSize = new Size(900, 640);
            // Layout sizes are written for 96 DPI and scaled from there, as in the summary dialog.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Header and settings rows have fixed heights. The block rows and the validation list
            // share the rest at 40 to 60, and the footer is fixed at 64.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            Controls.Add(root);

            var header = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = blue };
            header.Controls.Add(new Label
            {
                Text = "LANBETRO-GPN-LATERALS",
                Font = new Font("Segoe UI", 15F, FontStyle.Bold),
                ForeColor = Color.White,
                Left = 20,
                Top = 8,
                AutoSize = true,
            });
            header.Controls.Add(new Label
            {
                Text = "Maps lateral blocks and directed polylines, validates them, then builds lateral structures and pipes.",
                ForeColor = Color.White,
                Left = 22,
                Top = 46,
                AutoSize = true,
            });
            root.Controls.Add(header, 0, 0);

            // ---- Network, parts list, surface and the numeric settings ----
            var settings = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // Labels are 150 wide and sit 3 pixels lower than their control so the text lines up
            // with it. The control then starts 155 to the right.
            Label AddLabel(string text, int left, int top)
            {
                var label = new Label { Text = text, Left = left, Top = top + 3, Width = 150, AutoSize = false };
                settings.Controls.Add(label);
                return label;
            }
            ComboBox AddCombo(string name, string label, int left, int top, IEnumerable<object> items)
            {
                AddLabel(label, left, top);
                var combo = new ComboBox { Name = name, Left = left + 155, Top = top, Width = 290, DropDownStyle = ComboBoxStyle.DropDownList };
                combo.Items.AddRange(items.ToArray());
                // The first item is preselected, so a non-empty list never starts without a
                // choice. An empty list leaves SelectedItem null, and RunValidation passes that on
                // as a null setting.
                if (combo.Items.Count > 0) combo.SelectedIndex = 0;
                settings.Controls.Add(combo);
                return combo;
            }
            NumericUpDown AddNumber(string name, string label, int left, int top, decimal value, decimal minimum, decimal maximum, int decimals)
            {
                AddLabel(label, left, top);
                var number = new NumericUpDown
                {
                    Name = name, Left = left + 155, Top = top, Width = 110,
                    Minimum = minimum, Maximum = maximum, DecimalPlaces = decimals, Increment = decimals > 1 ? 0.01M : 0.1M, Value = value,
                };
                settings.Controls.Add(number);
                return number;
            }

            _network = AddCombo("Network", "Existing network", 16, 14, snapshot.Networks);
            _separate = new CheckBox { Name = "SeparateNetwork", Text = "Build in a separate network", Left = 16, Top = 48, Width = 300 };
            settings.Controls.Add(_separate);
            _partsList = AddCombo("PartsList", "Lateral Parts List", 16, 80, snapshot.PartsLists);
            // Enabled only while the separate-network box is ticked. Without it,
            // FillStructureParts takes the parts from the selected network instead.
            _partsList.Enabled = false;
            settings.Controls.Add(new Label
            {
                Text = "Pipe and structure sizes come from the Parts List the laterals are built with.",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Italic),
                ForeColor = Color.FromArgb(140, 140, 150),
                Left = 171,
                Top = 110,
                Width = 290,
                Height = 34,
            });
            _surface = AddCombo("Surface", "Rim surface", 500, 14, snapshot.Surfaces);
            // Defaults are a 0.1 tolerance, a 0.1 m outlet offset and a 2 % slope, each limited to
            // 0 through 100.
            _tolerance = AddNumber("Tolerance", "Connection tolerance", 500, 48, 0.1M, 0M, 100M, 3);
            _outletOffset = AddNumber("OutletOffset", "Outlet offset (m)", 500, 80, 0.1M, 0M, 100M, 3);
            _slope = AddNumber("Slope", "Slope (%)", 500, 112, 2M, 0M, 100M, 2);
            root.Controls.Add(settings, 0, 1);

            // ---- One row per block type ----
            var blocks = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true, BorderStyle = BorderStyle.FixedSingle };
            var bold = new Font("Segoe UI", 9F, FontStyle.Bold);
            blocks.Controls.Add(new Label { Text = "Block type", Font = bold, ForeColor = blue, Left = 12, Top = 6, Width = 300 });
            blocks.Controls.Add(new Label { Text = "Naming convention", Font = bold, ForeColor = blue, Left = 320, Top = 6, Width = 150 });
            blocks.Controls.Add(new Label { Text = "Structure part", Font = bold, ForeColor = blue, Left = 480, Top = 6, Width = 300 });
            blocks.Controls.Add(new Label { Text = "Rotation offset (°)", Font = bold, ForeColor = blue, Left = 790, Top = 6, Width = 150 });
            // The first row starts below the column headers at 6, and each further row is 32
            // lower, so the third row sits at 96.
            int top = 32;
            foreach (var group in snapshot.BlockGroups)
            {
                // The display name only tells the controls of one row apart in their Name. The
                // row's data is reached through the tuple, not through these names.
                string key = group.Type.DisplayName;
                var selected = new CheckBox { Name = "Selected " + key, Text = group.ToString(), Left = 12, Top = top, Width = 300 };
                var naming = new TextBox { Name = "Naming " + key, Left = 320, Top = top, Width = 150 };
                var part = new ComboBox { Name = "Part " + key, Left = 480, Top = top, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
                // The offset starts at 0 and is limited to one full turn either way, with one
                // decimal.
                var rotation = new NumericUpDown { Name = "Rotation " + key, Left = 790, Top = top, Width = 90, Minimum = -360, Maximum = 360, DecimalPlaces = 1 };
                blocks.Controls.AddRange(new Control[] { selected, naming, part, rotation });
                _rows.Add((group, selected, naming, part, rotation));
                top += 32;
            }
            // With no block groups the header row stays, and this note takes the place of the
            // rows.
            if (_rows.Count == 0)
                blocks.Controls.Add(new Label { Text = "No block references were found in model space.", Left = 12, Top = 32, AutoSize = true });
            root.Controls.Add(blocks, 0, 2);

            // ---- Validation list ----
            var validation = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 1, RowCount = 2 };
            validation.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            validation.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _status = new Label { Dock = DockStyle.Fill, Text = "Validate to list the polylines that will be built and those skipped.", Padding = new Padding(8, 6, 0, 0) };
            validation.Controls.Add(_status, 0, 0);
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                EnableHeadersVisualStyles = false,
            };
            _grid.ColumnHeadersDefaultCellStyle.BackColor = blue;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = bold;
            _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.Columns.Add("Level", "Level");
            _grid.Columns.Add("Item", "Item");
            _grid.Columns.Add("From", "From");
            _grid.Columns.Add("To", "To");
            _grid.Columns.Add("Reason", "Reason");
            // Level gets weight 40 and Reason 240, while the others keep the default 100, so
            // Reason takes the widest share.
            _grid.Columns[0].FillWeight = 40;
            _grid.Columns[4].FillWeight = 240;
            validation.Controls.Add(_grid, 0, 1);
            root.Controls.Add(validation, 0, 3);

            // ---- Footer ----
            var footer = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Color.FromArgb(245, 246, 248) };
            Button AddButton(string name, string text, Color back, Color fore)
            {
                var button = new Button
                {
                    Name = name, Text = text, Width = 110, Height = 36, Top = 12,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = bold,
                };
                button.FlatAppearance.BorderColor = blue;
                footer.Controls.Add(button);
                return button;
            }
            var validate = AddButton("Validate", "Validate", Color.White, blue);
            var ok = AddButton("OK", "Build", blue, Color.White);
            var cancel = AddButton("Cancel", "Cancel", Color.White, blue);
            // Only Cancel closes the dialog by itself. Build has no DialogResult, so its click
            // handler can refuse to close.
            cancel.DialogResult = DialogResult.Cancel;
            footer.Controls.Add(new Label
            {
                Text = "QuareRio by Sam Porter | Where Tools Meet Logic",
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.FromArgb(145, 145, 155),
                Left = 18,
                Top = 24,
                AutoSize = true,
            });
            // The buttons keep to the right edge, Cancel last.
            footer.Resize += (_, __) =>
            {
                // For a footer 1000 wide: Cancel goes to 1000 − 110 − 14 = 876, Build to 876 − 110
                // − 10 = 756 and Validate to 636.
                cancel.Left = footer.ClientSize.Width - cancel.Width - 14;
                ok.Left = cancel.Left - ok.Width - 10;
                validate.Left = ok.Left - validate.Width - 10;
            };
            root.Controls.Add(footer, 0, 4);

            validate.Click += (_, __) => RunValidation();
            ok.Click += (_, __) =>
            {
                // Validates again with the current values, so an earlier Validate click never
                // stands in for settings changed since.
                if (!RunValidation()) return;
                DialogResult = DialogResult.OK;
                Close();
            };
            // Enter goes through the same click handler, so it also validates before closing.
            AcceptButton = ok;
            CancelButton = cancel;

            // The structure parts offered follow the Parts List the laterals will be built with.
            _network.SelectedIndexChanged += (_, __) => FillStructureParts();
            _partsList.SelectedIndexChanged += (_, __) => FillStructureParts();
            _separate.CheckedChanged += (_, __) => { _partsList.Enabled = _separate.Checked; FillStructureParts(); };
            // The first fill runs after the handlers are attached, so the rows start with the
            // parts of the preselected network.
            FillStructureParts();
            // F1 anywhere in the dialog opens this page.
            QuareRio.SELNOVEL.Help.HelpManager.Attach(this, "build-laterals.html");
        }

        /// <summary>
        /// Refills every row's structure part list, keeping a row's choice when the new list holds
        /// a part of the same name, else taking the first part.
        /// </summary>
        private void FillStructureParts()
        {
            // Takes the parts from the parts list when building separately, otherwise from the
            // network. It is null when nothing is selected.
            var parts = _separate.Checked
                ? (_partsList.SelectedItem as LateralPartsListInfo)?.StructureParts
                : (_network.SelectedItem as ExistingNetworkInfo)?.StructureParts;
            foreach (var row in _rows)
            {
                // The old choice is kept as text before Clear, because clearing the items also
                // drops the selection.
                string previous = row.Part.SelectedItem?.ToString() ?? string.Empty;
                row.Part.Items.Clear();
                // A row with no parts to offer stays empty, and its mapping's StructurePart will
                // be null.
                if (parts == null || parts.Count == 0) continue;
                row.Part.Items.AddRange(parts.ToArray<object>());
                // Matches on the display text, that is family plus size name. For example, a row
                // that held "F — 600" keeps that size if the new list has it, else it takes the
                // list's first part.
                row.Part.SelectedItem = parts.FirstOrDefault(x => x.ToString() == previous) ?? parts[0];
            }
        }

        /// <summary>
        /// Reads the controls into Result, validates it and lists the issues, then the items.
        /// True when there is something to build and no error.
        /// </summary>
        private bool RunValidation()
        {
            // Combo selections are read with "as", so a missing selection becomes a null setting,
            // which the validator must handle.
            var settings = new LateralSettings
            {
                SelectedNetwork = _network.SelectedItem as ExistingNetworkInfo,
                BuildInSeparateNetwork = _separate.Checked,
                SelectedLateralPartsList = _partsList.SelectedItem as LateralPartsListInfo,
                SelectedSurface = _surface.SelectedItem as LateralSurfaceInfo,
                ConnectionTolerance = (double)_tolerance.Value,
                OutletOffsetMeters = (double)_outletOffset.Value,
                SlopePercent = (double)_slope.Value,
            };
            foreach (var row in _rows)
            {
                settings.BlockMappings.Add(new LateralBlockMapping
                {
                    BlockType = row.Group.Type,
                    IsSelected = row.Selected.Checked,
                    NamingConvention = row.Naming.Text.Trim(),
                    StructurePart = row.Part.SelectedItem as LateralPartSizeInfo,
                    RotationOffsetDegrees = (double)row.Rotation.Value,
                });
            }
            // Result and Validation are stored even when the run fails, so after a cancel they
            // hold the last attempt.
            Result = settings;
            Validation = DirectedLateralValidator.Validate(_snapshot, settings);

            // The grid is rebuilt on each run. Settings issues come first, with empty From and To,
            // then one line per polyline.
            _grid.Rows.Clear();
            foreach (var issue in Validation.Issues)
            {
                bool error = issue.Severity == LateralIssueSeverity.Error;
                int index = _grid.Rows.Add(error ? "ERROR" : "WARNING", "Settings", "", "", issue.Message);
                _grid.Rows[index].DefaultCellStyle.ForeColor = error ? Color.DarkRed : Color.DarkGoldenrod;
            }
            foreach (var item in Validation.Items)
            {
                int index = _grid.Rows.Add(item.IsValid ? "VALID" : "SKIPPED", item.Item, item.From, item.To, item.Reason);
                _grid.Rows[index].DefaultCellStyle.ForeColor = item.IsValid ? Color.DarkGreen : Color.DarkGoldenrod;
            }

            // Building needs at least one valid edge and no error issue. Warnings and skipped
            // polylines do not block it; for example, 3 valid, 2 skipped and one warning gives
            // true.
            bool ok = Validation.ValidEdges.Count > 0 && Validation.Issues.All(x => x.Severity != LateralIssueSeverity.Error);
            // The skipped count is worked out from the items, while the valid count comes from
            // ValidEdges, not from the items marked valid.
            _status.Text = $"{Validation.ValidEdges.Count} valid, {Validation.Items.Count(x => !x.IsValid)} skipped, {Validation.IgnoredUnrelatedPolylineCount} unrelated polyline(s) ignored."
                + (ok ? " Ready to build." : " Nothing can be built until the errors are fixed and at least one lateral is valid.");
            _status.ForeColor = ok ? Color.DarkGreen : Color.DarkRed;
            return ok;
        }
    }
}
