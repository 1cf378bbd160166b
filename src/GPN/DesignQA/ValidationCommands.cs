/*
 * Runs the network validation command. It collects the drawing's pipe networks and surfaces, then
 * asks the user for a network, slope standard, surface and limits. It runs SlopeValidator in a
 * second transaction, writes a summary to the command line and shows the report dialog.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using QuareRio.SELNOVEL.Licensing;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
namespace QuareRio.GPN.DesignQA;
public sealed class ValidationCommands
{
    // LANBETRO-GPN-VALIDATE (ribbon: Validate Network): minimum slope and cover QA on one network. Read-only:
    // both transactions are aborted, so nothing the checks open is kept.
    [CommandMethod("LANBETRO-GPN-VALIDATE")]
    public void ValidateNetwork()
    {
        // Stops before anything in the drawing is opened when the licence check fails.
        if (!LicenseGate.EnsureProductionAccess()) return;
        var doc = Application.DocumentManager.MdiActiveDocument; var db = doc.Database; var ed = doc.Editor; var civ = CivilDocument.GetCivilDocument(db);
        var nets = new List<ValidationDialog.Choice>(); var surfs = new List<ValidationDialog.Choice>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in civ.GetPipeNetworkIds()) if (tr.GetObject(id, OpenMode.ForRead) is Network n) nets.Add(new(n.Name, id));
            foreach (ObjectId id in civ.GetSurfaceIds()) if (tr.GetObject(id, OpenMode.ForRead) is Surface s) surfs.Add(new(s.Name, id));
            tr.Abort();
        }
        // With no network there is nothing to pick, and the dialog's network list needs at least
        // one entry.
        if (nets.Count == 0) { ed.WriteMessage("\nLANBETRO-GPN-VALIDATE: no pipe networks found in this drawing."); return; }
        using var dlg = new ValidationDialog(nets, surfs);
        if (Application.ShowModalDialog(dlg) != DialogResult.OK) return;
        // The standard is taken from the dialog once and used for both the run and the title, so
        // both name the same standard.
        SlopeReport report; var std = dlg.Standard;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The "(None)" surface choice carries ObjectId.Null, which passes a null surface, so
            // that run gives no cover results.
            report = SlopeValidator.Run(tr, (Network)tr.GetObject(dlg.NetworkId, OpenMode.ForRead), dlg.SurfaceId.IsNull ? null : tr.GetObject(dlg.SurfaceId, OpenMode.ForRead) as Surface, std, dlg.Cover, dlg.Interval);
            tr.Abort();
        }
        string title = $"'{dlg.NetworkName}' against '{std.Name}', " + (dlg.SurfaceId.IsNull ? "no surface for cover" : $"cover on '{dlg.SurfaceName}'");
        // With a surface, rows whose CoverStatus is FAIL are counted as below the required cover,
        // and rows with no CoverStatus are counted as off the surface.
        ed.WriteMessage($"\nLANBETRO-GPN-VALIDATE: {report.Rows.Count} pipes in {title}: {report.Passed} passed, {report.Failed} failed, {report.NoRule} no rule" + (dlg.SurfaceId.IsNull ? "." : $"; cover below {dlg.Cover:0.00} m on {report.Rows.Count(x => x.CoverStatus == "FAIL")}, not on the surface {report.Rows.Count(x => x.CoverStatus is null)}."));
        using var rd = new SlopeReportDialog(report, title);
        Application.ShowModalDialog(rd);
    }
}
