/*
 * Captures, in a single transaction, everything the lateral scanners read: networks, parts lists,
 * surfaces, block groups and polylines, added to a new snapshot in that order. Nothing is opened
 * for write, and the transaction is committed once all five scans finish. If any scan throws, the
 * using block disposes the transaction without committing it and no snapshot is returned.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using QuareRio.SELNOVEL.Laterals.Models;

namespace QuareRio.SELNOVEL.Laterals.Scanning
{
    internal static class LateralReadOnlyScanner
    {
        internal static LateralReadOnlySnapshot Capture(Database database, CivilDocument civilDocument)
        {
            var snapshot = new LateralReadOnlySnapshot();
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = database.TransactionManager.StartTransaction())
            {
                snapshot.Networks.AddRange(LateralCatalogScanner.ScanNetworks(tr, civilDocument));
                snapshot.PartsLists.AddRange(LateralCatalogScanner.ScanPartsLists(tr, civilDocument));
                snapshot.Surfaces.AddRange(LateralCatalogScanner.ScanSurfaces(tr, civilDocument));
                snapshot.BlockGroups.AddRange(LateralDrawingScanner.ScanModelSpaceBlocks(tr, database));
                snapshot.Polylines.AddRange(LateralDrawingScanner.ScanModelSpacePolylines(tr, database));
                tr.Commit();
            }

            return snapshot;
        }
    }
}
