/*
 * Extracts manhole records from attributed block references in a drawing's model space. TryExtract
 * opens the block table and model space inside the caller's transaction and hands them to
 * ScanRecord. ScanRecord walks each block reference, reads its attributes into a tag-to-text map,
 * resolves name, rim, invert and position through the mapping profile with numeric fallbacks, and
 * then recurses into the referenced block definition. All results accumulate in one shared list,
 * where the first manhole found for a name wins.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QuareRio.AutoCAD;

internal static class BlockAttributeParser
{
    internal static List<Manhole> TryExtract(Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, AnnotationMappingProfile mapping)
    {
        var result=new List<Manhole>();
        var bt=(BlockTable)transaction.GetObject(database.BlockTableId,OpenMode.ForRead);
        var ms=(BlockTableRecord)transaction.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForRead);
        // Scanning starts at depth 0 with the identity matrix, so nothing is transformed at the
        // top level.
        ScanRecord(ms,Matrix3d.Identity,transaction,mapping,result,0);
        return result;
    }

    private static void ScanRecord(BlockTableRecord record,Matrix3d transform,Autodesk.AutoCAD.DatabaseServices.Transaction transaction,AnnotationMappingProfile mapping,List<Manhole> result,int depth)
    {
        // Nesting deeper than 20 levels is cut off, which bounds the recursion even if block
        // definitions refer to each other in a cycle.
        if(depth>20)return;
        foreach(ObjectId id in record)
        {
            if(transaction.GetObject(id,OpenMode.ForRead) is not BlockReference reference)continue;
            // Composes this reference's transform with its parent's; the result maps the nested
            // definition's entities into model space and is passed down on recursion.
            var matrix=reference.BlockTransform*transform;
            if(reference.AttributeCollection.Cast<ObjectId>().Any())
            {
                // Tags are matched case-insensitively; if a block repeats a tag, the later
                // attribute overwrites the earlier one.
                var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                foreach(ObjectId attributeId in reference.AttributeCollection)
                    if(transaction.GetObject(attributeId,OpenMode.ForRead) is AttributeReference attribute)
                        values[attribute.Tag.Trim()]=TextParsing.CleanMText(attribute.TextString??string.Empty);
                var name=Find(values,mapping.AttributeNameTag);
                if(string.IsNullOrWhiteSpace(name))name=FindHeuristicName(values);
                var rim=Number(Find(values,mapping.AttributeRimTag));
                // Every invert tag that parses contributes and the lowest value is taken; with no
                // parseable value, invert stays null.
                var invert=SplitTags(mapping.AttributeInvertTags).Select(tag=>Number(Find(values,tag))).Where(x=>x.HasValue).Select(x=>x!.Value).ToList() is {Count:>0}inverts?(double?)inverts.Min():null;
                if(rim==null||invert==null)
                {
                    // The fallback uses numeric values from tags that look neither like
                    // coordinates nor like names; the largest fills a missing rim and the smallest
                    // a missing invert, so with a single candidate both can end up equal.
                    var candidates=values
                        .Where(p=>!IsCoordinateTag(p.Key)&&!IsNameTag(p.Key))
                        .Select(p=>new{p.Key,Value=Number(p.Value)})
                        .Where(p=>p.Value.HasValue)
                        .Select(p=>p.Value!.Value)
                        .ToList();
                    if(candidates.Count>0)
                    {
                        rim??=candidates.Max();
                        invert??=candidates.Min();
                    }
                }
                // Implausible pairs are rejected: rim 95 over invert 98 puts the rim below the
                // invert, and rim 112 over invert 100 differs by 12, more than 10; this continue
                // also skips descending into the reference's block definition.
                if(rim!=null&&invert!=null&&(rim.Value<invert.Value||rim.Value-invert.Value>10)) continue;
                if(string.IsNullOrWhiteSpace(name)||rim==null||invert==null) continue;
                var easting=Number(Find(values,mapping.AttributeEastingTag));
                var northing=Number(Find(values,mapping.AttributeNorthingTag));
                // Coordinates from attributes win only when both parse; otherwise the insertion
                // point is mapped by the parent transform, because Position is expressed in the
                // parent block's space.
                var position=easting!=null&&northing!=null?new Point3d(easting.Value,northing.Value,0):reference.Position.TransformBy(transform);
                if(!result.Any(x=>string.Equals(x.Name,name,StringComparison.OrdinalIgnoreCase)))
                    result.Add(new Manhole(name.Trim(),rim,invert,position,id,"BLOCK-ATTRIBUTE"));
            }
            // Dynamic references whose dynamic block record is null are not descended into.
            if(reference.IsDynamicBlock&&reference.DynamicBlockTableRecord==ObjectId.Null)continue;
            var nestedId=reference.BlockTableRecord;
            if(nestedId!=ObjectId.Null && transaction.GetObject(nestedId,OpenMode.ForRead) is BlockTableRecord nested)
                ScanRecord(nested,matrix,transaction,mapping,result,depth+1);
        }
    }

    private static string Find(Dictionary<string,string>values,string tags)
    {
        // Tags are tried in the profile's order; the first with a non-blank value wins, and an
        // empty string means no match.
        foreach(var tag in SplitTags(tags))if(values.TryGetValue(tag,out var value)&&!string.IsNullOrWhiteSpace(value))return value;
        return string.Empty;
    }
    private static string FindHeuristicName(Dictionary<string,string>values)
    {
        foreach(var pair in values)
        {
            var k=pair.Key.ToUpperInvariant();
            // Returns the first non-numeric value whose tag looks like a name tag, in the
            // dictionary's enumeration order.
            if((k.Contains("MH")||k.Contains("MANHOLE")||k.Contains("STRUCT")||k.Contains("NODE")||k.Contains("NAME"))&&!string.IsNullOrWhiteSpace(pair.Value)&&Number(pair.Value)==null)return pair.Value.Trim();
        }
        return string.Empty;
    }
    private static bool IsNameTag(string tag)
    {
        var t=tag.ToUpperInvariant();
        return t.Contains("MH")||t.Contains("MANHOLE")||t.Contains("STRUCT")||t.Contains("NODE")||t.Contains("NAME");
    }
    private static bool IsCoordinateTag(string tag)
    {
        var t=tag.ToUpperInvariant();
        // X and Y must match the whole tag, while the other markers match anywhere in it.
        return t is "X"or"Y"||t.Contains("EAST")||t.Contains("NORTH")||t.Contains("COORD");
    }
    /// <summary>
    /// Spaces also separate tags, so a profile cannot name a tag that contains a space.
    /// </summary>
    private static IEnumerable<string>SplitTags(string value)=>(value??string.Empty).Split([',',';','|',' '],StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim().ToUpperInvariant());
    /// <summary>
    /// Keeps only digits, signs and dots before parsing with the invariant culture: "IL 98.40m"
    /// becomes "98.40" and yields 98.4, while "1.2.3" fails to parse and gives null.
    /// </summary>
    private static double? Number(string? value){if(string.IsNullOrWhiteSpace(value))return null;return double.TryParse(new string(value.Where(c=>char.IsDigit(c)||c is '+' or '-' or '.').ToArray()),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var number)?number:null;}
}
