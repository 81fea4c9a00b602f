/*
 * Writes design-rule sizing into the JSON project file beside a generated board, and prepares the
 * part orderings and anchor points used when placing parts. The JSON path loads an existing
 * project file if one exists, creates nested objects and the Default class when they are missing,
 * overwrites only the keys it sets, and writes the whole document back indented. The ordering
 * helpers build new lists from the given order: declared references first, then side-mating
 * connectors, or parts grouped by the intent's block order. Anchor helpers map fractions of an
 * inset rectangle inside the layout to coordinates, and switch to a left/right connector-bank
 * arrangement once there are four or more connectors.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Intent.Board;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// "Deterministic engine" backend for the AI workflow: turns a validated <see cref="BoardDesign"/> into a
/// real board project (<c>.kicad_pcb</c> + <c>.kicad_pro</c>).
/// </summary>
public static partial class BoardGenerator
{
    /// <summary>
    /// Writes a synthesized ".kicad_pro" sidecar next to a synthesized board: the Default net class's
    /// sizing plus its <c>board.design_settings.rules</c> mirror. An existing project file is updated in
    /// place; otherwise a minimal one is created.
    /// </summary>
    internal static async Task WriteSynthesizedProjectRulesAsync(string projectDir, string boardFileStem)
    {
        // Null, empty or whitespace arguments throw before any file is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(boardFileStem);

        var proPath = Path.Combine(projectDir, boardFileStem + ".kicad_pro");
        JsonObject doc;
        if (File.Exists(proPath))
        {
            // If the file parses to something other than a JSON object, the cast yields null and
            // an empty object replaces it, so that content is dropped on write.
            doc = JsonNode.Parse(await File.ReadAllTextAsync(proPath).ConfigureAwait(false)) as JsonObject
                  ?? new JsonObject();
        }
        else
        {
            // A new file starts with only a meta block; the helpers below add the other sections.
            doc = new JsonObject
            {
                ["meta"] = new JsonObject { ["filename"] = boardFileStem + ".kicad_pro", ["version"] = 3 },
            };
        }

        // Net-class sizing: copper clearance 0.15 mm, trace 0.2 mm, via 0.8/0.4 mm;
        // design-rule minimums: via diameter 0.45 mm, through-hole 0.25 mm, annular ring 0.1 mm.
        double clearanceMm = 0.15, traceWidthMm = 0.2, viaDiameterMm = 0.8, viaDrillMm = 0.4;
        // The minimums agree with each other: (0.45 − 0.25) / 2 = 0.1 mm of ring per side. The
        // class via, (0.8 − 0.4) / 2 = 0.2 mm, clears that minimum.
        double minViaDiameterMm = 0.45, minThroughHoleMm = 0.25, minAnnularRingMm = 0.1;

        var netClasses = GetOrAddArray(GetOrAddObject(doc, "net_settings"), "classes");
        // Only the Default entry changes; other classes, and any other keys on Default, stay as
        // they were.
        var defaultClass = FindOrAddDefaultClass(netClasses);
        defaultClass["clearance"] = clearanceMm;
        defaultClass["track_width"] = traceWidthMm;
        defaultClass["via_diameter"] = viaDiameterMm;
        defaultClass["via_drill"] = viaDrillMm;

        // Clearance and track width are written here too, so the rule minimums equal the Default
        // class values.
        var rules = GetOrAddObject(GetOrAddObject(GetOrAddObject(doc, "board"), "design_settings"), "rules");
        rules["min_clearance"] = clearanceMm;
        rules["min_track_width"] = traceWidthMm;
        rules["min_via_diameter"] = minViaDiameterMm;
        rules["min_through_hole"] = minThroughHoleMm;
        rules["min_via_annular_width"] = minAnnularRingMm;

        // The whole document is serialized again, so unrelated keys from an existing file survive
        // but its formatting becomes indented.
        var json = doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(proPath, json).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing key, or one holding a non-object, is replaced by a new empty object; the
    /// assignment expression returns that node.
    /// </summary>
    private static JsonObject GetOrAddObject(JsonObject parent, string key)
        => parent[key] as JsonObject ?? (JsonObject)(parent[key] = new JsonObject());

    private static JsonArray GetOrAddArray(JsonObject parent, string key)
        => parent[key] as JsonArray ?? (JsonArray)(parent[key] = new JsonArray());

    /// <summary>
    /// Returns the first entry whose name is exactly "Default" (ordinal comparison); if none
    /// matches, it appends one.
    /// </summary>
    private static JsonObject FindOrAddDefaultClass(JsonArray classes)
    {
        foreach (var node in classes)
        {
            if (node is JsonObject o && o["name"] is JsonValue { } v && v.GetValue<string>() == "Default")
                return o;
        }
        var added = new JsonObject { ["name"] = "Default" };
        classes.Add(added);
        return added;
    }

    /// <summary>
    /// Declared parts move to the front, sorted by reference; the others keep their relative order.
    /// For example, [R1, U2, C3] with {U2, C3} gives [C3, U2, R1]. A null or empty declared set
    /// returns the same list instance.
    /// </summary>
    internal static List<DesignPart> OrderDeclaredFirst(List<DesignPart> order, IEnumerable<string> declaredReferences)
    {
        ArgumentNullException.ThrowIfNull(order);
        HashSet<string> declared = new(declaredReferences ?? [], StringComparer.Ordinal);
        if (declared.Count == 0) return order;
        return [.. order.Where(part => declared.Contains(part.RefDes)).OrderBy(part => part.RefDes, StringComparer.Ordinal),
            .. order.Where(part => !declared.Contains(part.RefDes))];
    }

    /// <summary>
    /// Splits the parts into three tiers: declared parts (in their original order, not sorted),
    /// undeclared parts whose pose uses perimeter axes, then everything else. A part with no pose
    /// entry counts as not side-mating.
    /// </summary>
    private static List<DesignPart> OrderSideMatingFirst(
        List<DesignPart> order,
        Dictionary<string, ConnectorMatingPose> poseByRef,
        IEnumerable<string> declaredReferences)
    {
        HashSet<string> declared = new(declaredReferences ?? [], StringComparer.Ordinal);
        // Returns the input list unchanged when no undeclared part has a perimeter pose.
        if (!order.Any(part => poseByRef.TryGetValue(part.RefDes, out ConnectorMatingPose pose) &&
            pose.UsesPerimeterReferenceAxes && !declared.Contains(part.RefDes)))
        {
            return order;
        }

        // The three filters are disjoint and cover every part, so the part count is kept.
        return
        [
            .. order.Where(part => declared.Contains(part.RefDes)),
            .. order.Where(part => poseByRef.TryGetValue(part.RefDes, out ConnectorMatingPose pose) &&
                pose.UsesPerimeterReferenceAxes && !declared.Contains(part.RefDes)),
            .. order.Where(part => !(poseByRef.TryGetValue(part.RefDes, out ConnectorMatingPose pose) &&
                pose.UsesPerimeterReferenceAxes) && !declared.Contains(part.RefDes)),
        ];
    }

    /// <summary>
    /// Case-insensitive substring test on the footprint library id.
    /// </summary>
    internal static bool IsConnectorPart(DesignPart part)
        => part.FootprintLibId.Contains("Connector", StringComparison.OrdinalIgnoreCase) ||
           part.FootprintLibId.Contains("PinHeader", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Regulators are the U-parts (other than the hub and the connectors) with at least three pins that
    /// touch the highest positive rail of the design.
    /// </summary>
    private static List<DesignPart> IdentifyRegulators(List<DesignPart> parts, DesignPart hub, List<DesignPart> connectors)
    {
        // Finds the highest voltage among positive-rail nets that report one. DefaultIfEmpty keeps
        // Max from throwing on an empty sequence.
        double topRail = parts
            .SelectMany(p => p.PinNets.Values)
            .Where(LayoutNets.IsPositiveRail)
            .Select(LayoutNets.RailVoltage)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .DefaultIfEmpty(double.NaN)
            .Max();
        // Without any positive rail that has a voltage, no part is treated as a regulator.
        if (double.IsNaN(topRail)) return [];

        // The reference must begin with an uppercase 'U'. Rails are compared with a 1e-6
        // tolerance. With 3.3 V and 5 V rails, a three-pin U part touching 5 V qualifies, while
        // one touching only 3.3 V does not.
        return
        [
            .. parts
                .Where(p => !ReferenceEquals(p, hub) && !connectors.Contains(p) && p.PinNets.Count >= 3 &&
                    p.RefDes.StartsWith('U') &&
                    p.PinNets.Values.Any(n => LayoutNets.IsPositiveRail(n) &&
                        LayoutNets.RailVoltage(n) is double voltage && Math.Abs(voltage - topRail) < 1e-6))
                .OrderBy(p => p.RefDes, StringComparer.Ordinal),
        ];
    }

    private static Dictionary<string, (long X, long Y)> BuildSynthesizedRoleAnchors(
        BoardLayout layout,
        List<DesignPart> connectors,
        DesignPart hub,
        List<DesignPart> regulators,
        HashSet<string> sideMating)
    {
        // Anchors live in a rectangle inset 9,000,000 units from the left and right edges, with
        // the top and bottom set by the user-area constants.
        long left = layout.MinX + 9_000_000L;
        long right = layout.MaxX - 9_000_000L;
        long top = layout.MinY + UserAreaTopNm;
        long bottom = layout.MaxY - UserMarginNm;
        // Clamping to 1 keeps a collapsed or inverted rectangle from producing zero or negative
        // spans.
        long width = Math.Max(right - left, 1);
        long height = Math.Max(bottom - top, 1);
        // Fractions are truncated by the long cast. With a width of 50,000,000, fx 0.22 gives left
        // + 11,000,000.
        Func<double, double, (long X, long Y)> frac =
            (fx, fy) => (left + (long)(fx * width), top + (long)(fy * height));

        if (connectors.Count >= 4)
            return BuildConnectorEdgeAnchors(frac, connectors, hub, regulators, sideMating);

        // With fewer than four connectors, all connectors share one anchor and all regulators
        // share another. Later indexer writes overwrite earlier ones.
        var connectorAnchor = frac(0.22, 0.1);
        var hubAnchor = frac(0.7, 0.4);
        var regulatorAnchor = frac(0.26, 0.55);
        Dictionary<string, (long X, long Y)> anchors = new(StringComparer.Ordinal) { [hub.RefDes] = hubAnchor };
        foreach (var connector in connectors)
            anchors[connector.RefDes] = connectorAnchor;
        foreach (var regulator in regulators)
            anchors[regulator.RefDes] = regulatorAnchor;
        return anchors;
    }

    private static Dictionary<string, (long X, long Y)> BuildConnectorEdgeAnchors(
        Func<double, double, (long X, long Y)> frac,
        List<DesignPart> connectors,
        DesignPart hub,
        List<DesignPart> regulators,
        HashSet<string> sideMating)
    {
        // The upstream connector sits near the left edge at mid height, and the hub sits at the
        // centre.
        var (upstream, downstream) = SplitConnectorBank(connectors, sideMating);
        Dictionary<string, (long X, long Y)> anchors = new(StringComparer.Ordinal)
        {
            [upstream.RefDes] = frac(0.06, 0.5),
            [hub.RefDes] = frac(0.5, 0.5),
        };
        // Downstream connectors are spread evenly down the right side. With three of them, t is
        // 0.25, 0.5 and 0.75.
        for (int count = downstream.Count, i = 0; i < count; i++)
        {
            double t = (i + 1d) / (count + 1d);
            anchors[downstream[i].RefDes] = frac(0.94, t);
        }
        foreach (var regulator in regulators)
            anchors[regulator.RefDes] = frac(0.16, 0.78);
        return anchors;
    }

    /// <summary>
    /// Splits the connectors into the upstream one (the anchor connector, else the first by reference) and
    /// the rest, side-mating connectors first, then by reference.
    /// </summary>
    private static (DesignPart Upstream, List<DesignPart> Downstream) SplitConnectorBank(
        List<DesignPart> connectors,
        HashSet<string> sideMating)
    {
        // Needs at least one connector; the callers shown reach this only with four or more. An
        // anchor connector is taken in list order, not by reference.
        var upstream = connectors.FirstOrDefault(c => c.IsAnchorConnector)
            ?? connectors.OrderBy(c => c.RefDes, StringComparer.Ordinal).First();
        // OrderBy is stable, so side-mating connectors come first, then each tier is sorted by
        // reference.
        var downstream = connectors
            .Where(c => !ReferenceEquals(c, upstream))
            .OrderBy(c => sideMating.Contains(c.RefDes) ? 0 : 1)
            .ThenBy(c => c.RefDes, StringComparer.Ordinal)
            .ToList();
        return (upstream, downstream);
    }

    private static Dictionary<string, BoardEdge> AssignConnectorEdges(
        List<DesignPart> connectors,
        ReconciledBoardIntent intent,
        bool floorplanned)
    {
        Dictionary<string, BoardEdge> edges = new(StringComparer.Ordinal);
        // A floorplanned intent supplies the edges directly, and may cover fewer than all of the
        // connectors.
        if (floorplanned)
        {
            foreach (var assignment in intent.ConnectorEdges)
                edges[assignment.RefDes] = assignment.Edge;
            return edges;
        }

        if (connectors.Count >= 4)
        {
            // An empty side-mating set leaves downstream ordered by reference only; the upstream
            // choice is the same as in BuildConnectorEdgeAnchors.
            var (upstream, downstream) = SplitConnectorBank(connectors, new HashSet<string>(StringComparer.Ordinal));
            edges[upstream.RefDes] = BoardEdge.West;
            foreach (var connector in downstream)
                edges[connector.RefDes] = BoardEdge.East;
            return edges;
        }

        // With fewer than four connectors, every connector goes on the north edge.
        foreach (var connector in connectors)
            edges[connector.RefDes] = BoardEdge.North;
        return edges;
    }

    /// <summary>
    /// Returns the ambient board intent and the design's intent blocks, or nulls when board intent is
    /// disabled, empty, or its block order does not name exactly the design's blocks.
    /// </summary>
    private static (ReconciledBoardIntent? Intent, List<(string Name, IReadOnlyList<DesignPart> Parts)>? Blocks) ResolveAmbientBoardIntent(
        BoardDesign design)
    {
        if (!BoardIntentContext.EnableBoardIntent) return (null, null);

        var intent = BoardIntentContext.Current;
        if (intent is null || intent.IsEmpty) return (null, null);

        var blocks = SchematicEngineFacade.IntentBlocks(design);
        HashSet<string> blockNames = new(blocks.Select(b => b.Item1), StringComparer.Ordinal);
        HashSet<string> ordered = new(intent.BlockOrder, StringComparer.Ordinal);
        // The count check rejects duplicates: ["A", "A", "B"] makes a set of 2, not 3. SetEquals
        // then requires exactly the design's block names.
        if (ordered.Count != intent.BlockOrder.Count || !ordered.SetEquals(blockNames)) return (null, null);

        return (intent, blocks);
    }

    private static bool ExpressesFloorplan(ReconciledBoardIntent? intent)
        => intent is not null && (intent.Regions.Count > 0 || intent.ConnectorEdges.Count > 0);

    private static List<DesignPart> BuildRegionMajorOrder(
        List<DesignPart> parts,
        ReconciledBoardIntent intent,
        List<(string Name, IReadOnlyList<DesignPart> Parts)> blocks)
    {
        // Both ToDictionary calls throw on duplicate block names or reference designators.
        var partsByBlock = blocks.ToDictionary(b => b.Item1, b => b.Item2, StringComparer.Ordinal);
        var availableByRef = parts.ToDictionary(p => p.RefDes, StringComparer.Ordinal);
        List<DesignPart> order = new(parts.Count);
        foreach (var blockName in intent.BlockOrder)
        {
            // The check in ResolveAmbientBoardIntent ensures every BlockOrder name has an entry
            // here.
            foreach (var part in partsByBlock[blockName])
            {
                // Remove places a part found in several blocks only once, under its first block,
                // and uses the instance taken from parts.
                if (availableByRef.Remove(part.RefDes, out var available))
                    order.Add(available);
            }
        }

        // Parts in no listed block are appended in their original order.
        order.AddRange(parts.Where(p => availableByRef.ContainsKey(p.RefDes)));
        return order;
    }
}
