// Stand-in for AutoCAD's entities (written from this add-in's callers; not AutoCAD): plain geometry that the
// add-in reads, with TransformBy and GeometricExtents for what it moves and measures.
using System.Collections;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        [JsonIgnore] public ObjectId BlockId => OwnerId;
        [JsonIgnore] public Extents3d GeometricExtents
        {
            get
            {
                var points = ExtentPoints().ToList();
                if (points.Count == 0) throw new AcException(ErrorStatus.NotApplicable, "eInvalidExtents");
                var e = new Extents3d(points[0], points[0]);
                foreach (var p in points) e.AddPoint(p);
                return e;
            }
        }
        internal virtual IEnumerable<Point3d> ExtentPoints() => Enumerable.Empty<Point3d>();
        /// <summary>
        /// Entity types without an override throw here, including Polyline, Polyline2d, Polyline3d
        /// and their vertices; AutoCAD's TransformBy works on all of these.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform) => throw new AcException(ErrorStatus.NotApplicable, GetType().Name + " cannot be transformed here.");
    }

    public abstract class Curve : Entity
    {
        [JsonIgnore] public virtual Point3d StartPoint { get; set; }
        [JsonIgnore] public virtual Point3d EndPoint { get; set; }
    }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { Start = start; End = end; }
        [JsonInclude] internal Point3d Start { get; set; }
        [JsonInclude] internal Point3d End { get; set; }
        public override Point3d StartPoint { get => Start; set => Start = value; }
        public override Point3d EndPoint { get => End; set => End = value; }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Start, End };
        public override void TransformBy(Matrix3d transform) { Start = Start.TransformBy(transform); End = End.TransformBy(transform); }
    }

    public class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal argument is ignored here; AutoCAD's Circle keeps it as its Normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
        /// <summary>
        /// Only the center moves here; AutoCAD's Circle.TransformBy also scales the radius under a
        /// scaling matrix.
        /// </summary>
        public override void TransformBy(Matrix3d transform) => Center = Center.TransformBy(transform);
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public string TextString { get; set; } = "";
        /// <summary>
        /// The extents here are only the insertion point; AutoCAD's DBText extents span the drawn
        /// text.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position };
        public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
    }

    public class MText : Entity
    {
        public Point3d Location { get; set; }
        /// <summary>Raw contents with AutoCAD's formatting codes (\P, {\f...;}, ...).</summary>
        public string Contents { get; set; } = "";
        /// <summary>
        /// The extents here are only the location point; AutoCAD's MText extents span the drawn
        /// text.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Location };
        public override void TransformBy(Matrix3d transform) => Location = Location.TransformBy(transform);
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    /// <summary>Lightweight polyline: 2D vertices with bulges at one elevation.</summary>
    public class Polyline : Curve
    {
        [JsonInclude] internal List<double[]> Vertices { get; set; } = new List<double[]>();
        public double Elevation { get; set; }
        public bool Closed { get; set; }
        public int NumberOfVertices => Vertices.Count;
        /// <summary>
        /// The start and end widths are ignored here; AutoCAD's Polyline keeps them for each
        /// vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => Vertices.Insert(index, new[] { pt.X, pt.Y, bulge });
        public double GetBulgeAt(int index) => index >= 0 && index < Vertices.Count ? Vertices[index][2] : throw new AcException(ErrorStatus.InvalidIndex, "eInvalidIndex");
        public Point3d GetPoint3dAt(int index) => index >= 0 && index < Vertices.Count ? new Point3d(Vertices[index][0], Vertices[index][1], Elevation) : throw new AcException(ErrorStatus.InvalidIndex, "eInvalidIndex");
        [JsonIgnore] public override Point3d StartPoint { get => GetPoint3dAt(0); set => throw new AcException(ErrorStatus.NotApplicable); }
        [JsonIgnore] public override Point3d EndPoint { get => Closed ? GetPoint3dAt(0) : GetPoint3dAt(Vertices.Count - 1); set => throw new AcException(ErrorStatus.NotApplicable); }
        /// <summary>
        /// Bulges are left out, so arc segments can reach past these extents; AutoCAD's extents
        /// take in the arcs.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Range(0, Vertices.Count).Select(GetPoint3dAt);
    }

    /// <summary>Old-style 2D polyline; its vertices are Vertex2d objects it owns.</summary>
    public class Polyline2d : Curve
    {
        [JsonInclude] internal List<ObjectId> VertexIds { get; set; } = new List<ObjectId>();
        public bool Closed { get; set; }
        public IEnumerator<ObjectId> GetEnumerator() => VertexIds.GetEnumerator();
        [JsonIgnore] public override Point3d StartPoint { get => ((Vertex2d)Database.Get(VertexIds[0], false)).Position; set => throw new AcException(ErrorStatus.NotApplicable); }
        [JsonIgnore] public override Point3d EndPoint { get => Closed ? StartPoint : ((Vertex2d)Database.Get(VertexIds[VertexIds.Count - 1], false)).Position; set => throw new AcException(ErrorStatus.NotApplicable); }
    }

    public class Vertex2d : Entity
    {
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
    }

    /// <summary>3D polyline; its vertices are PolylineVertex3d objects it owns.</summary>
    public class Polyline3d : Curve
    {
        [JsonInclude] internal List<ObjectId> VertexIds { get; set; } = new List<ObjectId>();
        public bool Closed { get; set; }
        public IEnumerator<ObjectId> GetEnumerator() => VertexIds.GetEnumerator();
        [JsonIgnore] public override Point3d StartPoint { get => ((PolylineVertex3d)Database.Get(VertexIds[0], false)).Position; set => throw new AcException(ErrorStatus.NotApplicable); }
        [JsonIgnore] public override Point3d EndPoint { get => Closed ? StartPoint : ((PolylineVertex3d)Database.Get(VertexIds[VertexIds.Count - 1], false)).Position; set => throw new AcException(ErrorStatus.NotApplicable); }
    }

    public class PolylineVertex3d : Entity
    {
        public Point3d Position { get; set; }
    }

    public sealed class DynamicBlockReferenceProperty
    {
        public string PropertyName { get; set; } = "";
        public object Value { get; set; }
    }

    public sealed class DynamicBlockReferencePropertyCollection : List<DynamicBlockReferenceProperty> { }

    public sealed class AttributeCollection : IEnumerable
    {
        private readonly List<ObjectId> _ids;
        internal AttributeCollection(List<ObjectId> ids) { _ids = ids; }
        public int Count => _ids.Count;
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var owner = _owner;
            var id = owner.Database.Add(attribute, owner.ObjectId);
            _ids.Add(id);
            return id;
        }
        internal BlockReference _owner;
        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    public class BlockReference : Entity
    {
        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        /// <summary>Radians, counter-clockwise about Z.</summary>
        public double Rotation { get; set; }
        /// <summary>
        /// A single uniform factor here; AutoCAD's BlockReference has ScaleFactors, a Scale3d with
        /// one factor per axis.
        /// </summary>
        public double ScaleFactor { get; set; } = 1;
        public ObjectId BlockTableRecord { get; set; }
        /// <summary>For a dynamic block: its definition (BlockTableRecord is then the anonymous variant).</summary>
        [JsonInclude] internal ObjectId DynamicDefinition { get; set; }
        public bool IsDynamicBlock => !DynamicDefinition.IsNull || DynamicProperties.Count > 0;
        public ObjectId DynamicBlockTableRecord => DynamicDefinition.IsNull ? BlockTableRecord : DynamicDefinition;
        [JsonInclude] internal List<DynamicBlockReferenceProperty> DynamicProperties { get; set; } = new List<DynamicBlockReferenceProperty>();
        [JsonIgnore] public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection
        {
            get { var c = new DynamicBlockReferencePropertyCollection(); c.AddRange(DynamicProperties); return c; }
        }
        [JsonInclude] internal List<ObjectId> AttributeIds { get; set; } = new List<ObjectId>();
        [JsonIgnore] public AttributeCollection AttributeCollection => new AttributeCollection(AttributeIds) { _owner = this };
        [JsonIgnore] public Matrix3d BlockTransform => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.RotationAboutZ(Rotation, Point3d.Origin) * Matrix3d.Scaling(ScaleFactor, ScaleFactor, ScaleFactor);
        /// <summary>
        /// The extents here are only the insertion point; AutoCAD's take in the block's geometry.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position };
        /// <summary>
        /// Only the position moves here; AutoCAD also changes the rotation and scale by the matrix.
        /// </summary>
        public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
    }
}
