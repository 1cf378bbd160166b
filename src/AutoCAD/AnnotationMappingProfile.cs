/*
 * Holds the settings for reading manhole name, rim and invert values from drawing annotations and
 * block attributes, along with the coordinate source. Each label or tag property holds
 * comma-separated alternatives, and each NameLine, RimLine and InvertLine picks a line of
 * annotation text. AnnotationMappingProfileStore saves instances as JSON and finds them by
 * ProfileName.
 */
namespace QuareRio.AutoCAD;
internal sealed class AnnotationMappingProfile
{
    public string ProfileName { get; set; } = "Drawing Mapping";
    public AnnotationMappingMode Mode { get; set; } = AnnotationMappingMode.Mixed;
    public int NameLine { get; set; } = 1;
    public int RimLine { get; set; } = 2;
    public int InvertLine { get; set; } = 3;
    public string NameLabel { get; set; } = "MH";
    public string RimLabel { get; set; } = "FL";
    /// <summary>
    /// A comma-separated list, so one profile can match several spellings of the same value.
    /// </summary>
    public string InvertLabels { get; set; } = "IL,INV,INLET,OUTLET";
    public string EastingLabel { get; set; } = "E,EASTING,X";
    public string NorthingLabel { get; set; } = "N,NORTHING,Y";
    public string AttributeNameTag { get; set; } = "MH,NAME,MANHOLE,STRUCTURE,NODE";
    public string AttributeRimTag { get; set; } = "FL,RL,RIM,COVER,TOP,GL,CL";
    public string AttributeInvertTags { get; set; } = "IL,INV,INLET,OUTLET,INVERT";
    public string AttributeEastingTag { get; set; } = "E,EASTING,X";
    public string AttributeNorthingTag { get; set; } = "N,NORTHING,Y";
    /// <summary>
    /// No initializer, so a new profile takes the enum's zero value.
    /// </summary>
    public CoordinateMappingSource CoordinateSource { get; set; }
}
