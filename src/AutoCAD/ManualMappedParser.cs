using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QuareRio.AutoCAD;

internal static class ManualMappedParser
{
    private const string Number=@"([-+]?\d+(?:\.\d+)?)";
    /// <summary>
    /// Reads one structure from each selected MText/TEXT: the contents are cleaned, rim and invert
    /// labels put into canonical form, then name, rim and the lowest invert are read by the
    /// profile's mode. The rules are BlockAttributeParser's: the invert may not sit above the rim nor
    /// more than 10 below it, and the first annotation with a name wins.
    /// </summary>
    internal static List<Manhole> TryExtract(Autodesk.AutoCAD.DatabaseServices.Transaction transaction,ObjectId[] ids,AnnotationMappingProfile mapping)
    {
        var result=new List<Manhole>();
        foreach(var id in ids??[])
        {
            string raw;Point3d insertion;
            switch(transaction.GetObject(id,OpenMode.ForRead))
            {
                case MText mtext:raw=mtext.Contents;insertion=mtext.Location;break;
                case DBText text:raw=text.TextString;insertion=text.Position;break;
                default:continue;
            }
            var content=ManualMappingTextInjector.Inject(TextParsing.CleanMText(raw),mapping.RimLabel,mapping.InvertLabels);
            var lines=content.Split('\n').Select(x=>x.Trim()).ToArray();
            var byLabels=mapping.Mode!=AnnotationMappingMode.LinePositions;
            var byLines=mapping.Mode!=AnnotationMappingMode.Labels;
            var name=byLabels?NamePart(LabelledName(lines,mapping.NameLabel)):string.Empty;
            if(name.Length==0&&byLines)name=NamePart(Line(lines,mapping.NameLine));
            // The injector has put every rim label as "GROUND LEVEL=" and every invert label as
            // "INVERT LEVEL=", so labels are read in that form, up to the first number on the line.
            var rim=byLabels&&Values(content,@"GROUND LEVEL=[^0-9\n]*?") is {Count:>0}rims?rims[0]:(double?)null;
            var invert=byLabels&&Values(content,@"INVERT LEVEL=[^0-9\n]*?") is {Count:>0}inverts?inverts.Min():(double?)null;
            if(byLines){rim??=LineNumber(lines,mapping.RimLine);invert??=LineNumber(lines,mapping.InvertLine);}
            if(name.Length==0||rim==null||invert==null||rim.Value<invert.Value||rim.Value-invert.Value>10)continue;
            var position=insertion;
            if(mapping.CoordinateSource==CoordinateMappingSource.EastingNorthingLabels&&Values(content,Labels(mapping.EastingLabel)) is {Count:>0}e&&Values(content,Labels(mapping.NorthingLabel)) is {Count:>0}n)
                position=new Point3d(e[0],n[0],0);
            if(!result.Any(x=>string.Equals(x.Name,name,StringComparison.OrdinalIgnoreCase)))
                result.Add(new Manhole(name,rim,invert,position,id,"MANUAL-MAPPING"));
        }
        return result;
    }

    /// <summary>
    /// The first line that starts with a name label: the text after the label when a colon or
    /// equals sign follows it, else the whole line, so "MH-1" and "MH: A1" both give a name.
    /// </summary>
    private static string? LabelledName(string[] lines,string labels)
    {
        foreach(var line in lines)
            foreach(var label in Split(labels))
            {
                if(!line.StartsWith(label,StringComparison.OrdinalIgnoreCase))continue;
                var rest=line.Substring(label.Length).TrimStart();
                return rest.Length>0&&rest[0] is ':' or '='?rest.Substring(1).Trim():line;
            }
        return null;
    }
    /// <summary>
    /// A name runs up to the first level label on its line, so "MH-3 FL 104.9" gives "MH-3".
    /// </summary>
    private static string NamePart(string? line)=>Regex.Split(line??string.Empty,"GROUND LEVEL=|INVERT LEVEL=")[0].Trim();
    private static string? Line(string[] lines,int position)=>position>=1&&position<=lines.Length?lines[position-1]:null;
    private static double? LineNumber(string[] lines,int position)=>Values(Line(lines,position),string.Empty) is {Count:>0}values?values[0]:null;
    /// <summary>
    /// A coordinate label counts only where no letter stands before it and a number follows it, so
    /// the "E" or "N" inside another word is not read as one.
    /// </summary>
    private static string Labels(string labels)=>@"(?<![A-Za-z])(?:"+string.Join("|",Split(labels).Select(Regex.Escape))+@")\s*[:=]?\s*";
    private static IEnumerable<string> Split(string labels)=>(labels??string.Empty).Split([',',';','|'],StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0);
    private static List<double> Values(string? text,string prefix)=>Regex.Matches(text??string.Empty,prefix+Number,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant).Cast<Match>().Select(m=>double.Parse(m.Groups[1].Value,CultureInfo.InvariantCulture)).ToList();
}
