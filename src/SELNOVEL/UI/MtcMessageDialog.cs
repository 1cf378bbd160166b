/*
 * A modal, DPI-scaled message box with a blue title band, a body label and one OK button, shown
 * through AutoCAD's modal dialog call. Every size and position is a fixed pixel value passed
 * through one shared scale factor, and the form releases its fonts when it is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuareRio.SELNOVEL.UI;

internal sealed class MtcMessageDialog : QuareRioThemedForm
{
    private MtcMessageDialog(string heading, string message, bool isError)
    {
        // The scale factor is the monitor DPI relative to 96, never below 96, then shrunk by 0.90:
        // at 96 DPI it is 0.9, so the 580-pixel width becomes 522, and at 144 DPI it is 1.35, so
        // 580 becomes 783.
        float scale = Math.Max(DeviceDpi, 96) / 96f * 0.90f;
        Color blue = Color.FromArgb(31, 78, 121);
        Font bodyFont = new Font("Segoe UI", 10F);
        Font buttonFont = new Font("Segoe UI", 10F, FontStyle.Bold);
        Font titleFont = new Font("Segoe UI", 15F, FontStyle.Bold);
        // The form owns these three fonts, so they are released when the dialog is disposed, which
        // happens when Show's using block ends.
        Disposed += (s, e) => { bodyFont.Dispose(); buttonFont.Dispose(); titleFont.Dispose(); };

        // Automatic scaling is off because the layout is already scaled by hand through Scale, and
        // scaling it again would enlarge everything twice.
        AutoScaleMode = AutoScaleMode.None;
        Text = "LANBETRO-MTC | QuareRio";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = bodyFont;

        Panel header = new Panel
        {
            Left = 0,
            Top = 0,
            Width = Scale(580, scale),
            Height = Scale(68, scale),
            BackColor = blue
        };
        header.Controls.Add(new Label
        {
            Text = heading,
            Font = titleFont,
            ForeColor = Color.White,
            Left = Scale(22, scale),
            Top = Scale(18, scale),
            AutoSize = true
        });
        Controls.Add(header);

        Controls.Add(new Label
        {
            Text = message,
            Left = Scale(28, scale),
            Top = Scale(92, scale),
            Width = Scale(524, scale),
            Height = Scale(152, scale),
            Font = bodyFont,
            ForeColor = Color.FromArgb(35, 35, 35)
        });

        Button ok = new Button
        {
            Text = "OK",
            Left = Scale(442, scale),
            Top = Scale(258, scale),
            Width = Scale(110, scale),
            Height = Scale(42, scale),
            BackColor = Color.FromArgb(31, 78, 121),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = buttonFont
        };
        ok.FlatAppearance.BorderSize = 0;
        ok.Click += (_, _) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };
        Controls.Add(ok);
        // Pressing Enter triggers the OK click, which sets the result and closes the dialog.
        AcceptButton = ok;
        ClientSize = new Size(Scale(580, scale), Scale(322, scale));
    }

    internal static void Show(string heading, string message, bool isError = false)
    {
        using MtcMessageDialog dialog = new MtcMessageDialog(heading, message, isError);
        // AutoCAD's call blocks until the dialog closes, so disposal follows only after the user
        // dismisses it.
        Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog);
    }

    private static int Scale(int value, float scale) => (int)Math.Round(value * scale);
}
