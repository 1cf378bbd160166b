/*
 * A fixed-layout WinForms dialog that shows one licence status, the Machine ID with a copy button,
 * and a box for pasting an activation code. Every position is written in 96-DPI units and passed
 * through the local scaling function P, and Windows Forms auto-scaling is turned off so the two do
 * not compound. Activate hands the pasted text to LicenseService.TryActivate, shows its message,
 * and on success rereads the status and redraws the status label. Describe builds the status text
 * as a sequence of lines, shared with the command-line output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QuareRio.SELNOVEL.Licensing;

namespace QuareRio.SELNOVEL.UI;

/// <summary>
/// Licence status, Machine ID, purchase note and offline activation, in the same branded chrome as
/// the workflow chooser (dark blue banner, ▌ section labels with rules, footer).
/// </summary>
internal sealed class LicenseDialog : QuareRioThemedForm
{
    private readonly Label _status;

    internal LicenseDialog(LicenseStatus status)
    {
        // The scale is the form's DPI over 96, never below 1, then reduced by 10%; at 144 DPI it
        // is 1.5 × 0.9 = 1.35, so P(540) gives 729 pixels, and at 96 DPI P(540) gives 486.
        float scale = Math.Max(DeviceDpi, 96) / 96f * 0.90f;
        int P(int v) => (int)Math.Round(v * scale);

        Color blue = Color.FromArgb(31, 78, 121);
        var fBase = new Font("Segoe UI", 9);
        var fBold = new Font("Segoe UI", 9, FontStyle.Bold);
        var fTitle = new Font("Segoe UI", 15, FontStyle.Bold);
        var fSmall = new Font("Segoe UI", 7.5f, FontStyle.Italic);

        // Turned off because every size below is already scaled by P.
        AutoScaleMode = AutoScaleMode.None;
        Text = "LANBETRO-GPN | QuareRio | License";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = fBase;

        var header = new Panel { Left = 0, Top = 0, Width = P(540), Height = P(72), BackColor = blue };
        header.Controls.Add(new Label { Text = "LANBETRO-GPN", Font = fTitle, ForeColor = Color.White, Left = P(18), Top = P(8), AutoSize = true });
        header.Controls.Add(new Label { Text = "License status and activation", Font = fBase, ForeColor = Color.White, Left = P(20), Top = P(44), AutoSize = true });
        Controls.Add(header);

        AddSection("▌  STATUS", 84, blue, fBold, P);
        // Kept as a field so ShowStatus can replace its text after activation; the height leaves
        // room for several status lines.
        _status = new Label { Left = P(18), Top = P(114), Width = P(504), Height = P(92), ForeColor = Color.FromArgb(30, 30, 35) };
        Controls.Add(_status);

        AddSection("▌  MACHINE ID", 212, blue, fBold, P);
        var machineId = new TextBox { Text = status.MachineId, ReadOnly = true, Left = P(18), Top = P(244), Width = P(380), Font = fBold };
        var bCopy = new Button { Text = "Copy", Left = P(410), Top = P(242), Width = P(112), Height = P(28), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        // Copies whatever the read-only box holds, which is the Machine ID from the status passed
        // in.
        bCopy.Click += (s, e) => Clipboard.SetText(machineId.Text);
        Controls.Add(machineId);
        Controls.Add(bCopy);
        Controls.Add(new Label
        {
            Text = "To purchase a license, send this Machine ID to QuareRio. You will receive an activation code for this machine; paste it below and press Activate.",
            Left = P(18), Top = P(278), Width = P(504), Height = P(40), ForeColor = Color.FromArgb(90, 90, 100)
        });

        AddSection("▌  ACTIVATION CODE", 324, blue, fBold, P);
        // Multiline, so a code may be pasted with line breaks; whitespace is stripped when the
        // code is evaluated.
        var code = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Left = P(18), Top = P(356), Width = P(504), Height = P(64) };
        Controls.Add(code);

        var footer = new Panel { Left = 0, Top = P(436), Width = P(540), Height = P(72), BackColor = Color.FromArgb(245, 246, 248) };
        var bActivate = new Button { Text = "✓  Activate", Left = P(296), Top = P(9), Width = P(126), Height = P(36),
                                     BackColor = blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = fBold, Cursor = Cursors.Hand };
        bActivate.FlatAppearance.BorderSize = 0;
        var bClose = new Button { Text = "Close", Left = P(430), Top = P(9), Width = P(92), Height = P(36),
                                  BackColor = blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = fBase, Cursor = Cursors.Hand };
        bClose.FlatAppearance.BorderColor = Color.FromArgb(175, 175, 180);

        bActivate.Click += (s, e) =>
        {
            bool ok = LicenseService.TryActivate(code.Text, out string message);
            MessageBox.Show(this, message, "QuareRio LANBETRO-GPN | License", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // The status is reread rather than built from the result, so the label shows what
            // LicenseService now reports; on failure the earlier status stays on screen.
            if (ok) ShowStatus(LicenseService.GetStatus());
        };
        // Close ends the dialog with Cancel, and CancelButton set below makes Escape do the same.
        bClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

        footer.Controls.AddRange(new Control[] { bActivate, bClose });
        footer.Controls.Add(new Label { Text = "QuareRio LANBETRO-GPN  ·  Press F1 for help", Font = fSmall,
                                        ForeColor = Color.FromArgb(145, 145, 155), Left = P(12), Top = P(49), AutoSize = true });
        Controls.Add(footer);

        CancelButton = bClose;
        // The client area matches the header width and the footer's bottom edge, 436 + 72 = 508
        // units, both scaled.
        ClientSize = new Size(P(540), P(508));
        ShowStatus(status);
        QuareRio.SELNOVEL.Help.HelpManager.Attach(this, "license.html");
    }

    /// <summary>
    /// The status lines shown in the dialog and written to the command line by LANBETRO-LICENSE.
    /// </summary>
    internal static IEnumerable<string> Describe(LicenseStatus status)
    {
        // Any kind not listed, InvalidActivation included, falls to the default arm.
        yield return "State: " + status.Kind switch
        {
            LicenseStateKind.TrialActive => "Trial active",
            LicenseStateKind.TrialExpired => "Trial expired",
            LicenseStateKind.Licensed => "Licensed",
            LicenseStateKind.Corrupt => "License state damaged",
            LicenseStateKind.ClockRollback => "System clock set back",
            _ => "Activation code refused"
        };
        if (!string.IsNullOrEmpty(status.LicenseType)) yield return "License type: " + status.LicenseType;
        // For an active trial the expiry value is shown as the trial's end; for any other state an
        // expiry is labelled "Expires" when Licensed and "Trial ended" otherwise.
        if (status.Kind == LicenseStateKind.TrialActive)
            yield return $"Trial time left: {status.TrialRemaining.Days} days {status.TrialRemaining.Hours} hours (ends {status.ExpiryDateUtc:yyyy-MM-dd HH:mm} UTC)";
        else if (status.ExpiryDateUtc.HasValue)
            yield return (status.Kind == LicenseStateKind.Licensed ? "Expires: " : "Trial ended: ") + status.ExpiryDateUtc.Value.ToString("yyyy-MM-dd HH:mm") + " UTC";
        // The Detail line is always yielded last, whatever its content.
        yield return status.Detail;
    }

    /// <summary>
    /// The lines are joined with the platform newline so the label shows them on separate lines.
    /// </summary>
    private void ShowStatus(LicenseStatus status) => _status.Text = string.Join(Environment.NewLine, Describe(status));

    private void AddSection(string text, int top, Color blue, Font bold, Func<int, int> p)
    {
        // The section label sits at the scaled top, and its rule is placed 23 units lower, beneath
        // the text.
        Controls.Add(new Label { Text = text, Font = bold, ForeColor = blue, Left = p(18), Top = p(top), AutoSize = true });
        // A height of 1 is not scaled, so the rule stays one pixel thick at any DPI.
        Controls.Add(new Panel { Left = p(18), Top = p(top + 23), Width = p(504), Height = 1, BackColor = blue });
    }
}
