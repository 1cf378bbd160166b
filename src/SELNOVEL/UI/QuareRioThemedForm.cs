using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuareRio.SELNOVEL.UI;

/// <summary>
/// Base of the add-in's dialogs. DeviceDpi is the desktop DPI, read as the other dialogs read it,
/// so it is there on WinForms builds that lack Control.DeviceDpi.
/// </summary>
public class QuareRioThemedForm : Form
{
    public new int DeviceDpi
    {
        get
        {
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero)) return (int)Math.Round(graphics.DpiX);
        }
    }
}
