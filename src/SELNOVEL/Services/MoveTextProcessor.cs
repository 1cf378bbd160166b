/*
 * Tries to move each TEXT and MTEXT object in the drawing onto a nearby circle center or block
 * insertion point, giving each center to at most one text. Run scans the layout spaces in a read
 * transaction and records every candidate with the space that owns it, then shows a confirmation
 * dialog with the counts. Texts are ordered by distance to their nearest center and matched
 * greedily, with circles in the text's space taking precedence over blocks, and each match is
 * moved in a second transaction. Texts that found no center or could not be modified are left
 * selected, and a summary dialog reports the counts.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Forms;
using QuareRio.SELNOVEL.UI;

namespace QuareRio.SELNOVEL.Services
{
    internal static class MoveTextProcessor
    {
        /// <summary>
        /// A circle center or block insertion point, tagged with its layout space so it is matched
        /// only to texts in that same space.
        /// </summary>
        private sealed class CenterCandidate
        {
            internal CenterCandidate(Point3d position, ObjectId spaceId)
            {
                Position = position;
                SpaceId = spaceId;
            }

            internal Point3d Position { get; }
            internal ObjectId SpaceId { get; }
        }

        /// <summary>
        /// A text object's id and its point: DBText.Position or MText.Location, whichever applies.
        /// </summary>
        private sealed class TextCandidate
        {
            internal TextCandidate(ObjectId id, Point3d position, ObjectId spaceId)
            {
                Id = id;
                Position = position;
                SpaceId = spaceId;
            }

            internal ObjectId Id { get; }
            internal Point3d Position { get; }
            internal ObjectId SpaceId { get; }
        }

        internal static void Run(Document doc)
        {
            var ed = doc.Editor;
            var circleCenters = new List<CenterCandidate>();
            var blockCenters = new List<CenterCandidate>();
            var texts = new List<TextCandidate>();

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in bt)
                {
                    var space = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    // Only layout spaces (model space and paper space layouts) are scanned, so
                    // entities inside block definitions are never collected.
                    if (!space.IsLayout)
                    {
                        continue;
                    }

                    foreach (ObjectId entityId in space)
                    {
                        var entity = tr.GetObject(entityId, OpenMode.ForRead) as Entity;
                        if (entity == null)
                        {
                            continue;
                        }

                        if (entity is Circle circle)
                        {
                            circleCenters.Add(new CenterCandidate(circle.Center, btrId));
                        }
                        else if (entity is BlockReference block)
                        {
                            blockCenters.Add(new CenterCandidate(block.Position, btrId));
                        }
                        else if (entity is DBText text)
                        {
                            texts.Add(new TextCandidate(entityId, text.Position, btrId));
                        }
                        else if (entity is MText mtext)
                        {
                            texts.Add(new TextCandidate(entityId, mtext.Location, btrId));
                        }
                    }
                }
                tr.Commit();
            }

            // This covers a drawing with nothing at all; the checks after the dialog cover
            // drawings missing only texts or only centers, so the dialog still shows their counts.
            if (texts.Count == 0 && circleCenters.Count == 0 && blockCenters.Count == 0)
            {
                MtcMessageDialog.Show("Nothing Found", "No circles, blocks, TEXT, or MTEXT objects were found in the drawing.", true);
                return;
            }

            using (var dlg = new MtcDialog(texts.Count, circleCenters.Count, blockCenters.Count))
            {
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg) != DialogResult.OK)
                {
                    ed.WriteMessage("\nLANBETRO-MTC cancelled.");
                    return;
                }
            }

            if (texts.Count == 0)
            {
                MtcMessageDialog.Show("No Text Found", "The drawing contains centers, but no TEXT or MTEXT objects to move.", true);
                return;
            }
            if (circleCenters.Count == 0 && blockCenters.Count == 0)
            {
                MtcMessageDialog.Show("No Centers Found", "No circle centers or block insertion points are available.", true);
                return;
            }

            // Working copies: matched centers are removed from these, while the original lists
            // stay intact for the sort key and the summary counts.
            var remainingCircles = new List<CenterCandidate>(circleCenters);
            var remainingBlocks = new List<CenterCandidate>(blockCenters);

            // Prioritize texts whose nearest original center is closest.
            texts.Sort((a, b) => InitialNearestDistance(a, circleCenters, blockCenters).CompareTo(InitialNearestDistance(b, circleCenters, blockCenters)));
            var unmatched = new List<TextCandidate>();
            var failed = new List<TextCandidate>();
            int moved = 0;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var text in texts)
                {
                    // candidates refers to one of the working lists, so the RemoveAt below uses
                    // that center up. Circles win while any remain in this space; with two circles
                    // and three texts in model space, the two texts sorted first take the circles
                    // and the third goes to the nearest block there.
                    List<CenterCandidate> candidates = remainingCircles.Any(c => c.SpaceId == text.SpaceId) ? remainingCircles : remainingBlocks;
                    int index = IndexOfNearest(text.Position, text.SpaceId, candidates);
                    // -1 means no unused center of the chosen kind is left in this text's space.
                    if (index < 0)
                    {
                        unmatched.Add(text);
                        continue;
                    }

                    CenterCandidate center = candidates[index];
                    try
                    {
                        // Opens with forceOpenOnLockedLayer set, so texts on locked layers can
                        // still be moved; a result that is not an Entity counts as a failure.
                        var entity = tr.GetObject(text.Id, OpenMode.ForWrite, false, true) as Entity;
                        if (entity == null)
                        {
                            failed.Add(text);
                            continue;
                        }
                        // The displacement is the vector from the text's point to the center, so
                        // that point lands exactly on the center: a text at (10,5) and a center at
                        // (12,8) move by (2,3).
                        entity.TransformBy(Matrix3d.Displacement(center.Position - text.Position));
                        // The center is used up only after a successful move; if opening or moving
                        // throws, it stays available for later texts.
                        candidates.RemoveAt(index);
                        moved++;
                    }
                    catch
                    {
                        // A failure on one text does not stop the loop, and the transaction still
                        // commits the moves already made.
                        failed.Add(text);
                    }
                }
                tr.Commit();
            }

            var problemIds = unmatched.Concat(failed).ToList();
            if (problemIds.Count > 0)
            {
                // Leaves the unmatched and failed texts selected as the implied selection so the
                // user can find them after the command ends.
                ed.SetImpliedSelection(problemIds.Select(x => x.Id).ToArray());
            }

            string message =
                $"Text objects found: {texts.Count}\n" +
                $"Circle centers found: {circleCenters.Count}\n" +
                $"Block centers found: {blockCenters.Count}\n\n" +
                $"Moved successfully: {moved}";
            if (unmatched.Count > 0) { message += $"\nWithout an available center: {unmatched.Count}"; }
            if (failed.Count > 0) { message += $"\nCould not be modified: {failed.Count}"; }
            if (problemIds.Count > 0) { message += "\n\nUnmoved text objects are selected in the drawing."; }

            // The title switches to the warnings variant whenever any text was unmatched or
            // failed.
            MtcMessageDialog.Show(problemIds.Count == 0 ? "Processing Complete" : "Processing Complete with Warnings", message, false);
        }

        /// <summary>
        /// Linear scan over centers in the given space only; the strict &lt; keeps the earliest
        /// index on ties, and -1 comes back when the space has none.
        /// </summary>
        private static int IndexOfNearest(Point3d point, ObjectId spaceId, IReadOnlyList<CenterCandidate> centers)
        {
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < centers.Count; i++)
            {
                if (centers[i].SpaceId != spaceId) { continue; }
                double distance = point.DistanceTo(centers[i].Position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Sort key for Run, computed against the original unconsumed lists with the same
        /// circle-before-block choice as the matching loop. Texts with no center in their space get
        /// double.MaxValue and sort last.
        /// </summary>
        private static double InitialNearestDistance(TextCandidate text, IReadOnlyList<CenterCandidate> circles, IReadOnlyList<CenterCandidate> blocks)
        {
            return (circles.Any(c => c.SpaceId == text.SpaceId) ? circles : blocks)
                .Where(c => c.SpaceId == text.SpaceId)
                .Select(c => text.Position.DistanceTo(c.Position))
                .DefaultIfEmpty(double.MaxValue)
                .Min();
        }
    }
}
