using System;
using System.IO;
using System.Windows.Forms;

namespace QuareRio.SELNOVEL.Help
{
    /// <summary>
    /// Opens the offline help pages, which ship in a Help folder beside the add-in assembly.
    /// </summary>
    public static class HelpManager
    {
        public static string GetPagePath(string page)
        {
            string assemblyFolder = Path.GetDirectoryName(typeof(HelpManager).Assembly.Location);
            return Path.Combine(assemblyFolder, "Help", page);
        }

        public static void Open(string page)
        {
            string path = GetPagePath(page);
            // A missing page or a failed start is told to the user; help never stops a command.
            if (!File.Exists(path))
            {
                MessageBox.Show("Help page was not found. Expected location:\n" + path, "QuareRio Help", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                QuareRio.SELNOVEL.Services.ReferenceDocumentService.OpenDocument(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the help page:\n" + path + "\n\n" + ex.Message, "QuareRio Help", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// F1 anywhere in the form opens the given page.
        /// </summary>
        public static void Attach(Form form, string page)
        {
            form.KeyPreview = true;
            form.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.F1) return;
                e.Handled = true;
                Open(page);
            };
        }
    }
}
