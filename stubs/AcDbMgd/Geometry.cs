// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry (written from this add-in's callers; not AutoCAD).
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public override string ToString() => Point3d.Format(X, Y, Z);
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        /// <summary>
        /// Coordinates are compared exactly here; AutoCAD's Point3d equality works within the
        /// global tolerance.
        /// </summary>
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 17);
        public override string ToString() => Format(X, Y, Z);
        internal static string Format(double x, double y, double z) => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", x, y, z);
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; Zaxis = zAxis; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }

    /// <summary>Row-major 4x4 affine matrix.</summary>
    public struct Matrix3d
    {
        private readonly double[] _m;
        private Matrix3d(double[] m) { _m = m; }
        private double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public static Matrix3d Identity => new Matrix3d(null);
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        /// <summary>
        /// Internal here; AutoCAD's public form is Matrix3d.Rotation(angle, axis, center).
        /// </summary>
        internal static Matrix3d RotationAboutZ(double angle, Point3d center)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            var rotate = new Matrix3d(new double[] { c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
            return Displacement(center - Point3d.Origin) * rotate * Displacement(Point3d.Origin - center);
        }
        /// <summary>
        /// Internal here; AutoCAD's public Matrix3d.Scaling takes one factor and a center point.
        /// </summary>
        internal static Matrix3d Scaling(double sx, double sy, double sz) => new Matrix3d(new double[] { sx, 0, 0, 0, 0, sy, 0, 0, 0, 0, sz, 0, 0, 0, 0, 1 });
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.M, y = b.M, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }
        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3], m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7], m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }
        public CoordinateSystem3d CoordinateSystem3d
        {
            get
            {
                var m = M;
                return new CoordinateSystem3d(new Point3d(m[3], m[7], m[11]), new Vector3d(m[0], m[4], m[8]), new Vector3d(m[1], m[5], m[9]), new Vector3d(m[2], m[6], m[10]));
            }
        }
    }

    public class LineSegment3d
    {
        public LineSegment3d(Point3d startPoint, Point3d endPoint) { StartPoint = startPoint; EndPoint = endPoint; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
    }
}
