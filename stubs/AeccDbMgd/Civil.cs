// Stand-in for Civil 3D's AeccDbMgd (Autodesk.Civil.*), written from this add-in's callers; not Civil 3D.
// Civil objects are stand-in database objects; the document's lists are read from the database by type.
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.ApplicationServices
{
    public sealed class CivilDocument
    {
        private readonly Database _db;
        private CivilDocument(Database db) { _db = db; Styles = new StylesRoot(db); }
        public static CivilDocument GetCivilDocument(Database db) => new CivilDocument(db);
        internal Database Database => _db;
        public StylesRoot Styles { get; }
        public ObjectIdCollection GetPipeNetworkIds() => new ObjectIdCollection(_db.All<Network>().Select(n => n.ObjectId));
        public ObjectIdCollection GetSurfaceIds() => new ObjectIdCollection(_db.All<Surface>().Select(n => n.ObjectId));
        public ObjectIdCollection GetAlignmentIds() => new ObjectIdCollection(_db.All<Alignment>().Select(n => n.ObjectId));
    }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public abstract class StyleBase : DBObject
    {
        public string Name { get; set; } = "";
    }

    public sealed class AlignmentStyle : StyleBase { }
    public sealed class AlignmentLabelSetStyle : StyleBase { }
    public sealed class ProfileStyle : StyleBase { }
    public sealed class ProfileLabelSetStyle : StyleBase { }
    public sealed class ProfileViewStyle : StyleBase { }
    public sealed class ProfileViewBandSetStyle : StyleBase { }

    /// <summary>The drawing's styles of one kind, in the order they were added.</summary>
    public sealed class StyleCollection<T> where T : StyleBase
    {
        private readonly Database _db;
        internal StyleCollection(Database db) { _db = db; }
        private List<T> Items => _db.All<T>().ToList();
        public int Count => Items.Count;
        public ObjectId this[int index] => Items[index].ObjectId;
    }

    public sealed class LabelSetStylesRoot
    {
        internal LabelSetStylesRoot(Database db)
        {
            AlignmentLabelSetStyles = new StyleCollection<AlignmentLabelSetStyle>(db);
            ProfileLabelSetStyles = new StyleCollection<ProfileLabelSetStyle>(db);
        }
        public StyleCollection<AlignmentLabelSetStyle> AlignmentLabelSetStyles { get; }
        public StyleCollection<ProfileLabelSetStyle> ProfileLabelSetStyles { get; }
    }

    public sealed class PartsListCollection
    {
        private readonly Database _db;
        internal PartsListCollection(Database db) { _db = db; }
        public ObjectIdCollection ToObjectIds() => new ObjectIdCollection(_db.All<PartsList>().Select(p => p.ObjectId));
    }

    public sealed class StylesRoot
    {
        internal StylesRoot(Database db)
        {
            AlignmentStyles = new StyleCollection<AlignmentStyle>(db);
            ProfileStyles = new StyleCollection<ProfileStyle>(db);
            ProfileViewStyles = new StyleCollection<ProfileViewStyle>(db);
            ProfileViewBandSetStyles = new StyleCollection<ProfileViewBandSetStyle>(db);
            LabelSetStyles = new LabelSetStylesRoot(db);
            PartsListSet = new PartsListCollection(db);
        }
        public StyleCollection<AlignmentStyle> AlignmentStyles { get; }
        public StyleCollection<ProfileStyle> ProfileStyles { get; }
        public StyleCollection<ProfileViewStyle> ProfileViewStyles { get; }
        public StyleCollection<ProfileViewBandSetStyle> ProfileViewBandSetStyles { get; }
        public LabelSetStylesRoot LabelSetStyles { get; }
        public PartsListCollection PartsListSet { get; }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public enum DomainType { Undefined = 0, Pipe = 1, Structure = 2 }

    public enum ConnectorPositionType { Undefined = 0, Start = 1, End = 2 }

    public enum StructureControlSumpType { ByDepth = 0, ByElevation = 1 }

    /// <summary>A catalog size; InnerDiameterOrWidth in metres (pipes).</summary>
    public sealed class PartSize : DBObject
    {
        public string Name { get; set; } = "";
        public double InnerDiameterOrWidth { get; set; }
    }

    public sealed class PartFamily : DBObject
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public DomainType Domain { get; set; }
        public string GUID { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        [JsonInclude] internal List<ObjectId> SizeIds { get; set; } = new List<ObjectId>();
        public int PartSizeCount => SizeIds.Count;
        public ObjectId this[int index] => SizeIds[index];
    }

    public sealed class PartsList : DBObject
    {
        public string Name { get; set; } = "";
        [JsonInclude] internal List<ObjectId> FamilyIds { get; set; } = new List<ObjectId>();
        public ObjectIdCollection GetPartFamilyIdsByDomain(DomainType domain)
            => new ObjectIdCollection(FamilyIds.Where(id => ((PartFamily)Database.Get(id, false)).Domain == domain));
    }

    /// <summary>Common base of the Civil objects that carry a name and description.</summary>
    public abstract class Feature : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
    }

    public abstract class Part : Feature
    {
        public ObjectId NetworkId { get; set; }
        public ObjectId PartFamilyId { get; set; }
        public ObjectId PartSizeId { get; set; }
        public string PartSizeName { get; set; } = "";
        [JsonInclude] internal List<ObjectId> ProfileViewIds { get; set; } = new List<ObjectId>();
        /// <summary>Draws the part in a profile view (once).</summary>
        public void AddToProfileView(ObjectId profileViewId)
        {
            if (!(Database.Get(profileViewId, false) is ProfileView)) throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: not a profile view");
            if (!ProfileViewIds.Contains(profileViewId)) ProfileViewIds.Add(profileViewId);
        }
        public ObjectIdCollection GetProfileViewsDisplayingMe() => new ObjectIdCollection(ProfileViewIds.Where(id => !id.IsErased));
    }

    public sealed class Structure : Part
    {
        public Point3d Location { get; set; }
        public double Rotation { get; set; }
        public double RimElevation { get => Location.Z; set => Location = new Point3d(Location.X, Location.Y, value); }
        public double SumpElevation { get; set; }
        public double SumpDepth { get; set; }
        public StructureControlSumpType ControlSumpBy { get; set; }
        public bool AutomaticRimSurfaceAdjustment { get; set; }
        public double SurfaceAdjustmentValue { get; set; }
        [JsonInclude] internal List<ObjectId> PipeIds { get; set; } = new List<ObjectId>();
        public int ConnectedPipesCount => PipeIds.Count;
        public string[] GetConnectedPipeNames() => PipeIds.Select(id => ((Pipe)Database.Get(id, false)).Name).ToArray();
        /// <summary>Resizes the structure to the given rim and sump; the family must be the structure's own.</summary>
        public void ResizeJunctionStructure(string familyGuid, double rimElevation, double sumpElevation)
        {
            if (!(Database.Get(PartFamilyId, false) is PartFamily f) || !string.Equals(f.GUID, familyGuid, StringComparison.OrdinalIgnoreCase))
                throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: unknown family " + familyGuid);
            if (sumpElevation > rimElevation) throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: sump above rim");
            RimElevation = rimElevation;
            SumpElevation = sumpElevation;
            SumpDepth = PipeIds.Count == 0 ? 0 : PipeIds.Select(id => ((Pipe)Database.Get(id, false)).InvertAt(Location)).Min() - sumpElevation;
        }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Location };
    }

    public sealed class Pipe : Part
    {
        [JsonInclude] internal Point3d Start { get; set; }
        [JsonInclude] internal Point3d End { get; set; }
        public Point3d StartPoint { get => Start; set => Start = value; }
        public Point3d EndPoint { get => End; set => End = value; }
        /// <summary>Metres.</summary>
        public double InnerDiameterOrWidth { get; set; }
        public ObjectId StartStructureId { get; set; }
        public ObjectId EndStructureId { get; set; }
        internal double InvertAt(Point3d p) => (p.DistanceTo(Start) <= p.DistanceTo(End) ? Start.Z : End.Z) - InnerDiameterOrWidth / 2;

        /// <summary>Connects one end of the pipe to a structure of the same network.</summary>
        public void ConnectToStructure(ConnectorPositionType position, ObjectId structureId, bool applyRules)
        {
            // The applyRules argument is not read in this stub, while in Civil 3D it decides
            // whether the network's part rules are applied to the connection.
            if (position != ConnectorPositionType.Start && position != ConnectorPositionType.End)
                throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: connector " + position);
            if (!(Database.Get(structureId, false) is Structure s)) throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: not a structure");
            if (s.NetworkId != NetworkId) throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: the structure is in another network");
            if (position == ConnectorPositionType.Start) StartStructureId = structureId; else EndStructureId = structureId;
            if (!s.PipeIds.Contains(ObjectId)) s.PipeIds.Add(ObjectId);
        }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Start, End };
    }

    public sealed class Network : Feature
    {
        public ObjectId PartsListId { get; set; }
        public ObjectId ReferenceSurfaceId { get; set; }
        [JsonInclude] internal List<ObjectId> StructureIds { get; set; } = new List<ObjectId>();
        [JsonInclude] internal List<ObjectId> PipeIdList { get; set; } = new List<ObjectId>();
        public ObjectIdCollection GetStructureIds() => new ObjectIdCollection(StructureIds.Where(id => !id.IsErased));
        public ObjectIdCollection GetPipeIds() => new ObjectIdCollection(PipeIdList.Where(id => !id.IsErased));

        /// <summary>Creates an empty network; a name already used gets a number, and the name used is handed back.</summary>
        public static ObjectId Create(ApplicationServices.CivilDocument civilDocument, ref string networkName)
        {
            var db = civilDocument.Database;
            var taken = new HashSet<string>(db.All<Network>().Select(n => n.Name), StringComparer.OrdinalIgnoreCase);
            string name = string.IsNullOrWhiteSpace(networkName) ? "Network" : networkName;
            for (int i = 1; taken.Contains(name); i++) name = $"{networkName} ({i})";
            networkName = name;
            return db.Add(new Network { Name = name }, ObjectId.Null);
        }

        private (PartFamily Family, PartSize Size) Resolve(ObjectId familyId, ObjectId sizeId, DomainType domain)
        {
            if (PartsListId.IsNull || !(Database.Get(PartsListId, false) is PartsList list)) throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: the network has no parts list");
            if (!list.FamilyIds.Contains(familyId) || !(Database.Get(familyId, false) is PartFamily family) || family.Domain != domain)
                throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: family not in the network's parts list");
            if (!family.SizeIds.Contains(sizeId)) throw new AcException(ErrorStatus.InvalidInput, "eInvalidInput: size not in the family");
            return (family, (PartSize)Database.Get(sizeId, false));
        }

        public void AddStructure(ObjectId partFamilyId, ObjectId partSizeId, Point3d location, double rotation, ref ObjectId newStructureId, bool applyRules)
        {
            // In this stub applyRules only decides whether the new structure gets a numbered name,
            // while in Civil 3D it decides whether the parts list's structure rules are applied.
            var (family, size) = Resolve(partFamilyId, partSizeId, DomainType.Structure);
            var s = new Structure { Location = location, Rotation = rotation, NetworkId = ObjectId, PartFamilyId = partFamilyId, PartSizeId = partSizeId, PartSizeName = size.Name, SumpElevation = location.Z };
            newStructureId = Database.Add(s, ObjectId);
            s.Name = applyRules ? "Structure - (" + (StructureIds.Count + 1) + ")" : "";
            StructureIds.Add(newStructureId);
        }

        public void AddLinePipe(ObjectId partFamilyId, ObjectId partSizeId, LineSegment3d line, ref ObjectId newPipeId, bool applyRules)
        {
            // Here applyRules has no effect, and every pipe is named by count, while in Civil 3D
            // the flag decides whether the parts list's pipe rules are applied to the new pipe.
            var (family, size) = Resolve(partFamilyId, partSizeId, DomainType.Pipe);
            var p = new Pipe { Start = line.StartPoint, End = line.EndPoint, NetworkId = ObjectId, PartFamilyId = partFamilyId, PartSizeId = partSizeId, PartSizeName = size.Name, InnerDiameterOrWidth = size.InnerDiameterOrWidth };
            newPipeId = Database.Add(p, ObjectId);
            p.Name = "Pipe - (" + (PipeIdList.Count + 1) + ")";
            PipeIdList.Add(newPipeId);
        }
    }

    /// <summary>A TIN surface: its triangles, each nine numbers (x, y, z of three corners).</summary>
    public abstract class Surface : Feature
    {
        [JsonInclude] internal List<double[]> Triangles { get; set; } = new List<double[]>();

        /// <summary>Interpolates the surface at (x, y) in the triangle that holds it; outside every triangle it throws.</summary>
        public double FindElevationAtXY(double x, double y)
        {
            foreach (var t in Triangles)
            {
                double d = (t[4] - t[7]) * (t[0] - t[6]) + (t[6] - t[3]) * (t[1] - t[7]);
                if (Math.Abs(d) < 1e-12) continue;
                double a = ((t[4] - t[7]) * (x - t[6]) + (t[6] - t[3]) * (y - t[7])) / d;
                double b = ((t[7] - t[1]) * (x - t[6]) + (t[0] - t[6]) * (y - t[7])) / d;
                double c = 1 - a - b;
                if (a >= -1e-9 && b >= -1e-9 && c >= -1e-9) return a * t[2] + b * t[5] + c * t[8];
            }
            throw new AcException(ErrorStatus.PointNotOnEntity, "ePointNotOnEntity: the point is outside the surface");
        }
    }

    public sealed class TinSurface : Surface { }
}
