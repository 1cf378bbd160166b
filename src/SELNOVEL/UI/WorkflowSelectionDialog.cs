/*
 * Shows a modal chooser with three mutually exclusive workflow options, each a bold radio button
 * with a grey description beneath it. Continue maps the checked radio to an IntegratedWorkflow
 * value, stores it in SelectedWorkflow and closes with DialogResult.OK. Cancel, and Esc through
 * CancelButton, close with DialogResult.Cancel and leave SelectedWorkflow unset. Callers should
 * read SelectedWorkflow only after an OK result. The layout uses the same DPI scaling as the
 * progress window.
 */
using System.Windows.Forms;

namespace QuareRio.SELNOVEL.UI;

/// <summary>
/// Workflow chooser. The user picks which workflow to run; the
/// plugin then opens only the matching dialog(s). Beginner-friendly, no jargon.
///
/// Branded chrome matching the Network Builder (dark blue banner, ▌ section
/// labels with rules, white bordered panel, confident Continue, footer).
/// </summary>
public sealed class WorkflowSelectionDialog : QuareRioThemedForm
{
    /// <summary>The choice the user made: ExportCsv, BuildFromCsv, or BuildFromDrawing.</summary>
    public IntegratedWorkflow SelectedWorkflow { get; private set; }

    public WorkflowSelectionDialog()
    {
        float dpi;
        using (var g = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero)) { dpi = g.DpiX; }
        // Same scaling as the progress window: at 96 DPI the 540-unit width becomes 405 pixels.
        float scale = dpi / 96.0f * 0.75f;
        int P(int v) => (int)System.Math.Round(v * scale);

        var fBlue = System.Drawing.Color.FromArgb(31, 78, 121);
        var fBase = new System.Drawing.Font("Segoe UI", 9);
        var fBold = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold);
        var fTitle = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold);
        var fSmall = new System.Drawing.Font("Segoe UI", 7.5f, System.Drawing.FontStyle.Italic);

        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        Text = "LANBETRO-GPN | QuareRio | Integrated Workflow";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = System.Drawing.Color.White;
        Font = fBase;

        // ---------------- Header banner ----------------
        var header = new Panel { Left = 0, Top = 0, Width = P(540), Height = P(72), BackColor = fBlue };
        header.Controls.Add(new Label { Text = "LANBETRO-GPN", Font = fTitle, ForeColor = System.Drawing.Color.White,
                                        Left = P(18), Top = P(8), AutoSize = true });
        header.Controls.Add(new Label { Text = "Select a network workflow", Font = fBase, ForeColor = System.Drawing.Color.White,
                                        Left = P(20), Top = P(44), AutoSize = true });
        Controls.Add(header);

        // ---------------- Section label ----------------
        Controls.Add(new Label { Text = "▌  WORKFLOW", Font = fBold, ForeColor = fBlue,
                                 Left = P(18), Top = P(88), AutoSize = true });
        // The rule's height is left unscaled on purpose, so it stays one pixel thick at every DPI.
        Controls.Add(new Panel { Left = P(18), Top = P(111), Width = P(504), Height = 1, BackColor = fBlue });

        // ---------------- Bordered panel + three radios ----------------
        var box = new Panel { Left = P(18), Top = P(125), Width = P(504), Height = P(220), BackColor = System.Drawing.Color.White };

        // All three radios share the same parent panel, which makes WinForms treat them as one
        // exclusive group. Entries are 72 units apart; each needs 61 units (the description ends
        // at top + 27 + 34), leaving an 11-unit gap, and the last one ends at 205, inside the
        // 220-unit panel.
        RadioButton rbExport = AddRadio(box, "Export CSV",
            "Extract the current drawing and save the unchanged commercial CSV deliverable.",
            top: 0, isChecked: false, fBold, fBase, P);

        // Its return value is not kept, because the Continue handler treats "neither of the other
        // two checked" as this choice.
        AddRadio(box, "Build Network From CSV",
            "Select an existing compatible CSV, review build settings, then create the full network.",
            top: 72, isChecked: true, fBold, fBase, P);

        RadioButton rbBuildDrawing = AddRadio(box, "Build Network From Current Drawing",
            "Extract internally to a temporary CSV, validate it, then use the same CSV network builder.",
            top: 144, isChecked: false, fBold, fBase, P);

        Controls.Add(box);

        // ---------------- Footer / outcome bar ----------------
        var footer = new Panel { Left = 0, Top = P(360), Width = P(540), Height = P(72), BackColor = System.Drawing.Color.FromArgb(245, 246, 248) };

        // Continue and Cancel together span 296 to 522, so their right edge lines up with the
        // bordered panel's right edge at 18 + 504.
        var bOk = new Button { Text = "✓  Continue", Left = P(296), Top = P(9), Width = P(126), Height = P(36),
                               BackColor = fBlue, ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat,
                               Font = fBold, Cursor = Cursors.Hand };
        bOk.FlatAppearance.BorderSize = 0;

        var bCancel = new Button { Text = "Cancel", Left = P(430), Top = P(9), Width = P(92), Height = P(36),
                                   BackColor = fBlue, ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat,
                                   Font = fBase, Cursor = Cursors.Hand };
        bCancel.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(175, 175, 180);

        bOk.Click += (s, e) => {
                // Export is checked first, then Drawing, and anything else falls through to
                // BuildFromCsv; since the radios are exclusive and CSV starts checked, the
                // fallback always means the CSV option.
                SelectedWorkflow =
                    rbExport.Checked ? IntegratedWorkflow.ExportCsv :
                    rbBuildDrawing.Checked ? IntegratedWorkflow.BuildFromDrawing :
                    IntegratedWorkflow.BuildFromCsv;
                // Setting DialogResult ends a modal ShowDialog on its own; the Close call also
                // covers the case where the form is shown modelessly.
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            };
        bCancel.Click += (s, e) => { DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); };

        footer.Controls.AddRange(new Control[] { bOk, bCancel });
        footer.Controls.Add(new Label { Text = "All build workflows use the same LANBETRO-GPN CSV schema and Network Builder", Font = fSmall,
                                        ForeColor = System.Drawing.Color.FromArgb(145, 145, 155), Left = P(12), Top = P(49), AutoSize = true });
        Controls.Add(footer);

        // Enter clicks Continue and Esc clicks Cancel, so keyboard use runs the same handlers and
        // reaches the same result as the mouse.
        AcceptButton = bOk;
        CancelButton = bCancel;
        ClientSize = new System.Drawing.Size(P(540), P(432));
        QuareRio.SELNOVEL.Help.HelpManager.Attach(this, "workflow.html");
    }

    /// <summary>
    /// Adds one radio and its description to the panel and returns the radio, so the caller can
    /// test Checked later. The scaler comes in as a delegate because P is local to the constructor.
    /// </summary>
    private RadioButton AddRadio(Panel parent, string heading, string description, int top, bool isChecked,
                                 System.Drawing.Font bold, System.Drawing.Font normal, System.Func<int, int> p)
    {
        var rb = new RadioButton { Text = heading, Left = p(8), Top = p(top), Width = p(470), Height = p(24),
                                   Font = bold,
                                   ForeColor = System.Drawing.Color.FromArgb(30, 30, 35), Checked = isChecked };
        parent.Controls.Add(rb);
        // The description is indented to 32 units so it lines up under the radio's text rather
        // than its check circle, and it begins 27 units below the radio's top, just under the
        // radio's 24-unit height.
        parent.Controls.Add(new Label { Text = description, Left = p(32), Top = p(top + 27), Width = p(450), Height = p(34),
                                        Font = normal,
                                        ForeColor = System.Drawing.Color.FromArgb(90, 90, 100) });
        return rb;
    }
}
