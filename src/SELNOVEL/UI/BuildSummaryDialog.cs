/*
 * Builds a fixed-size summary window for one BuildSummaryReport: a colored header, a status line,
 * four metric cards, a scrollable list of warnings and errors, a final-status banner and a footer
 * with copy and close buttons. Every position and size is written on one 720-wide design grid and
 * passed through S, so the whole layout scales together with screen DPI. Colors follow the report:
 * red when there are fatal errors, otherwise orange for warnings, otherwise green. Copy puts the
 * report's plain-text form on the clipboard, which is laid out differently from the on-screen
 * text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuareRio.SELNOVEL.UI;

public sealed class BuildSummaryDialog : QuareRioThemedForm
{
    public BuildSummaryDialog(BuildSummaryReport report)
    {
        // Scale is the desktop's horizontal DPI relative to 96, multiplied by 0.75. At 96 DPI it
        // is 0.75, so the 720-unit width becomes 540 pixels. At 144 DPI it is 1.125, and the width
        // becomes 810.
        float scale;
        using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            scale = graphics.DpiX / 96f * 0.75f;

        Color blue = Color.FromArgb(31, 78, 121);
        Color green = Color.FromArgb(31, 133, 89);
        Color orange = Color.FromArgb(190, 122, 20);
        Color red = Color.FromArgb(180, 55, 55);
        // Fatal errors outrank warnings, so a report that has both gets red.
        Color statusColor = report.HasFatalErrors ? red : report.HasWarnings ? orange : green;

        // Font sizes are given in points and are not run through S, so the 0.75 factor shrinks the
        // boxes but not the text.
        Font body = new("Segoe UI", 9F);
        Font label = new("Segoe UI", 9F, FontStyle.Bold);
        Font title = new("Segoe UI", 15F, FontStyle.Bold);
        Font metric = new("Segoe UI", 16F, FontStyle.Bold);
        Font small = new("Segoe UI", 7.5F, FontStyle.Italic);

        // Turned off because S already applies the DPI factor; automatic form scaling on top of it
        // would scale the layout twice.
        AutoScaleMode = AutoScaleMode.None;
        Text = "LANBETRO-GPN | Quality Assurance / Build Summary";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = body;

        // Converts a design-grid value to pixels, rounded to the nearest integer: with scale 0.75,
        // S(80) = 60 and S(684) = 513.
        int S(int value) => (int)Math.Round(value * scale);

        Panel header = new()
        {
            Left = 0,
            Top = 0,
            Width = S(720),
            Height = S(80),
            BackColor = blue
        };

        Label headerTitle = new()
        {
            Text = "QUALITY ASSURANCE",
            Font = title,
            ForeColor = Color.White,
            Left = S(18),
            Top = S(6),
            Width = S(684),
            Height = S(30),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft
        };

        Label headerSub = new()
        {
            Text = "Network Build Summary",
            Font = body,
            ForeColor = Color.White,
            Left = S(20),
            Top = S(38),
            Width = S(680),
            Height = S(22),
            AutoSize = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft
        };

        header.Controls.Add(headerTitle);
        header.Controls.Add(headerSub);
        Controls.Add(header);

        // The text only tells fatal errors apart; a report with warnings alone still reads
        // SUCCESS, shown in orange.
        Label successLabel = new()
        {
            Text = report.HasFatalErrors ? "COMPLETED WITH ERRORS" : "SUCCESS",
            Font = label,
            ForeColor = statusColor,
            Left = S(18),
            Top = S(88),
            AutoSize = true
        };

        Controls.Add(successLabel);
        // The divider height is a literal 1, not S(1), so it stays one pixel thick at any scale.
        Controls.Add(new Panel { Left = S(18), Top = S(111), Width = S(684), Height = 1, BackColor = statusColor });

        // Adds one card at design x. The calls below place cards at 18, 188, 358 and 528, each 158
        // wide, which leaves 12-unit gaps. The last card ends at 686, inside the 702 right edge
        // used by the other rows.
        void AddMetric(string labelText, string value, int x)
        {
            Panel card = new()
            {
                Left = S(x),
                Top = S(124),
                Width = S(158),
                Height = S(66),
                BackColor = Color.FromArgb(247, 249, 250)
            };

            Label v = new()
            {
                Text = value,
                Font = metric,
                ForeColor = blue,
                Left = S(10),
                Top = S(7),
                Width = S(138),
                Height = S(30),
                TextAlign = ContentAlignment.MiddleCenter
            };

            Label l = new()
            {
                Text = labelText,
                Font = small,
                ForeColor = Color.FromArgb(105, 105, 115),
                Left = S(10),
                Top = S(40),
                Width = S(138),
                Height = S(18),
                TextAlign = ContentAlignment.MiddleCenter
            };

            card.Controls.Add(v);
            card.Controls.Add(l);
            Controls.Add(card);
        }

        AddMetric("PIPES", report.TotalPipesCreated.ToString(), 18);
        AddMetric("MANHOLES", report.TotalManholesCreated.ToString(), 188);
        AddMetric("PROFILES", report.TotalProfilesCreated.ToString(), 358);
        AddMetric("STANDARD", report.SelectedStandard.ToString(), 528);

        // The count and color come from the warnings list only; fatal errors are listed in the box
        // below but are not counted here.
        Label warningsLabel = new()
        {
            Text = $"WARNINGS ({report.Warnings.Count})",
            Font = label,
            ForeColor = report.HasWarnings ? orange : green,
            Left = S(18),
            Top = S(206),
            AutoSize = true
        };

        Controls.Add(warningsLabel);
        Controls.Add(new Panel
        {
            Left = S(18),
            Top = S(229),
            Width = S(684),
            Height = 1,
            BackColor = report.HasWarnings ? orange : green
        });

        RichTextBox details = new()
        {
            Left = S(18),
            Top = S(240),
            Width = S(684),
            Height = S(245),
            ReadOnly = true,
            BackColor = Color.FromArgb(250, 250, 251),
            BorderStyle = BorderStyle.FixedSingle,
            Font = body,
            DetectUrls = false,
            WordWrap = true,
            ScrollBars = RichTextBoxScrollBars.Vertical
        };

        // A report with no warnings or errors gets a fixed message instead of an empty box.
        if (!report.HasWarnings && !report.HasFatalErrors)
        {
            details.Text = "No skipped or failed items were reported. The generated network is complete.";
        }
        else
        {
            // Each warning is numbered from 1 and followed by a blank line. Errors get their own
            // heading and a numbering that restarts at 1.
            var sb = new System.Text.StringBuilder();

            for (int i = 0; i < report.Warnings.Count; i++)
            {
                sb.AppendLine($"{i + 1}. {report.Warnings[i]}");
                sb.AppendLine();
            }

            if (report.HasFatalErrors)
            {
                sb.AppendLine("ERRORS THAT PREVENTED COMPLETION");
                sb.AppendLine();

                for (int i = 0; i < report.FatalErrors.Count; i++)
                {
                    sb.AppendLine($"{i + 1}. {report.FatalErrors[i]}");
                    sb.AppendLine();
                }
            }

            // TrimEnd drops the trailing blank lines, so the box does not end in empty space.
            details.Text = sb.ToString().TrimEnd();
        }

        Controls.Add(details);

        // This is the banner under the list: a 6-unit stripe in the status color on the left, then
        // the report's FinalStatus text, whose two lines fit the 44-unit-high label.
        Panel status = new()
        {
            Left = S(18),
            Top = S(497),
            Width = S(684),
            Height = S(64),
            BackColor = Color.FromArgb(247, 248, 250)
        };

        status.Controls.Add(new Panel
        {
            Left = 0,
            Top = 0,
            Width = S(6),
            Height = S(64),
            BackColor = statusColor
        });

        status.Controls.Add(new Label
        {
            Text = report.FinalStatus,
            Font = label,
            ForeColor = Color.FromArgb(35, 35, 40),
            Left = S(18),
            Top = S(12),
            Width = S(642),
            Height = S(44)
        });

        Controls.Add(status);

        // The footer starts at 575 and is 72 high, so it ends at 647, the client height set below.
        Panel footer = new()
        {
            Left = 0,
            Top = S(575),
            Width = S(720),
            Height = S(72),
            BackColor = Color.FromArgb(245, 246, 248)
        };

        Button copy = new()
        {
            Text = "Copy Report",
            Left = S(468),
            Top = S(9),
            Width = S(112),
            Height = S(36),
            BackColor = Color.FromArgb(31, 78, 121),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = body,
            Cursor = Cursors.Hand
        };
        copy.FlatAppearance.BorderColor = Color.FromArgb(175, 175, 180);

        Button close = new()
        {
            Text = "Close",
            Left = S(590),
            Top = S(9),
            Width = S(112),
            Height = S(36),
            BackColor = blue,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = label,
            Cursor = Cursors.Hand
        };
        close.FlatAppearance.BorderSize = 0;

        // The clipboard gets ToPlainText rather than the box's text, so the copy also carries the
        // counts, the standard and the final status.
        copy.Click += (_, _) => Clipboard.SetText(report.ToPlainText());
        // Setting DialogResult before Close lets a caller that opens this with ShowDialog receive
        // OK.
        close.Click += (_, _) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };

        footer.Controls.AddRange(new Control[] { copy, close });
        footer.Controls.Add(new Label
        {
            Text = "QuareRio | Engineering QA record",
            Font = small,
            ForeColor = Color.FromArgb(145, 145, 155),
            Left = S(12),
            Top = S(49),
            AutoSize = true
        });

        Controls.Add(footer);
        // Enter and Escape both act as the Close button.
        AcceptButton = close;
        CancelButton = close;
        ClientSize = new Size(S(720), S(647));
        Help.HelpManager.Attach(this, "build-main-network.html");
    }
}
