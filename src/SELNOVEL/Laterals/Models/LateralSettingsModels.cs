using System.Collections.Generic;

namespace QuareRio.SELNOVEL.Laterals.Models
{
    /// <summary>
    /// What the settings dialog hands to validation and building. Lengths are in drawing units
    /// (metres); SlopePercent is a percentage, so 2 means 2 %.
    /// </summary>
    internal sealed class LateralSettings
    {
        public ExistingNetworkInfo SelectedNetwork;
        public bool BuildInSeparateNetwork;
        public LateralPartsListInfo SelectedLateralPartsList;
        public LateralSurfaceInfo SelectedSurface;
        public double ConnectionTolerance;
        public double OutletOffsetMeters;
        public double SlopePercent;
        public readonly List<LateralBlockMapping> BlockMappings = new List<LateralBlockMapping>();
    }

    /// <summary>
    /// How one block type becomes a lateral structure: the name prefix, the part size and an
    /// offset added to the block's rotation.
    /// </summary>
    internal sealed class LateralBlockMapping
    {
        public LateralBlockTypeKey BlockType = new LateralBlockTypeKey();
        public bool IsSelected;
        public string NamingConvention = string.Empty;
        public LateralPartSizeInfo? StructurePart;
        public double RotationOffsetDegrees;
    }
}
