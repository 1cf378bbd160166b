using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using QuareRio.AutoCAD;
using QuareRio.SELNOVEL.Models;
using QuareRio.SELNOVEL.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace QuareRio.SELNOVEL.Services
{
    // -------------------------------------------------------------------
    //  Builds a Copper Pipe Network from the PDE extraction CSV.
    //  Single network, straight pipes only, Parts List and Standard
    //  taken from the options.
    //
    //  Pass 1: walk CSV, collect unique nodes by rounded (E,N), track
    //          max pipe diameter through the node + min invert of any
    //          pipe touching it (= lowest pipe out).
    //  Pass 2: create all structures at their (E,N) with rim picked
    //          against the chosen surface (falling back to the CSV Rim
    //          column if no surface or outside boundary).
    //  Pass 3: create pipes between structure endpoints and connect them.
    //  Pass 4: reapply sump and rim, then finalise structure elevations.
    // -------------------------------------------------------------------
    public class NetworkBuilder
    {
        private readonly List<string> _log = new List<string>();
        public IReadOnlyList<string> Log => _log;

        /// <summary>
        /// The Civil 3D network created by the most recent Build call.
        /// </summary>
        public ObjectId CreatedNetworkId { get; private set; } = ObjectId.Null;

        /// <summary>
        /// Counts of items created by the most recent Build run. Used by
        /// the command layer to report what actually landed in the drawing.
        /// </summary>
        public int CreatedManholeCount { get; private set; }
        public int CreatedPipeCount => CreatedPipesByRow.Count;
        public List<CreatedPipeRecord> CreatedPipesByRow { get; } = new List<CreatedPipeRecord>();

        /// <summary>
        /// Tracks structures that were created with an explicit rim so the
        /// builder can reapply the sheet/surface RL after downstream
        /// Civil 3D processing has finished.
        /// </summary>
        private readonly List<StructureRimTarget> _rimTargets = new List<StructureRimTarget>();

        private bool TryConnectToStructure(
            Autodesk.Civil.DatabaseServices.Pipe pipe, ObjectId structureId, int connectorIndex)
        {
            try
            {
                // The integer is cast straight to ConnectorPositionType, so the callers' 1 and 2
                // must match that enum's start and end values.
                pipe.ConnectToStructure((ConnectorPositionType)connectorIndex, structureId, true);
                return true;
            }
            catch (Exception ex)
            {
                _log.Add($"ERROR: ConnectToStructure({connectorIndex}, {structureId}, true) failed: " +
                         $"{ex.InnerException?.Message ?? ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Applies the sump using what we've learnt about the node from the
        /// CSV: the lowest invert of any pipe touching it, minus the
        /// selected sump drop. Civil 3D is switched to elevation-based sump
        /// control where the structure exposes it.
        /// </summary>
        private void ApplySumpDepth(
            Structure structure, NodeInfo info,
            NetworkBuildOptions options, string nodeName)
        {
            try
            {
                // Tell Civil 3D we want explicit overrides for this
                // structure instead of simply inheriting the rule set.
                var overrideProp = structure.GetType()
                    .GetProperty("OverrideRuleSet");
                if (overrideProp != null && overrideProp.CanWrite)
                {
                    overrideProp.SetValue(structure, true);
                }

                // The rule-set override has already been switched on before this early return.
                if (!info.MinInvertLevel.HasValue)
                {
                    _log.Add($"WARNING: node '{nodeName}' has no known invert level yet - sump depth not applied.");
                    return;
                }

                // Sump depth means the drop from the lowest pipe invert
                // through this node, not a percentage of the pipe size.
                double sumpElevation = info.MinInvertLevel.Value - options.SumpDepthMeters;

                // Sump controls on Structure: ControlSumpBy (OdOrId / Elevation)
                // and SumpElevation (Double, elevation mode).
                // Use reflection so this builder can still compile across
                // install states where a version-specific property enum is
                // not readily available in the compile surface.
                var controlSumpByProp = structure.GetType()
                    .GetProperty("ControlSumpBy");
                if (controlSumpByProp != null && controlSumpByProp.CanWrite)
                {
                    var enumType = controlSumpByProp.PropertyType;
                    var namesArr = Enum.GetNames(enumType);
                    // The first enum name containing "Elevation" is taken, matched without regard
                    // to case.
                    string elevName = Array.Find(namesArr, n =>
                        n.IndexOf("Elevation", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (elevName != null)
                    {
                        object elevMode = Enum.Parse(enumType, elevName);
                        controlSumpByProp.SetValue(structure, elevMode);
                    }
                    else
                    {
                        _log.Add($"WARNING: node '{nodeName}' - no 'Elevation' mode found on ControlSumpBy " +
                                 $"(values were: {string.Join(", ", Enum.GetNames(enumType))}).");
                    }
                }

                var sumpElevationProp = structure.GetType()
                    .GetProperty("SumpElevation");
                if (sumpElevationProp != null && sumpElevationProp.CanWrite)
                {
                    sumpElevationProp.SetValue(structure, sumpElevation);
                }
                else
                {
                    // Fall back to the plain sump depth when the elevation
                    // property isn't writable.
                    structure.SumpDepth = options.SumpDepthMeters;
                }
            }
            catch (Exception ex)
            {
                _log.Add($"WARNING: failed to set sump depth for node '{nodeName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Applies an explicit rim to a structure, optionally keeping it
        /// tied to the surface, and verifies that Civil 3D took the value.
        /// </summary>
        private void ApplyRimElevation(
            Structure structure,
            double targetRimElevation,
            bool useSurface,
            string nodeName)
        {
            try
            {
                // Tell Civil 3D we want an explicit rim value rather than
                // having it inherit from the drawing rule set. This mirrors
                // the pattern used for the sump controls in ApplySumpDepth.
                var overrideProp = structure.GetType().GetProperty("OverrideRuleSet");
                if (overrideProp != null && overrideProp.CanWrite)
                {
                    overrideProp.SetValue(structure, true);
                }

                // Step 1: tell Civil 3D whether the rim should track the
                // surface at all.
                structure.AutomaticRimSurfaceAdjustment = useSurface;

                if (useSurface)
                {
                    // Step 2 (only when surface adjustment is on): clear any
                    // leftover surface adjustment offset so the rim value set
                    // in step 3 is what actually sticks.
                    structure.SurfaceAdjustmentValue = 0.0;
                }

                // Step 3: the rim itself, independent of any surface logic.
                structure.RimElevation = targetRimElevation;

                // Verification: if Civil 3D didn't take the value we asked
                // for, say so explicitly rather than failing silently.
                double actual = structure.RimElevation;
                // A rim more than 1 mm away from the requested value is logged, not retried.
                if (Math.Abs(actual - targetRimElevation) > 0.001)
                {
                    _log.Add($"WARNING: node '{nodeName}' rim verification failed - " +
                             $"requested {targetRimElevation:F3}, Civil 3D reports {actual:F3}.");
                }
            }
            catch (Exception ex)
            {
                _log.Add($"WARNING: failed to set rim elevation for node '{nodeName}' " +
                         $"to {targetRimElevation:F3}: {ex.Message}");
            }
        }

        /// <summary>
        /// Each target is handled in its own try, so one failed structure does not stop the rest.
        /// </summary>
        public void ReapplyFinalRimElevations(Transaction tr)
        {
            foreach (var target in _rimTargets)
            {
                try
                {
                    var structure = tr.GetObject(target.StructureId, OpenMode.ForWrite) as Structure;
                    if (structure == null) continue;
                    ApplyRimElevation(structure, target.Elevation, target.UseSurface, target.NodeName);
                }
                catch (Exception ex)
                {
                    _log.Add($"WARNING: final rim lock failed for node '{target.NodeName}' " +
                             $"at {target.Elevation:F3}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Locks the source RL/sump pair in Civil 3D after every downstream
        /// operation that may have recomputed the structure's rim/sump.
        /// Keeping this in NetworkBuilder makes every build path rely on
        /// exactly the same finalisation logic.
        /// </summary>
        public void FinalizeStructureElevations(Transaction tr)
        {
            foreach (var target in _rimTargets)
            {
                try
                {
                    var structure = tr.GetObject(target.StructureId, OpenMode.ForWrite) as Structure;
                    if (structure == null) continue;

                    object familyIdRaw = structure.GetType().GetProperty("PartFamilyId")?.GetValue(structure);
                    // The resize needs the family GUID, so a missing family id or GUID fails only
                    // this structure, and the catch below logs it.
                    if (!(familyIdRaw is ObjectId familyId) || familyId.IsNull)
                    {
                        throw new InvalidOperationException("Civil 3D did not expose the structure PartFamilyId.");
                    }

                    object family = tr.GetObject(familyId, OpenMode.ForRead);
                    string familyGuid = Convert.ToString(family.GetType().GetProperty("GUID")?.GetValue(family));
                    if (string.IsNullOrWhiteSpace(familyGuid))
                    {
                        throw new InvalidOperationException("Civil 3D did not expose the structure family GUID.");
                    }

                    // Writes the source structure's RL and sump through the
                    // family-based resize after pipes, connections and
                    // catalogue processing have finished.
                    structure.ResizeJunctionStructure(
                        familyGuid,
                        target.Elevation,
                        target.SumpElevation);

                    double actualRim = structure.RimElevation;
                    double actualSump = structure.SumpElevation;
                    // Rim and sump are each checked to within 1 mm after the resize.
                    if (Math.Abs(actualRim - target.Elevation) > 0.001 ||
                        Math.Abs(actualSump - target.SumpElevation) > 0.001)
                    {
                        _log.Add($"WARNING: node '{target.NodeName}' elevation verification failed - " +
                                 $"requested rim/sump {target.Elevation:F3}/{target.SumpElevation:F3}, " +
                                 $"Civil 3D reports {actualRim:F3}/{actualSump:F3}.");
                    }
                }
                catch (Exception ex)
                {
                    _log.Add($"WARNING: final rim/sump resize failed for node '{target.NodeName}' " +
                             $"at {target.Elevation:F3}/{target.SumpElevation:F3}: {ex.Message}");
                }
            }
        }

        public void Build(
            Database db,
            Transaction tr,
            CivilDocument civDoc,
            List<PipeNetworkCsvRow> rows,
            NetworkBuildOptions options,
            string networkName,
            Action<string, int, int> report = null)
        {
            // Local helpers -------------------------------------------------
            void Report(string phase, int current, int total)
                => report?.Invoke(phase, current, total);

            // Nodes are matched by coordinates rounded to 3 decimals with invariant culture, so
            // E=1000.0004 and E=1000.0001 both key as "1000" and merge, while a separator that
            // varies by locale can never split a key.
            string CoordKey(double e, double n)
                => Math.Round(e, 3).ToString(CultureInfo.InvariantCulture) + "_" +
                   Math.Round(n, 3).ToString(CultureInfo.InvariantCulture);

            // Pass 1 - collect nodes ------------------------------------------
            var nodesByCoord = new Dictionary<string, NodeInfo>();
            // Tracks how many times each original name has been used so far,
            // so a genuine user-specified duplicate (two different coordinates
            // in the sheet that were given the same name) can be detected and
            // renamed instead of silently merging into one structure.
            var nameUseCount = new Dictionary<string, int>();

            NodeInfo Touch(string name, double e, double n, double? rim,
                           double dia, double invert)
            {
                string key = CoordKey(e, n);
                // The first row to touch a coordinate fixes its name, sheet rim, diameter and
                // invert; later rows can only raise the diameter or lower the invert.
                if (!nodesByCoord.TryGetValue(key, out var info))
                {
                    string uniqueName = name;
                    if (!nameUseCount.TryGetValue(name, out int uses))
                    {
                        nameUseCount[name] = 1;
                    }
                    else
                    {
                        // Same base name, different coordinate = genuine
                        // sheet duplicate. Rename it rather than merge it.
                        uniqueName = $"{name}_DUP{uses + 1}";
                        nameUseCount[name] = uses + 1;
                        _log.Add($"ERROR: manhole name '{name}' is used for more than one coordinate in the sheet. " +
                                 $"This occurrence at E={e}, N={n} was renamed to '{uniqueName}' so it doesn't get " +
                                 $"merged with the other one. Please fix the duplicate name in the source sheet.");
                    }
                    info = new NodeInfo
                    {
                        DisplayName = uniqueName,
                        E = e,
                        N = n,
                        RimFromSheet = rim,
                        MaxPipeDiaMm = dia,
                        MinInvertLevel = invert
                    };
                    nodesByCoord[key] = info;
                }
                else
                {
                    // Same coordinate referenced more than once - this is
                    // normal (every internal node appears twice, once as a
                    // line start and once as a line end). Only warn about
                    // genuinely inconsistent data, never treat it as a
                    // duplicate-name problem.
                    if (!string.Equals(info.DisplayName, name, StringComparison.OrdinalIgnoreCase) &&
                        !info.DisplayName.StartsWith(name + "_DUP", StringComparison.OrdinalIgnoreCase))
                    {
                        _log.Add($"WARNING: coordinate (E={e}, N={n}) is referenced by two different names in the sheet " +
                                 $"('{info.DisplayName}' and '{name}') - kept '{info.DisplayName}'.");
                    }
                    // Sheet rims within 0.02 of each other are treated as the same value; the
                    // first one read is kept either way.
                    if (rim.HasValue && info.RimFromSheet.HasValue &&
                        Math.Abs(rim.Value - info.RimFromSheet.Value) > 0.02)
                    {
                        _log.Add($"WARNING: node '{info.DisplayName}' has inconsistent Rim values in sheet across rows.");
                    }
                    if (dia > info.MaxPipeDiaMm) info.MaxPipeDiaMm = dia;
                    // The lowest invert of any pipe touching the node is what the sump is measured
                    // from, so a node at 10.50 and 10.20 keeps 10.20.
                    if (!info.MinInvertLevel.HasValue || invert < info.MinInvertLevel.Value)
                        info.MinInvertLevel = invert;
                }
                return info;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Both ends of every row are touched, so an internal node gathers the diameter and
                // invert of every pipe that meets it.
                Touch(r.StartNode, r.StartE, r.StartN, r.StartRimSheet, r.PipeDiaMm, r.StartIL);
                Touch(r.EndNode,   r.EndE,   r.EndN,   r.EndRimSheet,   r.PipeDiaMm, r.EndIL);
                Report("Collecting network nodes", i + 1, rows.Count);
            }

            // Pass 2A - resolve rim per unique node ---------------------------
            // Do this BEFORE creating the network so every structure can
            // receive its correct rim at creation.
            Autodesk.Civil.DatabaseServices.Surface surface = null;
            bool useSurface = options.SelectedSurface != null && options.SelectedSurface.UseSurface;
            if (useSurface)
            {
                surface = tr.GetObject(options.SelectedSurface.SurfaceId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
            }

            var rimByCoord = new Dictionary<string, double>();
            foreach (var kvp in nodesByCoord)
            {
                var key = kvp.Key;
                var info = kvp.Value;

                double? resolvedRim = null;
                if (useSurface && surface != null)
                {
                    try
                    {
                        // Any exception from the surface lookup is treated as the point lying
                        // outside the boundary, and the node falls back to the sheet rim.
                        resolvedRim = surface.FindElevationAtXY(info.E, info.N);
                    }
                    catch
                    {
                        // Point outside surface boundary - fall back to sheet Rim.
                        _log.Add($"WARNING: node '{info.DisplayName}' is outside the selected surface boundary - falling back to sheet Rim.");
                    }
                }

                if (!resolvedRim.HasValue)
                {
                    if (info.RimFromSheet.HasValue)
                    {
                        resolvedRim = info.RimFromSheet.Value;
                    }
                    else
                    {
                        _log.Add($"ERROR: node '{info.DisplayName}' has no surface elevation AND no Rim value in the sheet - skipped.");
                        // A node with no rim never enters rimByCoord, so pass 2C skips it and
                        // every pipe touching it is later dropped as having a missing structure.
                        continue;
                    }
                }

                rimByCoord[key] = resolvedRim.Value;
            }

            // Pass 2B - create the network ------------------------------------
            string name = networkName;
            // The name is passed by reference because Civil 3D may hand back a different name than
            // the one asked for.
            ObjectId networkId = Network.Create(civDoc, ref name);
            CreatedNetworkId = networkId;
            var network = tr.GetObject(networkId, OpenMode.ForWrite) as Network;
            network.PartsListId = options.SelectedPartsList.Id;

            if (useSurface)
                network.ReferenceSurfaceId = options.SelectedSurface!.SurfaceId;

            // Pass 2C - create structures & apply sump/rim rules --------------
            int currentNode = 0;
            int totalNodes = nodesByCoord.Count;
            foreach (var kvp in nodesByCoord)
            {
                currentNode++;
                Report("Creating structures", currentNode, totalNodes);

                var key = kvp.Key;
                var info = kvp.Value;

                // Only nodes that received a rim get a structure; the reason was already logged
                // when the rim was resolved.
                if (!rimByCoord.TryGetValue(key, out var rimElev))
                    continue;   // already logged in pass 2A

                // The manhole size follows the largest pipe through the node under the chosen
                // standard.
                double targetDiaMm = StructureSizeSchedule.GetTargetStructureDiameterMm(
                    options.Standard, info.MaxPipeDiaMm);

                var match = PartLookup.FindSizeAcrossFamilies(
                    tr,
                    options.SelectedPartsList.Id,
                    DomainType.Structure,
                    targetDiaMm,
                    out var dumpStr);

                if (match == null)
                {
                    _log.Add($"ERROR: no Structure size matching {targetDiaMm}mm dia found anywhere in " +
                             $"Parts List '{options.SelectedPartsList.Name}' (node '{info.DisplayName}'). " +
                             $"Sizes seen: {string.Join(" | ", dumpStr)}");
                    continue;
                }

                // The structure is placed with its insertion point at the resolved rim level.
                var location = new Point3d(info.E, info.N, rimElev);

                try
                {
                    ObjectId newStructId = ObjectId.Null;
                    network.AddStructure(match.FamilyId,         // parts list family (root container)
                                         match.SizeId,           // size object
                                         location,               // 3D point
                                         0.0,                    // rotation
                                         ref newStructId,        // created structure id
                                         true);                  // assign default name? (we'll rename right after)

                    var structure = tr.GetObject(newStructId, OpenMode.ForWrite) as Structure;
                    structure.Name = info.DisplayName;
                    info.StructureId = newStructId;
                    CreatedManholeCount++;

                    // Remember the rim/sump pair so it can be re-applied once
                    // Civil 3D has finished its own network processing.
                    _rimTargets.Add(new StructureRimTarget
                    {
                        StructureId = newStructId,
                        Elevation = rimElev,
                        SumpElevation = info.MinInvertLevel!.Value - options.SumpDepthMeters,
                        UseSurface = useSurface,
                        NodeName = info.DisplayName
                    });

                    // Set the rim and sump at creation.
                    ApplyRimElevation(structure, rimElev, useSurface, info.DisplayName);
                    // The rim is applied before the sump; both are applied again in pass 4 and
                    // locked by the resize in FinalizeStructureElevations.
                    ApplySumpDepth(structure, info, options, info.DisplayName);
                }
                catch (Exception ex)
                {
                    var acEx = ex as Autodesk.AutoCAD.Runtime.Exception;
                    string es = acEx != null ? $" (ErrorStatus={acEx.ErrorStatus})" : "";
                    _log.Add($"ERROR: AddStructure failed for node '{info.DisplayName}' at {location} " +
                             $"using family='{match.FamilyName}' size='{match.SizeName}'{es}: {ex.Message}");
                }
            }

            // Pass 3 - create pipes --------------------------------------------
            var pending = new List<PendingConnection>();

            int currentPipe = 0;
            int totalPipes = rows.Count;
            foreach (var row in rows)
            {
                currentPipe++;
                Report("Creating pipes", currentPipe, totalPipes);

                string startKey = CoordKey(row.StartE, row.StartN);
                string endKey = CoordKey(row.EndE, row.EndN);

                // A structure id that is still null means the node was skipped for a missing rim
                // or part size, or AddStructure failed.
                if (!nodesByCoord.TryGetValue(startKey, out var startInfo) ||
                    startInfo.StructureId == ObjectId.Null)
                {
                    _log.Add($"ERROR: pipe '{row.LineName}' (line {row.SourceLineNumber}) skipped - start structure '{row.StartNode}' missing.");
                    continue;
                }
                if (!nodesByCoord.TryGetValue(endKey, out var endInfo) ||
                    endInfo.StructureId == ObjectId.Null)
                {
                    _log.Add($"ERROR: pipe '{row.LineName}' (line {row.SourceLineNumber}) skipped - end structure '{row.EndNode}' missing.");
                    continue;
                }

                var pipeMatch = PartLookup.FindSizeAcrossFamilies(
                    tr,
                    options.SelectedPartsList.Id,
                    DomainType.Pipe,
                    row.PipeDiaMm,
                    out var pipeDumpStr);

                if (pipeMatch == null)
                {
                    _log.Add($"ERROR: no Pipe size matching {row.PipeDiaMm}mm dia found anywhere in Parts List '{options.SelectedPartsList.Name}' " +
                             $"(pipe '{row.LineName}', line {row.SourceLineNumber}). Sizes seen: {string.Join(" | ", pipeDumpStr)}");
                    continue;
                }

                // Pipe Z: invert is at center, so raise by pipe radius.
                double radius = row.PipeDiaMm / 2000.0;
                var startPt = new Point3d(row.StartE, row.StartN, row.StartIL + radius);
                var endPt = new Point3d(row.EndE, row.EndN, row.EndIL + radius);
                var seg = new LineSegment3d(startPt, endPt);

                try
                {
                    ObjectId pipeId = ObjectId.Null;
                    network.AddLinePipe(pipeMatch.FamilyId, pipeMatch.SizeId,
                                        seg, ref pipeId, false);
                    var pipe = tr.GetObject(pipeId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Pipe;
                    pipe.Description = row.LineName;
                    pipe.Name = $"CO-({startInfo.DisplayName} TO {endInfo.DisplayName})";

                    // Only pipes that Civil 3D actually created are recorded, so CreatedPipeCount
                    // can be lower than the number of rows.
                    CreatedPipesByRow.Add(new CreatedPipeRecord
                    {
                        Row = row,
                        PipeId = pipeId
                    });

                    pending.Add(new PendingConnection
                    {
                        PipeId = pipeId,
                        StartStructureId = startInfo.StructureId,
                        EndStructureId = endInfo.StructureId,
                        LineName = row.LineName,
                        SourceLineNumber = row.SourceLineNumber
                    });
                }
                catch (Exception ex)
                {
                    var acEx = ex as Autodesk.AutoCAD.Runtime.Exception;
                    string es = acEx != null ? $" (ErrorStatus={acEx.ErrorStatus})" : "";
                    _log.Add($"ERROR: AddLinePipe failed for pipe '{row.LineName}' (line {row.SourceLineNumber}) " +
                             $"using family='{pipeMatch.FamilyName}' size='{pipeMatch.SizeName}'{es}: {ex.Message}");
                }
            }

            int currentConnect = 0;
            int totalConnect = pending.Count;
            foreach (var conn in pending)
            {
                currentConnect++;
                Report("Connecting pipes", currentConnect, totalConnect);

                Autodesk.Civil.DatabaseServices.Pipe pipe =
                    tr.GetObject(conn.PipeId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Pipe;
                if (pipe == null)
                    continue;

                // Connector positions: 1 = Start, 2 = End.
                bool okStart = TryConnectToStructure(pipe, conn.StartStructureId, 1);
                bool okEnd = TryConnectToStructure(pipe, conn.EndStructureId, 2);

                if (!okStart || !okEnd)
                {
                    _log.Add($"WARNING: pipe '{conn.LineName}' (line {conn.SourceLineNumber}) " +
                             $"- connect result: start={okStart}, end={okEnd}.");
                }
            }

            // Pass 4 - apply sump to structures (outgoing pipes now exist) --
            int currentSump = 0;
            int totalSump = nodesByCoord.Count;
            // Sump and rim are written again here because creating and connecting pipes can change
            // the structure elevations set in pass 2C.
            foreach (var kvp in nodesByCoord)
            {
                currentSump++;
                Report("Applying sump depths", currentSump, totalSump);

                if (kvp.Value.StructureId == ObjectId.Null)
                    continue;

                var structure = tr.GetObject(kvp.Value.StructureId, OpenMode.ForWrite) as Structure;
                if (structure == null)
                    continue;

                // Write the sheet-derived invert drop once more after pipe
                // creation/connection, then lock the rim explicitly.
                ApplySumpDepth(structure, kvp.Value, options, kvp.Value.DisplayName);
                if (rimByCoord.TryGetValue(kvp.Key, out var finalRimElev))
                {
                    ApplyRimElevation(structure, finalRimElev, useSurface, kvp.Value.DisplayName);
                }
            }

            // This must run last, after every step that can recompute rim or sump, so the source
            // rim and sump are what remains.
            FinalizeStructureElevations(tr);

            // The pipe count here is the number of rows processed, not the number of pipes
            // created.
            _log.Add($"Done. {nodesByCoord.Count(n => n.Value.StructureId != ObjectId.Null)} structures, {rows.Count} pipe rows processed.");
        }
    }
}
