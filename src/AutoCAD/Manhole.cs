using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QuareRio.AutoCAD;

/// <summary>
/// A structure read from the drawing: its name, rim and invert levels, plan position, the entity it
/// came from and how it was read ("BLOCK-ATTRIBUTE" or "MANUAL-MAPPING").
/// </summary>
internal sealed record Manhole(string Name,double? Rim,double? Invert,Point3d Position,ObjectId SourceId,string Source);
