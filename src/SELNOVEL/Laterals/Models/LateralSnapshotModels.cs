/*
 * Plain data holders for what a read-only scan finds in a Civil 3D drawing: surfaces, pipe
 * networks with their parts-list sizes and structures, and parts lists with their sizes. Each
 * ToString override returns a display label built from the stored names.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QuareRio.SELNOVEL.Laterals.Models
{
    internal sealed class LateralSurfaceInfo
    {
        public ObjectId Id = ObjectId.Null;
        public string Name = string.Empty;
        public override string ToString() { return Name; }
    }

    internal sealed class ExistingNetworkInfo
    {
        public ObjectId Id = ObjectId.Null;
        public string Name = string.Empty;
        public ObjectId PartsListId = ObjectId.Null;
        public string PartsListName = string.Empty;
        /// <summary>
        /// These lists are readonly references that start empty and are filled in place by the
        /// scanner, so a network whose parts list can't be read keeps both part lists empty.
        /// </summary>
        public readonly List<LateralPartSizeInfo> StructureParts = new List<LateralPartSizeInfo>();
        public readonly List<LateralPartSizeInfo> PipeParts = new List<LateralPartSizeInfo>();
        public readonly List<ExistingMainStructureInfo> MainStructures = new List<ExistingMainStructureInfo>();

        public override string ToString()
        {
            // A blank or whitespace PartsListName gives "Name (no assigned Parts List)"; otherwise
            // the label is "Name — PartsListName".
            return string.IsNullOrWhiteSpace(PartsListName)
                ? Name + " (no assigned Parts List)"
                : Name + " — " + PartsListName;
        }
    }

    internal sealed class LateralPartsListInfo
    {
        public ObjectId Id = ObjectId.Null;
        public string Name = string.Empty;
        public readonly List<LateralPartSizeInfo> StructureParts = new List<LateralPartSizeInfo>();
        public readonly List<LateralPartSizeInfo> PipeParts = new List<LateralPartSizeInfo>();
        public override string ToString() { return Name; }
    }
}
