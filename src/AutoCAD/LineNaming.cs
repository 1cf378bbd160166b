/*
 * Builds a pipe line name from the names of the two nodes it connects. FromManhole first reduces
 * each name to a pattern. SelectBest then picks between the two patterns, or derives one from a
 * branched manhole next to an outlet. The first non-empty parenthesized suffix found in either
 * name is appended.
 */
namespace QuareRio.AutoCAD;

internal static class LineNaming
{
    internal static string FromNodes(string startName,string endName)
    {
        var startPattern=FromManhole(startName);
        var endPattern=FromManhole(endName);
        var chosen=SelectBest(startName,endName,startPattern,endPattern);
        var suffix=ParenthesizedSuffix(startName)??ParenthesizedSuffix(endName);
        return chosen+(suffix??string.Empty);
    }

    private static string FromManhole(string name)
    {
        var n=name.ToUpperInvariant();
        // Examples: "MH-3" gives "Main Line", "MH-3-2" gives "Line-3" and "MHB-1-4-2" gives
        // "Line-1-4"; unrecognized names come back unchanged.
        if(n.StartsWith("MH-"))return FromMhLike(name,3);
        if(n.StartsWith("MHB-"))return FromMhLike(name,4);
        // "CB-12" and "OF-3" collapse to a shared line name, while "CB-A1" stays "CB-A1" and "OFA"
        // becomes "OF-A".
        if(n.StartsWith("CB-"))
        {
            var suffix=name[3..];
            return suffix.All(char.IsDigit) ? "CB Line" : "CB-"+suffix;
        }
        if(n.StartsWith("OF"))
        {
            var suffix=name[2..].TrimStart('-');
            return suffix.Length==0||suffix.All(char.IsDigit) ? "OF Line" : "OF-"+suffix;
        }
        return name;
    }

    private static string FromMhLike(string name,int prefixLength)
    {
        var chain=name[prefixLength..];
        if(!chain.Contains('-'))return "Main Line";
        var index=chain.LastIndexOf('-');
        return "Line-"+chain[..index];
    }

    private static string SelectBest(string start,string end,string startPattern,string endPattern)
    {
        var outletStart=IsOutletOrConnection(start);
        var outletEnd=IsOutletOrConnection(end);
        // An outlet or connection next to a branched manhole drops the manhole's last segment:
        // "OF-1" to "MH-2-5" yields "Line-2".
        if(outletStart&&IsBranchedManhole(end))return RemoveLastSegment(end);
        if(outletEnd&&IsBranchedManhole(start))return RemoveLastSegment(start);
        if(IsManhole(start)&&IsManhole(end))
            return CountHyphens(start)<=CountHyphens(end)?endPattern:startPattern;
        // A pattern equal to its raw name means FromManhole recognized no prefix, so a recognized
        // name is preferred over an unrecognized one.
        if(!string.Equals(startPattern,start,StringComparison.Ordinal)&&string.Equals(endPattern,end,StringComparison.Ordinal))
            return startPattern;
        if(string.Equals(startPattern,start,StringComparison.Ordinal)&&!string.Equals(endPattern,end,StringComparison.Ordinal))
            return endPattern;
        // Otherwise the longer pattern wins, with ties going to the start.
        return endPattern.Length>startPattern.Length?endPattern:startPattern;
    }

    private static bool IsOutletOrConnection(string value)
    {
        var n=value.ToUpperInvariant();
        // Prefix matching is broad: any name starting with CO or OF counts.
        return n.StartsWith("CO")||n.StartsWith("CONN")||n.StartsWith("OF");
    }
    private static bool IsManhole(string value)
    {
        var n=value.ToUpperInvariant();
        return n.StartsWith("MH-")||n.StartsWith("MHB-");
    }
    private static bool IsBranchedManhole(string value)
    {
        if(!IsManhole(value))return false;
        var prefix=value.StartsWith("MHB-",StringComparison.OrdinalIgnoreCase)?4:3;
        return value[prefix..].Contains('-');
    }
    private static string RemoveLastSegment(string value)
    {
        var prefix=value.StartsWith("MHB-",StringComparison.OrdinalIgnoreCase)?4:3;
        var chain=value[prefix..];
        var index=chain.LastIndexOf('-');
        return index<0?FromManhole(value):"Line-"+chain[..index];
    }
    private static int CountHyphens(string value)=>value.Count(c=>c=='-');
    private static string? ParenthesizedSuffix(string value)
    {
        var open=value.IndexOf('(');
        if(open<0)return null;
        var close=value.IndexOf(')',open+1);
        // Empty parentheses give null, so "MH-3()" adds no suffix, while "MH-3-2(A)" makes
        // "Line-3(A)".
        return close>open+1?value[open..(close+1)]:null;
    }
}
