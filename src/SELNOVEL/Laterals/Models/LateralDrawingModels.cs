using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QuareRio.SELNOVEL.Laterals.Models
{
    /// <summary>
    /// A block type is its effective name plus its visibility state. Two keys are equal when their
    /// StableKey matches ignoring case, as the scanner groups them.
    /// </summary>
    internal sealed class LateralBlockTypeKey
    {
        public string EffectiveName = string.Empty;
        public string VisibilityState = string.Empty;

        public string StableKey { get { return EffectiveName + "|" + VisibilityState; } }

        public string DisplayName
        {
            get { return string.IsNullOrWhiteSpace(VisibilityState) ? EffectiveName : EffectiveName + " [" + VisibilityState + "]"; }
        }

        public override bool Equals(object obj)
        {
            return obj is LateralBlockTypeKey other && string.Equals(StableKey, other.StableKey, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode() { return StringComparer.OrdinalIgnoreCase.GetHashCode(StableKey); }
        public override string ToString() { return DisplayName; }
    }

    internal sealed class LateralBlockInfo
    {
        public ObjectId Id = ObjectId.Null;
        public LateralBlockTypeKey Type = new LateralBlockTypeKey();
        public Point3d InsertionPoint = Point3d.Origin;
        public double RotationRadians;
    }

    /// <summary>
    /// A polyline read as a directed lateral from StartPoint to EndPoint. LayerDiameterMm is null
    /// when the layer name gives no diameter; GeometryProblem says why unsupported geometry is.
    /// </summary>
    internal sealed class LateralPolylineInfo
    {
        public ObjectId Id = ObjectId.Null;
        public string Handle = string.Empty;
        public string LayerName = string.Empty;
        public double? LayerDiameterMm;
        public Point3d StartPoint = Point3d.Origin;
        public Point3d EndPoint = Point3d.Origin;
        public double HorizontalLength;
        public bool IsSupportedGeometry;
        public string GeometryProblem = string.Empty;
    }

    /// <summary>
    /// One size of one family in a parts list. NominalDiameterMm is null when the size name gives
    /// no diameter.
    /// </summary>
    internal sealed class LateralPartSizeInfo
    {
        public ObjectId FamilyId = ObjectId.Null;
        public ObjectId SizeId = ObjectId.Null;
        public string FamilyName = string.Empty;
        public string SizeName = string.Empty;
        public double? NominalDiameterMm;
        public override string ToString() { return FamilyName + " — " + SizeName; }
    }

    internal sealed class ExistingMainStructureInfo
    {
        public ObjectId Id = ObjectId.Null;
        public string Name = string.Empty;
        public Point3d Location = Point3d.Origin;
        public override string ToString() { return Name; }
    }
}
