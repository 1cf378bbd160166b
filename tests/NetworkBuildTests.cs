/*
 * Tests cover CSV import of pipe-network rows, structure sizing by standard, diameter parsing from
 * part size names, line naming from end structures, and a full NetworkBuilder run against the
 * sample drawing. WriteCsv and Options are shared helpers that ValidationTests also calls. The
 * class joins the "AppData" collection, so it runs one test at a time with the other tests that
 * change the active drawing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using QuareRio.AutoCAD;
using QuareRio.SELNOVEL.Models;
using QuareRio.SELNOVEL.Services;
using QuareRio.SELNOVEL.UI;
using Xunit;

namespace QuareRio.LanbetroGpn.Tests;

[Collection("AppData")]
public class NetworkBuildTests
{
    /// <summary>
    /// Twelve columns. Every row must split into exactly this many fields, or the reader reports
    /// "expected 12 columns".
    /// </summary>
    internal const string Header = "Line,Dia,Start,StartE,StartN,StartRim,StartIL,End,EndE,EndN,EndRim,EndIL";

    internal static string WriteCsv(params string[] rows)
    {
        // A GUID file name keeps files from parallel or repeated runs apart.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllLines(path, new[] { Header }.Concat(rows));
        return path;
    }

    internal static NetworkBuildOptions Options(CivilDocument civ, Transaction tr, bool surface)
    {
        // Takes the first parts list, so the drawing must offer at least one.
        var parts = PartLookup.GetAvailablePartsLists(tr, civ);
        var opts = new NetworkBuildOptions
        {
            NetworkName = "CALVOVEL-Test", SelectedPartsList = parts[0], Standard = SpecStandard.MODON, SumpDepthMeters = 0.3,
            SelectedSurface = new SurfaceChoice { UseSurface = false, Name = "(None)" }, HighToLow = true,
        };
        // With a surface, the first surface in the drawing is used. Its display name is set to
        // "EG".
        if (surface) opts.SelectedSurface = new SurfaceChoice { UseSurface = true, SurfaceId = civ.GetSurfaceIds()[0], Name = "EG" };
        return opts;
    }

    [Fact]
    public void CsvReaderKeepsGoodRowsAndReportsBadOnes()
    {
        // File lines are 2 good, 3 empty, 4 with only two fields, and 5 with "x" as the diameter.
        // The empty line is skipped without an error.
        var rows = CsvNetworkReader.Read(WriteCsv("Main Line,300,MH-1,1000,2000,105.2,103.1,MH-2,1040,2000,,102.9", "", "bad,row", "L,x,MH-1,1,2,3,4,MH-2,5,6,7,8"), out var errors);
        var row = Assert.Single(rows);
        // An empty EndRim field reads as null, not zero.
        Assert.Equal((300.0, 105.2, (double?)null, 2), (row.PipeDiaMm, row.StartRimSheet!.Value, row.EndRimSheet, row.SourceLineNumber));
        Assert.Equal(2, errors.Count);
        Assert.StartsWith("Line 4: expected 12 columns, found 2.", errors[0]);
        Assert.StartsWith("Line 5:", errors[1]);
        // A missing file throws instead of being reported in the error list.
        Assert.Throws<FileNotFoundException>(() => CsvNetworkReader.Read("/nonexistent.csv", out _));
        // A decimal comma is an error, not a thousands separator.
        Assert.False(PipeNetworkCsvRow.TryParse(new[] { "L", "1,5", "MH-1", "1", "2", "", "3", "MH-2", "4", "5", "", "6" }, 9, out _, out var commaError));
        // The line number passed in (9) is the one the message quotes.
        Assert.StartsWith("Line 9:", commaError);
    }

    [Fact]
    public void SizingScheduleFollowsTheStandardAndRefusesUncoveredDiameters()
    {
        Assert.Equal(1200, StructureSizeSchedule.GetTargetStructureDiameterMm(SpecStandard.MODON, 600));
        Assert.Equal(1500, StructureSizeSchedule.GetTargetStructureDiameterMm(SpecStandard.MODON, 900));
        Assert.Equal(4000, StructureSizeSchedule.GetTargetStructureDiameterMm(SpecStandard.NWC, 1600));
        // 1500 lies in two NWC ranges; the first rule wins.
        Assert.Equal(2500, StructureSizeSchedule.GetTargetStructureDiameterMm(SpecStandard.NWC, 1500));
        // 650 falls between the schedule's entries, so it throws, and the message names the
        // standard.
        Assert.Contains("not covered by the MODON", Assert.Throws<InvalidOperationException>(() => StructureSizeSchedule.GetTargetStructureDiameterMm(SpecStandard.MODON, 650)).Message);
        // A zero diameter is refused like any other uncovered value.
        Assert.Throws<InvalidOperationException>(() => StructureSizeSchedule.GetTargetStructureDiameterMm(SpecStandard.NWC, 0));
    }

    [Fact]
    public void PartSizeNamesGiveDiametersByDomain()
    {
        // The flag chooses the pattern. With false, a "Dia" name parses and its thousands comma is
        // accepted. With true, an "mm" name parses. Each name fails under the other flag.
        Assert.Equal(1180, PartLookup.ExtractDiameterMm("1,180 Dia", false));
        Assert.Equal(300.5, PartLookup.ExtractDiameterMm("Concrete 300.5 mm", true));
        Assert.Null(PartLookup.ExtractDiameterMm("450mm", false));
        Assert.Null(PartLookup.ExtractDiameterMm("1200 Dia", true));
    }

    /// <summary>
    /// The cases show the naming rule. "MH-1" to "MH-2" is the main line. A nested structure name
    /// gives its middle number ("Line-2", "Line-4"). "CB" structures give "CB Line". A "(A)" suffix
    /// carries into the name.
    /// </summary>
    [Theory]
    [InlineData("MH-1", "MH-2", "Main Line")]
    [InlineData("MH-2-1", "MH-2-2", "Line-2")]
    [InlineData("OF1", "MH-4-2", "Line-4")]
    [InlineData("CB-12", "CB-13", "CB Line")]
    [InlineData("MH-3 (A)", "MH-4", "Main Line(A)")]
    public void LineNamesComeFromTheEndStructures(string start, string end, string expected)
        => Assert.Equal(expected, LineNaming.FromNodes(start, end));

    [Fact]
    public void BuildMakesStructuresPipesAndConnectionsWithRimAndSump()
    {
        var doc = TestDrawing.Open();
        var db = doc.Database;
        var civ = CivilDocument.GetCivilDocument(db);
        // MH-9 lies far from the others and has no Rim value, so it can get no elevation at all.
        var rows = CsvNetworkReader.Read(WriteCsv(
            "Main Line,300,MH-1,1000,2000,105.2,103.1,MH-2,1040,2000,105.0,102.9",
            "Main Line,450,MH-2,1040,2000,105.0,102.8,MH-3,1080,2000,,102.5",
            "Main Line,300,MH-3,1080,2000,,102.4,MH-9,5000,5000,,101.0"), out _);
        var builder = new NetworkBuilder();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The commit is needed before the read transaction below can see the new objects.
            builder.Build(db, tr, civ, rows, Options(civ, tr, surface: true), "CALVOVEL-Test");
            tr.Commit();
        }

        // MH-9's failure stops the third pipe. Only MH-1 to MH-3 and two pipes are created.
        Assert.Equal((3, 2), (builder.CreatedManholeCount, builder.CreatedPipeCount));
        Assert.Contains(builder.Log, l => l.Contains("'MH-9' is outside the selected surface"));
        Assert.Contains(builder.Log, l => l.Contains("ERROR: node 'MH-9' has no surface elevation AND no Rim value"));
        using var read = db.TransactionManager.StartTransaction();
        var net = (Network)read.GetObject(builder.CreatedNetworkId, OpenMode.ForRead);
        var s = net.GetStructureIds().Cast<ObjectId>().Select(id => (Structure)read.GetObject(id, OpenMode.ForRead)).ToDictionary(x => x.Name);
        // Rims come from the surface; the sump is the lowest invert through the node less the sump depth.
        Assert.Equal((105.5 + 104.8) / 2, s["MH-1"].RimElevation, 6);
        // MH-2's inverts are 102.9 in and 102.8 out. The lowest, 102.8, less the 0.3 sump depth
        // gives 102.5.
        Assert.Equal(102.8 - 0.3, s["MH-2"].SumpElevation, 6);
        Assert.Equal("1200 Dia", s["MH-2"].PartSizeName);
        // Index 1 is the second created pipe, MH-2 to MH-3.
        var pipe = (Pipe)read.GetObject(net.GetPipeIds()[1], OpenMode.ForRead);
        // The description is the CSV line name. The name is built as "CO-(start TO end)".
        Assert.Equal(("Main Line", "CO-(MH-2 TO MH-3)", "450 mm"), (pipe.Description, pipe.Name, pipe.PartSizeName));
        Assert.Equal((s["MH-2"].ObjectId, s["MH-3"].ObjectId), (pipe.StartStructureId, pipe.EndStructureId));
        // The start point sits at the pipe centre: invert 102.8 plus half of 450 mm (0.225 m).
        Assert.Equal(102.8 + 0.225, pipe.StartPoint.Z, 6);
    }
}
