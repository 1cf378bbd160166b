/*
 * Builds a fixed-size dialog that shows one AnnotationMappingProfile's fields, lets the user open,
 * save and delete named profiles through AnnotationMappingProfileStore, and hands the edited
 * profile back on OK. All controls are made in the constructor, and local functions share them.
 * Display copies a profile into the controls, and Read builds a fresh profile from them. ListSaved
 * refills the saved-profile list from the store, and Store guards the writes. The store is read
 * again on each open and each list refresh, so the list follows the file rather than a copy held
 * by the form.
 */
using System.Drawing;
using System.Windows.Forms;
using QuareRio.SELNOVEL.UI;

namespace QuareRio.AutoCAD;

/// <summary>
/// Edits an annotation mapping profile for LANBETRO-PDE-MANUAL and opens, saves and deletes the
/// saved profiles (AnnotationMappingProfileStore). OK sets Profile to the profile as edited.
/// </summary>
internal sealed class ManualMappingWizard:QuareRioThemedForm
{
    /// <summary>
    /// Set only by the OK button, to a profile built by Read from the controls at that moment;
    /// after Cancel it is not assigned here.
    /// </summary>
    public AnnotationMappingProfile Profile { get; private set; }

    public ManualMappingWizard()
    {
        float dpi;
        // The screen DPI is taken once, from a Graphics on the desktop window (handle zero), and
        // used for the whole layout.
        using(var graphics=Graphics.FromHwnd(IntPtr.Zero))dpi=graphics.DpiX;
        // Same hand scaling as the other dialogs: 96-DPI units shrunk to three quarters.
        var scale=dpi/96f*0.75f;
        // Turns a layout number into pixels: at 96 DPI the scale is 0.75, so P(640) is 480; at 144
        // DPI it is 1.125, so P(640) is 720.
        int P(int value)=>(int)Math.Round(value*scale);
        var blue=Color.FromArgb(31,78,121);
        var bold=new Font("Segoe UI",9f,FontStyle.Bold);
        // Automatic scaling is off because every position and size already passes through P.
        AutoScaleMode=AutoScaleMode.None;
        Text="LANBETRO-PDE | QuareRio | Manual Mapping";
        FormBorderStyle=FormBorderStyle.FixedDialog;
        StartPosition=FormStartPosition.CenterScreen;
        MaximizeBox=MinimizeBox=ShowInTaskbar=false;
        BackColor=Color.White;
        Font=new Font("Segoe UI",9f);
        var banner=new Panel{Left=0,Top=0,Width=P(640),Height=P(72),BackColor=blue};
        banner.Controls.Add(new Label{Text="MANUAL MAPPING",Font=new Font("Segoe UI",15f,FontStyle.Bold),ForeColor=Color.White,Left=P(18),Top=P(8),AutoSize=true});
        banner.Controls.Add(new Label{Text="How the selected annotations are read",ForeColor=Color.White,Left=P(20),Top=P(44),AutoSize=true});
        Controls.Add(banner);

        Section("▌  SAVED PROFILES",88);
        var saved=new ComboBox{Left=P(18),Top=P(124),Width=P(380),DropDownStyle=ComboBoxStyle.DropDownList};
        var open=SmallButton("Open",P(410),P(120));
        var delete=SmallButton("Delete",P(516),P(120));
        Controls.AddRange([saved,open,delete]);
        var name=Field("Profile name",0,164,new TextBox(),240);
        var save=SmallButton("Save",P(516),P(160));
        Controls.Add(save);
        var mode=Field("Read by",0,204,new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList});
        // The drop-downs hold the enum values themselves, so Display can select by value and Read
        // can cast SelectedItem straight back to the enum.
        mode.Items.AddRange(Enum.GetValues(typeof(AnnotationMappingMode)).Cast<object>().ToArray());
        var coordinates=Field("Position from",1,204,new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList});
        coordinates.Items.AddRange(Enum.GetValues(typeof(CoordinateMappingSource)).Cast<object>().ToArray());

        Section("▌  ANNOTATION TEXT",244);
        // Line numbers count from 1, as the footer note says, and the 1 to 50 range here is the
        // range Display clamps to.
        var nameLine=Field("Name line",0,280,new NumericUpDown{Minimum=1,Maximum=50});
        var nameLabel=Field("Name labels",1,280,new TextBox());
        var rimLine=Field("Rim line",0,312,new NumericUpDown{Minimum=1,Maximum=50});
        var rimLabel=Field("Rim labels",1,312,new TextBox());
        var invertLine=Field("Invert line",0,344,new NumericUpDown{Minimum=1,Maximum=50});
        var invertLabels=Field("Invert labels",1,344,new TextBox());
        var eastingLabel=Field("Easting labels",0,376,new TextBox());
        var northingLabel=Field("Northing labels",1,376,new TextBox());

        Section("▌  BLOCK ATTRIBUTE TAGS",416);
        var nameTag=Field("Name tags",0,452,new TextBox());
        var rimTag=Field("Rim tags",1,452,new TextBox());
        var invertTags=Field("Invert tags",0,484,new TextBox());
        var eastingTag=Field("Easting tags",1,484,new TextBox());
        var northingTag=Field("Northing tags",0,516,new TextBox());

        var footer=new Panel{Left=0,Top=P(560),Width=P(640),Height=P(56),BackColor=Color.FromArgb(245,246,248)};
        var ok=FooterButton("✓  OK",P(432));
        var cancel=FooterButton("Cancel",P(532));
        ok.FlatAppearance.BorderSize=0;
        cancel.FlatAppearance.BorderColor=Color.FromArgb(175,175,180);
        footer.Controls.AddRange([ok,cancel]);
        footer.Controls.Add(new Label{Text="Comma-separated alternatives; lines count from 1",Font=new Font("Segoe UI",7.5f,FontStyle.Italic),ForeColor=Color.FromArgb(145,145,155),Left=P(12),Top=P(20),AutoSize=true});
        Controls.Add(footer);

        // The form opens on a new default profile, and the saved list is filled with nothing
        // selected.
        Display(new AnnotationMappingProfile());
        ListSaved(null);
        // Open looks the selected name up in a fresh load of the store, ignoring case, and shows
        // the first match; with no match the controls are left as they are.
        open.Click+=(_,_)=>{if(AnnotationMappingProfileStore.Load().FirstOrDefault(x=>string.Equals(x.ProfileName,saved.SelectedItem as string,StringComparison.OrdinalIgnoreCase)) is {}found)Display(found);};
        // Save writes the profile as it stands in the controls, then refills the list and selects
        // its name so it can be opened or deleted next.
        save.Click+=(_,_)=>Store(()=>{var profile=Read();AnnotationMappingProfileStore.Save(profile);ListSaved(profile.ProfileName);});
        // Delete acts only when a name is selected, and afterwards the list is refilled with no
        // selection.
        delete.Click+=(_,_)=>Store(()=>{if(saved.SelectedItem is string selected){AnnotationMappingProfileStore.Delete(selected);ListSaved(null);}});
        ok.Click+=(_,_)=>{Profile=Read();DialogResult=DialogResult.OK;Close();};
        cancel.Click+=(_,_)=>{DialogResult=DialogResult.Cancel;Close();};
        // Enter presses OK and Esc presses Cancel.
        AcceptButton=ok;
        CancelButton=cancel;
        ClientSize=new Size(P(640),P(616));
        QuareRio.SELNOVEL.Help.HelpManager.Attach(this,"manual-mapping.html");

        void Display(AnnotationMappingProfile p)
        {
            name.Text=p.ProfileName;mode.SelectedItem=p.Mode;coordinates.SelectedItem=p.CoordinateSource;
            // A saved line number outside 1 to 50 is clamped before it reaches the NumericUpDown,
            // whose Value setter throws outside Minimum and Maximum; for example, a NameLine of 0
            // shows as 1 and one of 80 shows as 50.
            nameLine.Value=Math.Max(1,Math.Min(50,p.NameLine));rimLine.Value=Math.Max(1,Math.Min(50,p.RimLine));invertLine.Value=Math.Max(1,Math.Min(50,p.InvertLine));
            nameLabel.Text=p.NameLabel;rimLabel.Text=p.RimLabel;invertLabels.Text=p.InvertLabels;eastingLabel.Text=p.EastingLabel;northingLabel.Text=p.NorthingLabel;
            nameTag.Text=p.AttributeNameTag;rimTag.Text=p.AttributeRimTag;invertTags.Text=p.AttributeInvertTags;eastingTag.Text=p.AttributeEastingTag;northingTag.Text=p.AttributeNorthingTag;
        }
        // Builds a new profile on each call, with the name trimmed and the label and tag texts
        // taken as typed; the mode and position casts need each drop-down to have a selected
        // value.
        AnnotationMappingProfile Read()=>new()
        {
            ProfileName=name.Text.Trim(),Mode=(AnnotationMappingMode)mode.SelectedItem,CoordinateSource=(CoordinateMappingSource)coordinates.SelectedItem,
            NameLine=(int)nameLine.Value,RimLine=(int)rimLine.Value,InvertLine=(int)invertLine.Value,
            NameLabel=nameLabel.Text,RimLabel=rimLabel.Text,InvertLabels=invertLabels.Text,EastingLabel=eastingLabel.Text,NorthingLabel=northingLabel.Text,
            AttributeNameTag=nameTag.Text,AttributeRimTag=rimTag.Text,AttributeInvertTags=invertTags.Text,AttributeEastingTag=eastingTag.Text,AttributeNorthingTag=northingTag.Text
        };
        // A failed save or delete, such as over a saved-profiles file that cannot be read, leaves
        // the file as it is and shows the reason.
        void Store(Action change)
        {
            // Both Save and Delete run through here, so a store error that is thrown ends as a
            // warning naming the store's file path, and the dialog stays open.
            try{change();}
            catch(Exception error){MessageBox.Show(this,"The saved profiles were not changed:\n"+error.Message+"\n"+AnnotationMappingProfileStore.FilePath,"LANBETRO-PDE",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        }
        void ListSaved(string? select)
        {
            saved.Items.Clear();
            foreach(var p in AnnotationMappingProfileStore.Load())saved.Items.Add(p.ProfileName);
            // Selects the list entry equal to the given name, ignoring case; a null or unmatched
            // name leaves nothing selected.
            saved.SelectedItem=saved.Items.Cast<string>().FirstOrDefault(x=>string.Equals(x,select,StringComparison.OrdinalIgnoreCase));
        }
        // Places a caption and its control on one row of a two-column grid: column 0 puts the
        // caption at 18 and the control at 158, and column 1 shifts both by 312, to 330 and 470;
        // the caption sits 4 units lower so its text lines up with the control's.
        T Field<T>(string caption,int column,int top,T control,int width=152)where T:Control
        {
            Controls.Add(new Label{Text=caption,Font=bold,ForeColor=blue,Left=P(18+column*312),Top=P(top+4),Width=P(140),Height=P(22)});
            control.Left=P(158+column*312);control.Top=P(top);control.Width=P(width);
            Controls.Add(control);
            return control;
        }
        // Draws a blue section caption with a one-pixel rule 23 units below it; the rule is 604
        // units wide, so it ends at 622 of the 640-unit form.
        void Section(string text,int top)
        {
            Controls.Add(new Label{Text=text,Font=bold,ForeColor=blue,Left=P(18),Top=P(top),AutoSize=true});
            Controls.Add(new Panel{Left=P(18),Top=P(top+23),Width=P(604),Height=1,BackColor=blue});
        }
        // Takes left and top already in pixels, unlike Field and Section, which scale their own
        // arguments.
        Button SmallButton(string text,int left,int top)=>new(){Text=text,Left=left,Top=top,Width=P(100),Height=P(34),BackColor=blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=bold,Cursor=Cursors.Hand};
        Button FooterButton(string text,int left)=>new(){Text=text,Left=left,Top=P(10),Width=P(92),Height=P(36),BackColor=blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=bold,Cursor=Cursors.Hand};
    }
}
