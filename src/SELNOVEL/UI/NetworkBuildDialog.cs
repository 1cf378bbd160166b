/*
 * Plain data holders for building a network: pairs of an object id and a display name, and a bag
 * of the chosen settings.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using QuareRio.SELNOVEL.Services;

namespace QuareRio.SELNOVEL.UI;

public class SurfaceChoice
{
    public bool UseSurface;
    public ObjectId SurfaceId;
    public string? Name;

    /// <summary>
    /// Returns Name so anything that shows the object as text displays its name; an unset Name
    /// yields null.
    /// </summary>
    public override string ToString() => Name!;
}

public class NamedStyle
{
    public ObjectId Id;
    public string? Name;

    public override string ToString() => Name!;
}

/// <summary>
/// Every field is public and has no defaults beyond the language's, so callers must fill each one
/// they rely on.
/// </summary>
public class NetworkBuildOptions
{
    public string? NetworkName;
    public SurfaceChoice? SelectedSurface;
    public PartsListInfo? SelectedPartsList;
    public SpecStandard Standard;
    public double SumpDepthMeters;
    public NamedStyle? AlignmentStyle;
    public NamedStyle? AlignmentLabelSet;
    public NamedStyle? ProfileStyle;
    public NamedStyle? ProfileLabelSet;
    public NamedStyle? ProfileViewStyle;
    public NamedStyle? ProfileViewBandSet;
    public bool HighToLow;
    public double PVClearance;
    public double ColGap;
    public bool SplitProfileView;
    public double ProfileViewRangeMeters;
    public double PortionGapMeters;
}
