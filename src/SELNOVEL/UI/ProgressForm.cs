/*
 * Shows a fixed-size, always-on-top progress window with no title-bar buttons, so only code can
 * close it. The constructor lays out every control once, in pixels scaled to the screen DPI.
 * Afterwards the caller drives the window only through SetPhase, which sets the phase text, the
 * counter text and the whole-build bar and percentage together.
 */
using System.Windows.Forms;

namespace QuareRio.SELNOVEL.UI;

/// <summary>
/// Themed, non-blocking progress window shown while the Build Network
/// pipeline runs. Branded chrome matching the Network Builder, a phase label,
/// per-phase WORK counter ("Processing alignment 8 of 24"), and a WHOLE-BUILD
/// progress bar with percentage.
/// </summary>
public class ProgressForm : QuareRioThemedForm
{
    /// <summary>
    /// These four controls are the only ones SetPhase changes; the banner and footer labels stay
    /// fixed after construction.
    /// </summary>
    private readonly Label _lblPhase;
    private readonly Label _lblCounter;
    private readonly Label _lblPercent;
    private readonly ProgressBar _bar;

    public ProgressForm()
    {
        float dpi;
        // Reads the desktop's horizontal DPI from a screen Graphics, which is disposed as soon as
        // the value is read.
        using (var g = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero)) { dpi = g.DpiX; }
        // Layout numbers are 96-DPI design units shrunk by 0.75, so at 96 DPI P(420) is 315
        // pixels, and at 192 DPI it is 630.
        float sc = dpi / 96.0f * 0.75f;
        int P(int v) => (int)System.Math.Round(v * sc);

        var fBase = new System.Drawing.Font("Segoe UI", 9);
        var fBold = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold);
        var fTitle = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold);
        var fSmall = new System.Drawing.Font("Segoe UI", 9);
        var fFoot = new System.Drawing.Font("Segoe UI", 7.5f, System.Drawing.FontStyle.Italic);
        // The labels only reference these fonts without owning them, so the form frees all five
        // when it is disposed.
        Disposed += (s, e) => { fBase.Dispose(); fBold.Dispose(); fTitle.Dispose(); fSmall.Dispose(); fFoot.Dispose(); };

        // Sizes are already scaled by P, so WinForms auto-scaling is turned off to keep it from
        // scaling them a second time.
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        Text = "LANBETRO-GPN | Building...";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; MinimizeBox = false; ControlBox = false;
        ShowInTaskbar = false; TopMost = true;
        BackColor = System.Drawing.Color.White;
        Font = fBase;

        // Header banner
        var header = new Panel { Left = 0, Top = 0, Width = P(420), Height = P(76),
                                 BackColor = System.Drawing.Color.FromArgb(31, 78, 121) };
        header.Controls.Add(new Label { Text = "LANBETRO-GPN", Font = fTitle, ForeColor = System.Drawing.Color.White,
                                        Left = P(16), Top = P(6), Width = P(388), Height = P(30), AutoSize = false,
                                        TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
        header.Controls.Add(new Label { Text = "Building network, alignments & profiles...", Font = fSmall,
                                        ForeColor = System.Drawing.Color.White, Left = P(18), Top = P(38),
                                        Width = P(384), Height = P(22), AutoSize = false,
                                        AutoEllipsis = true,
                                        TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
        Controls.Add(header);

        _lblPhase = new Label { Text = "Starting...", Font = fBold, ForeColor = System.Drawing.Color.FromArgb(31, 78, 121),
                                Left = P(16), Top = P(92), Width = P(388), Height = P(20), AutoSize = false };
        Controls.Add(_lblPhase);

        _bar = new ProgressBar { Left = P(16), Top = P(116), Width = P(388), Height = P(22), Minimum = 0, Maximum = 100,
                                 Value = 0, Style = System.Windows.Forms.ProgressBarStyle.Continuous };
        Controls.Add(_bar);

        // The counter stops at 336 design units, short of the percent label, which starts at 354.
        _lblCounter = new Label { Text = "", Font = fFoot, ForeColor = System.Drawing.Color.FromArgb(140, 140, 150),
                                  Left = P(16), Top = P(142), Width = P(320), Height = P(18), AutoSize = false };
        Controls.Add(_lblCounter);

        // The percent label ends at 354 + 50 = 404, matching the bar's right edge of 16 + 388, so
        // its right-aligned text sits flush with the bar.
        _lblPercent = new Label { Text = "0%", Font = fBold, ForeColor = System.Drawing.Color.FromArgb(30, 30, 30),
                                  Left = P(354), Top = P(140), Width = P(50), Height = P(20), TextAlign = System.Drawing.ContentAlignment.MiddleRight, AutoSize = false };
        Controls.Add(_lblPercent);

        // Footer
        var foot = new Panel { Left = 0, Top = P(170), Width = P(420), Height = P(30),
                               BackColor = System.Drawing.Color.FromArgb(245, 246, 248) };
        foot.Controls.Add(new Label { Text = "QuareRio By Alex Sample | Where Tools Meet Logic", Font = fFoot,
                                      ForeColor = System.Drawing.Color.FromArgb(155, 155, 165), Left = P(12), Top = P(8), AutoSize = true });
        Controls.Add(foot);

        // The client height ends exactly at the footer's bottom edge, and the width matches the
        // banner and footer.
        ClientSize = new System.Drawing.Size(P(420), foot.Top + P(30));
        QuareRio.SELNOVEL.Help.HelpManager.Attach(this, "build-main-network.html");
    }

    /// <summary>Update the phase label, counter and the overall (whole-build) bar.</summary>
    public void SetPhase(string phaseText, int overallPercent, string counterText)
    {
        _lblPhase.Text = phaseText;
        _lblCounter.Text = counterText;
        // The value is clamped to the bar's 0–100 range because ProgressBar.Value rejects anything
        // outside Minimum..Maximum, so 130 shows as 100% and -5 as 0%.
        int p = System.Math.Max(0, System.Math.Min(100, overallPercent));
        _bar.Value = p;
        _lblPercent.Text = $"{p}%";
    }
}
