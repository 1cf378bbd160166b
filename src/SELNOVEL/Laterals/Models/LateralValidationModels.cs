using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QuareRio.SELNOVEL.Laterals.Models
{
    internal enum LateralIssueSeverity
    {
        Warning,
        Error
    }

    internal enum LateralNodeKind
    {
        LateralBlock,
        ExistingMainStructure
    }

    internal sealed class LateralValidationIssue
    {
        public LateralIssueSeverity Severity;
        public string Message = string.Empty;
    }

    /// <summary>
    /// One line of the validation list for one polyline: valid, or skipped with its reason.
    /// </summary>
    internal sealed class LateralValidationItem
    {
        public bool IsValid;
        public ObjectId SourceId = ObjectId.Null;
        public string Item = string.Empty;
        public string From = string.Empty;
        public string To = string.Empty;
        public string Reason = string.Empty;
    }

    /// <summary>
    /// A block or existing main structure matched at a polyline end. StableKey is the same for
    /// every match of the same object.
    /// </summary>
    internal sealed class MatchedLateralNode
    {
        public LateralNodeKind Kind;
        public ObjectId Id = ObjectId.Null;
        public string Name = string.Empty;
        public Point3d Location = Point3d.Origin;
        public string StableKey { get { return Kind + ":" + Id.Handle; } }
    }

    internal sealed class DirectedLateralEdge
    {
        public LateralPolylineInfo Polyline = new LateralPolylineInfo();
        public MatchedLateralNode Start = new MatchedLateralNode();
        public MatchedLateralNode End = new MatchedLateralNode();
        public LateralPartSizeInfo? PipePart;
    }

    internal sealed class LateralValidationResult
    {
        public readonly List<LateralValidationIssue> Issues = new List<LateralValidationIssue>();
        public readonly List<LateralValidationItem> Items = new List<LateralValidationItem>();
        public readonly List<DirectedLateralEdge> ValidEdges = new List<DirectedLateralEdge>();
        public int IgnoredUnrelatedPolylineCount;
    }
}
