/*
 * Decides whether a production command may run by asking LicenseService for the current status. It
 * returns true only when that status allows production. Otherwise it shows a warning with the
 * status detail, or an error box if the check throws, and returns false.
 */
using System;
using System.Windows.Forms;

namespace QuareRio.SELNOVEL.Licensing
{
    internal static class LicenseGate
    {
        internal static bool EnsureProductionAccess()
        {
            try
            {
                var status = LicenseService.GetStatus();
                if (status.AllowsProduction)
                {
                    return true;
                }

                MessageBox.Show(
                    status.Detail + "\n\nUse LANBETRO-LICENSE to activate QuareRio LANBETRO-GPN.",
                    "QuareRio LANBETRO-GPN | License Required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception)
            {
                // Any exception from the status check keeps production locked instead of letting
                // the command through.
                MessageBox.Show(
                    "Licensing could not be verified. Production commands remain locked to protect the installation. Help and License remain available.",
                    "QuareRio LANBETRO-GPN",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
