/*
 * Helpers give tests a live drawing. They open the sample drawing as the active document, clear
 * queued editor input and dialog actions, append and read entities in their own transactions, and
 * script modal dialogs through queued actions. AppDataCollection turns off parallel runs for every
 * test class in the "AppData" collection.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Xunit;

namespace QuareRio.LanbetroGpn.Tests;

/// <summary>Tests that change the application-data folder or the active drawing run one at a time.</summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection { }

/// <summary>Opens a copy of stubs/sample-drawing.json as the active drawing.</summary>
internal static class TestDrawing
{
    public static Document Open()
    {
        GC.KeepAlive(typeof(CivilDocument));
        // Builds an empty database with no document; ReadDwgFile then fills it.
        var db = new Database(false, true);
        // The sample file is expected beside the test assembly.
        db.ReadDwgFile(Path.Combine(Path.GetDirectoryName(typeof(TestDrawing).Assembly.Location)!, "sample-drawing.json"));
        var doc = new Document(db, "test.json");
        // Making it the active document lets commands under test find it.
        Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument = doc;
        // Clears leftover input and dialog answers so an earlier test's unused answers cannot
        // reach this one.
        Autodesk.AutoCAD.EditorInput.Editor.Input.Clear();
        Autodesk.AutoCAD.ApplicationServices.Application.DialogActions.Clear();
        return doc;
    }

    /// <summary>
    /// Appends to model space and commits in its own transaction, so the entity is stored on
    /// return.
    /// </summary>
    public static ObjectId Add(this Document doc, Entity entity)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var table = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        var id = ((BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite)).AppendEntity(entity);
        tr.Commit();
        return id;
    }

    /// <summary>
    /// The read transaction is disposed when the method returns, without a commit.
    /// </summary>
    public static T Get<T>(this Document doc, ObjectId id) where T : DBObject
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        return (T)tr.GetObject(id, OpenMode.ForRead);
    }

    /// <summary>Acts as the user of the next modal dialog.</summary>
    public static void Answer(Action<Form> act) => Autodesk.AutoCAD.ApplicationServices.Application.DialogActions.Enqueue(act);

    /// <summary>
    /// Returns the first match in a depth-first walk of all descendants. First throws when nothing
    /// matches.
    /// </summary>
    public static T Find<T>(this Control root, Func<T, bool>? match = null) where T : Control
        => All(root).OfType<T>().First(c => match == null || match(c));

    /// <summary>
    /// Yields each child and then that child's descendants. The root itself is left out.
    /// </summary>
    private static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
