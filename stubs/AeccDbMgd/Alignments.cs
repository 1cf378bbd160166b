// Stand-in for Civil 3D's alignments, profiles and profile views (Autodesk.Civil.DatabaseServices), written from this
// add-in's callers; not Civil 3D. An alignment keeps its path (fixed lines, stationed from 0), a profile its points
// (station, elevation), a profile view its place, styles and station range; a view is drawn 1:1 along the stations and
// ten times up the elevations, its elevation range fitted to its alignment's profiles. There are no sites and layers
// are only names here, so the site and layer ids the Create methods take are not kept.
using System.Collections;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.DatabaseServices
{
    public enum StationRangeType { Automatic = 0, UserSpecified = 1 }

    internal static class Ids
    {
        /// <summary>Throws unless the id opens as a T; a null id passes where it is optional.</summary>
        internal static T Open<T>(Database db, ObjectId id, bool optional = false) where T : DBObject
        {
            if (optional && id.IsNull) return null;
            return !id.IsNull && db.Get(id, false) is T t ? t : throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: not a " + typeof(T).Name);
        }
    }

    public sealed class Alignment : Feature
    {
        public ObjectId StyleId { get; set; }
        [JsonInclude] internal ObjectId LabelSetId { get; set; }
        /// <summary>The fixed lines in station order, each x1, y1, x2, y2.</summary>
        [JsonInclude] internal List<double[]> Lines { get; set; } = new List<double[]>();
        public AlignmentEntityCollection Entities => new AlignmentEntityCollection(this);
        public double StartingStation => 0;
        public double Length => Lines.Sum(l => Math.Sqrt(Math.Pow(l[2] - l[0], 2) + Math.Pow(l[3] - l[1], 2)));
        public double EndingStation => StartingStation + Length;
        public ObjectIdCollection GetProfileIds() => new ObjectIdCollection(Database.All<Profile>().Where(p => p.AlignmentId == ObjectId).Select(p => p.ObjectId));
        public ObjectIdCollection GetProfileViewIds() => new ObjectIdCollection(Database.All<ProfileView>().Where(v => v.AlignmentId == ObjectId).Select(v => v.ObjectId));

        /// <summary>Creates an empty alignment; its name must be new in the drawing.</summary>
        public static ObjectId Create(CivilDocument document, string alignmentName, ObjectId siteId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            var db = document.Database;
            if (string.IsNullOrWhiteSpace(alignmentName) || db.All<Alignment>().Any(a => string.Equals(a.Name, alignmentName, StringComparison.OrdinalIgnoreCase)))
                throw new AcException(ErrorStatus.DuplicateKey, "eDuplicateKey: alignment name '" + alignmentName + "'");
            Ids.Open<AlignmentStyle>(db, styleId);
            Ids.Open<AlignmentLabelSetStyle>(db, labelSetId, true);
            return db.Add(new Alignment { Name = alignmentName, StyleId = styleId, LabelSetId = labelSetId }, ObjectId.Null);
        }
    }

    public sealed class AlignmentEntityCollection
    {
        private readonly Alignment _alignment;
        internal AlignmentEntityCollection(Alignment alignment) { _alignment = alignment; }
        public int Count => _alignment.Lines.Count;

        /// <summary>Adds a line after the last one; a line of no length is refused.</summary>
        public AlignmentLine AddFixedLine(Point3d startPoint, Point3d endPoint)
        {
            double length = Math.Sqrt(Math.Pow(endPoint.X - startPoint.X, 2) + Math.Pow(endPoint.Y - startPoint.Y, 2));
            if (length < 1e-9) throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: a fixed line needs a length");
            _alignment.Lines.Add(new[] { startPoint.X, startPoint.Y, endPoint.X, endPoint.Y });
            return new AlignmentLine(length);
        }
    }

    public sealed class AlignmentLine
    {
        internal AlignmentLine(double length) { Length = length; }
        public double Length { get; }
    }

    public sealed class ProfilePVI
    {
        internal ProfilePVI(double station, double elevation) { Station = station; Elevation = elevation; }
        public double Station { get; }
        public double Elevation { get; }
    }

    public sealed class ProfilePVICollection : IEnumerable<ProfilePVI>
    {
        private readonly Profile _profile;
        internal ProfilePVICollection(Profile profile) { _profile = profile; }
        public int Count => _profile.Points.Count;

        /// <summary>Adds a PVI in station order; a station that already has one is refused.</summary>
        public ProfilePVI AddPVI(double station, double elevation)
            => _profile.Insert(station, elevation) ? new ProfilePVI(station, elevation) : throw new AcException(ErrorStatus.DuplicateKey, "eDuplicateKey: a PVI at station " + station);

        public IEnumerator<ProfilePVI> GetEnumerator() => _profile.Points.Select(p => new ProfilePVI(p[0], p[1])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Profile : Feature
    {
        [JsonInclude] public ObjectId AlignmentId { get; internal set; }
        public ObjectId StyleId { get; set; }
        [JsonInclude] internal ObjectId LabelSetId { get; set; }
        /// <summary>Station, elevation; in station order.</summary>
        [JsonInclude] internal List<double[]> Points { get; set; } = new List<double[]>();
        [JsonIgnore] public ProfilePVICollection PVIs => new ProfilePVICollection(this);

        internal bool Insert(double station, double elevation)
        {
            if (Points.Any(p => Math.Abs(p[0] - station) < 1e-9)) return false;
            int i = Points.FindIndex(p => p[0] > station);
            Points.Insert(i < 0 ? Points.Count : i, new[] { station, elevation });
            return true;
        }

        /// <summary>The elevation at a station between two points; null off the profile.</summary>
        internal double? At(double station)
        {
            for (int i = 1; i < Points.Count; i++)
                if (station >= Points[i - 1][0] && station <= Points[i][0])
                    return Points[i - 1][1] + (Points[i][1] - Points[i - 1][1]) * (station - Points[i - 1][0]) / (Points[i][0] - Points[i - 1][0]);
            return null;
        }

        private static Profile Add(string profileName, ObjectId alignmentId, ObjectId styleId, ObjectId labelSetId)
        {
            var db = alignmentId.Database ?? throw new AcException(ErrorStatus.NullObjectId, "eNullObjectId");
            Ids.Open<Alignment>(db, alignmentId);
            Ids.Open<ProfileStyle>(db, styleId);
            Ids.Open<ProfileLabelSetStyle>(db, labelSetId, true);
            var profile = new Profile { Name = profileName, AlignmentId = alignmentId, StyleId = styleId, LabelSetId = labelSetId };
            db.Add(profile, alignmentId);
            return profile;
        }

        /// <summary>An empty layout profile; its PVIs are added after.</summary>
        public static ObjectId CreateByLayout(string profileName, ObjectId alignmentId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
            => Add(profileName, alignmentId, styleId, labelSetId).ObjectId;

        /// <summary>The surface along the alignment, taken at each line's ends and where a line crosses a triangle edge; stations off the surface are left out.</summary>
        public static ObjectId CreateFromSurface(string profileName, ObjectId alignmentId, ObjectId surfaceId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            var profile = Add(profileName, alignmentId, styleId, labelSetId);
            var surface = Ids.Open<Surface>(profile.Database, surfaceId);
            double start = 0;
            foreach (var l in ((Alignment)profile.Database.Get(alignmentId, false)).Lines)
            {
                double dx = l[2] - l[0], dy = l[3] - l[1], length = Math.Sqrt(dx * dx + dy * dy);
                var at = new List<double> { 0, 1 };
                foreach (var t in surface.Triangles)
                    for (int k = 0; k < 3; k++)
                    {
                        int n = (k + 1) % 3;
                        double ex = t[n * 3] - t[k * 3], ey = t[n * 3 + 1] - t[k * 3 + 1], fx = t[k * 3] - l[0], fy = t[k * 3 + 1] - l[1];
                        double d = dx * ey - dy * ex;
                        if (Math.Abs(d) < 1e-12) continue;
                        double u = (fx * ey - fy * ex) / d, v = (fx * dy - fy * dx) / d;
                        if (u > 0 && u < 1 && v >= 0 && v <= 1) at.Add(u);
                    }
                foreach (double u in at)
                {
                    try { profile.Insert(start + u * length, surface.FindElevationAtXY(l[0] + u * dx, l[1] + u * dy)); }
                    catch (AcException) { }
                }
                start += length;
            }
            return profile.ObjectId;
        }
    }

    public sealed class ProfileView : Feature
    {
        internal const double VerticalExaggeration = 10;
        [JsonInclude] public ObjectId AlignmentId { get; internal set; }
        public ObjectId StyleId { get; set; }
        [JsonInclude] internal ObjectId BandSetId { get; set; }
        /// <summary>The graph's lower-left corner: StationStart at ElevationMin.</summary>
        public Point3d Location { get; set; }
        public StationRangeType StationRangeMode { get; set; }
        [JsonInclude] internal double UserStationStart { get; set; }
        [JsonInclude] internal double UserStationEnd { get; set; }

        /// <summary>The alignment's range when Automatic; set only when UserSpecified.</summary>
        [JsonIgnore] public double StationStart
        {
            get => StationRangeMode == StationRangeType.Automatic ? Alignment.StartingStation : UserStationStart;
            set => UserStationStart = StationRangeMode == StationRangeType.UserSpecified ? value : throw new AcException(ErrorStatus.NotApplicable, "eNotApplicable: the station range is automatic");
        }

        [JsonIgnore] public double StationEnd
        {
            get => StationRangeMode == StationRangeType.Automatic ? Alignment.EndingStation : UserStationEnd;
            set => UserStationEnd = StationRangeMode == StationRangeType.UserSpecified ? value : throw new AcException(ErrorStatus.NotApplicable, "eNotApplicable: the station range is automatic");
        }

        public double ElevationMin => ElevationRange().Min;
        public double ElevationMax => ElevationRange().Max;
        private Alignment Alignment => (Alignment)Database.Get(AlignmentId, false);

        /// <summary>Whole metres around the alignment's profiles within the station range.</summary>
        private (double Min, double Max) ElevationRange()
        {
            double start = StationStart, end = StationEnd;
            var z = new List<double>();
            foreach (var p in Database.All<Profile>().Where(p => p.AlignmentId == AlignmentId))
                z.AddRange(p.Points.Where(q => q[0] >= start && q[0] <= end).Select(q => q[1])
                    .Concat(new[] { p.At(start), p.At(end) }.Where(e => e.HasValue).Select(e => e.Value)));
            if (z.Count == 0) return (0, 1);
            double min = Math.Floor(z.Min()), max = Math.Ceiling(z.Max());
            return (min, Math.Max(max, min + 1));
        }

        internal override IEnumerable<Point3d> ExtentPoints()
            => new[] { Location, Location + new Vector3d(StationEnd - StationStart, (ElevationMax - ElevationMin) * VerticalExaggeration, 0) };

        /// <summary>A view of the whole alignment (Automatic range) with its graph origin at the insertion point.</summary>
        public static ObjectId Create(ObjectId alignmentId, Point3d insertPosition, string profileViewName, ObjectId bandSetId, ObjectId profileViewStyleId)
        {
            var db = alignmentId.Database ?? throw new AcException(ErrorStatus.NullObjectId, "eNullObjectId");
            var alignment = Ids.Open<Alignment>(db, alignmentId);
            if (alignment.Lines.Count == 0) throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: the alignment has no geometry");
            Ids.Open<ProfileViewStyle>(db, profileViewStyleId);
            Ids.Open<ProfileViewBandSetStyle>(db, bandSetId, true);
            return db.Add(new ProfileView
            {
                Name = profileViewName, AlignmentId = alignmentId, Location = insertPosition, StyleId = profileViewStyleId, BandSetId = bandSetId,
                UserStationStart = alignment.StartingStation, UserStationEnd = alignment.EndingStation
            }, ObjectId.Null);
        }
    }
}
