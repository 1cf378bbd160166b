namespace QuareRio.AutoCAD;

/// <summary>
/// How an annotation is read: by line positions (NameLine, RimLine, InvertLine), by labels
/// (NameLabel, RimLabel, InvertLabels), or Mixed: each value by its labels first, then by its line.
/// </summary>
internal enum AnnotationMappingMode{LinePositions,Labels,Mixed}
