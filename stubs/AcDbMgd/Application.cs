// Stand-in for AutoCAD's application, document and editor (written from this add-in's callers; not AutoCAD).
// Prompts are answered from Editor.Input (a test fills it), else from Editor.Reader (the host's standard input);
// a modal dialog is shown for real, and a test acts as its user through Application.DialogActions.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

[assembly: InternalsVisibleTo("AcadHost")]
[assembly: InternalsVisibleTo("QuareRio.LanbetroGpn.Tests")]

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class Document
    {
        public Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }
        public Database Database { get; }
        public string Name { get; }
        public Editor Editor { get; }
        /// <summary>Commands sent with SendStringToExecute, run by the host after the current one.</summary>
        public Queue<string> PendingCommands { get; } = new Queue<string>();
        /// <summary>
        /// LockDocument locks nothing in this stub and its lock's Dispose does nothing, unlike
        /// AutoCAD, where the lock holds the document until it is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The activate, wrapUpInactiveDoc and echoCommand flags are ignored in this stub.
            // Unlike AutoCAD, nothing runs or is echoed at this point: each space- or
            // newline-separated token is only queued for the host.
            foreach (var part in command.Split(new[] { '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries)) PendingCommands.Enqueue(part);
        }
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        /// <summary>What a test does as the user of the next modal dialog (set fields, click a button).</summary>
        public static Queue<Action<Form>> DialogActions { get; } = new Queue<Action<Form>>();
        public static event EventHandler Idle;
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static DialogResult ShowModalDialog(Form form)
        {
            if (DialogActions.Count > 0)
            {
                var act = DialogActions.Dequeue();
                form.Shown += (s, e) => form.BeginInvoke(new Action(() => act(form)));
            }
            return form.ShowDialog();
        }

        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => ApplicationServices.Application.DocumentManager;
        /// <summary>AutoCAD's alert box; here its text goes to the command line.</summary>
        public static void ShowAlertDialog(string message) => Console.Out.Write("\n** Alert: " + message + "\n");
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK = 5100, None = 5000, Cancel = -5002, Error = -5001, Keyword = -5005 }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
    }

    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<(Type Type, bool ExactMatch)> Allowed = new List<(Type, bool)>();
        internal string RejectMessage = "\nInvalid selection.";
        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) => RejectMessage = message;
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status) { Status = status; }
        public PromptStatus Status { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default) : base(status) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value = 0) : base(status) { Value = value; }
        public int Value { get; }
    }

    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value = 0) : base(status) { Value = value; }
        public double Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id = default) : base(status) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value = null) : base(status) { Value = value; }
        public SelectionSet Value { get; }
    }

    public enum DxfCode { Start = 0, LayerName = 8, Operator = -4 }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Values = value; }
        internal TypedValue[] Values { get; }

        /// <summary>Evaluates the filter: codes 0 (DXF type names, comma-separated) and 8 (layer), grouped by -4 "&lt;OR"/"OR&gt;", "&lt;AND"/"AND&gt;".</summary>
        internal bool Accepts(Entity entity)
        {
            int i = 0;
            return Group(entity, ref i, "AND>");
        }

        /// <summary>
        /// Only codes 0, 8 and -4 are read in this stub; other codes are skipped. Names match whole
        /// and without case, so wildcard patterns such as * or ~, which AutoCAD accepts in filter
        /// values, match nothing here. Every operator group other than OR is read as AND, NOT
        /// inverts that AND, and XOR is read as AND, unlike AutoCAD.
        /// </summary>
        private bool Group(Entity entity, ref int i, string end)
        {
            var results = new List<bool>();
            while (i < Values.Length)
            {
                var tv = Values[i++];
                string text = Convert.ToString(tv.Value, CultureInfo.InvariantCulture) ?? "";
                if (tv.TypeCode == (int)DxfCode.Operator)
                {
                    if (text.EndsWith(">", StringComparison.Ordinal)) break;
                    string close = text.Substring(1) + ">";
                    results.Add(Group(entity, ref i, close) is var r && (close == "NOT>" ? !r : r));
                }
                else if (tv.TypeCode == (int)DxfCode.Start) results.Add(text.Split(',').Any(n => n.Trim().Equals(DxfName(entity), StringComparison.OrdinalIgnoreCase)));
                else if (tv.TypeCode == (int)DxfCode.LayerName) results.Add(text.Split(',').Any(n => n.Trim().Equals(entity.Layer, StringComparison.OrdinalIgnoreCase)));
            }
            return end == "OR>" ? results.Any(x => x) : results.All(x => x);
        }

        internal static string DxfName(Entity e) => e switch
        {
            AttributeReference => "ATTRIB",
            DBText => "TEXT",
            MText => "MTEXT",
            Circle => "CIRCLE",
            Line => "LINE",
            Polyline => "LWPOLYLINE",
            Polyline2d or Polyline3d => "POLYLINE",
            BlockReference => "INSERT",
            _ => e.GetType().Name.ToUpperInvariant()
        };
    }

    public sealed class Editor
    {
        /// <summary>Answers to the next prompts, in order (a test fills this).</summary>
        public static Queue<string> Input { get; } = new Queue<string>();
        /// <summary>Where answers come from once Input is empty: the host's standard input; none in a test.</summary>
        public static TextReader Reader { get; set; }

        private readonly ApplicationServices.Document _document;
        internal Editor(ApplicationServices.Document document) { _document = document; }
        public ObjectId[] ImpliedSelection { get; private set; } = new ObjectId[0];

        public void WriteMessage(string message, params object[] parameter)
            => Console.Out.Write(parameter.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, parameter));

        /// <summary>The next answer, echoed after its prompt; null when there is none (the prompt is then cancelled).</summary>
        private string Ask(string prompt)
        {
            Console.Out.Write(prompt);
            string answer = Input.Count > 0 ? Input.Dequeue() : Reader?.ReadLine();
            Console.Out.WriteLine(answer ?? "*Cancel*");
            return answer == null || answer.Trim().Equals("*Cancel*", StringComparison.OrdinalIgnoreCase) ? null : answer.Trim();
        }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string a = Ask(options.Message);
                if (a == null) return new PromptPointResult(PromptStatus.Cancel);
                if (a.Length == 0) return new PromptPointResult(options.AllowNone ? PromptStatus.None : PromptStatus.Cancel);
                var parts = a.Split(',');
                var v = new double[3];
                // Only absolute x,y or x,y,z written with invariant-culture numbers is accepted in
                // this stub. AutoCAD's relative input, such as @dx,dy or polar @d<a, is reported
                // as an invalid point here. A 2D answer gets z = 0.
                if (parts.Length >= 2 && parts.Length <= 3 && parts.Select((p, k) => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out v[k])).All(ok => ok))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(v[0], v[1], v[2]));
                WriteMessage("\nInvalid point.");
            }
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string a = Ask(options.Message);
                if (string.IsNullOrEmpty(a)) return new PromptIntegerResult(PromptStatus.Cancel);
                if (!int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) WriteMessage("\nRequires an integer value.");
                else if (v < options.LowerLimit || v > options.UpperLimit) WriteMessage($"\nValue must be between {options.LowerLimit} and {options.UpperLimit}.");
                else return new PromptIntegerResult(PromptStatus.OK, v);
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string a = Ask(options.Message);
                if (string.IsNullOrEmpty(a)) return new PromptDoubleResult(PromptStatus.Cancel);
                if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return new PromptDoubleResult(PromptStatus.OK, v);
                WriteMessage("\nRequires numeric value.");
            }
        }

        /// <summary>The answer is the entity's handle (hex), as AutoCAD shows handles.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            var db = _document.Database;
            while (true)
            {
                string a = Ask(options.Message);
                if (string.IsNullOrEmpty(a)) return new PromptEntityResult(PromptStatus.Cancel);
                if (long.TryParse(a, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) && db.TryGet(h, out var obj) && !obj.IsErased && obj is Entity)
                {
                    // With no allowed classes, any live entity is accepted. Otherwise an exact
                    // match compares the runtime type, and a non-exact match also accepts
                    // subclasses.
                    if (options.Allowed.Count == 0 || options.Allowed.Any(t => t.ExactMatch ? obj.GetType() == t.Type : t.Type.IsInstanceOfType(obj)))
                        return new PromptEntityResult(PromptStatus.OK, obj.ObjectId);
                    WriteMessage(options.RejectMessage);
                }
                else WriteMessage("\n*Invalid selection*");
            }
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var db = _document.Database;
            string a = Ask(options.MessageForAdding);
            if (string.IsNullOrEmpty(a)) return new PromptSelectionResult(PromptStatus.Cancel);
            IEnumerable<Entity> picked;
            if (a.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                var table = (BlockTable)db.Get(db.BlockTableId, false);
                var modelSpace = (BlockTableRecord)db.Get(table[BlockTableRecord.ModelSpace], false);
                picked = modelSpace.Entities.Where(id => !id.IsErased).Select(id => db.Get(id, false)).OfType<Entity>();
            }
            else
            {
                picked = a.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) && db.TryGet(h, out var o) && !o.IsErased ? o as Entity : null)
                    .Where(e => e != null);
            }
            var ids = picked.Where(e => filter == null || filter.Accepts(e)).Select(e => e.ObjectId).ToArray();
            WriteMessage($"\n{ids.Length} found");
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) => ImpliedSelection = selectedObjects ?? new ObjectId[0];
    }
}
