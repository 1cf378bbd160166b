/*
 * Two AutoCAD commands that report licence and product information on the active drawing's command
 * line and then in a window. The licence command takes one status snapshot from LicenseService,
 * prints the lines the dialog will show plus the Machine ID, then opens the dialog modally with
 * that same snapshot.
 */
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using QuareRio.SELNOVEL.Licensing;
using QuareRio.SELNOVEL.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace QuareRio.SELNOVEL
{
    /// <summary>
    /// Licence and About commands; not gated, so they stay available when production is locked.
    /// </summary>
    public sealed class LicenseCommands
    {
        [CommandMethod("LANBETRO-LICENSE")]
        public void ShowLicense()
        {
            LicenseStatus status = LicenseService.GetStatus();
            // The editor is null when no drawing is open; the command-line output is then skipped,
            // but the dialog still opens.
            var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
            foreach (string line in LicenseDialog.Describe(status))
            {
                editor?.WriteMessage("\n" + line);
            }
            editor?.WriteMessage("\nMachine ID: " + status.MachineId);

            // The using block disposes the form once the modal call returns.
            using (var dialog = new LicenseDialog(status))
            {
                Application.ShowModalDialog(dialog);
            }
        }

        [CommandMethod("LANBETRO-ABOUT")]
        public void ShowAbout()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "© QuareRio";
            string text = "QuareRio LANBETRO-GPN\nVersion " + assembly.GetName().Version + "\nDeveloper: QuareRio\n" + copyright;
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + text);
            MessageBox.Show(text, "About QuareRio LANBETRO-GPN", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
