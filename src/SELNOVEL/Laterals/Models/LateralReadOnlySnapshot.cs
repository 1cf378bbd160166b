/*
 * Holds what a read-only drawing scan found: networks, parts lists, surfaces, polylines, and block
 * instances grouped by block type.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QuareRio.SELNOVEL.Laterals.Models;

internal sealed class LateralBlockGroup
{
    public LateralBlockTypeKey Type = new LateralBlockTypeKey();
    public readonly List<LateralBlockInfo> Instances = new();
    /// <summary>
    /// For example, a type whose display name is "A" with three instances shows as "A (3)".
    /// </summary>
    public override string ToString() => Type.DisplayName + " (" + Instances.Count + ")";
}

internal sealed class LateralReadOnlySnapshot
{
    public readonly List<ExistingNetworkInfo> Networks = new();
    public readonly List<LateralPartsListInfo> PartsLists = new();
    public readonly List<LateralSurfaceInfo> Surfaces = new();
    public readonly List<LateralBlockGroup> BlockGroups = new();
    public readonly List<LateralPolylineInfo> Polylines = new();
}
