/*
 * Builds a fixed-width, two-column WinForms dialog that collects gravity-network build settings
 * and, when Create is clicked, packs them into a NetworkBuildOptions exposed through Result. The
 * constructor works out a DPI scale factor. It then places controls top to bottom using two
 * running row counters, one per column, kept in unscaled 96-DPI units; the helpers advance these
 * counters by ref and convert them to pixels through the scale function. Once both columns are
 * placed, the body takes the height of the taller column, limited to the working area of the
 * screen under the cursor, and the footer goes below it. The standard radio buttons drive a shared
 * action button through UpdateStandardButton and CurrentStandard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuareRio.SELNOVEL.Services;

namespace QuareRio.SELNOVEL.UI
{
    public class NetworkBuildDialog : QuareRioThemedForm
    {
        /// <summary>
        /// Stays null unless Create passes its Custom-rules check, so Cancel or closing the window
        /// leaves it null and callers must test it.
        /// </summary>
        public NetworkBuildOptions? Result { get; private set; }

        public NetworkBuildDialog(string defaultNetworkName, List<SurfaceChoice> surfaces,
            List<PartsListInfo> partsLists,
            List<NamedStyle> alnStyles, List<NamedStyle> alnLabelSets,
            List<NamedStyle> profStyles, List<NamedStyle> profLabelSets,
            List<NamedStyle> pvStyles, List<NamedStyle> pvBandSets,
            string commandName = "LANBETRO-GPN")
        {
            // Reads the horizontal DPI from a screen device context. With AutoScaleMode off, every
            // position and size below is scaled by hand.
            float dpiX;
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) dpiX = g.DpiX;
            // Example: at 144 DPI, sc is 1.5, so S(418) rounds to 627 pixels.
            sc = dpiX / 96f;
            int S(int v) => (int)Math.Round(v * sc);

            // The same Font instances are shared by many controls and passed into the helpers.
            var fNormal = new Font("Segoe UI", 9f);
            var fBold = new Font("Segoe UI", 9f, FontStyle.Bold);
            var fTitle = new Font("Segoe UI", 15f, FontStyle.Bold);
            var fSub = new Font("Segoe UI", 9f);
            var fSec = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            var fSmall = new Font("Segoe UI", 7.5f, FontStyle.Italic);

            // ---- Redesign layout (col positions measured from full text widths) ----
            // User Parameters column spans X=[20, 438]; User Styles column spans X=[462, 880].
            int curY = 12, curY2 = 12;

            // Measure the widest label for each column so labels (e.g. "Profile View Style",
            // "Alignment Style") are not truncated. lwLeftReal = max width in User Parameters,
            // lwRightReal = max width in User Styles.
            string[] leftLabels = {
                "Network Name", "Surface", "Parts List",
                "Depth below invert (cm)"
            };
            string[] rightLabels = {
                "Alignment Style", "Label Set", "Profile Style", "Profile View Style",
                "Band Set Style", "Portion length (m)", "Portion gap (m)",
                "Vertical clearance", "Column gap"
            };
            // Widths are measured in device pixels with the real font and padded by 8, so they are
            // already scaled and are not passed through S again.
            int lwLeftReal  = leftLabels.Max(s => MeasureTextWidth(s, fNormal))  + 8;
            int lwRightReal = rightLabels.Max(s => MeasureTextWidth(s, fNormal)) + 8;

            // Column geometry: label column on the left, value column up to the right edge.
            int Left   (int colX) => S(colX);
            // Any column origin other than 20 gets the right-column label width, so callers must
            // pass exactly 20 or 462.
            int LwLeft (int colX) => (colX == 20) ? lwLeftReal : lwRightReal;
            // Value controls start after the label width plus a scaled 10-unit gap.
            int LblX   (int colX) => Left(colX) + LwLeft(colX) + S(10);
            // Both columns are 418 units wide. For the right column at sc = 1, the edge is 462 +
            // 418 = 880.
            int RightEdge(int colX) => Left(colX) + S(418);
            // The value width fills from the label end to the column edge, so a wider measured
            // label gives a narrower combo or text box.
            int ValW   (int colX) => RightEdge(colX) - LblX(colX);

            // Automatic scaling is off because it would rescale positions that S has already
            // scaled.
            AutoScaleMode = AutoScaleMode.None;
            Text = "LANBETRO-GPN | QuareRio | Where Tools Meet Logic";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            Font = fNormal;

            // ---- Top header ----
            Panel hdr = new Panel
            {
                Left = 0,
                Top = 0,
                Width = S(900),
                BackColor = Color.FromArgb(31, 78, 121),
            };
            // A null or blank command name falls back to the default, so the header title is never
            // empty.
            string cmdName = string.IsNullOrWhiteSpace(commandName) ? "LANBETRO-GPN" : commandName;
            // The match is case-insensitive. Any name other than the CSV or DRAWING variants gets
            // the general subtitle.
            string cmdSubtitle = cmdName.Equals("LANBETRO-GPN-CSV", System.StringComparison.OrdinalIgnoreCase)
                ? "Builds the gravity network from an existing CSV file."
                : cmdName.Equals("LANBETRO-GPN-DRAWING", System.StringComparison.OrdinalIgnoreCase)
                    ? "Extracts the drawing and builds the main gravity network."
                    : "Builds the gravity network, alignments and profiles.";
            var hdrTitle = new Label
            {
                Text = cmdName,
                Font = fTitle,
                ForeColor = Color.White,
                Left = S(20),
                Top = S(12),
                AutoSize = true,
            };
            hdr.Controls.Add(hdrTitle);
            // The subtitle is placed from the title label's Bottom, so it moves down if the title
            // font changes.
            var hdrSub = new Label
            {
                Text = cmdSubtitle,
                Font = fSub,
                ForeColor = Color.White,
                Left = S(22),
                Top = hdrTitle.Bottom + S(4),
                AutoSize = true,
            };
            hdr.Controls.Add(hdrSub);
            // The header height comes from the subtitle's position rather than a constant, so the
            // body's Top follows any change in header text.
            hdr.Height = hdrSub.Bottom + S(14);
            Controls.Add(hdr);

            // Two-column body: user parameters (col 1) + user styles (col 2)
            Panel body = new Panel
            {
                Left = 0,
                Top = hdr.Height,
                Width = S(900),
                BorderStyle = BorderStyle.None,
            };
            Controls.Add(body);


            // ============================================================
            //   COLUMN 1: USER PARAMETERS
            // ============================================================
            SectionHeaderBar(body, fBold, S, Left, 20, ref curY, "USER PARAMETERS");

            // --- Network Name ---
            SectionTitle(body, fSec, S, Left, 20, ref curY, "▌  NETWORK NAME");
            // The extra 3 pixels, which are unscaled, drop the label slightly so its text lines up
            // with the text inside the box.
            body.Controls.Add(new Label { Text = "Network Name", Font = fNormal, ForeColor = Color.FromArgb(30,30,30),
                Left = Left(20), Top = S(curY)+3, Width = LwLeft(20), Height = S(20), AutoSize = false });
            txtNetworkName = new TextBox
            {
                Left = LblX(20), Top = S(curY), Width = ValW(20), Height = S(24),
                Font = fNormal,
                Text = defaultNetworkName,
            };
            body.Controls.Add(txtNetworkName);
            // Row counters advance in unscaled units. A standard input row takes 34.
            curY += 34;

            // blank row
            curY += 10;

            // --- Cover Level Source ---
            SectionTitle(body, fSec, S, Left, 20, ref curY, "▌  COVER LEVEL SOURCE (also FGL profile)");
            // AddCombo preselects the first item. An empty list leaves no selection, and
            // SelectedSurface then becomes null in Result.
            cboSurface = AddCombo(body, fNormal, S, Left, LblX, LwLeft, RightEdge, ValW, 20, ref curY, "Surface", surfaces);

            // blank row
            curY += 10;

            // --- Parts ---
            SectionTitle(body, fSec, S, Left, 20, ref curY, "▌  PARTS");
            cboPartsList = AddCombo(body, fNormal, S, Left, LblX, LwLeft, RightEdge, ValW, 20, ref curY,
                "Parts List", partsLists);
            // This hint sits under the Parts List combo, aligned with its value column and wrapped
            // to that column's width.
            string bldBoostHint = "Pipe/Structure sizes matched from this Parts List.";
            int bldWidth = ValW(20);
            Size bldBoostSz = MeasureHintSize(bldBoostHint, fSmall, bldWidth);
            body.Controls.Add(new Label
            {
                Text = bldBoostHint, Font = fSmall,
                ForeColor = Color.FromArgb(140,140,150),
                Left = LblX(20), Top = S(curY), Width = bldWidth, Height = bldBoostSz.Height, AutoSize = false
            });
            // The measured hint height is in pixels, so it is divided by sc to get back to counter
            // units. Example: 26 px at sc 1.5 gives 17.33, rounded up to 18, plus 4 makes 22.
            curY += (int)Math.Ceiling(bldBoostSz.Height / sc) + 4;

            // blank row
            curY += 10;

            // --- Sizing Standard ---
            SectionTitle(body, fSec, S, Left, 20, ref curY, "▌  STRUCTURE SIZING STANDARD");
            // WinForms groups radio buttons by their parent container. This panel keeps the three
            // standards exclusive among themselves and apart from the sort-order pair.
            var pnlStd = new Panel { Left = S(20), Top = S(curY), Width = S(418), Height = S(22),
                BackColor = Color.White };
            // The MODON button is a local that starts checked. CurrentStandard reports MODON
            // whenever neither NWC nor Custom is checked.
            var rbMod  = new RadioButton { Text = "MODON", Font = fNormal, ForeColor = Color.FromArgb(30,30,30),
                Left = 0,        Top = 0, Width = S(120), Height = S(20), Checked = true };
            rbNwc      = new RadioButton { Text = "NWC",  Font = fNormal, ForeColor = Color.FromArgb(30,30,30),
                Left = S(120),   Top = 0, Width = S(100), Height = S(20) };
            rbCustom   = new RadioButton { Text = "Custom", Font = fNormal, ForeColor = Color.FromArgb(30,30,30),
                Left = S(220),   Top = 0, Width = S(120), Height = S(20) };
            pnlStd.Controls.AddRange(new Control[] { rbMod, rbNwc,rbCustom });
            body.Controls.Add(pnlStd);
            curY += 28;
            // The initial caption matches the default MODON choice. UpdateStandardButton swaps it
            // when Custom is selected.
            btnStandardAction = new Button
            {
                Text = "View Reference", Font = fBold,
                ForeColor = Color.White, BackColor = Color.FromArgb(31, 78, 121), FlatStyle = FlatStyle.Flat,
                Left = S(20), Top = S(curY), Width = S(418), Height = S(30), Cursor = Cursors.Hand
            };
            btnStandardAction.FlatAppearance.BorderColor = Color.FromArgb(31, 78, 121);
            body.Controls.Add(btnStandardAction);
            curY += 36;

            // A switch raises CheckedChanged on both the button that unchecks and the one that
            // checks, so the update runs twice. It is idempotent, so this is harmless.
            rbMod.CheckedChanged += (s, e) => UpdateStandardButton();
            rbNwc.CheckedChanged += (s, e) => UpdateStandardButton();
            rbCustom.CheckedChanged += (s, e) => UpdateStandardButton();
            btnStandardAction.Click += (s, e) =>
            {
                // Errors from the editor or from opening a reference are shown in a message box,
                // so they do not escape the event handler.
                try
                {
                    SpecStandard std = CurrentStandard();
                    if (std == SpecStandard.Custom)
                    {
                        // The editor is modal and owned by this dialog, and it is disposed when
                        // the block ends.
                        using var editor = new CustomStandardEditor();
                        editor.ShowDialog(this);
                    }
                    else ReferenceDocumentService.Open(std);
                }
                catch (System.Exception ex) { MessageBox.Show(this, ex.Message, "LANBETRO-GPN", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };

            // blank row
            curY += 10;

            // --- Sump Depth ---
            SectionTitle(body, fSec, S, Left, 20, ref curY, "▌  MANHOLE SUMP DEPTH BELOW INVERT");
            // Arguments: range 0 to 100 cm, one decimal place, step 2.5, default 10. Create
            // divides the value by 100 to store metres.
            numSumpDepthCm = AddNum(body, fNormal, fSmall, S, Left, LblX, LwLeft, RightEdge, ValW, 20, ref curY, "Depth below invert (cm)", 0,  100, 1,  2.5m,  10.0m, "(e.g. 10 or 7.5)");

            // blank row
            curY += 10;

            // --- Sort Order ---
            SectionTitle(body, fSec, S, Left, 20, ref curY, "▌  PIPE SORT ORDER (for chain direction)");
            // The panel is 42 units tall to fit two 20-unit rows at offsets 0 and 21.
            var pnlOrder = new Panel { Left = S(20), Top = S(curY), Width = S(418), Height = S(42), BackColor = Color.White };
            // Only the High button is kept as a field, because HighToLow is read from it alone.
            // The Low button is simply its unchecked alternative.
            rbHigh     = new RadioButton { Text = "High → Low Invert (Upstream → Downstream)", Font = fNormal, ForeColor = Color.FromArgb(30,30,30), Left = 0, Top = 0,       Width = S(418), Height = S(20), Checked = true };
            var rbLow  = new RadioButton { Text = "Low → High Invert (Downstream → Upstream)", Font = fNormal, ForeColor = Color.FromArgb(30,30,30), Left = 0, Top = S(21), Width = S(418), Height = S(20) };
            pnlOrder.Controls.AddRange(new Control[] { rbHigh, rbLow });
            body.Controls.Add(pnlOrder);
            // The counter advances 46, which leaves a 4-unit gap below the 42-unit panel.
            curY += 46;

            // blank row
            curY += 10;


            // ============================================================
            //   COLUMN 2: USER STYLES
            // ============================================================
            SectionHeaderBar(body, fBold, S, Left, 462, ref curY2, "USER STYLES");

            // --- Alignment ---
            SectionTitle(body, fSec, S, Left, 462, ref curY2, "▌  ALIGNMENT STYLES");
            cboAlnStyle = AddCombo(body, fNormal, S, Left, LblX, LwLeft, RightEdge, ValW, 462, ref curY2, "Alignment Style", alnStyles);
            cboAlnLabel = AddCombo(body, fNormal, S, Left, LblX, LwLeft, RightEdge, ValW, 462, ref curY2, "Label Set", alnLabelSets);

            // blank row
            curY2 += 10;

            // --- Profile ---
            SectionTitle(body, fSec, S, Left, 462, ref curY2, "▌  PROFILE STYLES (FGL + INV)");
            cboProfStyle = AddCombo(body, fNormal, S, Left, LblX, LwLeft, RightEdge, ValW, 462, ref curY2, "Profile Style", profStyles);
            cboProfLabel = AddCombo(body, fNormal, S, Left, LblX, LwLeft, RightEdge, ValW, 462, ref curY2, "Label Set", profLabelSets);

            // blank row
            curY2 += 10;

            // --- Profile View ---
            SectionTitle(body, fSec, S, Left, 462, ref curY2, "▌  PROFILE VIEW STYLES");
            cboPVStyle   = AddCombo(body, fNormal, S, Left, LblX, LwLeft, RightEdge, ValW, 462, ref curY2, "Profile View Style", pvStyles);
            cboPVBandSet = AddCombo(body, fNormal, S, Left, LblX, LwLeft, RightEdge, ValW, 462, ref curY2, "Band Set Style", pvBandSets);

            // blank row
            curY2 += 10;

            // --- PV Range ---
            SectionTitle(body, fSec, S, Left, 462, ref curY2, "▌  PROFILE VIEW RANGE (split long profiles)");
            // The checkbox spans the full column width with no separate label, so it starts at the
            // column origin instead of LblX.
            chkSplitPV = new CheckBox
            {
                Text = "Split into fixed-length portions", Font = fNormal,
                ForeColor = Color.FromArgb(30,30,30),
                Left = S(462), Top = S(curY2),
                Width = S(418), Height = S(20)
            };
            body.Controls.Add(chkSplitPV);
            curY2 += 26;
            // Whole metres from 50 to 5000, step 50, default 500.
            numPVRange = AddNum(body, fNormal, fSmall, S, Left, LblX, LwLeft, RightEdge, ValW, 462, ref curY2, "Portion length (m)",
                50, 5000, 0,  50m, 500m, "(e.g. 500 -> 0-500, 500-1000, ...)");
            // Both portion inputs start disabled to match the unchecked box. Their values are
            // still copied into Result, and SplitProfileView tells the consumer whether to use
            // them.
            numPVRange.Enabled = false;

            numPortionGap = AddNum(body, fNormal, fSmall, S, Left, LblX, LwLeft, RightEdge, ValW, 462, ref curY2, "Portion gap (m)", 0,  1000, 0,  1m,  5.0m, "(small gap between portions, same line)");
            numPortionGap.Enabled = false;

            // blank row
            curY2 += 10;

            // Enables both portion inputs together so they always follow the checkbox state.
            chkSplitPV.CheckedChanged += (s, e) =>
            {
                numPVRange.Enabled = chkSplitPV.Checked;
                numPortionGap.Enabled = chkSplitPV.Checked;
            };

            // --- Layout spacing ---
            SectionTitle(body, fSec, S, Left, 462, ref curY2, "▌  PROFILE VIEW LAYOUT SPACING");
            // Whole numbers from 50 to 1000 in steps of 50, default 200, as the hint says.
            numClear = AddNum(body, fNormal, fSmall, S, Left, LblX, LwLeft, RightEdge, ValW, 462, ref curY2, "Vertical clearance",
                50, 1000, 0,  50m, 200, "(min 50, max 1000, step 50)");
            numColGap = AddNum(body, fNormal, fSmall, S, Left, LblX, LwLeft, RightEdge, ValW, 462, ref curY2, "Column gap",
                50, 5000, 0,  50m, 200, "(gap between columns)");

            // blank row before footer
            curY2 += 10;


            // ============================================================
            //   RESIZE FORM TO CONTENT + CLAMP TO SCREEN
            // ============================================================
            int contentBottom = S(Math.Max(curY, curY2));
            // Uses the working area of the screen under the mouse, which excludes the taskbar. The
            // dialog itself opens centred on a screen chosen by StartPosition.
            int screenH = Screen.FromPoint(Cursor.Position).WorkingArea.Height;
            // This is a fixed allowance for the title bar and borders, not a measured value.
            int chromeH = S(40);          // generous: title bar + border
            int footerH = S(68);
            // Example at sc = 1: a 1040-pixel working area minus 40 chrome, a 70-pixel header and
            // 68 for the footer leaves 862 for the body.
            int maxContentH = screenH - chromeH - hdr.Height - footerH;
            int bodyH = Math.Min(contentBottom, maxContentH);
            // When the body is clamped, AutoScroll with a minimum height of the full content lets
            // the user scroll to the lower rows.
            if (bodyH < contentBottom)
            {
                body.AutoScroll = true;
                body.AutoScrollMinSize = new Size(0, contentBottom);
            }
            body.Height = bodyH;
            // The footer is stacked directly below the possibly clamped body, so the Create button
            // stays visible on short screens.
            int footerTop = body.Top + bodyH;

            // ---- Footer buttons ----
            var footer = new Panel
            {
                Left = 0,
                Top = footerTop,
                Width = S(900),
                Height = footerH,
                BackColor = Color.FromArgb(245, 246, 248),
            };
            var btnCreate = new Button
            {
                Text = "✓  Create", Left = S(672), Top = S(7), Width = S(106), Height = S(34),
                BackColor = Color.FromArgb(31, 78, 121), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = fBold, Cursor = Cursors.Hand
            };
            // Create has no border. Cancel below gets a one-pixel grey border instead.
            btnCreate.FlatAppearance.BorderSize = 0;
            var btnCancel = new Button
            {
                Text = "Cancel", Left = S(786), Top = S(7), Width = S(98), Height = S(34),
                BackColor = Color.FromArgb(31, 78, 121), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = fNormal, Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(175, 175, 180);
            btnCancel.FlatAppearance.BorderSize = 1;
            // A Custom standard with an empty rule store blocks Create and keeps the dialog open,
            // leaving Result null.
            btnCreate.Click += (s, e) =>
            {
                SpecStandard standardForSave = CurrentStandard();
                if (standardForSave == SpecStandard.Custom
                    && CustomStandardStore.Rules.Count == 0)
                {
                    // The message refers to the caption that UpdateStandardButton shows while
                    // Custom is selected.
                    MessageBox.Show(this,
                        "The Custom standard has no sizing rules. Click 'Edit Custom Standard' and add "
                        + "at least one rule.",
                        "LANBETRO-GPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A blank name falls back to the constructor default; otherwise it is trimmed. The
                // combo values are cast with as, so an empty list or an unmatched item type yields
                // null. A sump depth of 10 cm becomes 0.1 m.
                Result = new NetworkBuildOptions
                {
                    NetworkName      = string.IsNullOrWhiteSpace(txtNetworkName.Text) ? defaultNetworkName : txtNetworkName.Text.Trim(),
                    SelectedSurface  = cboSurface.SelectedItem as SurfaceChoice,
                    SelectedPartsList = cboPartsList.SelectedItem as PartsListInfo,
                    Standard         = standardForSave,
                    SumpDepthMeters  = (double)numSumpDepthCm.Value / 100.0,
                    AlignmentStyle   = cboAlnStyle.SelectedItem as NamedStyle,
                    AlignmentLabelSet = cboAlnLabel.SelectedItem as NamedStyle,
                    ProfileStyle     = cboProfStyle.SelectedItem as NamedStyle,
                    ProfileLabelSet  = cboProfLabel.SelectedItem as NamedStyle,
                    ProfileViewStyle = cboPVStyle.SelectedItem as NamedStyle,
                    ProfileViewBandSet = cboPVBandSet.SelectedItem as NamedStyle,
                    HighToLow        = rbHigh.Checked,
                    PVClearance      = (double)numClear.Value,
                    ColGap           = (double)numColGap.Value,
                    SplitProfileView = chkSplitPV.Checked,
                    ProfileViewRangeMeters = (double)numPVRange.Value,
                    PortionGapMeters       = (double)numPortionGap.Value
                };
                // Setting DialogResult before Close makes ShowDialog return OK. Cancel sets Cancel
                // the same way.
                DialogResult = DialogResult.OK;
                Close();
            };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(new Label
            {
                Text = "QuareRio By Jordan Sample | Where Tools Meet Logic", Font = fSmall,
                ForeColor = Color.FromArgb(155, 155, 165),
                Left = S(12),
                Top = S(46),
                AutoSize = true
            });
            footer.Controls.AddRange(new Control[] { btnCreate, btnCancel });
            Controls.Add(footer);

            // Client height ends at the footer bottom, so the body's clamping decides the dialog
            // height. The width is a fixed 900 units.
            ClientSize = new Size(S(900), footer.Top + footerH);

            // The help page depends on the command: the CSV variant gets its own page, and every
            // other name shares the main-network page.
            QuareRio.SELNOVEL.Help.HelpManager.Attach(this,
                cmdName.Equals("LANBETRO-GPN-CSV", StringComparison.OrdinalIgnoreCase)
                    ? "build-from-csv.html" : "build-main-network.html");
        }

        // --- Helpers ---
        private static int MeasureTextWidth(string text, Font f)
        {
            // Measures on one unbounded line. NoPrefix keeps an ampersand from being treated as a
            // mnemonic, and NoPadding drops the side padding, which the caller replaces with its
            // own 8 pixels.
            var size = TextRenderer.MeasureText(text, f, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            return size.Width;
        }

        /// <summary>
        /// Wraps text at word boundaries within the given width, never narrower than 20 pixels, and
        /// returns the wrapped height in pixels.
        /// </summary>
        private static Size MeasureHintSize(string text, Font f, int width)
        {
            return TextRenderer.MeasureText(text, f, new Size(Math.Max(20, width), int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Draws a filled title bar 26 units tall across the column, then advances the counter by
        /// 36, leaving a 10-unit gap below.
        /// </summary>
        private static void SectionHeaderBar(Panel body, Font fBold, Func<int, int> s, Func<int, int> left,
            int colX, ref int y, string title)
        {
            var bar = new Panel
            {
                Left = left(colX), Top = s(y), Width = s(418), Height = s(26),
                BackColor = Color.FromArgb(31, 78, 121)
            };
            bar.Controls.Add(new Label
            {
                Text = title, Font = fBold, ForeColor = Color.White,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter
            });
            body.Controls.Add(bar);
            y += 36;
        }

        /// <summary>
        /// Adds a title label and a one-pixel rule at y + 21 under it, then advances the counter by
        /// 26. The rule's height is not scaled.
        /// </summary>
        private static void SectionTitle(Panel body, Font fSec, Func<int, int> s, Func<int, int> left,
            int colX, ref int y, string title)
        {
            body.Controls.Add(new Label
            {
                Text = title, Font = fSec, ForeColor = Color.FromArgb(31, 78, 121),
                Left = left(colX), Top = s(y), AutoSize = true
            });
            body.Controls.Add(new Panel
            {
                Left = left(colX), Top = s(y + 26 - 5), Width = s(418), Height = 1,
                BackColor = Color.FromArgb(31, 78, 121)
            });
            y += 26;
        }

        /// <summary>
        /// DropDownList lets the user pick only supplied items, which are displayed by their
        /// ToString text. The row advances 34 units.
        /// </summary>
        private static ComboBox AddCombo<T>(Panel body, Font fNormal, Func<int, int> s, Func<int, int> left,
            Func<int, int> lblX, Func<int, int> lwLeft, Func<int, int> rightEdge, Func<int, int> valW,
            int colX, ref int y, string lbl, List<T> items)
        {
            body.Controls.Add(new Label
            {
                Text = lbl, Font = fNormal, ForeColor = Color.FromArgb(30, 30, 30),
                Left = left(colX), Top = s(y) + 3, Width = lwLeft(colX), Height = s(20), AutoSize = false
            });
            var combo = new ComboBox
            {
                Left = lblX(colX), Top = s(y), Width = valW(colX), Height = s(24),
                DropDownStyle = ComboBoxStyle.DropDownList, Font = fNormal, FlatStyle = FlatStyle.System
            };
            foreach (T item in items)
                combo.Items.Add(item);
            if (combo.Items.Count > 0)
                combo.SelectedIndex = 0;
            body.Controls.Add(combo);
            y += 34;
            return combo;
        }

        /// <summary>
        /// This helper is an instance method because it reads sc to convert the hint height back
        /// into counter units.
        /// </summary>
        private NumericUpDown AddNum(Panel body, Font fNormal, Font fSmall, Func<int, int> s, Func<int, int> left,
            Func<int, int> lblX, Func<int, int> lwLeft, Func<int, int> rightEdge, Func<int, int> valW,
            int colX, ref int y, string lbl, decimal min, decimal max, int decimals, decimal increment,
            decimal value, string hint)
        {
            body.Controls.Add(new Label
            {
                Text = lbl, Font = fNormal, ForeColor = Color.FromArgb(30, 30, 30),
                Left = left(colX), Top = s(y) + 3, Width = lwLeft(colX), Height = s(20), AutoSize = false
            });
            int numX = lblX(colX);
            // The spinner has a fixed width of 100 units whatever the column width; any hint goes
            // to its right.
            int numW = s(100);
            // The initializer sets Minimum and Maximum before Value. NumericUpDown rejects a Value
            // outside its range, so a default like 500 set while the maximum is still 100 would
            // throw. Every value passed must lie within min and max.
            var num = new NumericUpDown
            {
                Left = numX, Top = s(y), Width = numW, Height = s(26),
                Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = increment, Value = value,
                Font = fNormal
            };
            num.TextAlign = HorizontalAlignment.Center;
            body.Controls.Add(num);
            int rowH = 34;
            if (!string.IsNullOrEmpty(hint))
            {
                int hintX = numX + numW + s(10);
                // The hint fills the rest of the column but never drops below 60 units, even if
                // that overruns the edge.
                int hintW = Math.Max(s(60), rightEdge(colX) - hintX);
                Size hintSz = MeasureHintSize(hint, fSmall, hintW);
                body.Controls.Add(new Label
                {
                    Text = hint, Font = fSmall, ForeColor = Color.FromArgb(140, 140, 150),
                    Left = hintX, Top = s(y) + (s(26) - hintSz.Height) / 2,
                    Width = hintW, Height = hintSz.Height, AutoSize = false
                });
                // The row grows when a wrapped hint is taller than the default. Example: a
                // 40-pixel hint at sc = 1 gives 46, which beats 34.
                int hintRows = (int)Math.Ceiling(hintSz.Height / sc) + 6;
                rowH = Math.Max(34, hintRows);
            }
            y += rowH;
            return num;
        }

        /// <summary>
        /// Set once in the constructor and read by AddNum to turn pixel heights back into layout
        /// units.
        /// </summary>
        private readonly float sc;

        /// <summary>
        /// These are declared null-forgiving because the constructor assigns each one before any
        /// event handler can read it.
        /// </summary>
        private RadioButton rbCustom = null!;
        private RadioButton rbNwc = null!;
        private Button btnStandardAction = null!;

        private NumericUpDown numPVRange = null!;
        private CheckBox chkSplitPV = null!;
        private NumericUpDown numPortionGap = null!;
        private TextBox txtNetworkName = null!;
        private ComboBox cboSurface = null!;
        private ComboBox cboPartsList = null!;
        private NumericUpDown numSumpDepthCm = null!;
        private ComboBox cboAlnStyle = null!;
        private ComboBox cboAlnLabel = null!;
        private ComboBox cboProfStyle = null!;
        private ComboBox cboProfLabel = null!;
        private ComboBox cboPVStyle = null!;
        private ComboBox cboPVBandSet = null!;
        private RadioButton rbHigh = null!;

        private NumericUpDown numClear = null!;
        private NumericUpDown numColGap = null!;

        /// <summary>
        /// Custom wins if checked; otherwise NWC, else MODON. The radio group keeps exactly one of
        /// the three checked.
        /// </summary>
        private SpecStandard CurrentStandard()
        {
            if (rbCustom.Checked) return SpecStandard.Custom;
            return rbNwc.Checked ? SpecStandard.NWC : SpecStandard.MODON;
        }

        private void UpdateStandardButton()
        {
            // Custom edits the local rule set, while the other standards open a reference
            // document. The click handler makes the same split through CurrentStandard.
            btnStandardAction.Text = rbCustom.Checked ? "Edit Custom Standard" : "View Reference";
        }
    }
}
