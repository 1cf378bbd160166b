/*
 * Tests that turn drawing annotation into manholes, pipe connections and CSV rows, and tests the
 * stored mapping profiles that steer that reading. Small helpers add MText, two-vertex polylines
 * and attribute blocks to the test drawing, and Parse runs ManualMappedParser.TryExtract in a
 * transaction that is never committed. Dialogs are driven by the callback given to
 * TestDrawing.Answer before ShowModalDialog opens them. Several tests delete or rewrite
 * AnnotationMappingProfileStore.FilePath, a file they share, so the "AppData" collection keeps
 * them from running in parallel.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using QuareRio.AutoCAD;
using QuareRio.SELNOVEL.Services;
using Xunit;

namespace QuareRio.LanbetroGpn.Tests;

[Collection("AppData")]
public class ExtractionTests
{
    private static ObjectId Text(Document doc, string contents, double x, double y)
        => doc.Add(new MText { Contents = contents, Location = new Point3d(x, y, 0) });

    private static void Pipe(Document doc, string layer, double x1, double y1, double x2, double y2)
    {
        var polyline = new Polyline { Layer = layer };
        polyline.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
        polyline.AddVertexAt(1, new Point2d(x2, y2), 0, 0, 0);
        doc.Add(polyline);
    }

    /// <summary>
    /// Two transactions are used: the block record must exist before a reference to it can be
    /// added, and attributes are appended only once the reference is in the drawing and opened for
    /// write.
    /// </summary>
    private static void AttributeBlock(Document doc, Point3d position, params (string Tag, string Value)[] attributes)
    {
        ObjectId record;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            record = ((BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite)).Add(new BlockTableRecord { Name = "MHB" });
            tr.Commit();
        }
        var id = doc.Add(new BlockReference(position, record));
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var reference = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
            foreach (var (tag, value) in attributes) reference.AttributeCollection.AppendAttribute(new AttributeReference { Tag = tag, TextString = value });
            tr.Commit();
        }
    }

    /// <summary>
    /// The transaction is disposed without a commit, because the parser only reads.
    /// </summary>
    private static List<Manhole> Parse(Document doc, AnnotationMappingProfile profile, params ObjectId[] ids)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        return ManualMappedParser.TryExtract(tr, ids, profile);
    }

    [Fact]
    public void DrawingExtractsToCsvRowsFromHighToLowInvertBetweenManholes()
    {
        // Deleting the file first ensures the saved "Site" profile is the only one that exists.
        File.Delete(AnnotationMappingProfileStore.FilePath);
        // RimLabel lists several rim labels; MH-4's rim 104.80 is read from its FL attribute.
        AnnotationMappingProfileStore.Save(new AnnotationMappingProfile { ProfileName = "Site", RimLabel = "FL,RL" });
        // The sample holds MH-1 and MH-2 as MText ("RL=", "IL=") near the ends of a SEWER-300 line.
        var doc = TestDrawing.Open();
        doc.Add(new DBText { TextString = "MH-3 RL 104.90 IL 102.50", Position = new Point3d(1080, 2000, 0) });
        AttributeBlock(doc, new Point3d(1080, 2040, 0), ("MH", "MH-4"), ("FL", "104.80"), ("IL", "101.90"), ("OUTLET", "101.80"));
        // This pipe is drawn from MH-3 toward MH-2, but its CSV row still runs MH-2 to MH-3, from
        // invert 102.9 down to 102.5. The 450 in row 2 comes from this layer.
        Pipe(doc, "SEW-2-450.5", 1080, 2000, 1040.5, 2000.5);       // drawn low to high
        // The line ends 1 m short of MH-4 at Y 2040, which is inside the 2.0 end tolerance, so it
        // still becomes row 3 at size 600.
        doc.Add(new Line(new Point3d(1080, 2000, 0), new Point3d(1080, 2039, 0)) { Layer = "PIPE 600" });
        // This line and the two below yield no row, leaving three connections.
        doc.Add(new Line(new Point3d(1080, 2040, 0), new Point3d(1200, 2100, 0)) { Layer = "SEWER-300" }); // meets no manhole
        doc.Add(new Line(new Point3d(1000, 2000, 0), new Point3d(1080, 2040, 0)) { Layer = "SEWER" });     // no diameter
        doc.Add(new Line(new Point3d(1040, 2000, 0), new Point3d(1041, 2001, 0)) { Layer = "SEWER-300" }); // both ends at MH-2

        TestDrawing.Answer(form =>
        {
            form.Find<ComboBox>().SelectedItem = "Site";
            form.Find<Button>(b => b.Text.Contains("OK")).PerformClick();
        });
        using var settingsForm = new PdeSettingsForm();
        Assert.Equal(DialogResult.OK, Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(settingsForm));
        // The test only picks the mapping profile; the 2.0 tolerance is whatever the form holds by
        // default.
        Assert.Equal(("Site", 2.0), (settingsForm.Settings.MappingProfile.ProfileName, settingsForm.Settings.EndTolerance));

        using var source = new CurrentDrawingDataSource(doc, settingsForm.Settings);
        var payload = source.Prepare();
        Assert.Equal(("test", 4, 3), (payload.SuggestedNetworkName, payload.Extraction.ManholeCount, payload.Extraction.ConnectionCount));
        Assert.Equal(new[]
        {
            PipeDataExtractor.Header,
            "Main Line,300,MH-1,1001.5,2001.2,105.2,103.1,MH-2,1041.2,2000.8,105,102.9",
            "Main Line,450,MH-2,1041.2,2000.8,105,102.9,MH-3,1080,2000,104.9,102.5",
            "Main Line,600,MH-3,1080,2000,104.9,102.5,MH-4,1080,2040,104.8,101.8",
        }, File.ReadAllLines(payload.CsvPath).Select(l => l.TrimStart('\uFEFF')));
        // Reading the written CSV back gives the same three connections with no errors.
        Assert.Equal(3, CsvNetworkReader.Read(payload.CsvPath, out var errors).Count);
        Assert.Empty(errors);
        source.Dispose();
        // Disposing the data source removes the CSV it wrote.
        Assert.False(File.Exists(payload.CsvPath));
    }

    [Fact]
    public void ManualParserReadsEachModeAndKeepsTheLevelRules()
    {
        var doc = TestDrawing.Open();
        var ids = new[]
        {
            Text(doc, @"{\fArial|b1;MH-5}\PFL: 104.50\PIL 103.00\PINV 102.80", 10, 20),
            Text(doc, @"A7\P105.0\P101.0", 30, 40),
            Text(doc, @"MH-6\PFL 100\PIL 101", 0, 0),          // invert above rim
            Text(doc, @"MH-7\PFL 120\PIL 105", 0, 0),          // more than 10 below
            Text(doc, @"mh-5\PFL 90\PIL 89", 0, 0),            // name taken
            Text(doc, @"FL 100\PIL 99", 0, 0),                 // no name
            doc.Add(new DBText { TextString = "MH-8 FL 50.5 IL 48 E 500.25 N 700.5", Position = new Point3d(5, 6, 0) }),
            doc.Add(new Circle(new Point3d(0, 0, 0), new Vector3d(0, 0, 1), 1)),
        };
        // Lists name, rim, invert and position, in the order the parser returned them.
        string Show(List<Manhole> list) => string.Join(" ", list.Select(m => $"{m.Name}:{m.Rim}/{m.Invert}@{m.Position.X},{m.Position.Y}"));

        // In label mode, MH-5 takes the INV value 102.8 over IL 103.00. A7 has no labels, so it is
        // skipped, while the single-line DBText MH-8 is read. The manholes with an invert above
        // the rim or 15 m below it, a duplicate name (case ignored) or no name are dropped, as is
        // the circle.
        Assert.Equal("MH-5:104.5/102.8@10,20 MH-8:50.5/48@5,6", Show(Parse(doc, new AnnotationMappingProfile { Mode = AnnotationMappingMode.Labels }, ids)));
        Assert.Equal("MH-5:104.5/103@10,20 A7:105/101@30,40", Show(Parse(doc, new AnnotationMappingProfile { Mode = AnnotationMappingMode.LinePositions }, ids)));
        var mixed = Parse(doc, new AnnotationMappingProfile { CoordinateSource = CoordinateMappingSource.EastingNorthingLabels }, ids);
        // Only MH-8 carries E and N labels, so only its position comes from them (500.25, 700.5);
        // the others keep the text's own location.
        Assert.Equal("MH-5:104.5/102.8@10,20 A7:105/101@30,40 MH-8:50.5/48@500.25,700.5", Show(mixed));
        Assert.All(mixed, m => Assert.Equal("MANUAL-MAPPING", m.Source));
        // The default outlet label is put in canonical form once; the shorter INV does not match inside it again.
        Assert.Equal("MH-9\nGROUND LEVEL=100.2\nINVERT LEVEL=98.5", ManualMappingTextInjector.Inject("MH-9\nFL 100.2\nOUTLET: 98.5", "FL", new AnnotationMappingProfile().InvertLabels));
    }

    [Fact]
    public void MappingWizardOpensSavesAndDeletesProfiles()
    {
        File.Delete(AnnotationMappingProfileStore.FilePath);
        // The saved profile is stored with RimLine 3 so the test can check that opening it loads
        // that value into the wizard.
        AnnotationMappingProfileStore.Save(new AnnotationMappingProfile { ProfileName = "Lines", Mode = AnnotationMappingMode.LinePositions, RimLine = 3 });
        // The steps open "Lines", save it as "Copy", then reselect and delete "Lines", leaving the
        // wizard on "Copy" with Lines' settings and the default "FL" rim label.
        TestDrawing.Answer(form =>
        {
            var saved = form.Find<ComboBox>();
            saved.SelectedItem = "Lines";
            form.Find<Button>(b => b.Text == "Open").PerformClick();
            form.Find<TextBox>().Text = "Copy";
            form.Find<Button>(b => b.Text == "Save").PerformClick();
            saved.SelectedItem = "Lines";
            form.Find<Button>(b => b.Text == "Delete").PerformClick();
            form.Find<Button>(b => b.Text.Contains("OK")).PerformClick();
        });
        using var wizard = new ManualMappingWizard();
        Assert.Equal(DialogResult.OK, Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(wizard));
        Assert.Equal(("Copy", AnnotationMappingMode.LinePositions, 3, "FL"), (wizard.Profile.ProfileName, wizard.Profile.Mode, wizard.Profile.RimLine, wizard.Profile.RimLabel));
        Assert.Equal(new[] { "Copy" }, AnnotationMappingProfileStore.Load().Select(p => p.ProfileName));
    }

    [Fact]
    public void StoreReplacesByNameIgnoringCaseDropsUnnamedAndDeletes()
    {
        File.Delete(AnnotationMappingProfileStore.FilePath);
        AnnotationMappingProfileStore.Save(new AnnotationMappingProfile { ProfileName = "Site", RimLine = 4 });
        AnnotationMappingProfileStore.Save(new AnnotationMappingProfile { ProfileName = "Other" });
        // "SITE" replaces "Site" because names match ignoring case; the stored entry takes the new
        // spelling and RimLine 5.
        AnnotationMappingProfileStore.Save(new AnnotationMappingProfile { ProfileName = "SITE", RimLine = 5 });
        AnnotationMappingProfileStore.Save(new AnnotationMappingProfile { ProfileName = " " });
        // "Other" was saved without a RimLine and shows 2. The blank-named profile was not stored.
        Assert.Equal(new[] { "Other:2", "SITE:5" }, AnnotationMappingProfileStore.Load().Select(p => $"{p.ProfileName}:{p.RimLine}"));
        AnnotationMappingProfileStore.Delete("site");
        // Deletion also ignores case, and deleting a name that is not stored does not throw.
        AnnotationMappingProfileStore.Delete("missing");
        Assert.Equal(new[] { "Other" }, AnnotationMappingProfileStore.Load().Select(p => p.ProfileName));

        // A file that cannot be read lists nothing, and a save or delete leaves it as it is.
        File.WriteAllText(AnnotationMappingProfileStore.FilePath, "[{\"ProfileName\":\"Old\"");
        Assert.Empty(AnnotationMappingProfileStore.Load());
        Assert.ThrowsAny<Exception>(() => AnnotationMappingProfileStore.Save(new AnnotationMappingProfile { ProfileName = "New" }));
        Assert.ThrowsAny<Exception>(() => AnnotationMappingProfileStore.Delete("Old"));
        Assert.Equal("[{\"ProfileName\":\"Old\"", File.ReadAllText(AnnotationMappingProfileStore.FilePath));
        File.Delete(AnnotationMappingProfileStore.FilePath);
    }

    /// <summary>
    /// The MText codes are stripped: \P becomes a newline; font, height, colour and underline codes
    /// are dropped; \S1^2; becomes 1/2; \~ becomes a space; \\, \{ and \} become the plain
    /// characters; and \U+00B0 becomes a degree sign.
    /// </summary>
    [Fact]
    public void CleanMTextKeepsTheTextOfFormattedContents()
        => Assert.Equal("MH-1\nFL=105.20\nIL 11/2 a\\b{c}\u00B0",
            TextParsing.CleanMText(@"{\fArial|b1|i0|c0|p34;MH-1}\P\H2.5x;\C1;FL=105.20\P\LIL\l 1\S1^2;\~a\\b\{c\}\U+00B0"));
}
