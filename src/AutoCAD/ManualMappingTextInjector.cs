using System.Text.RegularExpressions;

namespace QuareRio.AutoCAD;

internal static class ManualMappingTextInjector
{
    internal static string Inject(string raw,string rimLabels,string invertLabels)
    {
        var result=raw??string.Empty;
        // Rim labels are replaced before invert labels; an invert label matching text in "GROUND
        // LEVEL=" would also rewrite it.
        result=ReplaceLabels(result,SplitLabels(rimLabels),"GROUND LEVEL=");
        result=ReplaceLabels(result,SplitLabels(invertLabels),"INVERT LEVEL=");
        return result;
    }

    internal static bool ContainsAny(string raw,string labels)=>SplitLabels(labels).Any(label=>(raw??string.Empty).IndexOf(label,StringComparison.OrdinalIgnoreCase)>=0);

    private static string ReplaceLabels(string value,IEnumerable<string>labels,string canonical)
    {
        // All labels go in one pass, longer ones first, so a label that contains a shorter one is
        // not half-replaced by it and the text a replacement wrote is not matched again.
        var alternatives=labels.OrderByDescending(x=>x.Length).Select(Regex.Escape).ToList();
        if(alternatives.Count==0)return value;
        // Consumes an optional colon or equals sign and surrounding spaces, so "RL : 10.5"
        // becomes "GROUND LEVEL=10.5".
        var pattern="(?:"+string.Join("|",alternatives)+@")\s*[:=]?\s*";
        return Regex.Replace(value,pattern,canonical,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    }

    private static IEnumerable<string> SplitLabels(string value)=>(value??string.Empty)
        .Split([',',';','|'],StringSplitOptions.RemoveEmptyEntries)
        .Select(x=>x.Trim())
        .Where(x=>x.Length>0)
        .Distinct(StringComparer.OrdinalIgnoreCase);
}
