/*
 * Shows a fixed-size dialog for choosing the annotation mapping profile and the pipe-end distance,
 * and on OK returns them as a new PdeSettings. The saved profiles are loaded once, when the form
 * is built. The drop-down lists a default entry first, then each saved profile's name in load
 * order. This lets any list index above zero map back to the same loaded list.
 */
using System.Drawing;
using System.Windows.Forms;
using QuareRio.SELNOVEL.UI;

namespace QuareRio.AutoCAD;

/// <summary>
/// Extraction settings for LANBETRO-PDE and the drawing builds: the annotation mapping profile (the
/// default one or a saved one) and the distance within which a pipe end meets a manhole. OK sets
/// Settings.
/// </summary>
internal sealed class PdeSettingsForm:QuareRioThemedForm
{
    /// <summary>
    /// Assigned only by OK; after Cancel this form leaves it unset.
    /// </summary>
    public PdeSettings Settings { get; private set; }

    public PdeSettingsForm()
    {
        float dpi;
        using(var graphics=Graphics.FromHwnd(IntPtr.Zero))dpi=graphics.DpiX;
        // Same hand scaling as the other dialogs: 96-DPI units shrunk to three quarters.
        var scale=dpi/96f*0.75f;
        int P(int value)=>(int)Math.Round(value*scale);
        var blue=Color.FromArgb(31,78,121);
        var bold=new Font("Segoe UI",9f,FontStyle.Bold);
        AutoScaleMode=AutoScaleMode.None;
        Text="LANBETRO-PDE | QuareRio | Extraction Settings";
        FormBorderStyle=FormBorderStyle.FixedDialog;
        StartPosition=FormStartPosition.CenterScreen;
        MaximizeBox=MinimizeBox=ShowInTaskbar=false;
        BackColor=Color.White;
        Font=new Font("Segoe UI",9f);
        var banner=new Panel{Left=0,Top=0,Width=P(480),Height=P(72),BackColor=blue};
        banner.Controls.Add(new Label{Text="LANBETRO-PDE",Font=new Font("Segoe UI",15f,FontStyle.Bold),ForeColor=Color.White,Left=P(18),Top=P(8),AutoSize=true});
        banner.Controls.Add(new Label{Text="Extract the drawing's manholes and pipes",ForeColor=Color.White,Left=P(20),Top=P(44),AutoSize=true});
        Controls.Add(banner);

        Section("▌  ANNOTATION MAPPING",88);
        // Loaded once and kept for the OK handler, which picks from this list by index, not by
        // name.
        var saved=AnnotationMappingProfileStore.Load();
        var profile=new ComboBox{Left=P(18),Top=P(124),Width=P(444),DropDownStyle=ComboBoxStyle.DropDownList};
        profile.Items.Add("(Default mapping)");
        foreach(var item in saved)profile.Items.Add(item.ProfileName);
        // The default entry is preselected, so OK without a change gives a new default profile.
        profile.SelectedIndex=0;
        Controls.Add(profile);
        Section("▌  PIPE ENDS (DRAWING UNITS)",168);
        Controls.Add(new Label{Text="A pipe end meets a manhole within",Left=P(18),Top=P(208),AutoSize=true});
        // Starts at the PdeSettings default of 2.0 and stays within 0.01 to 1000, with two
        // decimals and steps of 0.5.
        var tolerance=new NumericUpDown{Left=P(352),Top=P(204),Width=P(110),Minimum=0.01m,Maximum=1000,DecimalPlaces=2,Increment=0.5m,Value=(decimal)new PdeSettings().EndTolerance};
        Controls.Add(tolerance);

        var footer=new Panel{Left=0,Top=P(252),Width=P(480),Height=P(56),BackColor=Color.FromArgb(245,246,248)};
        var ok=FooterButton("✓  OK",P(272));
        var cancel=FooterButton("Cancel",P(376));
        ok.FlatAppearance.BorderSize=0;
        cancel.FlatAppearance.BorderColor=Color.FromArgb(175,175,180);
        footer.Controls.AddRange([ok,cancel]);
        Controls.Add(footer);
        ok.Click+=(_,_)=>
        {
            // Index 0 is the default entry and gives a fresh AnnotationMappingProfile; any index i
            // above 0 gives saved[i-1], so the second saved name, at index 2, gives saved[1]. The
            // decimal tolerance is cast back to double.
            Settings=new PdeSettings{MappingProfile=profile.SelectedIndex>0?saved[profile.SelectedIndex-1]:new AnnotationMappingProfile(),EndTolerance=(double)tolerance.Value};
            DialogResult=DialogResult.OK;
            Close();
        };
        cancel.Click+=(_,_)=>{DialogResult=DialogResult.Cancel;Close();};
        // Enter presses OK and Esc presses Cancel.
        AcceptButton=ok;
        CancelButton=cancel;
        ClientSize=new Size(P(480),P(308));
        QuareRio.SELNOVEL.Help.HelpManager.Attach(this,"extraction-settings.html");

        void Section(string text,int top)
        {
            Controls.Add(new Label{Text=text,Font=bold,ForeColor=blue,Left=P(18),Top=P(top),AutoSize=true});
            Controls.Add(new Panel{Left=P(18),Top=P(top+23),Width=P(444),Height=1,BackColor=blue});
        }
        Button FooterButton(string text,int left)=>new(){Text=text,Left=left,Top=P(10),Width=P(92),Height=P(36),BackColor=blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=bold,Cursor=Cursors.Hand};
    }
}
