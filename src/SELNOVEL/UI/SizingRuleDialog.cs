/*
 * Shows a fixed-layout dialog for the three numbers of one sizing rule, with every position and
 * size worked out by hand from the desktop DPI. The constructor builds a title banner, three
 * label-and-number rows through the local AddField, and a footer with OK and Cancel. OK copies the
 * three box values into a new SizingRule in Rule, sets DialogResult.OK and closes. Cancel closes
 * without setting Rule, so it stays null. Passing null picks the "Add" title and banner text and
 * starts all three boxes at 0; any other rule picks "Edit" and starts them at its values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuareRio.SELNOVEL.Help;
using QuareRio.SELNOVEL.Services;

namespace QuareRio.SELNOVEL.UI;

/// <summary>
/// Adds (rule null) or edits one sizing rule. OK gives a new SizingRule in Rule; the rule passed
/// in is never changed, and the caller validates the result.
/// </summary>
public sealed class SizingRuleDialog : QuareRioThemedForm
{
    public SizingRule? Rule { get; private set; }

    public SizingRuleDialog(SizingRule? rule)
    {
        float dpi;
        using (var graphics = Graphics.FromHwnd(IntPtr.Zero)) dpi = graphics.DpiX;
        // Same hand scaling as the custom standard editor: 96-DPI units shrunk to three quarters.
        float scale = dpi / 96f * 0.75f;
        // gm turns a 96-DPI layout unit into pixels. At 96 DPI the scale is 0.75, so gm(440) gives
        // 330; at 144 DPI the scale is 1.125, so gm(440) gives 495.
        int gm(int value) => (int)Math.Round(value * scale);

        var font = new Font("Segoe UI", 9f);
        var bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        var title = new Font("Segoe UI", 15f, FontStyle.Bold);
        var blue = Color.FromArgb(31, 78, 121);

        // Positions are already scaled by gm, so automatic scaling is turned off; with it on,
        // WinForms would rescale them from the font a second time.
        AutoScaleMode = AutoScaleMode.None;
        Text = "LANBETRO-GPN | " + (rule == null ? "Add Sizing Rule" : "Edit Sizing Rule");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        BackColor = Color.White;
        Font = font;

        var banner = new Panel { Left = 0, Top = 0, Width = gm(440), Height = gm(60), BackColor = blue };
        banner.Controls.Add(new Label
        {
            Text = rule == null ? "ADD SIZING RULE" : "EDIT SIZING RULE",
            Font = title,
            ForeColor = Color.White,
            Left = gm(16),
            Top = gm(12),
            AutoSize = true
        });
        Controls.Add(banner);

        // The rows start 44 units apart (80, 124, 168), so the third row ends above the footer at
        // 220.
        var from = AddField("Pipe Diameter From (mm)", 80, rule?.PipeDiameterFrom ?? 0);
        var to = AddField("Pipe Diameter To (mm)", 124, rule?.PipeDiameterTo ?? 0);
        var manhole = AddField("Manhole Diameter (mm)", 168, rule?.ManholeDiameter ?? 0);

        var footer = new Panel { Left = 0, Top = gm(220), Width = gm(440), Height = gm(56), BackColor = Color.FromArgb(245, 246, 248) };
        var btnOk = new Button
        {
            Text = "✓  OK",
            Left = gm(232),
            Top = gm(10),
            Width = gm(96),
            Height = gm(36),
            BackColor = blue,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = bold,
            Cursor = Cursors.Hand
        };
        btnOk.FlatAppearance.BorderSize = 0;
        var btnCancel = new Button
        {
            Text = "Cancel",
            Left = gm(336),
            Top = gm(10),
            Width = gm(88),
            Height = gm(36),
            BackColor = blue,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = bold,
            Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderColor = Color.FromArgb(175, 175, 180);
        footer.Controls.AddRange(new Control[] { btnOk, btnCancel });
        Controls.Add(footer);

        btnOk.Click += (_, _) =>
        {
            // The boxes hold decimal values limited to 0..100000, which are converted to double
            // here. Whether From is greater than To is not checked in this dialog.
            Rule = new SizingRule
            {
                PipeDiameterFrom = (double)from.Value,
                PipeDiameterTo = (double)to.Value,
                ManholeDiameter = (double)manhole.Value,
            };
            DialogResult = DialogResult.OK;
            Close();
        };
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        // With these set, Enter runs the OK handler and Esc runs the Cancel handler.
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        // The height of 276 units is the footer's top (220) plus its height (56), so the footer
        // sits at the bottom edge.
        ClientSize = new Size(gm(440), gm(276));
        HelpManager.Attach(this, "standards.html");

        // The label is placed 6 units below the top of its box. Minimum and Maximum are set before
        // Value in the initializer, so a starting value below 0 or above 100000 makes the Value
        // setter throw ArgumentOutOfRangeException.
        NumericUpDown AddField(string label, int top, double value)
        {
            Controls.Add(new Label { Text = label, Left = gm(16), Top = gm(top + 6), Width = gm(236), Height = gm(24), Font = bold, ForeColor = blue });
            var box = new NumericUpDown
            {
                Left = gm(256),
                Top = gm(top),
                Width = gm(168),
                Minimum = 0,
                Maximum = 100000,
                DecimalPlaces = 0,
                Value = (decimal)value
            };
            Controls.Add(box);
            return box;
        }
    }
}
