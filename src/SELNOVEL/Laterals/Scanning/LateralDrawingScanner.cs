/*
 * Reads model space inside a transaction owned by the caller and collects two things: block
 * references grouped by block type and visibility state, and polylines checked for use as straight
 * lateral connections. Each block instance records its insertion point and a world rotation taken
 * from the long axis of its definition. Each polyline records its end points, horizontal length,
 * layer name and a diameter parsed from that layer name. Geometry that can't be used is kept with
 * a reason rather than dropped, so callers can show why it was rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using QuareRio.SELNOVEL.Laterals.Models;

namespace QuareRio.SELNOVEL.Laterals.Scanning
{
    internal static class LateralDrawingScanner
    {
        internal static List<LateralBlockGroup> ScanModelSpaceBlocks(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Database database)
        {
            // Groups are keyed by StableKey, compared without regard to case. The first reference
            // seen for a key supplies the group's Type.
            var groups = new Dictionary<string, LateralBlockGroup>(StringComparer.OrdinalIgnoreCase);
            var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            foreach (ObjectId id in modelSpace)
            {
                var block = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (block == null)
                {
                    continue;
                }

                var effectiveName = GetEffectiveName(tr, block);
                // An empty name means the definition is an external reference, couldn't be opened,
                // or has a null id, so such references are left out of every group.
                if (string.IsNullOrWhiteSpace(effectiveName))
                {
                    continue;
                }

                var key = new LateralBlockTypeKey
                {
                    EffectiveName = effectiveName,
                    VisibilityState = GetVisibilityState(block)
                };

                if (!groups.TryGetValue(key.StableKey, out LateralBlockGroup group))
                {
                    group = new LateralBlockGroup { Type = key };
                    groups.Add(key.StableKey, group);
                }

                group.Instances.Add(new LateralBlockInfo
                {
                    Id = id,
                    Type = key,
                    InsertionPoint = block.Position,
                    RotationRadians = GetVisualWorldRotation(tr, block)
                });
            }

            var result = new List<LateralBlockGroup>(groups.Values);
            // Sorting by DisplayName, ignoring case, makes the output order independent of
            // model-space order.
            result.Sort((a, b) => string.Compare(a.Type.DisplayName, b.Type.DisplayName, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        internal static List<LateralPolylineInfo> ScanModelSpacePolylines(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Database database)
        {
            var result = new List<LateralPolylineInfo>();
            var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            foreach (ObjectId id in modelSpace)
            {
                var dbObject = tr.GetObject(id, OpenMode.ForRead);
                LateralPolylineInfo info = null;

                // Only lightweight, 2D and 3D polylines produce entries; all other entities leave
                // info null and are skipped.
                if (dbObject is Polyline lwPolyline)
                {
                    info = ReadLightweightPolyline(lwPolyline);
                }
                else if (dbObject is Polyline2d polyline2d)
                {
                    info = ReadPolyline2d(tr, polyline2d);
                }
                else if (dbObject is Polyline3d polyline3d)
                {
                    info = ReadPolyline3d(tr, polyline3d);
                }

                if (info != null)
                {
                    // Id is set here because Supported doesn't set it.
                    info.Id = id;
                    info.Handle = id.Handle.ToString();
                    if (dbObject is Entity entity)
                    {
                        info.LayerName = entity.Layer ?? string.Empty;
                        // The layer diameter is parsed for every entry, whether or not its
                        // geometry is supported.
                        info.LayerDiameterMm = ExtractDiameterFromLayer(info.LayerName);
                    }

                    result.Add(info);
                }
            }

            return result;
        }

        private static string GetEffectiveName(Autodesk.AutoCAD.DatabaseServices.Transaction tr, BlockReference block)
        {
            // For a dynamic block this uses the dynamic definition rather than the reference's own
            // record, so references with different dynamic settings share one effective name.
            var recordId = block.IsDynamicBlock ? block.DynamicBlockTableRecord : block.BlockTableRecord;
            if (recordId.IsNull)
            {
                return string.Empty;
            }

            var record = tr.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
            if (record == null || record.IsFromExternalReference)
            {
                return string.Empty;
            }

            return record.Name ?? string.Empty;
        }

        /// <summary>
        /// The first dynamic property whose name contains "visibility" in any case decides the
        /// state. Static blocks, and any exception while reading the properties, both give an empty
        /// string.
        /// </summary>
        private static string GetVisibilityState(BlockReference block)
        {
            if (!block.IsDynamicBlock)
            {
                return string.Empty;
            }

            try
            {
                foreach (DynamicBlockReferenceProperty property in block.DynamicBlockReferencePropertyCollection)
                {
                    if (property.PropertyName.IndexOf("visibility", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return Convert.ToString(property.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the XY-plane angle, in radians, of whichever block axis runs along the long side
        /// of the definition. Example: a 1-wide by 3-tall definition (3 &gt; 1 × 1.05) uses the
        /// block's Y axis, so an unrotated reference gives π/2. At 1 by 1.04 the X axis is kept and
        /// the result is 0. If the axis has no XY component, or anything throws, the reference's
        /// own Rotation is returned.
        /// </summary>
        private static double GetVisualWorldRotation(Autodesk.AutoCAD.DatabaseServices.Transaction tr, BlockReference block)
        {
            try
            {
                var coordinateSystem = block.BlockTransform.CoordinateSystem3d;
                Vector3d wallAxis = coordinateSystem.Xaxis;
                // This opens the record the reference actually draws, which for a dynamic block
                // can differ from the one GetEffectiveName uses.
                var definition = tr.GetObject(block.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (TryGetDefinitionExtents(tr, definition, out Extents3d extents))
                {
                    double width = Math.Abs(extents.MaxPoint.X - extents.MinPoint.X);
                    double height = Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
                    if (height > width * 1.05)
                    {
                        wallAxis = coordinateSystem.Yaxis;
                    }
                }

                // An axis pointing straight along Z has no planar direction, and Atan2(0, 0) would
                // give a meaningless 0.
                if (Math.Abs(wallAxis.X) > 1e-12 || Math.Abs(wallAxis.Y) > 1e-12)
                {
                    return Math.Atan2(wallAxis.Y, wallAxis.X);
                }
            }
            catch
            {
            }

            return block.Rotation;
        }

        /// <summary>
        /// Unions the GeometricExtents of the definition's entities, skipping any entity whose
        /// extents throw. It returns false when the definition is null or no entity gives extents.
        /// </summary>
        private static bool TryGetDefinitionExtents(Autodesk.AutoCAD.DatabaseServices.Transaction tr, BlockTableRecord definition, out Extents3d extents)
        {
            extents = default(Extents3d);
            if (definition == null)
            {
                return false;
            }

            bool found = false;
            foreach (ObjectId id in definition)
            {
                var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity == null)
                {
                    continue;
                }

                try
                {
                    Extents3d entityExtents = entity.GeometricExtents;
                    if (!found)
                    {
                        extents = entityExtents;
                        found = true;
                    }
                    else
                    {
                        extents.AddExtents(entityExtents);
                    }
                }
                catch
                {
                }
            }

            return found;
        }

        private static LateralPolylineInfo ReadLightweightPolyline(Polyline polyline)
        {
            var start = polyline.StartPoint;
            var end = polyline.EndPoint;
            // Checks run in order: closed, then vertex count, then curvature, so the reason
            // reported is the first one that applies.
            if (polyline.Closed)
            {
                return Unsupported(polyline.ObjectId, start, end, "Closed polylines are not valid lateral connections.");
            }

            if (polyline.NumberOfVertices != 2)
            {
                return Unsupported(polyline.ObjectId, start, end, "Only straight two-vertex polylines are supported in Version 1.");
            }

            // Any nonzero bulge at either vertex counts as a curve and rejects the polyline.
            if (Math.Abs(polyline.GetBulgeAt(0)) > 1e-12 || Math.Abs(polyline.GetBulgeAt(1)) > 1e-12)
            {
                return Unsupported(polyline.ObjectId, start, end, "Curved polyline segments are not supported in Version 1.");
            }

            return Supported(start, end);
        }

        private static LateralPolylineInfo ReadPolyline2d(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Polyline2d polyline)
        {
            // A Polyline2d keeps its vertices as separate database objects, so each one is opened
            // through the transaction.
            var vertices = new List<Vertex2d>();
            foreach (ObjectId id in polyline)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is Vertex2d vertex)
                {
                    vertices.Add(vertex);
                }
            }

            // If there are no vertices, start and end fall back to the origin so the unsupported
            // entry still has points.
            var start = vertices.Count > 0 ? vertices[0].Position : Point3d.Origin;
            var end = vertices.Count > 0 ? vertices[vertices.Count - 1].Position : Point3d.Origin;
            if (polyline.Closed)
            {
                return Unsupported(polyline.ObjectId, start, end, "Closed polylines are not valid lateral connections.");
            }

            if (vertices.Count != 2)
            {
                return Unsupported(polyline.ObjectId, start, end, "Only straight two-vertex polylines are supported in Version 1.");
            }

            if (Math.Abs(vertices[0].Bulge) > 1e-12 || Math.Abs(vertices[1].Bulge) > 1e-12)
            {
                return Unsupported(polyline.ObjectId, start, end, "Curved polyline segments are not supported in Version 1.");
            }

            return Supported(vertices[0].Position, vertices[1].Position);
        }

        private static LateralPolylineInfo ReadPolyline3d(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Polyline3d polyline)
        {
            var points = new List<Point3d>();
            foreach (ObjectId id in polyline)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is PolylineVertex3d vertex)
                {
                    points.Add(vertex.Position);
                }
            }

            var start = points.Count > 0 ? points[0] : Point3d.Origin;
            var end = points.Count > 0 ? points[points.Count - 1] : Point3d.Origin;
            // 3D polylines are reported as unsupported in every case; their end points are still
            // kept for reporting.
            return Unsupported(polyline.ObjectId, start, end, "3D polylines are not supported in Version 1.");
        }

        /// <summary>
        /// Length is measured in XY only, so elevation is ignored: from (0,0,0) to (3,4,10) gives
        /// 5. A length at or below 1e-9 is marked unsupported as zero-length, but its points and
        /// length are still recorded.
        /// </summary>
        private static LateralPolylineInfo Supported(Point3d start, Point3d end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 1e-9)
            {
                return new LateralPolylineInfo
                {
                    StartPoint = start,
                    EndPoint = end,
                    HorizontalLength = length,
                    IsSupportedGeometry = false,
                    GeometryProblem = "Zero-length polyline."
                };
            }

            return new LateralPolylineInfo
            {
                StartPoint = start,
                EndPoint = end,
                HorizontalLength = length,
                IsSupportedGeometry = true
            };
        }

        /// <summary>
        /// HorizontalLength is left unset here; the Id set here is written again with the same
        /// value by ScanModelSpacePolylines.
        /// </summary>
        private static LateralPolylineInfo Unsupported(ObjectId id, Point3d start, Point3d end, string reason)
        {
            return new LateralPolylineInfo
            {
                Id = id,
                StartPoint = start,
                EndPoint = end,
                IsSupportedGeometry = false,
                GeometryProblem = reason
            };
        }

        /// <summary>
        /// Returns the first number in the name that is greater than 50, truncated to a whole
        /// number. Example: "SEW-2-150.5" matches "2", which is skipped, then "150.5", which
        /// returns 150. A minus sign is never part of a match. A null name, or one with no such
        /// number, gives null.
        /// </summary>
        internal static double? ExtractDiameterFromLayer(string layerName)
        {
            var matches = System.Text.RegularExpressions.Regex.Matches(layerName ?? string.Empty, "\\d+(?:\\.\\d+)?");
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                if (double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 50.0)
                {
                    return Math.Truncate(value);
                }
            }

            return null;
        }
    }
}
