/*
 * Provides a modal command that checks production access, scans the active drawing read-only, and
 * stops with an alert if the scan finds no pipe network or no surface. Otherwise it shows a
 * settings dialog and builds laterals under a document lock, using one transaction for the build
 * and a second for elevations, then shows a summary of the builder's report. A failure in either
 * transaction is recorded in that report instead of escaping, while any other failure goes to the
 * command line and an alert.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using QuareRio.SELNOVEL.Laterals.Building;
using QuareRio.SELNOVEL.Laterals.Scanning;
using QuareRio.SELNOVEL.Laterals.UI;
using QuareRio.SELNOVEL.Laterals.Models;
using QuareRio.SELNOVEL.Licensing;

namespace QuareRio.SELNOVEL.Laterals.Commands;

public sealed class LateralCommands
{
    [CommandMethod("LANBETRO-GPN-LATERALS", CommandFlags.Modal)]
    public void ValidateLaterals()
    {
        // Without production access the command returns before reading the drawing.
        if (!LicenseGate.EnsureProductionAccess())
            return;
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        var editor = document.Editor;
        try
        {
            var civilDocument = CivilDocument.GetCivilDocument(document.Database);
            var snapshot = LateralReadOnlyScanner.Capture(document.Database, civilDocument);
            if (snapshot.Networks.Count == 0)
            {
                Application.ShowAlertDialog("Build Laterals requires an existing Civil 3D Pipe Network.");
                return;
            }
            if (snapshot.Surfaces.Count == 0)
            {
                Application.ShowAlertDialog("Build Laterals requires a Civil 3D surface for lateral structure rim elevations.");
                return;
            }
            using var settings = new LateralSettingsDialog(snapshot);
            // Cancel, or an OK that leaves Result or Validation null, ends the command before any
            // lock or transaction is taken.
            if (Application.ShowModalDialog(settings) != System.Windows.Forms.DialogResult.OK || settings.Result == null || settings.Validation == null)
                return;
            var builder = new LateralNetworkBuilder();
            var buildCommitted = false;
            try
            {
                using (document.LockDocument())
                {
                    using (var transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        builder.Build(document.Database, transaction, snapshot, settings.Result, settings.Validation);
                        transaction.Commit();
                        // Set only after Commit returns, so the catch below can tell whether the
                        // built parts were saved.
                        buildCommitted = true;
                    }
                    // Elevations run in their own transaction after the build commits, so a
                    // failure here rolls back only this step. FinalizeElevations receives no
                    // snapshot or settings, so it must follow Build on the same builder instance.
                    using (var transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        builder.FinalizeElevations(transaction);
                        transaction.Commit();
                    }
                }
            }
            catch (System.Exception error)
            {
                // Counts are zeroed only when the build transaction was rolled back; once it has
                // committed, its parts stay and only the elevation transaction is rolled back. The
                // builder's earlier messages stay, and the rollback error is added after them.
                if (!buildCommitted)
                {
                    builder.Report.StructuresCreated = 0;
                    builder.Report.StructuresReused = 0;
                    builder.Report.PipesCreated = 0;
                    builder.Report.PipesConnectedAtBothEnds = 0;
                }
                builder.Report.Messages.Add(new LateralBuildMessage { IsError = true, Item = buildCommitted ? "Elevation transaction" : "Build transaction", Message = "The transaction was rolled back: " + error.Message });
            }
            // The summary appears both after success and after a rollback.
            using var summary = new LateralBuildSummaryDialog(builder.Report);
            Application.ShowModalDialog(summary);
        }
        catch (System.Exception error)
        {
            // Exceptions thrown outside the two transactions, including those from the scan and
            // the dialogs, end up here with this message.
            editor.WriteMessage("\nLANBETRO-GPN-LATERALS: read-only scan failed - " + error.Message);
            Application.ShowAlertDialog("Build Laterals could not complete the read-only scan.\n\n" + error.Message);
        }
    }
}
