using System.Linq;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.AI.Abstractions;
using TorlaVo.Core.DesignQuality.BoardRules;
using TorlaVo.Core.Infrastructure;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>
/// Per-invocation state threaded through the B-gate floorplan search:
/// blocks, margin geometry, net weights, block-adjacency pairs, connector
/// facts, and centerpiece wall-anchor preferences.
///
/// Built by <see cref="Build"/> before the candidate loop starts. Every
/// candidate evaluated in one invocation shares this state — only the
/// <see cref="BoardFloorplanSolution"/> coordinates differ.
/// </summary>
public sealed class BoardFloorplanCostContext
{
    // ── Blocks ───────────────────────────────────────────────────────────

    /// <summary>Blocks in the order supplied by the caller.</summary>
    internal IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Parts)> Blocks { get; }

    /// <summary>Footprint extents by ref-des (courtyard-bbox W/H).</summary>
    internal IReadOnlyDictionary<string, (long Width, long Height)> ExtentByRef { get; }

    /// <summary>Per-side margin (nm) for <see cref="BoardRegionGridGeometry.BlockFootprintEnvelope"/>.</summary>
    internal long PartMarginNm { get; }

    /// <summary>Grid canvas box the search packs into (layout-derived; mirrors the B-gate canvas).</summary>
    internal BoardRegionGridGeometry.GridBox Canvas { get; }

    /// <summary>Block envelope area (nm²) by instance name — the B-gate Blockage footprint.</summary>
    internal IReadOnlyDictionary<string, double> BlockAreaByInstance { get; }

    /// <summary>Sum of all block envelope areas — the utilization denominator.</summary>
    internal double AllBlocksContentAreaNm2 { get; }

    // ── Nets ─────────────────────────────────────────────────────────────

    /// <summary>Named inter-block signal nets, ordered by name (Ordinal).</summary>
    internal IReadOnlyList<NetWeight> WeightedNets { get; }

    // ── Topology pairs (deterministic, not score-tuned) ──────────────────

    /// <summary>Crystal block ↔ nearest IC block (shared signal-net count).</summary>
    internal IReadOnlyList<BlockAdjacencyPair> CrystalDriverPairs { get; }

    /// <summary>Decoupling-cap block ↔ owner IC block (both must exist in this placement).</summary>
    internal IReadOnlyList<BlockAdjacencyPair> DecapOwnerPairs { get; }

    // ── Connectors ───────────────────────────────────────────────────────

    /// <summary>Connector ref-des in deterministic order.</summary>
    internal IReadOnlyList<string> ConnectorRefDesInOrder { get; }

    /// <summary>Connector → owning block instance.</summary>
    internal IReadOnlyDictionary<string, string> ConnectorOwnerBlock { get; }

    /// <summary>Connector → mate block instances (blocks sharing its signal nets).</summary>
    internal IReadOnlyDictionary<string, IReadOnlySet<string>> ConnectorMateBlocks { get; }

    // ── Centerpiece ──────────────────────────────────────────────────────

    /// <summary>Per-centerpiece-user wall preferences (sorted by centerpiece instance, Ordinal).</summary>
    internal IReadOnlyList<CenterpiecePreference> CenterpiecePreferences { get; }

    // ── Construction ─────────────────────────────────────────────────────

    private BoardFloorplanCostContext(
        IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks,
        IReadOnlyDictionary<string, (long Width, long Height)> extentByRef,
        long partMarginNm,
        BoardRegionGridGeometry.GridBox canvas,
        IReadOnlyDictionary<string, double> blockAreaByInstance,
        double allBlocksContentAreaNm2,
        IReadOnlyList<NetWeight> weightedNets,
        IReadOnlyList<BlockAdjacencyPair> crystalDriverPairs,
        IReadOnlyList<BlockAdjacencyPair> decapOwnerPairs,
        IReadOnlyList<string> connectorRefDesInOrder,
        IReadOnlyDictionary<string, string> connectorOwnerBlock,
        IReadOnlyDictionary<string, IReadOnlySet<string>> connectorMateBlocks,
        IReadOnlyList<CenterpiecePreference> centerpiecePreferences)
    {
        Blocks = blocks;
        ExtentByRef = extentByRef;
        PartMarginNm = partMarginNm;
        Canvas = canvas;
        BlockAreaByInstance = blockAreaByInstance;
        AllBlocksContentAreaNm2 = allBlocksContentAreaNm2;
        WeightedNets = weightedNets;
        CrystalDriverPairs = crystalDriverPairs;
        DecapOwnerPairs = decapOwnerPairs;
        ConnectorRefDesInOrder = connectorRefDesInOrder;
        ConnectorOwnerBlock = connectorOwnerBlock;
        ConnectorMateBlocks = connectorMateBlocks;
        CenterpiecePreferences = centerpiecePreferences;
    }

    /// <summary>
    /// Build the cost context from a floorplan's design + placed C0 board.
    /// The canvas is derived from the C0 board's outline (the same rectangle
    /// the B-gate grid is built over at scoring time), so the footprint
    /// denominator and markers match what the scorer sees.
    /// </summary>
    public static BoardFloorplanCostContext Build(
        BoardDesign design,
        IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks,
        TorlaVo.Core.Model.Board placedC0,
        IReadOnlyDictionary<string, (long Width, long Height)> extentByRef,
        long partMarginNm)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(placedC0);
        ArgumentNullException.ThrowIfNull(extentByRef);

        // ToDictionary throws on a duplicate instance name, so instance names must be unique.
        // Despite the name, this map is used for lookup, not for ordering.
        var blocksSorted = blocks
            .ToDictionary(b => b.Instance, b => b.Parts, StringComparer.Ordinal);

        // Block envelope areas (the B-gate Blockage footprint arithmetic).
        var blockAreaByInstance = blocks.ToDictionary(
            b => b.Instance,
            b => BoardRegionGridGeometry.BlockAreaNm2(b.Parts, extentByRef, partMarginNm),
            StringComparer.Ordinal);
        // This sum also sizes the fallback canvas, so it must be computed before BuildCanvas runs.
        var allBlocksArea = blockAreaByInstance.Values.Sum();

        // Canvas: layout-derived outline box. Falls back to a square sized
        // to the content area when the C0 board has no outline (minimal
        // floorplan / test scaffolds).
        BoardRegionGridGeometry.GridBox canvas = BuildCanvas(placedC0, allBlocksArea);

        // Nets: signal nets spanning 2+ block instances, ordered by name.
        var weightedNets = BuildWeightedNets(blocks);

        // Crystal-driver pairs: crystal parts ↔ their nearest IC block.
        var crystalDriverPairs = BuildCrystalDriverPairs(blocks, blocksSorted);

        // Decap-owner pairs: decoupling-cap blocks ↔ owner IC blocks.
        var decapOwnerPairs = BuildDecapOwnerPairs(design, blocks);

        // Connector facts: owner block + mate blocks.
        var (connectorRefDesInOrder, connectorOwnerBlock, connectorMateBlocks) =
            BuildConnectorFacts(design, blocks);

        // Centerpiece preferences.
        var centerpiecePreferences = BuildCenterpiecePreferences(
            design, blocks, blocksSorted, placedC0);

        return new BoardFloorplanCostContext(
            blocks, extentByRef, partMarginNm, canvas, blockAreaByInstance,
            allBlocksArea, weightedNets, crystalDriverPairs, decapOwnerPairs,
            connectorRefDesInOrder, connectorOwnerBlock, connectorMateBlocks,
            centerpiecePreferences);
    }

    // ── Canvas ───────────────────────────────────────────────────────────

    private static BoardRegionGridGeometry.GridBox BuildCanvas(
        TorlaVo.Core.Model.Board placedC0,
        double allBlocksContentAreaNm2)
    {
        var outlineShapes = placedC0.Shapes.Where(s => s.Layer == LayerId.EdgeCuts).ToList();
        if (outlineShapes.Count == 0)
        {
            // No outline (minimal floorplan / test scaffold) — square canvas
            // sized to the content area.
            var side = Math.Max((long)Math.Sqrt(allBlocksContentAreaNm2), 1);
            return new BoardRegionGridGeometry.GridBox(0, 0, side, side);
        }

        // The box spans only segment endpoints. Arcs that bulge past their endpoints are not
        // included in it.
        var boardMinX = outlineShapes.SelectMany(s => new[] { s.AbsoluteStart.X, s.AbsoluteEnd.X }).Min();
        var boardMaxX = outlineShapes.SelectMany(s => new[] { s.AbsoluteStart.X, s.AbsoluteEnd.X }).Max();
        var boardMinY = outlineShapes.SelectMany(s => new[] { s.AbsoluteStart.Y, s.AbsoluteEnd.Y }).Min();
        var boardMaxY = outlineShapes.SelectMany(s => new[] { s.AbsoluteStart.Y, s.AbsoluteEnd.Y }).Max();

        // Width and height are clamped to at least 1 so a degenerate outline, such as a single
        // line or point, still yields a usable box.
        return new BoardRegionGridGeometry.GridBox(
            boardMinX,
            boardMinY,
            Math.Max(boardMaxX - boardMinX, 1),
            Math.Max(boardMaxY - boardMinY, 1));
    }

    // ── Net weights ──────────────────────────────────────────────────────

    private static List<NetWeight> BuildWeightedNets(
        IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks)
    {
        var pinCount = new Dictionary<string, int>(StringComparer.Ordinal);
        var nodes = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        foreach (var (instance, parts) in blocks)
        {
            foreach (var part in parts)
                foreach (var netName in part.PinNets.Values)
                {
                    if (!LayoutNets.IsSignal(netName)) continue;
                    // Counts every pin, so one part with two pins on a net adds 2.
                    pinCount[netName] = pinCount.GetValueOrDefault(netName) + 1;
                    if (!nodes.TryGetValue(netName, out var set))
                    {
                        set = new HashSet<string>(StringComparer.Ordinal);
                        nodes[netName] = set;
                    }
                    set.Add(instance);
                }
        }

        // Nets touching a single block are dropped because they cannot pull blocks together. The
        // weight is the total signal pin count across all blocks. Example: 3 pins in A and 1 in B
        // give 4 with nodes [A, B].
        return nodes
            .Where(kv => kv.Value.Count >= 2)
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new NetWeight(kv.Key, pinCount[kv.Key], kv.Value.OrderBy(x => x, StringComparer.Ordinal).ToList()))
            .ToList();
    }

    // ── Crystal-driver pairs ─────────────────────────────────────────────

    private static bool IsIcRefDes(string refDes) =>
        refDes.Length >= 2 && refDes[0] == 'U' && char.IsAsciiDigit(refDes[1]);

    private static List<BlockAdjacencyPair> BuildCrystalDriverPairs(
        IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks,
        Dictionary<string, IReadOnlyList<DesignPart>> byInstance)
    {
        var crystalInstances = blocks
            .Where(b => b.Parts.Any(p => CrystalNearDriverRule.IsCrystalIdentity(p.RefDes, p.FootprintLibId)))
            .Select(b => b.Instance)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();

        var pairs = new List<BlockAdjacencyPair>();
        foreach (var crystalInst in crystalInstances)
        {
            var crystalNets = new HashSet<string>(
                byInstance[crystalInst].SelectMany(p => p.PinNets.Values)
                    .Where(LayoutNets.IsSignal),
                StringComparer.Ordinal);
            // A crystal block with no signal nets can share nothing, so it gets no pair rather
            // than an arbitrary one.
            if (crystalNets.Count == 0) continue;

            string? bestDriver = null;
            var bestCount = 0;
            foreach (var (instance, parts) in blocks)
            {
                if (instance.Equals(crystalInst, StringComparison.Ordinal)) continue;
                // Only blocks holding a part whose ref-des is 'U' plus a digit count as drivers. A
                // crystal net shared only with passive blocks yields no pair.
                if (!parts.Any(p => IsIcRefDes(p.RefDes))) continue;
                var shared = parts.SelectMany(p => p.PinNets.Values)
                    .Where(crystalNets.Contains)
                    .Distinct(StringComparer.Ordinal)
                    .Count();
                // Zero shared nets means this IC block is not linked to the crystal at all. It
                // must not become the driver just because bestCount starts at zero.
                if (shared <= 0) continue;
                // Ties in shared-net count go to the ordinally smaller instance name, so the pick
                // does not depend on block order. On the first hit bestDriver is null, but shared
                // > 0 = bestCount already wins, so the null compare only matters on a later tie.
                if (shared > bestCount || (shared == bestCount && string.CompareOrdinal(instance, bestDriver) < 0))
                {
                    bestCount = shared;
                    bestDriver = instance;
                }
            }
            if (bestDriver is not null)
                pairs.Add(new BlockAdjacencyPair(crystalInst, bestDriver));
        }
        return pairs;
    }

    // ── Decap-owner pairs ────────────────────────────────────────────────

    private static List<BlockAdjacencyPair> BuildDecapOwnerPairs(
        BoardDesign design,
        IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks)
    {
        // ToDictionary throws if one ref-des appears in two blocks. Each part must belong to
        // exactly one block.
        var refDesToInstance = blocks
            .SelectMany(block => block.Parts.Select(part => new { part.RefDes, block.Instance }))
            .ToDictionary(x => x.RefDes, x => x.Instance, StringComparer.Ordinal);
        var ownership = DecouplingCapOwnership.Resolve(design.Parts);

        var pairs = new List<BlockAdjacencyPair>();
        foreach (var owned in ownership.Capacitors)
        {
            if (!owned.IsResolved) continue;
            var ownerRefDes = owned.OwnerRefDes;
            if (ownerRefDes is null) continue;
            // Caps or owners outside the supplied blocks are skipped, so every pair names two
            // blocks of this placement.
            if (!refDesToInstance.TryGetValue(owned.CapacitorRefDes, out var capInst)) continue;
            if (!refDesToInstance.TryGetValue(ownerRefDes, out var ownerInst)) continue;
            // A cap in the same block as its owner adds no inter-block pull, so only cross-block
            // pairs are kept.
            if (capInst.Equals(ownerInst, StringComparison.Ordinal)) continue;
            pairs.Add(new BlockAdjacencyPair(capInst, ownerInst));
        }
        return pairs;
    }

    // ── Connector facts ──────────────────────────────────────────────────

    private static (List<string> ConnectorRefDesInOrder,
        Dictionary<string, string> ConnectorOwnerBlock,
        Dictionary<string, IReadOnlySet<string>> ConnectorMateBlocks)
        BuildConnectorFacts(
            BoardDesign design,
            IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks)
    {
        var connectorRefDesInOrder = design.Parts
            .Where(BoardGenerator.IsConnectorPart)
            .Select(p => p.RefDes)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();

        var connectorOwnerBlock = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (instance, parts) in blocks)
        foreach (var part in parts.Where(BoardGenerator.IsConnectorPart))
            connectorOwnerBlock[part.RefDes] = instance;

        var partsByRef = design.Parts.ToDictionary(p => p.RefDes, StringComparer.Ordinal);
        var connectorMateBlocks = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
        foreach (var cn in connectorRefDesInOrder)
        {
            // Connectors in the design but in no supplied block are skipped, so
            // ConnectorMateBlocks covers only placed connectors while ConnectorRefDesInOrder still
            // lists every connector.
            if (!connectorOwnerBlock.TryGetValue(cn, out var ownerInst)) continue;
            if (!partsByRef.TryGetValue(cn, out var part)) continue;
            var nets = new HashSet<string>(part.PinNets.Values.Where(LayoutNets.IsSignal), StringComparer.Ordinal);
            var mates = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (instance, parts) in blocks)
            {
                if (instance.Equals(ownerInst, StringComparison.Ordinal)) continue;
                // Any pin of any part on one of the connector's signal nets makes that block a
                // mate. The owner block is excluded even if it shares nets.
                if (parts.Any(p => p.PinNets.Values.Any(nets.Contains)))
                    mates.Add(instance);
            }
            // A connector with no signal nets or no partners still gets an entry, an empty set, so
            // lookups for placed connectors always succeed.
            connectorMateBlocks[cn] = mates;
        }

        return (connectorRefDesInOrder, connectorOwnerBlock, connectorMateBlocks);
    }

    // ── Centerpiece preferences ──────────────────────────────────────────

    /// <summary>
    /// Classify a pad offset (from the centerpiece centroid) to its nearest
    /// board wall. Picks the axis with the larger absolute displacement.
    /// </summary>
    private static BoardEdge ClassifyWall(double dx, double dy) =>
        Math.Abs(dx) >= Math.Abs(dy)
            ? (dx >= 0 ? BoardEdge.East : BoardEdge.West)
            : (dy >= 0 ? BoardEdge.South : BoardEdge.North);

    private static List<CenterpiecePreference> BuildCenterpiecePreferences(
        BoardDesign design,
        IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks,
        Dictionary<string, IReadOnlyList<DesignPart>> byInstance,
        TorlaVo.Core.Model.Board placedC0)
    {
        // Returning early skips building the footprint map when no centerpieces are declared.
        if (design.CenterpieceBlockInstances.Count == 0)
            return [];

        var footprintsByRef = placedC0.Footprints.ToDictionary(f => f.Reference, StringComparer.Ordinal);
        var prefs = new List<CenterpiecePreference>();

        // Sorting by instance name keeps the order of the preference list deterministic, whatever
        // order the design's set returns.
        foreach (var cpInst in design.CenterpieceBlockInstances.OrderBy(x => x, StringComparer.Ordinal))
        {
            // Centerpieces named in the design but absent from this placement are ignored.
            if (!byInstance.TryGetValue(cpInst, out var cpParts)) continue;

            // Parts with no placed footprint on the C0 board are dropped from the centroid rather
            // than counted at the origin.
            var cpFootprints = cpParts
                .Select(p => p.RefDes)
                .Where(footprintsByRef.ContainsKey)
                .Select(r => footprintsByRef[r])
                .ToList();
            // A centerpiece with nothing placed has no centroid, so it contributes no preferences.
            if (cpFootprints.Count == 0) continue;

            var centroidX = cpFootprints.Average(f => f.Position.X);
            var centroidY = cpFootprints.Average(f => f.Position.Y);
            var wallAnchors = WallAnchorPoints(cpFootprints, centroidX, centroidY);
            // With no pads, no wall can be anchored, so the centerpiece is skipped.
            if (wallAnchors.Count == 0) continue;

            foreach (var (instance, parts) in blocks)
            {
                if (instance.Equals(cpInst, StringComparison.Ordinal)) continue;
                var otherFootprints = parts
                    .Select(p => p.RefDes)
                    .Where(footprintsByRef.ContainsKey)
                    .Select(r => footprintsByRef[r])
                    .ToList();
                // A block with no placed footprints has no position to compare, so it gets no wall
                // preference. It is neither defaulted nor given an arbitrary one.
                if (otherFootprints.Count == 0) continue;

                var otherX = otherFootprints.Average(f => f.Position.X);
                var otherY = otherFootprints.Average(f => f.Position.Y);
                // Ties in distance go to the lower BoardEdge value, keeping the chosen wall stable
                // across runs.
                var wall = NearestWall(wallAnchors, otherX, otherY);

                prefs.Add(new CenterpiecePreference(cpInst, instance, wall));
            }
        }

        return prefs;
    }

    /// <summary>
    /// The mean absolute pad position per wall side of a centerpiece.
    /// Cheap (one pass over the centerpiece's pads).
    /// </summary>
    private static Dictionary<BoardEdge, (double X, double Y)> WallAnchorPoints(
        IReadOnlyList<TorlaVo.Core.Model.Footprint> cpFootprints,
        double centroidX,
        double centroidY)
    {
        var sumX = new Dictionary<BoardEdge, double>();
        var sumY = new Dictionary<BoardEdge, double>();
        var count = new Dictionary<BoardEdge, int>();

        var padPositions = cpFootprints.SelectMany(fp => fp.Pads)
            .Select(pad =>
            {
                var dx = (double)pad.AbsolutePosition.X - centroidX;
                var dy = (double)pad.AbsolutePosition.Y - centroidY;
                // Sides come from each pad's offset to the footprint-position centroid, but the
                // anchor averages absolute pad positions. Example: pads at x = 10 and 14 east of a
                // centroid at 0 give an East anchor at x = 12.
                return (Wall: ClassifyWall(dx, dy), AbsX: pad.AbsolutePosition.X, AbsY: pad.AbsolutePosition.Y);
            });

        foreach (var (wall, absX, absY) in padPositions)
        {
            sumX[wall] = sumX.GetValueOrDefault(wall) + absX;
            sumY[wall] = sumY.GetValueOrDefault(wall) + absY;
            count[wall] = count.GetValueOrDefault(wall) + 1;
        }

        // Only sides that received at least one pad appear, so count[w] is never zero here. A
        // centerpiece with no pads yields an empty map and is skipped by the caller.
        return count.Keys.ToDictionary(w => w, w => (sumX[w] / count[w], sumY[w] / count[w]));
    }

    /// <summary>Nearest wall anchor among a centerpiece's populated sides (ascending squared Euclidean distance).</summary>
    private static BoardEdge NearestWall(
        IReadOnlyDictionary<BoardEdge, (double X, double Y)> wallAnchors,
        double ox,
        double oy) =>
        wallAnchors
            .Select(kv => (Wall: kv.Key, Dist2: (kv.Value.X - ox) * (kv.Value.X - ox) + (kv.Value.Y - oy) * (kv.Value.Y - oy)))
            .OrderBy(t => t.Dist2)
            .ThenBy(t => (int)t.Wall)
            .First().Wall;
}
