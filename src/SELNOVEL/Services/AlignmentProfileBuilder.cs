using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using QuareRio.SELNOVEL.UI;

namespace QuareRio.SELNOVEL.Services
{
    // -------------------------------------------------------------------
    //  Builds, on the network just built, one alignment per CSV line
    //  name with its FGL and INV profiles and its profile view(s).
    //
    //  Chain: the line's pipes linked end structure -> start structure,
    //         starting from the highest start invert; reversed for
    //         Low -> High. Pipes left over are excluded.
    //  Path:  the chained pipes' own end points; a gap between two
    //         chained pipes is bridged by a straight line.
    //  FGL:   the chosen surface, or the structures' rims without one.
    //  INV:   the CSV inverts at each pipe end.
    //  Views: one per alignment, or one per portion when split, then
    //         laid out from the base point (see LayOutViews).
    // -------------------------------------------------------------------
    public class AlignmentProfileBuilder
    {
        private const string Phase = "Building alignments & profiles";

        private readonly List<string> _log = new List<string>();
        public IReadOnlyList<string> Log => _log;

        /// <summary>
        /// FGL and INV profiles created by the most recent Build run.
        /// </summary>
        public int CreatedProfileCount { get; private set; }

        private class ChainedPipe
        {
            public CreatedPipeRecord Record;
            public Pipe Pipe;
        }

        public void Build(
            Document doc,
            Transaction tr,
            CivilDocument civDoc,
            ObjectId networkId,
            ObjectId surfaceId,
            Point3d basePoint,
            NetworkBuildOptions options,
            List<CreatedPipeRecord> createdPipes,
            Action<string, int, int> report = null)
        {
            var db = doc.Database;
            string networkName = ((Network)tr.GetObject(networkId, OpenMode.ForRead)).Name;

            // Alignment names must be unique in the drawing, so names already used get a number.
            var takenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in civDoc.GetAlignmentIds())
            {
                if (tr.GetObject(id, OpenMode.ForRead) is Alignment existing)
                    takenNames.Add(existing.Name);
            }

            var lines = createdPipes.GroupBy(p => p.Row.LineName).ToList();
            var viewLines = new List<List<ObjectId>>();
            int current = 0;
            foreach (var line in lines)
            {
                current++;
                report?.Invoke(Phase, current, lines.Count);

                // Each alignment is built in its own transaction, so one that fails leaves
                // nothing behind and the others go on.
                int profilesBefore = CreatedProfileCount;
                using (var lineTr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        viewLines.Add(BuildLine(lineTr, db, civDoc, line.Key, line.ToList(), surfaceId, basePoint, options, takenNames));
                        lineTr.Commit();
                    }
                    catch (Exception ex)
                    {
                        lineTr.Abort();
                        CreatedProfileCount = profilesBefore;
                        _log.Add($"ERROR: alignment for line '{line.Key}' failed and was skipped: {ex.Message}");
                    }
                }
            }

            LayOutViews(tr, viewLines, basePoint, options);
            _log.Add($"Done. {viewLines.Count} alignment(s), {CreatedProfileCount} profile(s), " +
                     $"{viewLines.Sum(v => v.Count)} profile view(s) for network '{networkName}'.");
        }

        private List<ObjectId> BuildLine(
            Transaction tr,
            Database db,
            CivilDocument civDoc,
            string lineName,
            List<CreatedPipeRecord> records,
            ObjectId surfaceId,
            Point3d basePoint,
            NetworkBuildOptions options,
            HashSet<string> takenNames)
        {
            // Chain ------------------------------------------------------------
            // Highest start invert first; each next pipe starts at the structure the chain
            // ends at and does not lead back into the chain.
            var left = records
                .Select(r => new ChainedPipe { Record = r, Pipe = (Pipe)tr.GetObject(r.PipeId, OpenMode.ForRead) })
                .OrderByDescending(c => c.Record.Row.StartIL)
                .ToList();
            var chain = new List<ChainedPipe> { left[0] };
            left.RemoveAt(0);
            var chainStructures = new HashSet<ObjectId> { chain[0].Pipe.StartStructureId, chain[0].Pipe.EndStructureId };
            while (true)
            {
                ObjectId end = chain[chain.Count - 1].Pipe.EndStructureId;
                var next = left.FirstOrDefault(c => !end.IsNull && c.Pipe.StartStructureId == end &&
                                                    !chainStructures.Contains(c.Pipe.EndStructureId));
                if (next == null)
                    break;
                chain.Add(next);
                left.Remove(next);
                chainStructures.Add(next.Pipe.EndStructureId);
            }

            bool Touches(ObjectId structureId) => !structureId.IsNull && chainStructures.Contains(structureId);
            foreach (var c in left)
            {
                string kind = Touches(c.Pipe.StartStructureId) || Touches(c.Pipe.EndStructureId) ? "branched" : "disconnected";
                _log.Add($"Line '{lineName}': CONFLICT excluded {kind} pipe '{c.Pipe.Name}' (line {c.Record.Row.SourceLineNumber}).");
            }

            if (!options.HighToLow)
                chain.Reverse();

            // Path -------------------------------------------------------------
            // Every pipe end in flow order, with its station, CSV invert and structure.
            var vertices = new List<Point3d>();
            var ends = new List<(double Station, double Invert, ObjectId StructureId)>();
            int bridges = 0;
            void Reach(Point3d point, double invert, ObjectId structureId, bool pipeStart)
            {
                var flat = new Point3d(point.X, point.Y, 0);
                double step = vertices.Count == 0 ? 0 : vertices[vertices.Count - 1].DistanceTo(flat);
                if (vertices.Count == 0 || step > 1e-6)
                {
                    if (vertices.Count > 0 && pipeStart)
                        bridges++;
                    vertices.Add(flat);
                }
                ends.Add(((ends.Count == 0 ? 0 : ends[ends.Count - 1].Station) + step, invert, structureId));
            }

            foreach (var c in chain)
            {
                var row = c.Record.Row;
                if (options.HighToLow)
                {
                    Reach(c.Pipe.StartPoint, row.StartIL, c.Pipe.StartStructureId, true);
                    Reach(c.Pipe.EndPoint, row.EndIL, c.Pipe.EndStructureId, false);
                }
                else
                {
                    Reach(c.Pipe.EndPoint, row.EndIL, c.Pipe.EndStructureId, true);
                    Reach(c.Pipe.StartPoint, row.StartIL, c.Pipe.StartStructureId, false);
                }
            }

            // Alignment --------------------------------------------------------
            string name = lineName;
            for (int i = 1; takenNames.Contains(name); i++)
                name = $"{lineName} ({i})";
            takenNames.Add(name);

            ObjectId layerId = db.Clayer;
            ObjectId alignmentId = Alignment.Create(civDoc, name, ObjectId.Null, layerId,
                options.AlignmentStyle.Id, options.AlignmentLabelSet?.Id ?? ObjectId.Null);
            var alignment = (Alignment)tr.GetObject(alignmentId, OpenMode.ForWrite);
            for (int i = 1; i < vertices.Count; i++)
                alignment.Entities.AddFixedLine(vertices[i - 1], vertices[i]);
            if (bridges > 0)
                _log.Add($"Line '{lineName}': {bridges} gap(s) closed with real pipe geometry bridge(s).");

            // Profiles ---------------------------------------------------------
            if (!surfaceId.IsNull)
            {
                Profile.CreateFromSurface(name + " - FGL", alignmentId, surfaceId, layerId,
                    options.ProfileStyle.Id, options.ProfileLabelSet?.Id ?? ObjectId.Null);
            }
            else
            {
                AddLayoutProfile(tr, name + " - FGL", alignmentId, layerId, options,
                    ends.Select(e => (e.Station, ((Structure)tr.GetObject(e.StructureId, OpenMode.ForRead)).RimElevation)));
            }
            CreatedProfileCount++;

            AddLayoutProfile(tr, name + " - INV", alignmentId, layerId, options, ends.Select(e => (e.Station, e.Invert)));
            CreatedProfileCount++;

            // Profile views ----------------------------------------------------
            ObjectId bandSetId = options.ProfileViewBandSet?.Id ?? ObjectId.Null;
            var views = new List<ObjectId>();
            if (!options.SplitProfileView)
            {
                views.Add(ProfileView.Create(alignmentId, basePoint, name + " - PV", bandSetId, options.ProfileViewStyle.Id));
            }
            else
            {
                for (double s = alignment.StartingStation; s < alignment.EndingStation - 1e-6; s += options.ProfileViewRangeMeters)
                {
                    ObjectId viewId = ProfileView.Create(alignmentId, basePoint, $"{name} - PV {views.Count + 1}", bandSetId, options.ProfileViewStyle.Id);
                    var view = (ProfileView)tr.GetObject(viewId, OpenMode.ForWrite);
                    view.StationRangeMode = StationRangeType.UserSpecified;
                    view.StationStart = s;
                    view.StationEnd = Math.Min(s + options.ProfileViewRangeMeters, alignment.EndingStation);
                    views.Add(viewId);
                }
            }

            // Each view draws the chained pipes and their structures.
            var partIds = chain.Select(c => c.Pipe.ObjectId)
                .Concat(ends.Select(e => e.StructureId).Where(id => !id.IsNull))
                .Distinct()
                .ToList();
            foreach (ObjectId viewId in views)
            {
                foreach (ObjectId partId in partIds)
                    ((Part)tr.GetObject(partId, OpenMode.ForWrite)).AddToProfileView(viewId);
            }

            return views;
        }

        private static void AddLayoutProfile(
            Transaction tr,
            string name,
            ObjectId alignmentId,
            ObjectId layerId,
            NetworkBuildOptions options,
            IEnumerable<(double Station, double Elevation)> points)
        {
            ObjectId profileId = Profile.CreateByLayout(name, alignmentId, layerId,
                options.ProfileStyle.Id, options.ProfileLabelSet?.Id ?? ObjectId.Null);
            var profile = (Profile)tr.GetObject(profileId, OpenMode.ForWrite);

            // The two pipe ends at a structure share one station; a PVI takes the lower value.
            foreach (var atStation in points.GroupBy(p => Math.Round(p.Station, 6)).OrderBy(g => g.Key))
                profile.PVIs.AddPVI(atStation.Key, atStation.Min(p => p.Elevation));
        }

        /// <summary>
        /// The first view's top-left is the base point. An alignment's views sit on one line,
        /// PortionGapMeters apart; the next alignment's line starts PVClearance below the
        /// lowest view of the line above. A column holds as many lines as there are columns
        /// (near square); the next column starts ColGap right of the widest line.
        /// </summary>
        private static void LayOutViews(
            Transaction tr,
            List<List<ObjectId>> viewLines,
            Point3d basePoint,
            NetworkBuildOptions options)
        {
            int linesPerColumn = (int)Math.Ceiling(Math.Sqrt(viewLines.Count));
            double left = basePoint.X;
            double top = basePoint.Y;
            double columnRight = basePoint.X;
            for (int i = 0; i < viewLines.Count; i++)
            {
                if (i > 0 && i % linesPerColumn == 0)
                {
                    left = columnRight + options.ColGap;
                    top = basePoint.Y;
                }

                double x = left;
                double bottom = top;
                foreach (ObjectId viewId in viewLines[i])
                {
                    var view = (ProfileView)tr.GetObject(viewId, OpenMode.ForWrite);
                    var ext = view.GeometricExtents;
                    view.Location += new Vector3d(x - ext.MinPoint.X, top - ext.MaxPoint.Y, 0);
                    x += ext.MaxPoint.X - ext.MinPoint.X;
                    columnRight = Math.Max(columnRight, x);
                    bottom = Math.Min(bottom, top - (ext.MaxPoint.Y - ext.MinPoint.Y));
                    x += options.PortionGapMeters;
                }

                top = bottom - options.PVClearance;
            }
        }
    }
}
