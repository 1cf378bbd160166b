// Stand-in host program: does AutoCAD's part for the add-in and no more. It opens the stand-in drawing (JSON)
// named on its command line, loads the add-in assembly, calls Initialize on each IExtensionApplication
// (Terminate at exit), registers every [CommandMethod] and runs the commands read at a "Command:" prompt from
// standard input; a prompt takes the next lines. QSAVE and SAVEAS write the drawing back.
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: AcadHost <drawing.json> <add-in.dll>");
            return 2;
        }
        // The Civil stand-in is loaded before the drawing is read, so its objects can be read.
        GC.KeepAlive(typeof(CivilDocument));
        var db = new Database(false, true);
        db.ReadDwgFile(args[0]);
        var doc = new Document(db, Path.GetFileName(args[0]));
        Application.DocumentManager.MdiActiveDocument = doc;
        Editor.Reader = Console.In;

        var addIn = Assembly.LoadFrom(args[1]);
        var types = addIn.GetTypes();
        var apps = types.Where(t => t.GetInterfaces().Contains(typeof(IExtensionApplication)) && !t.IsAbstract)
            .Select(t => (IExtensionApplication)Activator.CreateInstance(t)).ToList();
        foreach (var app in apps) app.Initialize();
        var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in types)
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                foreach (var a in m.GetCustomAttributes<CommandMethodAttribute>()) commands[a.GlobalName] = m;
        var instances = new Dictionary<Type, object>();
        Console.Out.Write($"\nLoaded {addIn.GetName().Name}: {commands.Count} commands.");

        while (true)
        {
            Application.RaiseIdle();
            string name = doc.PendingCommands.Count > 0 ? doc.PendingCommands.Dequeue() : Prompt();
            if (name == null || name.Equals("QUIT", StringComparison.OrdinalIgnoreCase) || name.Equals("EXIT", StringComparison.OrdinalIgnoreCase)) break;
            name = name.Trim();
            if (name.Length == 0) continue;
            if (name.Equals("QSAVE", StringComparison.OrdinalIgnoreCase)) { db.SaveAs(db.Filename); Console.Out.Write("\nSaved " + db.Filename); continue; }
            if (name.Equals("SAVEAS", StringComparison.OrdinalIgnoreCase))
            {
                Console.Out.Write("\nFile name: ");
                string file = Console.In.ReadLine()?.Trim();
                Console.Out.WriteLine(file);
                if (!string.IsNullOrEmpty(file)) { db.SaveAs(file); Console.Out.Write("\nSaved " + db.Filename); }
                continue;
            }
            if (!commands.TryGetValue(name, out var method)) { Console.Out.Write($"\nUnknown command \"{name.ToUpperInvariant()}\".  Press F1 for help."); continue; }
            try
            {
                object target = null;
                if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType, out target))
                    instances[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
                method.Invoke(target, null);
            }
            catch (TargetInvocationException ex) { Console.Out.Write("\n; error: " + ex.InnerException); }
        }
        foreach (var app in apps) app.Terminate();
        Console.Out.WriteLine();
        return 0;
    }

    private static string Prompt()
    {
        Console.Out.Write("\nCommand: ");
        string line = Console.In.ReadLine();
        if (line != null) Console.Out.WriteLine(line);
        return line;
    }
}
