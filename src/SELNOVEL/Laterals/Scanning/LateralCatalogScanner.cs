/*
 * Reads Civil 3D catalog data inside a transaction owned by the caller and turns it into snapshot
 * model objects: each pipe network with its parts-list sizes and structures, each surface, and
 * each parts list with its sizes. Every object is opened for read, and an id that doesn't open as
 * the expected type is skipped. Results keep the order in which the document returns the ids. Part
 * sizes come from ReadExactParts, which both the network and the parts-list scans call to walk
 * families and then sizes and append them to a list passed in. The caller must keep the
 * transaction open for the whole call and decides when to commit or dispose it.
 */
using System.Collections.Generic;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using QuareRio.SELNOVEL.Laterals.Models;
using QuareRio.SELNOVEL.Services;

namespace QuareRio.SELNOVEL.Laterals.Scanning
{
    internal static class LateralCatalogScanner
    {
        internal static List<ExistingNetworkInfo> ScanNetworks(Autodesk.AutoCAD.DatabaseServices.Transaction tr, CivilDocument civilDocument)
        {
            var result = new List<ExistingNetworkInfo>();

            foreach (var objectId in civilDocument.GetPipeNetworkIds())
            {
                var network = tr.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Network;
                if (network == null)
                {
                    continue;
                }

                // A null network name falls back to a fixed placeholder, whereas structures,
                // surfaces and parts lists fall back to the handle string.
                var info = new ExistingNetworkInfo
                {
                    Id = objectId,
                    Name = network.Name ?? "(Unnamed Network)",
                    PartsListId = network.PartsListId
                };

                // A network with a null parts-list id, or with an id that doesn't open as a
                // PartsList, keeps an empty PartsListName and empty part lists, and ToString then
                // reports it as unassigned.
                if (!info.PartsListId.IsNull)
                {
                    var partsList = tr.GetObject(info.PartsListId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as PartsList;
                    if (partsList != null)
                    {
                        info.PartsListName = partsList.Name ?? string.Empty;
                        ReadExactParts(tr, info.PartsListId, DomainType.Structure, info.StructureParts);
                        ReadExactParts(tr, info.PartsListId, DomainType.Pipe, info.PipeParts);
                    }
                }

                // Structures are collected whether or not the parts list was found, each with its
                // location at scan time.
                foreach (var structureId in network.GetStructureIds())
                {
                    var structure = tr.GetObject(structureId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Structure;
                    if (structure == null)
                    {
                        continue;
                    }

                    info.MainStructures.Add(new ExistingMainStructureInfo
                    {
                        Id = structureId,
                        Name = structure.Name ?? structureId.Handle.ToString(),
                        Location = structure.Location
                    });
                }

                result.Add(info);
            }

            return result;
        }

        internal static List<LateralSurfaceInfo> ScanSurfaces(Autodesk.AutoCAD.DatabaseServices.Transaction tr, CivilDocument civilDocument)
        {
            var result = new List<LateralSurfaceInfo>();
            foreach (var id in civilDocument.GetSurfaceIds())
            {
                var surface = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Surface;
                if (surface == null)
                {
                    continue;
                }

                result.Add(new LateralSurfaceInfo
                {
                    Id = id,
                    Name = surface.Name ?? id.Handle.ToString()
                });
            }

            return result;
        }

        internal static List<LateralPartsListInfo> ScanPartsLists(Autodesk.AutoCAD.DatabaseServices.Transaction tr, CivilDocument civilDocument)
        {
            var result = new List<LateralPartsListInfo>();

            // This walks the document's whole parts-list collection, not only lists assigned to
            // networks. When both scans run, a list assigned to a network is read twice: once here
            // and once in ScanNetworks.
            foreach (var id in civilDocument.Styles.PartsListSet.ToObjectIds())
            {
                var partsList = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as PartsList;
                if (partsList == null)
                {
                    continue;
                }

                var info = new LateralPartsListInfo
                {
                    Id = id,
                    Name = partsList.Name ?? id.Handle.ToString()
                };

                ReadExactParts(tr, id, DomainType.Structure, info.StructureParts);
                ReadExactParts(tr, id, DomainType.Pipe, info.PipeParts);

                result.Add(info);
            }

            return result;
        }

        /// <summary>
        /// Appends to target and never clears it, so each call adds one entry per readable size in
        /// every family of the given domain.
        /// </summary>
        private static void ReadExactParts(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.ObjectId partsListId,
            DomainType domain,
            List<LateralPartSizeInfo> target)
        {
            foreach (var family in PartLookup.GetPartFamilies(tr, partsListId, domain))
            {
                foreach (var sizeId in PartLookup.GetPartSizeIds(tr, family.Id))
                {
                    var size = tr.GetObject(sizeId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as PartSize;
                    if (size == null)
                    {
                        continue;
                    }

                    // The pipe flag tells ExtractDiameterMm which domain the size name comes from.
                    // The raw size name is passed even when null, while SizeName falls back to the
                    // handle.
                    target.Add(new LateralPartSizeInfo
                    {
                        FamilyId = family.Id,
                        SizeId = sizeId,
                        FamilyName = family.Name ?? string.Empty,
                        SizeName = size.Name ?? sizeId.Handle.ToString(),
                        NominalDiameterMm = PartLookup.ExtractDiameterMm(size.Name, domain == DomainType.Pipe)
                    });
                }
            }
        }
    }
}
