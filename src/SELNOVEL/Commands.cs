/*
 * Registers AutoCAD and Civil 3D commands of three kinds: reflection dumps and throwaway tests
 * that print API details to the command line, a read-only audit of an existing pipe network, and
 * production commands that each pass a license check first. The production build starts from a
 * data source, either a chosen CSV file or the current drawing read with extraction settings.
 * BuildNetworkFromDataSource turns that source into a CSV path for BuildNetworkFromCsvPath. That
 * method parses the rows and collects surfaces, parts lists and styles in a short transaction. It
 * then shows an options dialog and builds the network, alignments and profiles in one transaction
 * that commits only if every step succeeds, runs a second elevation pass after the commit, and
 * always ends with a summary dialog. The export command uses the same extraction source but saves
 * the CSV to a user-chosen file instead of building.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using QuareRio.SELNOVEL.Services;
using QuareRio.SELNOVEL.UI;

namespace QuareRio.SELNOVEL
{
    /// <summary>
    /// Each public method marked with CommandMethod is an AutoCAD command. The class holds no
    /// fields, so every command reads the active document again when it runs.
    /// </summary>
    public class Commands
    {
        [CommandMethod("INFHELP")]
        public void OpenQuareRioHelp()
        {
            // Opens the help entry page through the help manager; no document or transaction is
            // involved.
            Help.HelpManager.Open("index.html");
        }

        [CommandMethod("SELNOVEL-DUMPPVRANGEENUMS")]
        public void DumpProfileViewRangeEnums()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            // Looks for the AeccDbMgd assembly among those already loaded in the AppDomain,
            // matched by simple name. Nothing is loaded here, so when it is absent the command
            // prints a message and stops.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AeccDbMgd");
            if (asm == null) { ed.WriteMessage("\nAeccDbMgd not loaded."); return; }

            // Each call passes two candidate full names because the enum may sit in either
            // namespace; DumpEnum prints only the first one that resolves.
            DumpEnum(asm, ["Autodesk.Civil.DatabaseServices.StationRangeType", "Autodesk.Civil.StationRangeType"], ed);
            DumpEnum(asm, ["Autodesk.Civil.DatabaseServices.ElevationRangeType", "Autodesk.Civil.ElevationRangeType"], ed);

            ed.WriteMessage("\n\nLANBETRO-GPN: paste the list above back to me.");
        }

        [CommandMethod("SELNOVEL-DUMPPVPROPS")]
        public void DumpProfileViewInstanceMembers()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            var promptOpts = new PromptEntityOptions("\nSelect an existing Profile View: ");
            promptOpts.SetRejectMessage("\nMust be a Profile View.");
            // Passing true for exact match accepts ProfileView itself and no derived class; any
            // other pick shows the reject message instead of returning.
            promptOpts.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.ProfileView), true);
            var promptRes = ed.GetEntity(promptOpts);
            if (promptRes.Status != PromptStatus.OK) return;

            using var tr = db.TransactionManager.StartTransaction();
            // Only the runtime type of the picked object is needed, so it is opened for read and
            // the reflection below never touches its values.
            Type t = tr.GetObject(promptRes.ObjectId, OpenMode.ForRead).GetType();
            ed.WriteMessage($"\n===== {t.FullName} - properties containing 'Station'/'Split'/'Length'/'Elevation'/'Datum' =====");
            foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Matching is a case-insensitive substring search, so a property such as
                // 'elevationMax' matches 'Elevation'. A name containing several of the words is
                // still printed once because the tests are joined with OR.
                if (p.Name.IndexOf("Station", StringComparison.OrdinalIgnoreCase) >= 0
                 || p.Name.IndexOf("Split", StringComparison.OrdinalIgnoreCase) >= 0
                 || p.Name.IndexOf("Length", StringComparison.OrdinalIgnoreCase) >= 0
                 || p.Name.IndexOf("Elevation", StringComparison.OrdinalIgnoreCase) >= 0
                 || p.Name.IndexOf("Datum", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ed.WriteMessage($"\n  PROP {p.PropertyType.Name} {p.Name}  (CanWrite={p.CanWrite})");
                }
            }

            ed.WriteMessage($"\n\n===== {t.FullName} - methods containing 'Clone'/'Copy'/'Split' =====");
            // IsSpecialName removes property accessors and operator methods, leaving ordinary
            // methods whose names contain one of the three words.
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                                .Where(m => !m.IsSpecialName)
                                .Where(m => m.Name.IndexOf("Clone", StringComparison.OrdinalIgnoreCase) >= 0
                                         || m.Name.IndexOf("Copy", StringComparison.OrdinalIgnoreCase) >= 0
                                         || m.Name.IndexOf("Split", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                string sig = string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
                ed.WriteMessage($"\n  {m.ReturnType.Name} {m.Name}({sig})");
            }

            // Nothing was opened for write, so this commit changes nothing in the drawing and
            // simply ends the transaction.
            tr.Commit();
            ed.WriteMessage("\n\nLANBETRO-GPN: paste the list above back to me.");
        }

        [CommandMethod("SELNOVEL-DUMPPVENUMS")]
        public void DumpProfileViewLayoutEnums()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AeccDbMgd");
            if (asm == null) { ed.WriteMessage("\nAeccDbMgd not loaded."); return; }

            // Uses the same two-candidate lookup as the range dump, here for the start corner,
            // plot and datum enums.
            DumpEnum(asm, ["Autodesk.Civil.DatabaseServices.ProfileViewStartCornerType", "Autodesk.Civil.ProfileViewStartCornerType"], ed);
            DumpEnum(asm, ["Autodesk.Civil.DatabaseServices.ProfileViewPlotType", "Autodesk.Civil.ProfileViewPlotType"], ed);
            DumpEnum(asm, ["Autodesk.Civil.DatabaseServices.ProfileViewDatumType", "Autodesk.Civil.ProfileViewDatumType"], ed);

            ed.WriteMessage("\n\nLANBETRO-GPN: paste the list above back to me.");
        }

        [CommandMethod("SELNOVEL-DUMPPVCREATE")]
        public void DumpProfileViewCreateSignatures()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AeccDbMgd");
            if (asm == null) { ed.WriteMessage("\nAeccDbMgd not loaded."); return; }

            // Dump the static Create factory overloads on ProfileView
            var pvType = asm.GetType("Autodesk.Civil.DatabaseServices.ProfileView");
            // Unlike DumpEnum, this lookup tries only the DatabaseServices namespace and ends the
            // command if the type is absent.
            if (pvType == null)
            {
                ed.WriteMessage("\n[NOT FOUND] ProfileView type.");
                return;
            }
            ed.WriteMessage("\n===== ProfileView - all static 'Create*' overloads =====");
            // Static overloads are sorted by name, so overloads sharing a name print next to each
            // other.
            foreach (var m in pvType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                                    .Where(m => m.Name.IndexOf("Create", StringComparison.OrdinalIgnoreCase) >= 0)
                                    .OrderBy(m => m.Name))
            {
                string sig = string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
                ed.WriteMessage($"\n  {m.ReturnType.Name} {m.Name}({sig})");
            }

            // Also list the types whose names mention ProfileView together with Option, Split or Multiple
            ed.WriteMessage("\n\n===== Types in AeccDbMgd mentioning 'ProfileView' + ('Option' or 'Split' or 'Multiple') =====");
            // A type is listed when its name contains ProfileView and at least one of the three
            // other words. Enums print their member names; other types print their public instance
            // properties.
            foreach (var t in asm.GetTypes().Where(t =>
                t.Name.IndexOf("ProfileView", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (t.Name.IndexOf("Option", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 t.Name.IndexOf("Split", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 t.Name.IndexOf("Multiple", StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(t => t.Name))
            {
                ed.WriteMessage($"\n\n  TYPE {t.FullName}  (IsEnum={t.IsEnum})");
                if (t.IsEnum)
                {
                    foreach (var name in Enum.GetNames(t)) ed.WriteMessage($"\n      {name}");
                }
                else
                {
                    foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                        ed.WriteMessage($"\n      PROP {p.PropertyType.Name} {p.Name}");
                }
            }

            ed.WriteMessage("\n\nLANBETRO-GPN: paste the list above back to me.");
        }

        [CommandMethod("SELNOVEL-DUMPCONNECTSIG")]
        public void DumpConnectToStructureSignature()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AeccDbMgd");
            if (asm == null) { ed.WriteMessage("\nAeccDbMgd not loaded."); return; }

            var pipeType = asm.GetType("Autodesk.Civil.DatabaseServices.Pipe");
            if (pipeType == null) { ed.WriteMessage("\n[NOT FOUND] Pipe type."); return; }

            ed.WriteMessage("\n===== Pipe.ConnectToStructure overloads =====");
            // Prints every public instance overload named exactly ConnectToStructure, including
            // inherited ones, with parameter types and names.
            foreach (var m in pipeType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                      .Where(m => m.Name == "ConnectToStructure"))
            {
                string sig = string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
                ed.WriteMessage($"\n  {m.ReturnType.Name} ConnectToStructure({sig})");
            }

            // Also list the ConnectorPositionType enum, if present.
            var enumT = asm.GetType("Autodesk.Civil.DatabaseServices.ConnectorPositionType");
            if (enumT != null)
            {
                ed.WriteMessage("\n\n===== ConnectorPositionType enum values =====");
                foreach (var name in Enum.GetNames(enumT)) ed.WriteMessage($"\n  {name}");
            }
            else
            {
                ed.WriteMessage("\n[NOT FOUND] ConnectorPositionType enum.");
            }

            ed.WriteMessage("\n\nLANBETRO-CALVOVEL: paste the list above back to me.");
        }

        // LANBETRO-GPN-AUDIT: read-only report of one pipe network. For every structure: its name,
        // position, rim, sump elevation and connected pipes; for every pipe: its description,
        // end points and start/end structure names. Compare the output with the CSV rows.
        [CommandMethod("LANBETRO-GPN-AUDIT")]
        public void AuditNetwork()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            var civDoc = CivilDocument.GetCivilDocument(db);

            // The transaction only reads and is aborted on every exit path below, so the audit
            // leaves the drawing unchanged.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Ids that do not open as Network are skipped, so the printed indices are
                // positions in this filtered list, not in the raw id collection.
                var netIds = civDoc.GetPipeNetworkIds();
                var list = new List<(ObjectId Id, string Name)>();
                foreach (ObjectId id in netIds)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is Network n)
                        list.Add((id, n.Name));
                }
                if (list.Count == 0) { ed.WriteMessage("\nNo pipe networks found in this drawing."); tr.Abort(); return; }

                ed.WriteMessage("\nNetworks in this drawing:");
                for (int i = 0; i < list.Count; i++) ed.WriteMessage($"\n  [{i}] {list[i].Name}");
                // The limits restrict input to valid list positions; with three networks only 0, 1
                // or 2 are accepted.
                var pio = new PromptIntegerOptions("\nPick network index to audit: ") { LowerLimit = 0, UpperLimit = list.Count - 1 };
                var pir = ed.GetInteger(pio);
                if (pir.Status != PromptStatus.OK) { tr.Abort(); return; }

                // The prompt already range-checked the index, so list[pir.Value] is always a valid
                // entry.
                var net = tr.GetObject(list[pir.Value].Id, OpenMode.ForRead) as Network;

                ed.WriteMessage($"\n\n===== STRUCTURES in '{net.Name}' =====");
                var structIds = net.GetStructureIds();
                foreach (ObjectId sid in structIds)
                {
                    if (tr.GetObject(sid, OpenMode.ForRead) is not Structure s) continue;
                    string connPipes = "";
                    try
                    {
                        // GetConnectedPipeNames is looked up by reflection at run time. The result
                        // text records whether the method was absent, returned null or threw, so
                        // one structure's failure does not stop the report.
                        var m = s.GetType().GetMethod("GetConnectedPipeNames");
                        if (m != null) { var names = m.Invoke(s, null) as string[]; connPipes = names != null ? string.Join(",", names) : "(null)"; }
                        else connPipes = "(method not found)";
                    }
                    catch (System.Exception ex) { connPipes = "(error: " + ex.Message + ")"; }
                    // Location X and Y are shown as easting and northing and Z as rim. F3 prints
                    // three decimals, so 1234.5 becomes 1234.500.
                    ed.WriteMessage($"\nSTRUCT  Name='{s.Name}'  E={s.Location.X:F3}  N={s.Location.Y:F3}  Rim={s.Location.Z:F3}  " +
                        $"SumpElev={s.SumpElevation:F3}  ConnectedPipes={s.ConnectedPipesCount}  ConnectedPipeNames=[{connPipes}]");
                }

                ed.WriteMessage($"\n\n===== PIPES in '{net.Name}' =====");
                var pipeIds = net.GetPipeIds();
                foreach (ObjectId pid in pipeIds)
                {
                    if (tr.GetObject(pid, OpenMode.ForRead) is not Pipe p) continue;
                    // A dash means the pipe has no structure at that end. A question mark means an
                    // id was set but did not open as a Structure.
                    string startStructName = "-";
                    string endStructName = "-";
                    if (p.StartStructureId != ObjectId.Null)
                        startStructName = (tr.GetObject(p.StartStructureId, OpenMode.ForRead) as Structure)?.Name ?? "?";
                    if (p.EndStructureId != ObjectId.Null)
                        endStructName = (tr.GetObject(p.EndStructureId, OpenMode.ForRead) as Structure)?.Name ?? "?";
                    ed.WriteMessage($"\nPIPE  Desc='{p.Description}'  " +
                        $"Start=({p.StartPoint.X:F3},{p.StartPoint.Y:F3},{p.StartPoint.Z:F3})->'{startStructName}'  " +
                        $"End=({p.EndPoint.X:F3},{p.EndPoint.Y:F3},{p.EndPoint.Z:F3})->'{endStructName}'");
                }

                // Abort rather than Commit, since nothing was opened for write.
                tr.Abort();
            }
            ed.WriteMessage("\n\nLANBETRO-GPN: paste the list above back to me, next to the matching CSV rows.");
        }

        [CommandMethod("SELNOVEL-DUMPSTYLEROOT")]
        public void DumpStyleRootMembers()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            var civDoc = CivilDocument.GetCivilDocument(db);

            // Reads the runtime type of the style root rather than a fixed type and lists
            // properties whose names contain Pipe or Structure, printed with full type names.
            var stylesType = civDoc.Styles.GetType();
            ed.WriteMessage($"\n===== {stylesType.FullName} - members containing 'Pipe' or 'Structure' =====");
            foreach (var p in stylesType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (p.Name.IndexOf("Pipe", StringComparison.OrdinalIgnoreCase) >= 0
                 || p.Name.IndexOf("Structure", StringComparison.OrdinalIgnoreCase) >= 0)
                    ed.WriteMessage($"\n  PROP {p.PropertyType.FullName} {p.Name}");
            }
            ed.WriteMessage("\n\nLANBETRO-CALVOVEL: paste the list above back to me.");
        }

        [CommandMethod("SELNOVEL-DUMPPIPEMETHODS")]
        public void DumpPipeAndStructureMethods()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            // Pick one existing Pipe from the drawing and dump its public instance methods
            // whose names mention Connect, Structure or Attach.
            var promptOpts = new PromptEntityOptions("\nSelect a Pipe from a previously created network: ");
            // No class filter is set, so any entity can be picked; the dump then describes
            // whatever type was selected.
            var promptRes = ed.GetEntity(promptOpts);
            if (promptRes.Status != PromptStatus.OK) return;

            // This local function captures ed and prints public instance methods, declared or
            // inherited, whose names contain Connect, Structure or Attach, sorted by name.
            void DumpMethods(Type t)
            {
                ed.WriteMessage($"\n\n===== {t.FullName} - methods (incl. inherited) =====");
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                                   .Where(m => !m.IsSpecialName)
                                   .Where(m => m.Name.IndexOf("Connect", StringComparison.OrdinalIgnoreCase) >= 0
                                            || m.Name.IndexOf("Structure", StringComparison.OrdinalIgnoreCase) >= 0
                                            || m.Name.IndexOf("Attach", StringComparison.OrdinalIgnoreCase) >= 0)
                                   .OrderBy(m => m.Name))
                {
                    string sig = string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
                    ed.WriteMessage($"\n  {m.ReturnType.Name} {m.Name}({sig})");
                }
            }

            // The picked object is opened for read only to get its runtime type.
            using var tr2 = db.TransactionManager.StartTransaction();
            DumpMethods(tr2.GetObject(promptRes.ObjectId, OpenMode.ForRead).GetType());
            tr2.Commit();
            ed.WriteMessage("\n\nLANBETRO-CALVOVEL: paste the list above back to me.");
        }

        [CommandMethod("SELNOVEL-TESTADDSTRUCT2")]
        public void TestAddStructureReal()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            var civDoc = CivilDocument.GetCivilDocument(db);

            // One transaction spans the whole test. The finally block aborts it on every path,
            // including success, so the new network and structure are discarded.
            using var tr = db.TransactionManager.StartTransaction();

            try
            {
                // 1. Pick a Parts List (must be a real Civil 3D one).
                var parts = PartLookup.GetAvailablePartsLists(tr, civDoc);
                // Early returns abort explicitly, and the finally block still runs after them.
                if (parts.Count == 0) { ed.WriteMessage("\nNo Parts Lists found."); tr.Abort(); return; }
                ed.WriteMessage("\nParts Lists available:");
                for (int i = 0; i < parts.Count; i++) ed.WriteMessage($"\n  [{i}] {parts[i].Name}");
                var pio = new PromptIntegerOptions("\nPick Parts List index: ") { LowerLimit = 0, UpperLimit = parts.Count - 1 };
                var pir = ed.GetInteger(pio);
                if (pir.Status != PromptStatus.OK) { tr.Abort(); return; }
                var partsInfo = parts[pir.Value];

                // 2. Target structure size in mm, and the CSV's own E,N,Z.
                var diaOpts = new PromptDoubleOptions("\nTarget structure diameter in mm (e.g. 1200): ");
                // The value is passed on as millimetres; no unit conversion happens here.
                var diaRes = ed.GetDouble(diaOpts);
                if (diaRes.Status != PromptStatus.OK) { tr.Abort(); return; }
                double widthMm = diaRes.Value;

                // 3. Find the matching family+size automatically.
                var match = PartLookup.FindSizeAcrossFamilies(tr, partsInfo.Id, DomainType.Structure, widthMm, out var allSeen);
                if (match == null)
                {
                    ed.WriteMessage($"\nNo match for {widthMm}mm. Sizes seen: {string.Join(" | ", allSeen)}");
                    tr.Abort(); return;
                }
                ed.WriteMessage($"\nAuto-matched family='{match.FamilyName}' size='{match.SizeName}'");

                // AllowNone false keeps Enter from ending the prompt without a point. A typed
                // E,N,Z triple becomes the structure location directly.
                var pointOpts = new PromptPointOptions("\nType/paste the real E,N,Z (e.g. from the CSV): ") { AllowNone = false };
                var pointRes = ed.GetPoint(pointOpts);
                if (pointRes.Status != PromptStatus.OK) { tr.Abort(); return; }
                var location = pointRes.Value;

                // 4. Brand-new throwaway network only, so the test never touches existing networks.
                string name = $"TEST2-SELNOVEL-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
                var networkId = Network.Create(civDoc, ref name);
                var network = tr.GetObject(networkId, OpenMode.ForWrite) as Network;
                // Assigns the chosen Parts List, so the network refers to the same list that the
                // family and size ids were taken from.
                network.PartsListId = partsInfo.Id;

                ed.WriteMessage($"\nCalling AddStructure at {location} with family={match.FamilyName}, size={match.SizeName} ...");
                var resultId = ObjectId.Null;
                // Rotation is 0.0, and resultId receives the new structure's id through the ref
                // parameter.
                network.AddStructure(match.FamilyId, match.SizeId, location, 0.0, ref resultId, true);
                ed.WriteMessage($"\nSUCCESS: structure created with id {resultId}");
            }
            catch (System.Exception ex)
            {
                // Every exception prints its message. AutoCAD runtime exceptions also print their
                // ErrorStatus, and the stack trace follows.
                ed.WriteMessage($"\nFAILED: {ex.Message}");
                if (ex is Autodesk.AutoCAD.Runtime.Exception acEx) ed.WriteMessage($"\nErrorStatus = {acEx.ErrorStatus}");
                ed.WriteMessage($"\n{ex.StackTrace}");
            }
            finally
            {
                // Always abort - nothing is ever kept in this drawing.
                tr.Abort();
                ed.WriteMessage("\n(Transaction aborted - nothing was kept in the drawing.)");
            }
        }

        [CommandMethod("SELNOVEL-TESTADDSTRUCT")]
        public void TestAddStructure()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            var civDoc = CivilDocument.GetCivilDocument(db);

            using var tr = db.TransactionManager.StartTransaction();

            try
            {
                var parts = PartLookup.GetAvailablePartsLists(tr, civDoc);
                if (parts.Count == 0) { ed.WriteMessage("\nNo Parts Lists found."); tr.Abort(); return; }
                ed.WriteMessage("\nParts Lists available:");
                for (int i = 0; i < parts.Count; i++) ed.WriteMessage($"\n  [{i}] {parts[i].Name}");
                var pio = new PromptIntegerOptions("\nPick Parts List index: ") { LowerLimit = 0, UpperLimit = parts.Count - 1 };
                var pir = ed.GetInteger(pio);
                if (pir.Status != PromptStatus.OK) { tr.Abort(); return; }
                var partsInfo = parts[pir.Value];

                // No size matching happens in this variant: it takes the first family and that
                // family's first size in the order PartLookup returns them.
                var families = PartLookup.GetPartFamilies(tr, partsInfo.Id, DomainType.Structure);
                if (families.Count == 0) { ed.WriteMessage("\nNo Structure families in this Parts List."); tr.Abort(); return; }
                ed.WriteMessage($"\nUsing first Structure family: {families[0].Name}");

                var sizes = PartLookup.GetPartSizeIds(tr, families[0].Id);
                if (sizes.Count == 0) { ed.WriteMessage("\nThat family has no sizes."); tr.Abort(); return; }
                var sizeId = sizes[0];
                // size is null if the id does not open as PartSize. The null-conditional keeps the
                // messages printing, and AddStructure still receives sizeId.
                var size = tr.GetObject(sizeId, OpenMode.ForRead) as PartSize;
                ed.WriteMessage($"\nUsing first size: {size?.Name}");

                // Get a point in the world to place the structure.
                var pointOpts = new PromptPointOptions("\nPick a point in the drawing for the test structure: ");
                var pointRes = ed.GetPoint(pointOpts);
                if (pointRes.Status != PromptStatus.OK) { tr.Abort(); return; }
                var location = pointRes.Value;

                // Create a brand-new, throwaway network just for the test, assigned the Parts List.
                string name = $"TEST-SELNOVEL-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
                var networkId = Network.Create(civDoc, ref name);
                var network = tr.GetObject(networkId, OpenMode.ForWrite) as Network;
                network.PartsListId = partsInfo.Id;

                ed.WriteMessage($"\nCalling AddStructure at {location} with family={families[0].Name}, size={size?.Name} ...");
                var resultId = ObjectId.Null;
                network.AddStructure(families[0].Id, sizeId, location, 0.0, ref resultId, true);
                ed.WriteMessage($"\nSUCCESS: structure created with id {resultId}");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nFAILED: {ex.Message}");
                if (ex is Autodesk.AutoCAD.Runtime.Exception acEx) ed.WriteMessage($"\nErrorStatus = {acEx.ErrorStatus}");
                ed.WriteMessage($"\n{ex.StackTrace}");
            }
            finally
            {
                // Always abort - this is a throwaway test network.
                tr.Abort();
                ed.WriteMessage("\n(Transaction aborted - nothing was kept in the drawing.)");
            }
        }

        // LANBETRO-GPN: Gravity Pipe Network entry point.
        [CommandMethod("LANBETRO-GPN")]
        public void ImportGravityNetwork()
        {
            // The license check comes first; when it fails the command returns before any dialog
            // is shown.
            if (!Licensing.LicenseGate.EnsureProductionAccess())
            {
                return;
            }

            using var selection = new WorkflowSelectionDialog();
            // ShowModalDialog parents the form to the AutoCAD window, and anything other than OK
            // ends the command.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(selection) != DialogResult.OK)
            {
                return;
            }

            switch (selection.SelectedWorkflow)
            {
                case IntegratedWorkflow.ExportCsv:
                    ExportCurrentDrawingCsv();
                    break;
                case IntegratedWorkflow.BuildFromDrawing:
                    BuildNetworkFromCurrentDrawing();
                    break;
                // Any workflow other than ExportCsv and BuildFromDrawing falls through to the
                // existing-CSV build.
                default:
                    BuildNetworkFromExistingCsv();
                    break;
            }
        }

        [CommandMethod("LANBETRO-GPN-CSV")]
        public void ImportGravityNetworkFromCsv()
        {
            if (!Licensing.LicenseGate.EnsureProductionAccess())
            {
                return;
            }

            // Same license gate as above, then skips the workflow chooser and goes straight to the
            // CSV file picker.
            BuildNetworkFromExistingCsv();
        }

        [CommandMethod("LANBETRO-GPN-DRAWING")]
        public void ImportGravityNetworkFromCurrentDrawing()
        {
            if (!Licensing.LicenseGate.EnsureProductionAccess())
            {
                return;
            }

            // Skips the workflow chooser and builds from the active drawing once the extraction
            // settings dialog is accepted.
            BuildNetworkFromCurrentDrawing();
        }

// LANBETRO-PDE: extract the currently open DWG into an QuareRio CSV.
[CommandMethod("LANBETRO-PDE")]
public void ExportCurrentDrawingCsv()
{
    if (!Licensing.LicenseGate.EnsureProductionAccess())
    {
        return;
    }

    var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
    // Stops quietly when no document is open or the settings dialog is cancelled. The
    // short-circuit means the settings dialog is never shown without a document.
    if (document == null || !TryGetExtractionSettings(out var settings))
    {
        return;
    }

    try
    {
        // The data source is disposed when the try block exits, after the file has been written or
        // an error shown.
        using var prepared = new CurrentDrawingDataSource(document, settings);

        NetworkDataSourcePayload payload = prepared.Prepare();
        // The prepared CSV at payload.CsvPath is parsed with the same reader the build path uses.
        // Any parse error, or zero rows, blocks the export.
        var rows = CsvNetworkReader.Read(
            payload.CsvPath,
            out var errors);

        if (errors.Count > 0 || rows.Count == 0)
        {
            // When errors exist, all of them are listed, one per line. When there are no errors
            // but also no rows, a fixed message is shown instead.
            MessageBox.Show(
                errors.Count == 0
                    ? "The extractor produced no valid network rows."
                    : string.Join(
                        Environment.NewLine,
                        errors),
                "LANBETRO-PDE - CSV validation failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return;
        }

        // AddExtension together with DefaultExt appends .csv when the user types a name without an
        // extension.
        using var save = new SaveFileDialog
        {

            Title = "Save QuareRio CSV Report",
            Filter =
                "CSV files (*.csv)|*.csv|" +
                "All files (*.*)|*.*",

            DefaultExt = "csv",
            AddExtension = true,
            FileName =
                "QuareRio-Pipe-Network.csv"
        };

        if (save.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        // UTF8Encoding(true) writes a byte order mark before the text. The content written is
        // Extraction.CsvContent, while the validation above read the file at CsvPath.
        File.WriteAllText(
            save.FileName,
            payload.Extraction.CsvContent,
            new System.Text.UTF8Encoding(true));

        // Reports the manhole and connection counts from the extraction result, together with the
        // saved path.
        MessageBox.Show(

            "CSV exported successfully." +
            "\n\n" +

            "Manholes: " +
            payload.Extraction.ManholeCount +
            "\n" +

            "Connections: " +
            payload.Extraction.ConnectionCount +
            "\n\n" +
            save.FileName,

            "LANBETRO-PDE | QuareRio",

            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }
    catch (System.Exception ex)
    {
        // Failures in preparing, validating or writing are echoed to the command line and shown in
        // a message box; nothing is rethrown.
        document.Editor.WriteMessage(
            "\nLANBETRO-PDE: extraction failed - " +
            ex.Message);

        MessageBox.Show(
            ex.Message,
            "LANBETRO-PDE - Extraction failed",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}

// LANBETRO-PDE-MANUAL: validation wizard for typed MText designs.
// Runs only on the selected annotations.
[CommandMethod("LANBETRO-PDE-MANUAL", CommandFlags.Modal)]
public void OpenManualMappingTest()
{
    var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
    if (document == null)
    {
        return;
    }

    var selectionOptions = new PromptSelectionOptions
    {
        MessageForAdding = "\nSelect the MText/TEXT annotations to test: "
    };
    // The DXF <OR ... OR> operator pair accepts entities whose type is MTEXT or TEXT, and every
    // other entity type is filtered out of the selection.
    var filter = new SelectionFilter(new[]
    {
        new TypedValue((int)DxfCode.Operator, "<OR"),
        new TypedValue((int)DxfCode.Start, "MTEXT"),
        new TypedValue((int)DxfCode.Start, "TEXT"),
        new TypedValue((int)DxfCode.Operator, "OR>")
    });
    var selected = document.Editor.GetSelection(selectionOptions, filter);
    if (selected.Status != PromptStatus.OK)
    {
        return;
    }

    // A null Profile is treated like Cancel, so the parser is never called without a mapping.
    using var wizard = new QuareRio.AutoCAD.ManualMappingWizard();
    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(wizard) != DialogResult.OK ||
        wizard.Profile == null)
    {
        return;
    }

    List<QuareRio.AutoCAD.Manhole> manholes;
    // Parsing runs inside a transaction because the parser receives it together with the selected
    // ids; the transaction is committed once extraction returns.
    using (var tr = document.Database.TransactionManager.StartTransaction())
    {
        manholes = QuareRio.AutoCAD.ManualMappedParser.TryExtract(
            tr,
            selected.Value.GetObjectIds(),
            wizard.Profile);
        tr.Commit();
    }

    // An empty result covers both annotations that did not match and annotations that failed
    // validation, and both get the same warning.
    if (manholes.Count == 0)
    {
        MessageBox.Show(
            "The selected annotations did not produce valid structures.\n\n" +
            "Check the mapping labels and ensure each structure has a name, finished level, and invert level within 10 drawing units.",
            "LANBETRO-PDE | Manual Mapping Test",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        return;
    }

    document.Editor.WriteMessage(
        $"\nManual mapping test extracted {manholes.Count} structure(s).");
    MessageBox.Show(
        "Manual mapping test completed successfully.\n\n" +
        "Structures extracted: " + manholes.Count,
        "LANBETRO-PDE | Manual Mapping Test",
        MessageBoxButtons.OK,
        MessageBoxIcon.Information);
}

        /// <summary>
        /// UsePickSet lets objects selected before the command starts stay available to the
        /// processor.
        /// </summary>
        [CommandMethod("LANBETRO-MTC", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public void MoveTextToCenters()
        {
            if (!Licensing.LicenseGate.EnsureProductionAccess()) return;

            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            try
            {
                // All work, including any selection, happens in MoveTextProcessor.Run. Exceptions
                // are caught here so the failure is reported instead of escaping the command.
                MoveTextProcessor.Run(document);
            }
            catch (System.Exception ex)
            {
                document.Editor.WriteMessage("\nLANBETRO-MTC failed: " + ex.Message);
                MtcMessageDialog.Show("Processing Failed", ex.Message, true);
            }
        }

        // Shared build pipeline: CSV -> network -> structures -> alignment/profiles.
        private void BuildNetworkFromExistingCsv()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Select IFC pipe network CSV",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // The data source is disposed when this method returns, which is after the whole build
            // has finished.
            using var source = new ExistingCsvDataSource(dialog.FileName);
            // The command name is passed through so the build dialog receives the name of the
            // entry point that started it.
            BuildNetworkFromDataSource(source, "LANBETRO-GPN-CSV");
        }

        private void BuildNetworkFromCurrentDrawing()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || !TryGetExtractionSettings(out var settings))
            {
                return;
            }

            // The same extraction source as the export command, but here its CSV feeds the build
            // instead of a save dialog.
            using var source = new CurrentDrawingDataSource(document, settings);
            BuildNetworkFromDataSource(source, "LANBETRO-GPN-DRAWING");
        }

        private void BuildNetworkFromDataSource(
            INetworkDataSource source,
            string commandName = "LANBETRO-GPN")
        {
            try
            {
                // Prepare may fail before any transaction starts. Its exception is handled below
                // rather than inside the build.
                NetworkDataSourcePayload payload = source.Prepare();
                BuildNetworkFromCsvPath(payload.CsvPath, payload.SuggestedNetworkName, commandName);
            }
            catch (System.Exception ex)
            {
                // The full exception text, stack included, goes to the command line, while the
                // message box shows only the message. The null-conditional skips the write when no
                // document is active.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\nLANBETRO-GPN: data source failed - {ex}");
                MessageBox.Show(
                    ex.Message + "\n\nFull diagnostic details were written to the Civil 3D command line (press F2).",
                    "LANBETRO-GPN - Data source failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private static bool TryGetExtractionSettings(out QuareRio.AutoCAD.PdeSettings settings)
        {
            // settings stays null whenever false is returned, so callers read it only on true.
            settings = null;
            using var settingsDialog = new QuareRio.AutoCAD.PdeSettingsForm();
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(settingsDialog) != DialogResult.OK)
            {
                return false;
            }

            settings = settingsDialog.Settings;
            return true;
        }

        private static void DumpEnum(Assembly asm, string[] candidateFullNames, Editor ed)
        {
            // Candidates are tried in order; the first type found is printed and the method
            // returns. The not-found line, listing every candidate, appears only when none
            // resolved. Each candidate must name an enum, since Enum.GetNames throws
            // ArgumentException for other types.
            foreach (var fullName in candidateFullNames)
            {
                var t = asm.GetType(fullName);
                if (t == null) continue;

                ed.WriteMessage($"\n\n===== {t.FullName} =====");
                foreach (var name in Enum.GetNames(t)) ed.WriteMessage($"\n  {name}");
                return;
            }

            ed.WriteMessage("\n\n[NOT FOUND] tried: " + string.Join(", ", candidateFullNames));
        }

private void BuildNetworkFromCsvPath(
            string csvPath,
            string suggestedNetworkName,
            string commandName = "LANBETRO-GPN")
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            List<Models.PipeNetworkCsvRow> rows;
            List<string> parseErrors;
            try
            {
                // A read failure ends the command with a message; nothing has been created yet.
                rows = CsvNetworkReader.Read(csvPath, out parseErrors);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nLANBETRO-GPN: failed to read CSV - {ex.Message}");
                return;
            }

            // Parse errors are reported but do not stop the build. The rows that did parse are
            // used, and the errors are carried into the summary later.
            if (parseErrors.Count > 0)
            {
                ed.WriteMessage($"\nLANBETRO-GPN: {parseErrors.Count} row(s) failed to parse and were skipped:");
                foreach (var e in parseErrors) ed.WriteMessage($"\n  {e}");
            }

            if (rows.Count == 0)
            {
                ed.WriteMessage("\nLANBETRO-GPN: no valid rows found in CSV. Aborting.");
                return;
            }

            var civDoc = CivilDocument.GetCivilDocument(db);

            // Gather options before building (everything below is read from the drawing's own settings).
            var surfaceChoices = new List<SurfaceChoice> { new SurfaceChoice { UseSurface = false, Name = "(None - use Rim from sheet)" } };
            List<PartsListInfo> partsListsInfo;
            var align = new List<NamedStyle>();
            var alignLabel = new List<NamedStyle>();
            var profStyle = new List<NamedStyle>();
            var profLabel = new List<NamedStyle>();
            var viewStyle = new List<NamedStyle>();
            var viewLabel = new List<NamedStyle>();


            // This transaction only collects ids and names for the dialog and is committed before
            // any dialog opens. Only ids and names, not open objects, cross into the build.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId surfId in civDoc.GetSurfaceIds())
                {
                    if (tr.GetObject(surfId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Surface s)
                        surfaceChoices.Add(new SurfaceChoice { UseSurface = true, SurfaceId = surfId, Name = s.Name });
                }
                partsListsInfo = PartLookup.GetAvailablePartsLists(tr, civDoc);

                var alStyles = civDoc.Styles.AlignmentStyles;
                var alLabels = civDoc.Styles.LabelSetStyles.AlignmentLabelSetStyles;
                var prStyles = civDoc.Styles.ProfileStyles;
                var prLabels = civDoc.Styles.LabelSetStyles.ProfileLabelSetStyles;
                var pvStyles = civDoc.Styles.ProfileViewStyles;
                var pvLabels = civDoc.Styles.ProfileViewBandSetStyles;
                // Each style read has its own try with an empty catch, so a style that cannot be
                // opened, or is of another type, is left out without stopping the rest.
                for (int i = 0; i < alStyles.Count; i++) { try { if (tr.GetObject(alStyles[i], OpenMode.ForRead) is AlignmentStyle s) align.Add(new NamedStyle { Id = alStyles[i], Name = s.Name }); } catch { } }
                for (int i = 0; i < alLabels.Count; i++) { try { if (tr.GetObject(alLabels[i], OpenMode.ForRead) is AlignmentLabelSetStyle s) alignLabel.Add(new NamedStyle { Id = alLabels[i], Name = s.Name }); } catch { } }
                for (int i = 0; i < prStyles.Count; i++) { try { if (tr.GetObject(prStyles[i], OpenMode.ForRead) is ProfileStyle s) profStyle.Add(new NamedStyle { Id = prStyles[i], Name = s.Name }); } catch { } }
                for (int i = 0; i < prLabels.Count; i++) { try { if (tr.GetObject(prLabels[i], OpenMode.ForRead) is ProfileLabelSetStyle s) profLabel.Add(new NamedStyle { Id = prLabels[i], Name = s.Name }); } catch { } }
                for (int i = 0; i < pvStyles.Count; i++) { try { if (tr.GetObject(pvStyles[i], OpenMode.ForRead) is ProfileViewStyle s) viewStyle.Add(new NamedStyle { Id = pvStyles[i], Name = s.Name }); } catch { } }
                for (int i = 0; i < pvLabels.Count; i++) { try { if (tr.GetObject(pvLabels[i], OpenMode.ForRead) is ProfileViewBandSetStyle s) viewLabel.Add(new NamedStyle { Id = pvLabels[i], Name = s.Name }); } catch { } }
                tr.Commit();
            }

            // At least one Parts List and one alignment, profile and profile view style are
            // required; the label set and band set lists may be empty.
            if (partsListsInfo.Count == 0) { ed.WriteMessage("\nLANBETRO-GPN: no Parts Lists found in this drawing. Attach/create one first."); return; }
            if (align.Count == 0 || profStyle.Count == 0 || viewStyle.Count == 0)
            {
                ed.WriteMessage("\nLANBETRO-GPN: missing Alignment/Profile/Profile View styles in this drawing. Attach a template with these styles first.");
                return;
            }

            // The suggested name wins when given. Otherwise the CSV file name is used, both with a
            // "CALVOVEL-" prefix. For example, "Site A.csv" becomes "CALVOVEL-Site A".
            using var dlg = new NetworkBuildDialog("CALVOVEL-" + (string.IsNullOrWhiteSpace(suggestedNetworkName)
            ? Path.GetFileNameWithoutExtension(csvPath)
            : suggestedNetworkName), surfaceChoices, partsListsInfo, align, alignLabel, profStyle, profLabel, viewStyle, viewLabel, commandName);
            // A null Result is treated like Cancel.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg) != DialogResult.OK || dlg.Result == null) return;
            var opts = dlg.Result;

            var ppo = new PromptPointOptions("\nPick base insertion point (top-left of first Profile View): ") { AllowNone = false };
            var ppr = ed.GetPoint(ppo);
            if (ppr.Status != PromptStatus.OK) { ed.WriteMessage("\nLANBETRO-GPN: cancelled."); return; }
            var basePoint = ppr.Value;

            // The progress form is modeless; the finally block below closes and disposes it on
            // every path that reaches the build.
            var progressForm = new ProgressForm();
            var progressReporter = new BuildProgressReporter(progressForm);
            progressForm.Show();
            progressForm.Refresh();

            // The summary starts with the CSV warnings, so skipped rows appear in the final report
            // even when the build succeeds.
            var summary = new BuildSummaryReport { SelectedStandard = opts.Standard };
            summary.AddCsvWarnings(parseErrors);
            NetworkBuilder networkBuilder = null;
            // committed gates the second elevation pass and becomes true only after the build
            // transaction commits.
            bool committed = false;

            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // Build network + pipes + structures + connections
                        networkBuilder = new NetworkBuilder();
                        // Progress callbacks are forwarded unchanged to the reporter, which
                        // updates the modeless form while the build runs.
                        networkBuilder.Build(db, tr, civDoc, rows, opts, opts.NetworkName, (m, d, t) => progressReporter.Report(m, d, t));
                        summary.TotalPipesCreated = networkBuilder.CreatedPipeCount;
                        summary.TotalManholesCreated = networkBuilder.CreatedManholeCount;
                        summary.AddBuilderMessages(networkBuilder.Log);
                        foreach (var line in networkBuilder.Log) ed.WriteMessage("\nLANBETRO-GPN: " + line);
                        // A null network id means no network exists to attach alignments to. The
                        // transaction is still committed and the method returns, and the finally
                        // block still shows the summary with the fatal error.
                        if (networkBuilder.CreatedNetworkId == ObjectId.Null)
                        {
                            ed.WriteMessage("\nLANBETRO-GPN: network was not created - skipping alignment/profile step.");
                            summary.AddFatalError("The Civil 3D pipe network could not be created; alignment and profile creation was skipped.");
                            tr.Commit();
                            return;
                        }

                        // Both the no-surface choice and a null selection give ObjectId.Null,
                        // which is passed on as the surface argument.
                        ObjectId surfaceId = opts.SelectedSurface != null && opts.SelectedSurface.UseSurface
                        ? opts.SelectedSurface.SurfaceId : ObjectId.Null;

                        var aLog = new AlignmentProfileBuilder();
                        // Receives the created network, the surface, the picked base point and
                        // CreatedPipesByRow, so the alignment step works from the pipes created
                        // for each CSV row.
                        aLog.Build(doc, tr, civDoc, networkBuilder.CreatedNetworkId, surfaceId, basePoint, opts,
                            networkBuilder.CreatedPipesByRow, (m, d, t) => progressReporter.Report(m, d, t));

                        // Recording the log length first lets Skip select only the lines that
                        // finalizing adds. With 12 lines before and 3 added, Skip(12) yields those
                        // 3.
                        int logStartBeforeFinalize = networkBuilder.Log.Count;
                        // Elevations are finalized after the alignment and profile step, inside
                        // the same build transaction.
                        networkBuilder.FinalizeStructureElevations(tr);

                        var finalizeMessages = networkBuilder.Log.Skip(logStartBeforeFinalize).ToList();
                        summary.AddBuilderMessages(finalizeMessages);
                        foreach (var line in finalizeMessages) ed.WriteMessage("\nLANBETRO-GPN: " + line);
                        summary.TotalProfilesCreated = aLog.CreatedProfileCount;
                        summary.AddBuilderMessages(aLog.Log);
                        foreach (var l in aLog.Log) ed.WriteMessage("\nLANBETRO-GPN-ALN: " + l);

                        progressReporter.Complete("Done.");
                        tr.Commit();
                        committed = true;
                        ed.WriteMessage("\nLANBETRO-GPN: network + alignments + profiles committed.");
                    }
                    catch (System.Exception ex)
                    {
                        // On any failure the whole build is rolled back, so the created counts are
                        // reset to zero to match what stays in the drawing.
                        tr.Abort();
                        summary.TotalPipesCreated = 0;
                        summary.TotalManholesCreated = 0;
                        summary.TotalProfilesCreated = 0;
                        summary.AddFatalError("The build transaction was aborted: " + ex.Message);
                        ed.WriteMessage($"\nLANBETRO-GPN: build failed, transaction aborted - {ex.Message}");
                        if (ex is Autodesk.AutoCAD.Runtime.Exception acEx)
                            ed.WriteMessage($"\nLANBETRO-GPN: AutoCAD ErrorStatus = {acEx.ErrorStatus}");
                        ed.WriteMessage($"\n{ex.StackTrace}");
                    }
                }

                // Runs only after a successful commit. A fresh transaction repeats the elevation
                // pass on the committed objects, and its new log lines are sliced out the same
                // way.
                if (committed && networkBuilder != null)
                {
                    int logStartBeforeFinalize = networkBuilder.Log.Count;
                    using (var tr2 = db.TransactionManager.StartTransaction())
                    {
                        networkBuilder.FinalizeStructureElevations(tr2);
                        tr2.Commit();
                    }

                    var extraFinalizeMessages = networkBuilder.Log.Skip(logStartBeforeFinalize).ToList();
                    summary.AddBuilderMessages(extraFinalizeMessages);
                    foreach (var line in extraFinalizeMessages) ed.WriteMessage("\nLANBETRO-GPN: " + line);
                }
            }
            finally
            {
                // Reached after early returns inside try as well, so the progress form is closed
                // and the summary shown whether the build committed, aborted or stopped at the
                // network check.
                progressForm.Close();
                progressForm.Dispose();

                using (var reportDialog = new BuildSummaryDialog(summary))
                {
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(reportDialog);
                }
            }
        }
    }
}
