using Autodesk.AutoCAD.DatabaseServices;

namespace QuareRio.SELNOVEL.Laterals.Building;

/// <summary>
/// What a lateral build made and what it reported; every message that is not an error is a
/// warning.
/// </summary>
internal sealed class LateralBuildReport
{
    public string NetworkName = string.Empty;
    public int StructuresCreated;
    public int StructuresReused;
    public int PipesCreated;
    public int PipesConnectedAtBothEnds;
    public readonly List<LateralBuildMessage> Messages = new List<LateralBuildMessage>();
    public bool HasErrors { get { return Messages.Any(x => x.IsError); } }
    public bool HasWarnings { get { return Messages.Any(x => !x.IsError); } }
}

internal sealed class LateralBuildMessage
{
    public bool IsError;
    public string Item = string.Empty;
    public string Message = string.Empty;
}

/// <summary>
/// The rim, sump, rim adjustment and rotation a structure must end with once its pipes are
/// connected. A null RotationRadians leaves the rotation as it is.
/// </summary>
internal sealed class LateralElevationTarget
{
    public ObjectId StructureId = ObjectId.Null;
    public double RimElevation;
    public double SumpElevation;
    public bool AutomaticRimSurfaceAdjustment;
    public double SurfaceAdjustmentValue;
    public double? RotationRadians;
    public string Name = string.Empty;
}
