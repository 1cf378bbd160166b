using System.Text.RegularExpressions;

namespace QuareRio.AutoCAD;

internal static class TextParsing
{
    /// <summary>
    /// MText contents as plain lines: \P gives a new line, \~ a space, \U+XXXX its character, stacked
    /// \Sa^b; gives a/b; formatting codes (\f..; \H..; \C..; \L, \O ...) and grouping braces are
    /// removed, while escaped \\, \{ and \} stay as the characters.
    /// </summary>
    internal static string CleanMText(string contents)=>Regex.Replace(contents??string.Empty,@"\\[\\{}]|\\P|\\~|\\U\+([0-9A-Fa-f]{4})|\\S([^;]*);|\\[fFHWQTACcp][^;]*;|\\[LlOoKk]|[{}]",m=>
        m.Value switch
        {
            "\\P"=>"\n",
            "\\~"=>" ",
            "{" or "}"=>string.Empty,
            _ when m.Groups[1].Success=>((char)Convert.ToInt32(m.Groups[1].Value,16)).ToString(),
            _ when m.Groups[2].Success=>m.Groups[2].Value.Replace('^','/').Replace('#','/'),
            _ when m.Value.Length==2&&m.Value[1] is '\\' or '{' or '}'=>m.Value.Substring(1),
            _=>string.Empty
        });
}
