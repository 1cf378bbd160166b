namespace QuareRio.AutoCAD;

/// <summary>
/// What the drawing extraction reads: the annotation mapping profile (the default one or a saved
/// one) and the distance, in drawing units, within which a pipe end meets a manhole.
/// </summary>
internal sealed class PdeSettings
{
    public AnnotationMappingProfile MappingProfile { get; set; } = new();
    public double EndTolerance { get; set; } = 2.0;
}
