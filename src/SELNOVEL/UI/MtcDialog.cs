/*
 * Builds a fixed-size modal confirmation dialog. It shows how many text objects, circle centers
 * and block insertion points were found, then lets the user go ahead or cancel. The constructor
 * only lays out controls. The caller reads DialogResult after showing the dialog: OK comes from
 * the Move Text button or Enter, and Cancel from the Cancel button or Escape. Each position and
 * size is written for a 96 DPI layout and passes through the local S helper, so all scaling
 * happens in one place.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using QuareRio.SELNOVEL.Help;

namespace QuareRio.SELNOVEL.UI
{
    internal sealed class MtcDialog : QuareRioThemedForm
    {
        internal MtcDialog(int textCount, int circleCount, int blockCount)
        {
            // DPI below 96 is treated as 96, and the result is then shrunk by 0.9. At 144 DPI this
            // gives 1.5 × 0.9 = 1.35, and at 96 DPI it gives 0.9.
            var scale = Math.Max(DeviceDpi, 96) / 96f * 0.9f;
            var blue = Color.FromArgb(31, 78, 121);
            var normal = new Font("Segoe UI", 10f);
            var bold = new Font("Segoe UI", 10f, FontStyle.Bold);
            var title = new Font("Segoe UI", 16f, FontStyle.Bold);
            var small = new Font("Segoe UI", 8f, FontStyle.Italic);
            // Many labels and buttons share these fonts, so they are disposed together only when
            // the form itself is disposed.
            Disposed += (s, e) => { normal.Dispose(); bold.Dispose(); title.Dispose(); small.Dispose(); };

            // Automatic scaling is turned off because S already applies the DPI factor. Leaving it
            // on would scale the layout a second time.
            AutoScaleMode = AutoScaleMode.None;

            Text = "LANBETRO-MTC | QuareRio | Where Tools Meet Logic";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = normal;

            var header = new Panel
            {
                Left = 0,
                Top = 0,
                Width = S(600),
                Height = S(78),
                BackColor = blue
            };

            header.Controls.Add(new Label
            {
                Text = "LANBETRO-MTC",
                Font = title,
                ForeColor = Color.White,
                Left = S(20),
                Top = S(10),
                AutoSize = true
            });

            header.Controls.Add(new Label
            {
                Text = "Move Text to Unique Circle / Block Centers",
                Font = normal,
                ForeColor = Color.White,
                Left = S(22),
                Top = S(49),
                AutoSize = true
            });

            Controls.Add(header);

            Controls.Add(new Label
            {
                Text = "OBJECTS FOUND",
                Font = bold,
                ForeColor = blue,
                Left = S(22),
                Top = S(96),
                AutoSize = true
            });

            Controls.Add(new Panel
            {
                Left = S(22),
                Top = S(122),
                Width = S(556),
                Height = 1,
                BackColor = blue
            });

            // Each row's top is an unscaled 96 DPI coordinate that AddRow scales itself. The rows
            // sit 36 units apart.
            AddRow("TEXT / MTEXT", textCount, 138);
            AddRow("Circle centers", circleCount, 174);
            AddRow("Block insertion points", blockCount, 210);

            Controls.Add(new Label
            {
                Text = "Circle centers are assigned first. When they are used, " +
                       "remaining texts are assigned to the nearest available " +
                       "block insertion points in the same layout.",
                Left = S(22),
                Top = S(254),
                Width = S(556),
                Height = S(52),
                ForeColor = Color.FromArgb(70, 70, 75),
                Font = normal
            });

            var footer = new Panel
            {
                Left = 0,
                Top = S(324),
                Width = S(600),
                Height = S(96),
                BackColor = Color.FromArgb(245, 246, 248)
            };

            var okButton = new Button
            {
                Text = "Move Text",
                Left = S(308),
                Top = S(14),
                Width = S(156),
                Height = S(44),
                BackColor = blue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = bold,
                Cursor = Cursors.Hand
            };

            okButton.FlatAppearance.BorderSize = 0;

            var cancelButton = new Button
            {
                Text = "Cancel",
                Left = S(476),
                Top = S(14),
                Width = S(102),
                Height = S(44),
                BackColor = Color.FromArgb(31, 78, 121),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = normal,
                Cursor = Cursors.Hand
            };

            cancelButton.FlatAppearance.BorderColor =
                Color.FromArgb(175, 175, 180);

            // The DialogResult set here is the value the caller gets back from ShowDialog.
            okButton.Click += (_, __) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };

            cancelButton.Click += (_, __) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            footer.Controls.Add(okButton);
            footer.Controls.Add(cancelButton);

            footer.Controls.Add(new Label
            {
                Text = "QuareRio by Jordan Ellis | Where Tools Meet Logic",
                Font = small,
                ForeColor = Color.FromArgb(145, 145, 155),
                Left = S(18),
                Top = S(70),
                AutoSize = true
            });

            Controls.Add(footer);

            // These map Enter and Escape to the same click handlers as the two buttons, so
            // keyboard and mouse give identical results.
            AcceptButton = okButton;
            CancelButton = cancelButton;

            // 420 matches the footer's bottom edge (324 + 96), so the footer fills the rest of the
            // client area. At a scale of 1.35, the client area is 810 × 567.
            ClientSize = new Size(S(600), S(420));

            Help.HelpManager.Attach(this, "center-manhole.html");

            // This return ends the constructor's work. The local functions below can still be
            // called from earlier lines, because C# local functions are visible throughout their
            // enclosing block.
            return;

            // Rounds to the nearest pixel. At a scale of 0.9, S(49) gives 44.1, which rounds to
            // 44, and S(600) gives 540.
            int S(int value) => (int)Math.Round(value * scale);

            // The label sits 3 units below the given top, and the right-aligned bold count sits at
            // the top itself. Both are 30 units tall, which helps line up the text of the two
            // columns.
            void AddRow(string label, int count, int top)
            {
                Controls.Add(new Label
                {
                    Text = label,
                    Left = S(42),
                    Top = S(top + 3),
                    Width = S(360),
                    Height = S(30),
                    Font = normal
                });

                Controls.Add(new Label
                {
                    Text = count.ToString(),
                    Left = S(470),
                    Top = S(top),
                    Width = S(86),
                    Height = S(30),
                    TextAlign = ContentAlignment.MiddleRight,
                    Font = bold,
                    ForeColor = blue
                });
            }
        }
    }
}
