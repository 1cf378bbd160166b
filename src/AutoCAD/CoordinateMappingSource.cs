namespace QuareRio.AutoCAD;

/// <summary>
/// Where a structure's position comes from: the annotation's own insertion point, or the numbers
/// after its Easting/Northing labels.
/// </summary>
internal enum CoordinateMappingSource{InsertionPoint,EastingNorthingLabels}
