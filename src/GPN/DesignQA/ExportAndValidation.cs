/*
 * Checks every pipe of a Civil 3D pipe network against a minimum slope from a chosen standard and,
 * when a surface is given, against a minimum cover, giving one SlopeRow per pipe in a SlopeReport.
 * A standard is either the 1/D rule or a custom table of diameter-to-slope rules.
 * SlopeProfileStore keeps those tables as JSON, validates them and exports or imports single
 * profiles. SlopeValidator.Run opens every object read-only through the caller's transaction, so
 * it must run inside an open transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
namespace QuareRio.GPN.DesignQA;
public sealed class SlopeRule { public double DiameterMm { get; set; } public double MinimumSlopePercent { get; set; } }
/// <summary>
/// ToString returns Name, so a list control shows profiles by name.
/// </summary>
public sealed class CustomSlopeProfile { public string Name { get; set; } = "Custom Profile"; public List<SlopeRule> Rules { get; set; } = new(); public override string ToString() => Name; }
public interface IMinimumSlopeStandard { string Name { get; } bool TryGetMinimumSlope(double diameterMm, out double percent); }
/// <summary>
/// The standard of a custom profile: the rule whose diameter matches the pipe's, compared after
/// rounding to 3 decimals as SlopeProfileStore.Valid does. A diameter with no rule gives false.
/// </summary>
public sealed class CustomSlopeStandard(CustomSlopeProfile p) : IMinimumSlopeStandard
{
    public string Name => p.Name;
    /// <summary>
    /// FirstOrDefault takes the first matching rule, and Valid ensures there is only one. A rule of
    /// 150.0004 matches a 150.0 pipe because both round to 150.000.
    /// </summary>
    public bool TryGetMinimumSlope(double d, out double v) { var r = p.Rules.FirstOrDefault(x => Math.Round(x.DiameterMm, 3) == Math.Round(d, 3)); v = r?.MinimumSlopePercent ?? 0; return r is not null; }
}
public sealed class OneOverDiameterStandard : IMinimumSlopeStandard
{
    public string Name => "Default – 1/D Rule";
    /// <summary>
    /// A 150 mm pipe needs 100/150 = 0.667 percent. A diameter of zero or less gives false with 0.
    /// </summary>
    public bool TryGetMinimumSlope(double d, out double v) { v = d > 0 ? 100.0 / d : 0; return d > 0; }
}
public sealed class SlopeRow
{
    public ObjectId PipeId { get; set; }
    public string PipeName { get; set; }
    public string Handle { get; set; }
    public string From { get; set; }
    public string To { get; set; }
    public double DiameterMm { get; set; }
    public double Length { get; set; }
    public double ActualSlope { get; set; }
    public double RequiredSlope { get; set; }
    public string Standard { get; set; }
    public double Difference { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
    public double MinimumCover { get; set; }
    public double RequiredCover { get; set; }
    public string CoverStatus { get; set; }
    public double MinCoverStation { get; set; }
}
public sealed class SlopeReport
{
    public List<SlopeRow> Rows { get; } = new();
    /// <summary>
    /// These status strings must match the ones Run writes. Run sets one of the three on every row,
    /// so Passed + Failed + NoRule equals Rows.Count.
    /// </summary>
    public int Passed => Rows.Count(x => x.Status == "PASS");
    public int Failed => Rows.Count(x => x.Status == "FAIL");
    public int NoRule => Rows.Count(x => x.Status == "NO RULE");
}
public static class SlopeProfileStore
{
    static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuareRio", "LANBETRO-GPN", "qa-design-slope-profiles.json");
    /// <summary>
    /// A missing or unreadable file gives an empty list, because every exception is swallowed.
    /// </summary>
    public static List<CustomSlopeProfile> Load() { try { return JsonSerializer.Deserialize<List<CustomSlopeProfile>>(File.ReadAllText(PathName)) ?? new(); } catch { return new(); } }
    public static void Save(List<CustomSlopeProfile> p) { Directory.CreateDirectory(Path.GetDirectoryName(PathName)!); File.WriteAllText(PathName, JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true })); }
    public static void Export(CustomSlopeProfile p, string f) => File.WriteAllText(f, JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true }));
    /// <summary>
    /// Does not check the profile, and a JSON null gives null, so the result still needs Valid.
    /// </summary>
    public static CustomSlopeProfile? Import(string f) => JsonSerializer.Deserialize<CustomSlopeProfile>(File.ReadAllText(f));
    public static bool Valid(CustomSlopeProfile p, out string m)
    {
        m = "";
        if (p is null || string.IsNullOrWhiteSpace(p.Name)) { m = "Enter a profile name."; return false; }
        if (p.Rules is null || p.Rules.Count == 0) { m = "Add at least one rule."; return false; }
        // A zero-diameter rule is rejected, while a zero minimum slope is allowed.
        if (p.Rules.Any(x => x.DiameterMm <= 0 || x.MinimumSlopePercent < 0)) { m = "Diameter must be positive and slope cannot be negative."; return false; }
        // Uses the same 3-decimal rounding as CustomSlopeStandard, so 200.0001 and 200.0002 count
        // as duplicates.
        if (p.Rules.GroupBy(x => Math.Round(x.DiameterMm, 3)).Any(g => g.Count() > 1)) { m = "Duplicate diameters are not allowed."; return false; }
        return true;
    }
}
public static class SlopeValidator
{
    /// <summary>
    /// A null surface skips the cover checks. The cover value is copied into each row as
    /// RequiredCover, and interval is the sampling step along the pipe.
    /// </summary>
    public static SlopeReport Run(Transaction tr, Network n, Surface? s, IMinimumSlopeStandard std, double cover, double interval)
    {
        var report = new SlopeReport();
        foreach (var id in n.GetPipeIds())
        {
            // Objects that are not pipes are skipped.
            if (tr.GetObject(id, OpenMode.ForRead) is not Pipe p) continue;
            // Slope is the absolute drop over plan length, so the drawing direction does not
            // matter: a 0.5 drop over 100 gives 0.5 percent. A pipe shorter than 1e-9 gets slope
            // 0.
            double d = Diameter(p), len = L(p), slope = len > 1e-9 ? Math.Abs((p.StartPoint.Z - p.EndPoint.Z) / len) * 100 : 0;
            bool found = std.TryGetMinimumSlope(d, out double req);
            // The 1e-9 tolerance lets a slope equal to the requirement pass despite rounding. A
            // row with no rule still records RequiredSlope 0 and a Difference equal to the slope.
            var r = new SlopeRow { PipeId = id, PipeName = string.IsNullOrWhiteSpace(p.Description) ? p.Name : p.Description, Handle = id.Handle.ToString(), From = Name(tr, p.StartStructureId), To = Name(tr, p.EndStructureId), DiameterMm = d, Length = len, ActualSlope = slope, RequiredSlope = req, Standard = std.Name, Difference = slope - req, Status = found ? (slope + 1e-9 >= req ? "PASS" : "FAIL") : "NO RULE", Message = found ? (slope + 1e-9 >= req ? "" : "Actual slope is below the required minimum.") : "Diameter is not defined in the selected custom profile.", RequiredCover = cover };
            // Without a surface or with diameter 0, MinimumCover stays 0 and CoverStatus stays
            // null.
            if (s is not null && d > 0) Sample(s, p, d, interval, r);
            report.Rows.Add(r);
        }
        return report;
    }
    static void Sample(Surface s, Pipe p, double d, double interval, SlopeRow row)
    {
        // A length of 25 with interval 10 gives ceil(2.5)+1 = 4 samples at t = 0, 1/3, 2/3 and 1.
        // An interval below 0.1 counts as 0.1, and at least both ends are sampled.
        int n = Math.Max(2, (int)Math.Ceiling(row.Length / Math.Max(.1, interval)) + 1);
        double best = double.PositiveInfinity, st = 0;
        for (int i = 0; i < n; i++)
        {
            // Interpolates the point linearly between the pipe's start and end in 3D.
            double t = i / (double)(n - 1), x = p.StartPoint.X + (p.EndPoint.X - p.StartPoint.X) * t, y = p.StartPoint.Y + (p.EndPoint.Y - p.StartPoint.Y) * t, z = p.StartPoint.Z + (p.EndPoint.Z - p.StartPoint.Z) * t;
            // Cover is the surface elevation minus the pipe top, which is z plus half the diameter
            // divided by 1000. With d = 300 and z = 10, the top is at 10.15, so a surface at 11.4
            // gives 1.25. A sample that throws is skipped.
            try { double c = s.FindElevationAtXY(x, y) - (z + d / 2000.0); if (c < best) { best = c; st = row.Length * t; } } catch { }
        }
        // If every sample threw, best stays infinite and the row's cover fields are left
        // unchanged.
        if (!double.IsInfinity(best)) { row.MinimumCover = best; row.MinCoverStation = st; row.CoverStatus = best + 1e-9 >= row.RequiredCover ? "PASS" : "FAIL"; if (row.CoverStatus == "FAIL") row.Message += " Minimum cover is below the required cover."; }
    }
    /// <summary>
    /// A null id or an object that is not a structure gives "-".
    /// </summary>
    static string Name(Transaction tr, ObjectId id) => id.IsNull ? "-" : (tr.GetObject(id, OpenMode.ForRead) as Structure)?.Name ?? "-";
    static double L(Pipe p) => Math.Sqrt(Math.Pow(p.StartPoint.X - p.EndPoint.X, 2) + Math.Pow(p.StartPoint.Y - p.EndPoint.Y, 2));
    static double Diameter(Pipe p)
    {
        // Tries these properties in order, and the first that exists and converts decides the
        // diameter, even when it is 0.
        foreach (var name in new[] { "InnerDiameterOrWidth", "NominalDiameter", "InnerDiameter" })
        {
            // Values between 0 and 10 are read as metres and scaled: 0.3 becomes 300, while 300
            // stays 300.
            try { var pi = ((object)p).GetType().GetProperty(name); if (pi is null) continue; double v = Convert.ToDouble(pi.GetValue(p), CultureInfo.InvariantCulture); return v > 0 && v < 10 ? v * 1000 : v; } catch { }
        }
        // A diameter of 0 makes the 1/D standard return NO RULE and skips the cover check.
        return 0;
    }
}
