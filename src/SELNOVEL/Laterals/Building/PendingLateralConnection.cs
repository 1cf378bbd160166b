/*
 * Holds the object ids of a lateral pipe and its start and end structures, plus a polyline handle,
 * each starting as a null id or empty string.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using QuareRio.SELNOVEL.Laterals.Models;

namespace QuareRio.SELNOVEL.Laterals.Building;

internal sealed class PendingLateralConnection
{
    public ObjectId PipeId = ObjectId.Null;
    public ObjectId StartStructureId = ObjectId.Null;
    public ObjectId EndStructureId = ObjectId.Null;
    public string PolylineHandle = string.Empty;
}
