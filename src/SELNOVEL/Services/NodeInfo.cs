/*
 * Declares three field-only classes with no behaviour of their own, holding node values, the
 * structure ids a pipe must connect to, and structure rim targets.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace QuareRio.SELNOVEL.Services
{
    internal class NodeInfo
    {
        /// <summary>
        /// Starts as ObjectId.Null, so a node with no structure assigned can be told apart with
        /// IsNull.
        /// </summary>
        public ObjectId StructureId = ObjectId.Null;
        public string DisplayName;
        public double E;
        public double N;
        /// <summary>
        /// Nullable, so a missing sheet value stays distinct from zero.
        /// </summary>
        public double? RimFromSheet;
        public double MaxPipeDiaMm;
        public double? MinInvertLevel;
    }

    /// <summary>A sized pipe awaiting connection to its structures.</summary>
    internal class PendingConnection
    {
        public ObjectId PipeId;
        public ObjectId StartStructureId;
        public ObjectId EndStructureId;
        public string LineName;
        public int SourceLineNumber;
    }

    internal class StructureRimTarget
    {
        public ObjectId StructureId;
        public double Elevation;
        public double SumpElevation;
        public bool UseSurface;
        public string NodeName;
    }
}
