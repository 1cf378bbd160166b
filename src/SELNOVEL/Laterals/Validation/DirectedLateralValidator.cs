/*
 * Checks drawing polylines as directed lateral pipes and sorts them into valid edges and skipped
 * items with reasons. First the settings are checked; if any is an error, nothing else runs. Next,
 * selected block mappings are turned into a list of block instances. Each polyline's endpoints are
 * then matched to those blocks or to the network's main structures, and its layer diameter is
 * matched to a pipe part. The surviving edges go through three filters in a fixed order: duplicate
 * removal, single outgoing edge per start, and a path walk that must reach a main structure.
 */
using Autodesk.AutoCAD.Geometry;
using QuareRio.SELNOVEL.Laterals.Models;

namespace QuareRio.SELNOVEL.Laterals.Validation;

internal static class DirectedLateralValidator
{
    internal static LateralValidationResult Validate(
        LateralReadOnlySnapshot snapshot,
        LateralSettings settings)
    {
        // The result is new here, so every issue it holds is added during this call.
        var result = new LateralValidationResult();
        if (!ValidateSettings(settings, result)) return result;

        // Mapping errors found here go into Issues but do not stop validation; blocks from a
        // failed mapping are left out, so polylines starting at them count as unrelated.
        var blocks = BuildSelectedBlockIndex(snapshot, settings, result);
        var edges = new List<DirectedLateralEdge>();

        foreach (var polyline in snapshot.Polylines)
        {
            var startMatches = MatchBlocks(polyline.StartPoint, blocks, settings.ConnectionTolerance);
            // A polyline whose start is near no selected block is only counted, not listed as an
            // item.
            if (startMatches.Count == 0) { result.IgnoredUnrelatedPolylineCount++; continue; }
            if (startMatches.Count > 1) { AddSkipped(result, polyline, "StartPoint is ambiguous and matches more than one selected lateral block."); continue; }
            if (!polyline.IsSupportedGeometry) { AddSkipped(result, polyline, polyline.GeometryProblem); continue; }

            // Both ends are matched against blocks and main structures together, so a start that
            // is near one block and also near a main structure has two candidates and is skipped
            // as ambiguous.
            var startCandidates = Match(polyline.StartPoint, blocks, settings.SelectedNetwork.MainStructures, settings.ConnectionTolerance);
            var endCandidates = Match(polyline.EndPoint, blocks, settings.SelectedNetwork.MainStructures, settings.ConnectionTolerance);

            if (startCandidates.Count != 1) { AddSkipped(result, polyline, startCandidates.Count == 0 ? "StartPoint does not match a selected lateral block." : "StartPoint is ambiguous and matches more than one block/structure."); continue; }
            if (startCandidates[0].Kind == LateralNodeKind.ExistingMainStructure) { AddSkipped(result, polyline, "StartPoint matches an existing main structure. A lateral pipe must start at a selected lateral block."); continue; }
            if (endCandidates.Count != 1) { AddSkipped(result, polyline, endCandidates.Count == 0 ? "EndPoint does not match a selected lateral block or existing main structure." : "EndPoint is ambiguous and matches more than one block/structure."); continue; }
            if (startCandidates[0].StableKey == endCandidates[0].StableKey) { AddSkipped(result, polyline, "StartPoint and EndPoint resolve to the same structure."); continue; }
            if (!polyline.LayerDiameterMm.HasValue) { AddSkipped(result, polyline, $"No pipe diameter could be extracted from layer '{polyline.LayerName}'."); continue; }

            // Passing ValidateSettings means a separate lateral Parts List is set whenever
            // BuildInSeparateNetwork is on; the null fallback turns a missing list into "no
            // matching part".
            var partSource = settings.BuildInSeparateNetwork ? settings.SelectedLateralPartsList?.PipeParts : settings.SelectedNetwork.PipeParts;
            partSource ??= [];
            // The first part in list order whose nominal diameter is within 0.5 mm wins. For a
            // layer diameter of 150, a 150.3 part matches (difference 0.3), but a 149.4 part does
            // not (difference 0.6).
            var pipePart = partSource.FirstOrDefault(x => x.NominalDiameterMm.HasValue && Math.Abs(x.NominalDiameterMm.Value - polyline.LayerDiameterMm.Value) < 0.5);
            if (pipePart is null)
            {
                AddSkipped(result, polyline, $"Layer '{polyline.LayerName}' indicates pipe Ø{polyline.LayerDiameterMm.Value:0} mm, but no matching Pipe Part exists in the selected network Parts List.");
                continue;
            }

            edges.Add(new DirectedLateralEdge
            {
                Polyline = polyline,
                Start = startCandidates[0],
                End = endCandidates[0],
                PipePart = pipePart,
            });
        }

        // The order matters. Duplicates must be cut to one edge before the outgoing check, or an
        // exact duplicate would reject every edge from that structure. Both earlier steps must
        // also run before the path walk, which needs at most one edge per start key.
        RejectDuplicateEdges(edges, result);
        RejectMultipleOutgoing(edges, result);
        RejectInvalidPaths(edges, result);

        // Only edges that passed all three filters remain. Items therefore list first-loop skips,
        // then filter skips, then valid edges.
        foreach (var edge in edges)
        {
            result.ValidEdges.Add(edge);
            result.Items.Add(new LateralValidationItem
            {
                IsValid = true,
                SourceId = edge.Polyline.Id,
                Item = $"Polyline {edge.Polyline.Handle}",
                From = edge.Start.Name,
                To = edge.End.Name,
                Reason = $"Valid. Layer '{edge.Polyline.LayerName}' → Ø{edge.Polyline.LayerDiameterMm!.Value:0} mm → {edge.PipePart}",
            });
        }
        return result;
    }

    /// <summary>
    /// Collects every settings error instead of stopping at the first, except when settings is
    /// null. Returns true only when no Error-severity issue was added.
    /// </summary>
    private static bool ValidateSettings(LateralSettings settings, LateralValidationResult result)
    {
        void Error(string text) => result.Issues.Add(new LateralValidationIssue { Severity = LateralIssueSeverity.Error, Message = text });
        if (settings == null) { Error("Laterals settings are missing."); return false; }
        if (settings.SelectedNetwork == null) Error("Select an existing Civil 3D Pipe Network.");
        else if (settings.SelectedNetwork.PartsListId.IsNull) Error("The selected network has no assigned Parts List.");
        if (settings.BuildInSeparateNetwork && settings.SelectedLateralPartsList == null) Error("Select a Parts List for the separate lateral network.");
        if (settings.SelectedSurface == null) Error("Select a surface for lateral structure rim elevations.");
        if (settings.ConnectionTolerance <= 0) Error("Connection tolerance must be greater than zero.");
        if (settings.OutletOffsetMeters < 0) Error("Outlet offset cannot be negative.");
        if (settings.SlopePercent < 0) Error("Slope percentage cannot be negative.");
        return result.Issues.All(x => x.Severity != LateralIssueSeverity.Error);
    }

    private static List<LateralBlockInfo> BuildSelectedBlockIndex(LateralReadOnlySnapshot snapshot, LateralSettings settings, LateralValidationResult result)
    {
        var blocks = new List<LateralBlockInfo>();
        // Only mappings marked IsSelected contribute. A mapping adds blocks only if it has a
        // naming convention, a structure part, and that part's family and size appear in the
        // active Parts List.
        foreach (var mapping in settings.BlockMappings.Where(x => x.IsSelected))
        {
            if (string.IsNullOrWhiteSpace(mapping.NamingConvention)) result.Issues.Add(new LateralValidationIssue { Severity = LateralIssueSeverity.Error, Message = $"Selected block type '{mapping.BlockType.DisplayName}' has no Naming Convention." });
            else if (mapping.StructurePart is null) result.Issues.Add(new LateralValidationIssue { Severity = LateralIssueSeverity.Error, Message = $"Selected block type '{mapping.BlockType.DisplayName}' has no Structure Part mapping." });
            else
            {
                // SelectedNetwork is known to be non-null here because ValidateSettings returned
                // true before this runs.
                var sizes = settings.BuildInSeparateNetwork ? settings.SelectedLateralPartsList?.StructureParts : settings.SelectedNetwork.StructureParts;
                if (sizes is null || !sizes.Any(x => x.FamilyId == mapping.StructurePart.FamilyId && x.SizeId == mapping.StructurePart.SizeId))
                    result.Issues.Add(new LateralValidationIssue { Severity = LateralIssueSeverity.Error, Message = $"Mapping for '{mapping.BlockType.DisplayName}' is outside the selected network Parts List." });
                else
                {
                    // Only the first snapshot group whose Type equals the mapping's block type is
                    // used. A type with no group adds no instances and raises no error.
                    var group = snapshot.BlockGroups.FirstOrDefault(x => x.Type.Equals(mapping.BlockType));
                    if (group != null) blocks.AddRange(group.Instances);
                }
            }
        }
        // Added whenever the list ends up empty. This covers no selected mappings, mappings that
        // all failed, and block types with no instances.
        if (blocks.Count == 0) result.Issues.Add(new LateralValidationIssue { Severity = LateralIssueSeverity.Error, Message = "No mapped lateral block types are selected." });
        return blocks;
    }

    /// <summary>
    /// The tolerance is inclusive and Z is ignored. Every block and main structure within range is
    /// returned, so callers treat a count above one as ambiguous.
    /// </summary>
    private static List<MatchedLateralNode> Match(Point3d point, List<LateralBlockInfo> blocks, List<ExistingMainStructureInfo> mainStructures, double tolerance)
    {
        var nodes = new List<MatchedLateralNode>();
        foreach (var block in blocks)
            if (Distance2d(point, block.InsertionPoint) <= tolerance) nodes.Add(new MatchedLateralNode { Kind = LateralNodeKind.LateralBlock, Id = block.Id, Name = $"{block.Type.DisplayName} #{block.Id.Handle}", Location = block.InsertionPoint });
        foreach (var structure in mainStructures)
            if (Distance2d(point, structure.Location) <= tolerance) nodes.Add(new MatchedLateralNode { Kind = LateralNodeKind.ExistingMainStructure, Id = structure.Id, Name = structure.Name, Location = structure.Location });
        return nodes;
    }

    /// <summary>
    /// Matches blocks only; Validate uses this to decide whether a polyline belongs to the lateral
    /// set at all.
    /// </summary>
    private static List<MatchedLateralNode> MatchBlocks(Point3d point, List<LateralBlockInfo> blocks, double tolerance)
    {
        var nodes = new List<MatchedLateralNode>();
        foreach (var block in blocks)
            if (Distance2d(point, block.InsertionPoint) <= tolerance) nodes.Add(new MatchedLateralNode { Kind = LateralNodeKind.LateralBlock, Id = block.Id, Name = $"{block.Type.DisplayName} #{block.Id.Handle}", Location = block.InsertionPoint });
        return nodes;
    }

    private static void RejectDuplicateEdges(List<DirectedLateralEdge> edges, LateralValidationResult result)
    {
        // GroupBy keeps source order, so the first edge for each start-to-end key stays and later
        // copies are skipped and removed.
        foreach (var group in edges.GroupBy(x => $"{x.Start.StableKey}->{x.End.StableKey}").Where(x => x.Count() > 1).ToList())
            foreach (var extra in group.Skip(1).ToList()) { AddSkipped(result, extra, "Duplicate directed edge between the same start and end structures."); edges.Remove(extra); }
    }

    private static void RejectMultipleOutgoing(List<DirectedLateralEdge> edges, LateralValidationResult result)
    {
        // At this point each group has distinct ends. Every edge in the group is removed, not all
        // but one, because there is no way to choose which branch is correct.
        foreach (var group in edges.GroupBy(x => x.Start.StableKey).Where(x => x.Count() > 1).ToList())
            foreach (var invalid in group.ToList()) { AddSkipped(result, invalid, "The lateral structure has more than one outgoing polyline."); edges.Remove(invalid); }
    }

    private static void RejectInvalidPaths(List<DirectedLateralEdge> edges, LateralValidationResult result)
    {
        // ToDictionary throws on a repeated key, so this depends on RejectMultipleOutgoing having
        // left one edge per start key. The map is built once, so edges removed later in this pass
        // can still be followed by other walks.
        var bySource = edges.ToDictionary(x => x.Start.StableKey, x => x);
        foreach (var edge in edges.ToList())
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var current = edge.Start;
            string? problem = null;
            // Follows outgoing edges from the start until a main structure is reached. For A→B→M,
            // visited becomes {A, B} and the walk ends at M as valid. For A→B→A, adding A a second
            // time fails and a loop is reported. Any edge whose chain passes through a failing
            // edge follows the same steps and fails too.
            while (current.Kind != LateralNodeKind.ExistingMainStructure)
            {
                if (!visited.Add(current.StableKey)) { problem = "Directed loop detected before reaching an existing main structure."; break; }
                if (!bySource.TryGetValue(current.StableKey, out var next)) { problem = "Branch does not ultimately reach an existing main structure."; break; }
                current = next.End;
            }
            if (problem != null) { AddSkipped(result, edge, problem); edges.Remove(edge); }
        }
    }

    /// <summary>
    /// Plain Euclidean distance in XY. For example, (0,0,5) and (3,4,0) are 5 apart.
    /// </summary>
    private static double Distance2d(Point3d a, Point3d b) { var dx = a.X - b.X; var dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }
    private static void AddSkipped(LateralValidationResult result, LateralPolylineInfo polyline, string reason)
        => result.Items.Add(new LateralValidationItem { IsValid = false, SourceId = polyline.Id, Item = $"Polyline {polyline.Handle}", Reason = reason });
    /// <summary>
    /// Same as the polyline overload, but also records the resolved From and To names, since the
    /// edge has already matched both ends.
    /// </summary>
    private static void AddSkipped(LateralValidationResult result, DirectedLateralEdge edge, string reason)
        => result.Items.Add(new LateralValidationItem { IsValid = false, SourceId = edge.Polyline.Id, Item = $"Polyline {edge.Polyline.Handle}", From = edge.Start.Name, To = edge.End.Name, Reason = reason });
}
