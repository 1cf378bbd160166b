/*
 * Shows the outcome of a lateral build as a one-time snapshot of a report. The constructor reads
 * the report once and does not refresh the dialog later. The layout is a single-column table with
 * four rows: a colored header whose status line depends on the report's error and warning flags, a
 * text summary of counts, a read-only grid with one row per report message, and a footer holding
 * the close button. Only the grid row is sized by percentage, so it is the only part that grows or
 * shrinks when the form is resized.
 */
using System.Drawing;
using System.Windows.Forms;
using QuareRio.SELNOVEL.Laterals.Building;

namespace QuareRio.SELNOVEL.Laterals.UI
{
    internal sealed class LateralBuildSummaryDialog : QuareRio.SELNOVEL.UI.QuareRioThemedForm
    {
        internal LateralBuildSummaryDialog(LateralBuildReport report)
        {
            // This one color is shared by the header, the grid column headers and the close
            // button, so changing it here restyles all three.
            var blue = Color.FromArgb(31, 78, 121);

            Text = "LANBETRO-GPN | QuareRio | Where Tools Meet Logic";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(820, 580);
            MinimumSize = new Size(700, 480);
            // Pixel sizes in this constructor assume a 96 DPI display; with Dpi scaling the form
            // enlarges them on higher-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The header, summary and footer rows have fixed heights of 92, 110 and 96 pixels, 298
            // in total. The 100 percent row gets whatever client height is left.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            Controls.Add(root);

            // Errors take precedence over warnings, so a report that has both shows the error
            // text.
            var status = report.HasErrors
                ? "Network laterals completed with errors. Review the summary."
                : report.HasWarnings
                    ? "Network laterals created successfully with warnings."
                    : "Network laterals created successfully.";

            var header = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = blue,
            };
            header.Controls.Add(new Label
            {
                Text = "LANBETRO-GPN",
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.White,
                Left = 20,
                Top = 9,
                AutoSize = true,
            });
            header.Controls.Add(new Label
            {
                Text = status,
                Font = new Font("Segoe UI", 10F),
                ForeColor = Color.White,
                Left = 22,
                Top = 56,
                AutoSize = true,
                AutoEllipsis = true,
            });
            root.Controls.Add(header, 0, 0);

            // A single label holds the summary, and the embedded CRLF pairs split it into three
            // lines.
            var summary = new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(14, 12, 8, 8),
                Text =
                    "Target Network: " + report.NetworkName + "\r\n" +
                    "Structures Created: " + report.StructuresCreated +
                    "    Reused: " + report.StructuresReused + "\r\n" +
                    "Pipes Created: " + report.PipesCreated +
                    "    Connected at Both Ends: " + report.PipesConnectedAtBothEnds,
            };
            root.Controls.Add(summary, 0, 1);

            var grid = new DataGridView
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
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                EnableHeadersVisualStyles = false,
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = blue;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // The order of these columns must match the order of the values passed to Rows.Add
            // below.
            grid.Columns.Add("Level", "Level");
            grid.Columns.Add("Item", "Item");
            grid.Columns.Add("Message", "Message");

            foreach (var message in report.Messages)
            {
                // Rows.Add returns the new row's index, which is used to color that row. Any
                // message that is not an error is shown as WARNING.
                var row = grid.Rows.Add(message.IsError ? "ERROR" : "WARNING", message.Item, message.Message);
                grid.Rows[row].DefaultCellStyle.ForeColor = message.IsError ? Color.DarkRed : Color.DarkGoldenrod;
            }

            root.Controls.Add(grid, 0, 2);

            var footer = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = Color.FromArgb(245, 246, 248),
            };

            var close = new Button
            {
                Text = "Close",
                Width = 110,
                Height = 44,
                DialogResult = DialogResult.OK,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = blue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            };
            close.FlatAppearance.BorderSize = 0;
            // This is only the starting position; the footer resize handler below recomputes Left.
            close.Left = 680;
            close.Top = 14;
            // The button's DialogResult already closes a modal dialog; this handler also closes
            // the form when it is shown modelessly.
            close.Click += (_, __) => Close();
            footer.Controls.Add(new Label
            {
                Text = "QuareRio by Sam Porter | Where Tools Meet Logic",
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.FromArgb(145, 145, 155),
                Left = 18,
                Top = 70,
                AutoSize = true,
            });
            footer.Controls.Add(close);
            // Keeps the button 14 pixels from the footer's right edge. For example, an
            // 804-pixel-wide footer gives 804 - 110 - 14 = 680.
            footer.Resize += (_, __) => close.Left = footer.ClientSize.Width - close.Width - 14;
            root.Controls.Add(footer, 0, 3);

            // Enter and Escape both trigger the close button, so ShowDialog returns OK whichever
            // way the user dismisses the dialog.
            AcceptButton = close;
            CancelButton = close;
            // Connects this form to the help page named build-laterals.html through the help
            // manager.
            QuareRio.SELNOVEL.Help.HelpManager.Attach(this, "build-laterals.html");
        }
    }
}
