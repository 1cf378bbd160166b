/*
 * Builds Civil 3D lateral structures and pipes from a validated edge set, writing into the
 * selected pipe network or into a new network created beside it. Build first links structures from
 * earlier runs to their source block handles and moves them to temporary names. It then visits
 * blocks parent-first, reusing or creating a structure for each, and adds every pipe before
 * connecting any of them. Each structure's rim, sump and rotation are recorded in
 * _elevationTargets and re-applied by FinalizeElevations at the end. Failures for single items go
 * to Report as errors or warnings and do not stop the build; only missing inputs throw.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using QuareRio.SELNOVEL.Laterals.Models;

namespace QuareRio.SELNOVEL.Laterals.Building;

internal sealed class LateralNetworkBuilder
{
    /// <summary>
    /// Cast to ConnectorPositionType in Connect, which also uses them to pick "Start" or "End" in
    /// its error text.
    /// </summary>
    private const int StartConnector = 1;
    private const int EndConnector = 2;

    /// <summary>
    /// Filled by Build for every reused or created structure and replayed by FinalizeElevations;
    /// nothing shown clears it, so entries build up over the life of the instance.
    /// </summary>
    private readonly List<LateralElevationTarget> _elevationTargets = [];

    /// <summary>
    /// Collects the network name, counters and per-item messages, so one failed block or pipe is
    /// reported rather than thrown.
    /// </summary>
    internal LateralBuildReport Report { get; } = new();

    /// <summary>
    /// Requires the transaction to stay open for the whole call, because structures are created,
    /// reopened and connected across its steps.
    /// </summary>
    internal void Build(
        Database database,
        Transaction tr,
        LateralReadOnlySnapshot snapshot,
        LateralSettings settings,
        LateralValidationResult validation)
    {
        if (validation == null || validation.ValidEdges.Count == 0)
            throw new InvalidOperationException("No validated lateral edges are available to build.");

        // Opened for write because the in-place build adds structures and pipes to it, and its
        // name seeds the separate network's name.
        Network? network = tr.GetObject(settings.SelectedNetwork.Id, OpenMode.ForWrite)
            as Network ?? throw new InvalidOperationException("The selected Civil 3D Pipe Network no longer exists.");

        bool createsSeparateNetwork = settings.BuildInSeparateNetwork;
        if (createsSeparateNetwork)
        {
            if (settings.SelectedLateralPartsList == null || settings.SelectedLateralPartsList.Id.IsNull)
                throw new InvalidOperationException("Select a Parts List for the separate lateral network.");

            var civilDocument = CivilDocument.GetCivilDocument(database);
            // For a network named "Main" this gives "Main - Laterals", and for a nameless one
            // "Gravity Network - Laterals"; Create takes it by ref, so the name Civil hands back
            // is what gets reported.
            string networkName = (network.Name ?? "Gravity Network") + " - Laterals";
            ObjectId lateralNetworkId = Network.Create(civilDocument, ref networkName);
            network = tr.GetObject(lateralNetworkId, OpenMode.ForWrite) as Network
                ?? throw new InvalidOperationException("Civil 3D returned no lateral network after creation.");
            network.PartsListId = settings.SelectedLateralPartsList.Id;
            Report.NetworkName = networkName;
            Warn("Lateral network", $"A separate lateral network was created using Parts List '{settings.SelectedLateralPartsList.Name}'. Existing main structures remain in the original network.");
        }

        // Uses the name of whichever network is now targeted, falling back to the selected
        // network's name when Civil returns none.
        Report.NetworkName = network.Name ?? settings.SelectedNetwork.Name;

        // Only an in-place build has to match the Parts List seen during validation; a separate
        // network uses its own list.
        if (!createsSeparateNetwork && network.PartsListId != settings.SelectedNetwork.PartsListId)
            throw new InvalidOperationException("The selected network Parts List changed after validation. Run validation again.");

        var rimSurface = tr.GetObject(settings.SelectedSurface.Id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface
            ?? throw new InvalidOperationException("The selected rim surface no longer exists.");

        // ToDictionary throws on a repeated block id, so the snapshot must list each instance
        // once.
        var blockById = snapshot.BlockGroups
            .SelectMany(x => x.Instances)
            .ToDictionary(x => x.Id, x => x);

        // Mappings that are unselected or have no structure part are left out, so their blocks
        // fail the lookup in the ordering loop and are reported as errors there. Keys compare
        // case-insensitively, and two mappings sharing a key throw.
        var mappingByType = settings.BlockMappings
            .Where(x => x.IsSelected && x.StructurePart != null)
            .ToDictionary(x => x.BlockType.StableKey, x => x, StringComparer.OrdinalIgnoreCase);

        // Every edge start needs a structure, and so does every end that is a lateral block; ends
        // on existing main structures are already built.
        var requiredBlockIds = new HashSet<ObjectId>();
        foreach (var edge in validation.ValidEdges)
        {
            requiredBlockIds.Add(edge.Start.Id);
            if (edge.End.Kind == LateralNodeKind.LateralBlock)
                requiredBlockIds.Add(edge.End.Id);
        }

        var createdByBlock = new Dictionary<ObjectId, ObjectId>();
        var sumpByBlock = new Dictionary<ObjectId, double>();
        // A newly created network holds nothing from earlier runs, so there is nothing to reuse
        // there.
        Dictionary<string, ObjectId> existingStructures = createsSeparateNetwork
            ? new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase)
            : ReadExistingStructuresBySource(tr, network);
        // Seeded with every name already in the target network so that new names never collide
        // with them.
        var existingStructureNames = new HashSet<string>(ReadExistingStructureNames(tr, network).Keys, StringComparer.OrdinalIgnoreCase);
        var namingCounters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Step 1: take temporary control of any managed structure whose source
        // block still exists. Temporary names free numbers and final names
        // without collisions when siblings swap identities.
        foreach (var blockId in requiredBlockIds)
        {
            // The handle text is the key used in structure descriptions, so it is what links a
            // block to its structure across runs.
            string sourceHandle = blockId.Handle.ToString();
            if (!existingStructures.TryGetValue(sourceHandle, out ObjectId existingStructureId))
                continue;
            if (tr.GetObject(existingStructureId, OpenMode.ForWrite) is not Structure existingStructure)
                continue;
            if (!string.IsNullOrWhiteSpace(existingStructure.Name)) existingStructureNames.Remove(existingStructure.Name);
            // The original handle remains the durable source link.
            existingStructure.Name = $"LANBETRO-LAT-TEMP-{sourceHandle}";
            existingStructure.Description = LateralStructureSourceDescription(sourceHandle);
        }

        // Step 2: parents receive the conventional low names.
        var structureOrder = OrderBlocksByDirectedTopology(requiredBlockIds, validation.ValidEdges);

        foreach (var blockId in structureOrder)
        {
            // A block without data or mapping gets no structure, so every pipe touching it is
            // later skipped with an error.
            if (!blockById.TryGetValue(blockId, out var info) || !mappingByType.TryGetValue(info.Type.StableKey, out var mapping))
            { Error($"Block {blockId.Handle}", "Mapped block data is no longer available."); continue; }

            string sourceHandle = blockId.Handle.ToString();
            ObjectId existingId = ObjectId.Null;
            Structure? existing = null;
            if (existingStructures.TryGetValue(sourceHandle, out existingId))
            {
                existing = tr.GetObject(existingId, OpenMode.ForWrite) as Structure;
                // Releases the reused structure's current name before a new one is drawn, so it
                // can get that name back.
                if (existing != null && !string.IsNullOrWhiteSpace(existing.Name))
                    existingStructureNames.Remove(existing.Name!);
            }
            // A reused structure draws a fresh name too, so names follow the topological order and
            // not the order of earlier runs.
            string structureName = NextStructureName(mapping.NamingConvention, namingCounters, existingStructureNames);

            if (existing != null)
            {
                // Degrees are converted to radians and added to the block angle: a 350° block with
                // a 20° offset gives 370°, normalised to 10° (about 0.1745 rad).
                double reusedRotation = NormalizeRadians(info.RotationRadians + mapping.RotationOffsetDegrees * Math.PI / 180.0);
                SetStructureRotation(existing, reusedRotation);
                existing.Name = structureName;
                existing.Description = LateralStructureSourceDescription(sourceHandle);
                createdByBlock[blockId] = existingId;
                // A reused structure keeps its current rim, sump and surface adjustment; the
                // target records them so finalization puts them back as they were.
                sumpByBlock[blockId] = existing.SumpElevation;
                _elevationTargets.Add(new LateralElevationTarget
                {
                    StructureId = existingId,
                    RimElevation = existing.RimElevation,
                    SumpElevation = existing.SumpElevation,
                    AutomaticRimSurfaceAdjustment = existing.AutomaticRimSurfaceAdjustment,
                    SurfaceAdjustmentValue = existing.SurfaceAdjustmentValue,
                    RotationRadians = reusedRotation,
                    Name = existing.Name ?? structureName
                });
                Report.StructuresReused++;
                Warn(structureName, "An existing lateral structure with this source-block identity was reused and renamed using the current convention.");
                continue;
            }

            double rim;
            // A failed sample skips the block, so no structure is recorded and its pipes are
            // reported as skipped.
            try { rim = rimSurface.FindElevationAtXY(info.InsertionPoint.X, info.InsertionPoint.Y); }
            catch (Exception ex) { Error(structureName, "Surface elevation could not be sampled at the block insertion point: " + ex.Message); continue; }

            try
            {
                // Add the real Civil part first so Civil derives the initial
                // bottom/depth from its own rules.
                double rotation = NormalizeRadians(info.RotationRadians + mapping.RotationOffsetDegrees * Math.PI / 180.0);
                var structureId = ObjectId.Null;
                var insertLocation = new Point3d(info.InsertionPoint.X, info.InsertionPoint.Y, rim);
                // The insertion Z is the sampled rim, and the part is placed before its rim is
                // fixed.
                network.AddStructure(mapping.StructurePart!.FamilyId, mapping.StructurePart.SizeId, insertLocation, rotation, ref structureId, true);
                var structure = tr.GetObject(structureId, OpenMode.ForWrite) as Structure ?? throw new InvalidOperationException("Civil 3D returned no Structure after AddStructure.");
                structure.Name = structureName;
                structure.Description = LateralStructureSourceDescription(sourceHandle);
                SetOverrideRuleSet(structure);
                // Turning surface adjustment off keeps the sampled rim from being re-sampled by
                // Civil while the network is being built.
                structure.AutomaticRimSurfaceAdjustment = false;
                structure.RimElevation = rim;
                SetStructureRotation(structure, rotation);
                // Read after the rim is set, so it is the sump Civil derived, and it becomes the
                // start invert base for outgoing pipes.
                double sump = structure.SumpElevation;
                createdByBlock[blockId] = structureId;
                sumpByBlock[blockId] = sump;
                _elevationTargets.Add(new LateralElevationTarget
                {
                    StructureId = structureId,
                    RimElevation = rim,
                    SumpElevation = sump,
                    AutomaticRimSurfaceAdjustment = false,
                    SurfaceAdjustmentValue = 0,
                    RotationRadians = rotation,
                    Name = structureName
                });
                Report.StructuresCreated++;
            }
            catch (Exception ex) { Error(structureName, $"Structure creation failed using '{mapping.StructurePart}': {CivilMessage(ex)}"); }
        }

        // Step 3: add all pipes, then connect them. In a separate lateral
        // network, existing main-network endpoints stay unconnected to respect
        // Civil's same-network constraint.
        var pendingConnections = new List<PendingLateralConnection>();
        // Source handles of pipes made by earlier runs, used to avoid a second pipe for the same
        // polyline.
        var existingLateralSources = ReadExistingLateralPipeSources(tr, network);

        foreach (var edge in validation.ValidEdges)
        {
            string label = $"Polyline {edge.Polyline.Handle}";
            if (existingLateralSources.Contains(edge.Polyline.Handle))
            {
                Warn(label, "A lateral pipe already exists for this source polyline; duplicate creation was skipped.");
                continue;
            }
            if (!createdByBlock.TryGetValue(edge.Start.Id, out ObjectId startStructure) || !sumpByBlock.TryGetValue(edge.Start.Id, out double startSump))
            { Error(label, "Pipe skipped because its source lateral structure was not created."); continue; }

            ObjectId endStructure;
            if (edge.End.Kind == LateralNodeKind.ExistingMainStructure)
            {
                // An existing main structure already lives in a network, so its id is used
                // directly.
                endStructure = edge.End.Id;
            }
            else if (!createdByBlock.TryGetValue(edge.End.Id, out endStructure))
            { Error(label, "Pipe skipped because its downstream lateral structure was not created."); continue; }

            try
            {
                // With sump 100.00 and outlet offset 0.05 the start invert is 100.05; a 20 m run
                // at 2% drops 0.40, giving an end invert of 99.65.
                double startInvert = startSump + settings.OutletOffsetMeters;
                double endInvert = startInvert - edge.Polyline.HorizontalLength * (settings.SlopePercent / 100.0);
                // A 150 mm diameter gives a 0.075 m radius, so the centreline Z values are 100.125
                // and 99.725. A missing diameter throws here and is reported by the catch below.
                double radius = edge.Polyline.LayerDiameterMm!.Value / 2000.0;
                var start = new Point3d(edge.Start.Location.X, edge.Start.Location.Y, startInvert + radius);
                var end = new Point3d(edge.End.Location.X, edge.End.Location.Y, endInvert + radius);

                var pipeLine = new LineSegment3d(start, end);
                var pipeId = ObjectId.Null;
                network.AddLinePipe(edge.PipePart!.FamilyId, edge.PipePart.SizeId, pipeLine, ref pipeId, false);
                var pipe = tr.GetObject(pipeId, OpenMode.ForWrite) as Pipe ?? throw new InvalidOperationException("Civil 3D returned no Pipe after AddLinePipe.");
                SetOverrideRuleSet(pipe);
                // Ending with "| Source <handle>" lets ReadExistingLateralPipeSources recognise
                // this pipe on a later run.
                pipe.Description = $"LATERAL | Layer {edge.Polyline.LayerName} | Source {edge.Polyline.Handle}";
                // Connecting is deferred until every pipe exists, so a failed pipe leaves the
                // others free to connect.
                pendingConnections.Add(new PendingLateralConnection { PipeId = pipeId, StartStructureId = startStructure, EndStructureId = endStructure, PolylineHandle = edge.Polyline.Handle });
                Report.PipesCreated++;
            }
            catch (Exception ex) { Error(label, $"Pipe creation failed using '{edge.PipePart}': {CivilMessage(ex)}"); }
        }

        foreach (var connection in pendingConnections)
        {
            var pipe = tr.GetObject(connection.PipeId, OpenMode.ForWrite) as Pipe;
            if (pipe == null) { Error($"Polyline {connection.PolylineHandle}", "Created pipe could not be reopened for connectivity."); continue; }
            bool startOk = Connect(pipe, connection.StartStructureId, StartConnector, connection.PolylineHandle);
            // True only when the end is a main structure and the pipe sits in a separate network,
            // a connection Civil rejects across networks.
            bool endOk = createsSeparateNetwork
                         && connection.EndStructureId != ObjectId.Null
                         && validation.ValidEdges.Any(x => x.Polyline.Handle == connection.PolylineHandle
                                                           && x.End.Kind == LateralNodeKind.ExistingMainStructure);
            if (endOk)
            {
                Warn($"Polyline {connection.PolylineHandle}", "Downstream endpoint is an existing main-network structure; cross-network Civil connectivity is not supported, so the pipe remains geometrically aligned at that endpoint.");
                endOk = false;
            }
            else
            {
                endOk = Connect(pipe, connection.EndStructureId, EndConnector, connection.PolylineHandle);
            }
            // Only pipes joined at both ends are counted; a skipped cross-network end keeps the
            // pipe out of this count.
            if (startOk && endOk) Report.PipesConnectedAtBothEnds++;
        }

        // Step 4: final elevation/rotation and rim surface adjustment
        // restoration after the topology has been built.
        FinalizeElevations(tr);
    }

    /// <summary>
    /// Each target is reopened for write; ids that no longer open as a Structure are skipped, and
    /// failures become warnings, so the remaining structures are still restored.
    /// </summary>
    internal void FinalizeElevations(Transaction tr)
    {
        foreach (var target in _elevationTargets)
        {
            try
            {
                if (tr.GetObject(target.StructureId, OpenMode.ForWrite) is not Structure structure)
                    continue;

                // Resizing while free-rim is enabled lets Civil re-sample the
                // surface. Freeze it, restore exact values, then restore the
                // original adjustment setting.
                SetOverrideRuleSet(structure);
                structure.AutomaticRimSurfaceAdjustment = false;
                // Adjustment must already be off when the resize runs, otherwise Civil may
                // re-sample the rim from the surface; the original setting is restored only
                // afterwards.
                ResizeToTarget(tr, structure, target.RimElevation, target.SumpElevation);
                structure.SurfaceAdjustmentValue = target.SurfaceAdjustmentValue;
                structure.AutomaticRimSurfaceAdjustment = target.AutomaticRimSurfaceAdjustment;
                if (target.RotationRadians.HasValue)
                    SetStructureRotation(structure, target.RotationRadians.Value);
            }
            catch (Exception ex)
            {
                Warn(target.Name, "Final rim/bottom restoration failed: " + CivilMessage(ex));
            }
        }
    }

    /// <summary>
    /// Returns false on failure after logging an error, so a failed start does not stop the end
    /// from being tried.
    /// </summary>
    private bool Connect(Pipe pipe, ObjectId structureId, int connector, string handle)
    {
        try { pipe.ConnectToStructure((ConnectorPositionType)connector, structureId, false); return true; }
        catch (Exception ex) { Error("Polyline " + handle, (connector == StartConnector ? "Start" : "End") + " connection failed: " + CivilMessage(ex)); return false; }
    }

    private static Dictionary<string, ObjectId> ReadExistingStructureNames(Transaction tr, Network network)
    {
        var result = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        // Names compare case-insensitively; when two structures share a name, the later one in
        // GetStructureIds wins.
        foreach (ObjectId id in network.GetStructureIds())
        {
            if (tr.GetObject(id, OpenMode.ForRead) is Structure structure && !string.IsNullOrWhiteSpace(structure.Name))
                result[structure.Name!] = id;
        }
        return result;
    }

    /// <summary>
    /// Maps a source handle to its structure: "LATERAL | Source 2A3" yields 2A3, and failing that a
    /// name "LAT-2A3" yields 2A3. The description wins over the name; a repeated source keeps the
    /// last structure.
    /// </summary>
    private static Dictionary<string, ObjectId> ReadExistingStructuresBySource(Transaction tr, Network network)
    {
        var result = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        const string prefix = "LATERAL | Source ";
        foreach (ObjectId id in network.GetStructureIds())
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Structure structure)
                continue;

            string source = string.Empty;
            if (!string.IsNullOrWhiteSpace(structure.Description)
                && structure.Description!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                source = structure.Description[prefix.Length..].Trim();
            }
            // Pre-metadata runs stored the source in the LAT-<source> name.
            else if (!string.IsNullOrWhiteSpace(structure.Name)
                     && structure.Name!.StartsWith("LAT-", StringComparison.OrdinalIgnoreCase))
            {
                source = structure.Name[4..].Trim();
            }
            if (source.Length > 0)
                result[source] = id;
        }
        return result;
    }

    /// <summary>
    /// With convention "MH-", no counter and "MH-1" taken, it tries MH-1, then returns "MH-2" and
    /// stores 2. Counters only move forward, so freed lower numbers are not refilled within a run.
    /// </summary>
    private static string NextStructureName(string? namingConvention, Dictionary<string, int> counters, HashSet<string> usedNames)
    {
        // A convention is the sequence scope and the prefix of the structure
        // Name. A blank convention yields plain numbers.
        string prefix = namingConvention?.Trim() ?? string.Empty;
        if (!counters.TryGetValue(prefix, out int number)) number = 0;
        string candidate;
        do
        {
            number++;
            candidate = $"{prefix}{number.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        } while (usedNames.Contains(candidate));

        counters[prefix] = number;
        usedNames.Add(candidate);
        return candidate;
    }

    private static List<ObjectId> OrderBlocksByDirectedTopology(
        HashSet<ObjectId> requiredBlockIds,
        List<DirectedLateralEdge> edges)
    {
        // Only edges joining two required lateral blocks count here, so edges to main structures
        // never add parents.
        var childrenByParent = requiredBlockIds.ToDictionary(id => id, _ => new List<ObjectId>());
        var incomingCount = requiredBlockIds.ToDictionary(id => id, _ => 0);
        var neighboursById = requiredBlockIds.ToDictionary(id => id, _ => new List<ObjectId>());

        foreach (var edge in edges)
        {
            if (edge.Start.Kind != LateralNodeKind.LateralBlock ||
                edge.End.Kind != LateralNodeKind.LateralBlock ||
                !requiredBlockIds.Contains(edge.Start.Id) ||
                !requiredBlockIds.Contains(edge.End.Id))
                continue;

            childrenByParent[edge.Start.Id].Add(edge.End.Id);
            incomingCount[edge.End.Id]++;
            neighboursById[edge.Start.Id].Add(edge.End.Id);
            neighboursById[edge.End.Id].Add(edge.Start.Id);
        }

        // Groups blocks by undirected breadth-first search starting from the smallest handle, so
        // the same drawing always gives the same order.
        var components = new List<List<ObjectId>>();
        var unvisited = new HashSet<ObjectId>(requiredBlockIds);
        while (unvisited.Count > 0)
        {
            var first = unvisited.OrderBy(id => id.Handle.Value).First();
            var component = new List<ObjectId>();
            var pending = new Queue<ObjectId>();
            pending.Enqueue(first);
            unvisited.Remove(first);
            while (pending.Count > 0)
            {
                var current = pending.Dequeue();
                component.Add(current);
                foreach (var neighbour in neighboursById[current].OrderBy(id => id.Handle.Value))
                {
                    if (unvisited.Remove(neighbour))
                        pending.Enqueue(neighbour);
                }
            }
            components.Add(component);
        }

        // Components are taken by their smallest handle, which numbers whole trees one after
        // another.
        components.Sort((a, b) => a.Min(id => id.Handle.Value).CompareTo(b.Min(id => id.Handle.Value)));
        var result = new List<ObjectId>(requiredBlockIds.Count);
        foreach (var component in components)
        {
            var inComponent = new HashSet<ObjectId>(component);
            var localIncoming = component.ToDictionary(id => id, id => incomingCount[id]);
            // Kahn's ordering: blocks with no incoming edge go first, and each child is released
            // once all its parents are placed.
            var available = component
                .Where(id => localIncoming[id] == 0)
                .OrderBy(id => id.Handle.Value)
                .ToList();

            while (available.Count > 0)
            {
                var current = available[0];
                available.RemoveAt(0);
                result.Add(current);

                foreach (var child in childrenByParent[current]
                             .Where(inComponent.Contains)
                             .OrderBy(id => id.Handle.Value))
                {
                    localIncoming[child]--;
                    if (localIncoming[child] == 0)
                    {
                        available.Add(child);
                        // Re-sorting keeps the smallest handle at the front, so ties always
                        // resolve the same way.
                        available.Sort((a, b) => a.Handle.Value.CompareTo(b.Handle.Value));
                    }
                }
            }

            // Valid validation guarantees acyclic pipes, but never omit a block
            // if unexpected data reaches the builder.
            foreach (var remaining in component.Where(id => !result.Contains(id)).OrderBy(id => id.Handle.Value))
                result.Add(remaining);
        }
        return result;
    }

    /// <summary>
    /// The same format is parsed by ReadExistingStructuresBySource, so both must change together.
    /// </summary>
    private static string LateralStructureSourceDescription(string sourceHandle) =>
        "LATERAL | Source " + sourceHandle;

    /// <summary>
    /// "LATERAL | Layer X | Source 2A3" yields 2A3; LastIndexOf takes the final marker, so a layer
    /// name that contains the marker does not hide the handle.
    /// </summary>
    private static HashSet<string> ReadExistingLateralPipeSources(Transaction tr, Network network)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        const string marker = "| Source ";
        foreach (ObjectId id in network.GetPipeIds())
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Pipe pipe || string.IsNullOrWhiteSpace(pipe.Description))
                continue;
            int index = pipe.Description!.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0) continue;
            string source = pipe.Description[(index + marker.Length)..].Trim();
            if (source.Length > 0) result.Add(source);
        }
        return result;
    }

    /// <summary>
    /// Set by reflection, so it does nothing for part types without a writable OverrideRuleSet
    /// property.
    /// </summary>
    private static void SetOverrideRuleSet(object part)
    {
        var property = part.GetType().GetProperty("OverrideRuleSet");
        if (property != null && property.CanWrite) property.SetValue(part, true);
    }

    /// <summary>
    /// Also set by reflection and skipped when no writable Rotation property exists.
    /// </summary>
    private static void SetStructureRotation(Structure structure, double rotation)
    {
        var property = structure.GetType().GetProperty("Rotation");
        if (property != null && property.CanWrite) property.SetValue(structure, rotation);
    }

    /// <summary>
    /// Maps any angle into [0, 2π): -0.5 stays -0.5 after the remainder, and adding 2π gives about
    /// 5.783.
    /// </summary>
    private static double NormalizeRadians(double angle)
    {
        const double tau = Math.PI * 2.0;
        angle %= tau;
        return angle < 0 ? angle + tau : angle;
    }

    /// <summary>
    /// Resizes through the part family GUID read by reflection; when the family or its GUID cannot
    /// be found, it sets rim and sump directly instead.
    /// </summary>
    private static void ResizeToTarget(Transaction tr, Structure structure, double rim, double sump)
    {
        var familyProperty = structure.GetType().GetProperty("PartFamilyId");
        if (familyProperty?.GetValue(structure) is not ObjectId familyId || familyId.IsNull)
        {
            structure.RimElevation = rim;
            structure.SumpElevation = sump;
            return;
        }

        var family = tr.GetObject(familyId, OpenMode.ForRead);
        var guidProperty = family.GetType().GetProperty("GUID");
        string guid = Convert.ToString(guidProperty?.GetValue(family)) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(guid))
        {
            structure.RimElevation = rim;
            structure.SumpElevation = sump;
            return;
        }

        structure.ResizeJunctionStructure(guid, rim, sump);
    }

    private void Error(string item, string message) => Report.Messages.Add(new LateralBuildMessage { IsError = true, Item = item, Message = message });
    private void Warn(string item, string message) => Report.Messages.Add(new LateralBuildMessage { IsError = false, Item = item, Message = message });

    /// <summary>
    /// Prefers the inner exception's message and appends the AutoCAD ErrorStatus name in
    /// parentheses when one is available.
    /// </summary>
    private static string CivilMessage(Exception ex)
    {
        string status = ex is Autodesk.AutoCAD.Runtime.Exception autodeskException
            ? " (" + autodeskException.ErrorStatus.ToString() + ")"
            : string.Empty;
        return (ex.InnerException?.Message ?? ex.Message) + status;
    }
}
