using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QuareRio.AutoCAD;

internal sealed class ExtractionResult
{
    public string CsvContent { get; set; } = string.Empty;
    public int ManholeCount { get; set; }
    public int ConnectionCount { get; set; }
}

/// <summary>
/// Reads the drawing's network into the pipe network CSV: manholes from model-space MText/TEXT
/// annotations and from block attributes, and a connection for each line or polyline whose two
/// ends meet two different manholes and whose layer name gives a diameter.
/// </summary>
internal sealed class PipeDataExtractor
{
    internal const string Header="LineName,PipeDiaMm,StartNode,StartE,StartN,StartRimSheet,StartIL,EndNode,EndE,EndN,EndRimSheet,EndIL";
    private readonly Document _document;
    private readonly PdeSettings _settings;
    internal PipeDataExtractor(Document document,PdeSettings settings){_document=document;_settings=settings;}

    internal ExtractionResult Extract()
    {
        var database=_document.Database;
        var mapping=_settings.MappingProfile??new AnnotationMappingProfile();
        using var transaction=database.TransactionManager.StartTransaction();
        var bt=(BlockTable)transaction.GetObject(database.BlockTableId,OpenMode.ForRead);
        var ms=(BlockTableRecord)transaction.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForRead);
        var ids=new List<ObjectId>();
        foreach(ObjectId id in ms)ids.Add(id);
        // Annotations are read before blocks; a name already found, ignoring case, is not taken again.
        var manholes=new List<Manhole>();
        foreach(var manhole in ManualMappedParser.TryExtract(transaction,ids.ToArray(),mapping).Concat(BlockAttributeParser.TryExtract(database,transaction,mapping)))
            if(!manholes.Any(x=>string.Equals(x.Name,manhole.Name,StringComparison.OrdinalIgnoreCase)))manholes.Add(manhole);
        var csv=new StringBuilder().AppendLine(Header);
        var connections=0;
        foreach(var id in ids)
        {
            if(transaction.GetObject(id,OpenMode.ForRead) is not Curve curve||curve is not(Line or Polyline or Polyline2d or Polyline3d))continue;
            var diameter=QuareRio.SELNOVEL.Laterals.Scanning.LateralDrawingScanner.ExtractDiameterFromLayer(curve.Layer);
            var start=Nearest(manholes,curve.StartPoint);
            var end=Nearest(manholes,curve.EndPoint);
            if(diameter==null||start==null||end==null||ReferenceEquals(start,end))continue;
            // Each row runs from the higher invert to the lower, whichever way the pipe was drawn.
            if(end.Invert>start.Invert)(start,end)=(end,start);
            csv.AppendLine(string.Join(",",LineNaming.FromNodes(start.Name,end.Name),Text(diameter),start.Name,Text(start.Position.X),Text(start.Position.Y),Text(start.Rim),Text(start.Invert),end.Name,Text(end.Position.X),Text(end.Position.Y),Text(end.Rim),Text(end.Invert)));
            connections++;
        }
        transaction.Commit();
        return new ExtractionResult{CsvContent=csv.ToString(),ManholeCount=manholes.Count,ConnectionCount=connections};
    }

    /// <summary>
    /// The nearest manhole in plan within the settings' distance of the point, or null.
    /// </summary>
    private Manhole? Nearest(List<Manhole> manholes,Point3d point)=>manholes
        .Select(m=>(m,Distance:Math.Sqrt((m.Position.X-point.X)*(m.Position.X-point.X)+(m.Position.Y-point.Y)*(m.Position.Y-point.Y))))
        .Where(x=>x.Distance<=_settings.EndTolerance).OrderBy(x=>x.Distance).Select(x=>x.m).FirstOrDefault();
    private static string Text(double? value)=>value?.ToString("0.###",CultureInfo.InvariantCulture)??string.Empty;
}
