using TorlaVo.AI.Agents.Layout;
using TorlaVo.AI.Ir.Export;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.AI.Ir.Layout.Engine.Strategies;
using TorlaVo.AI.Ir.Layout.Placement;
using TorlaVo.AI.Ir.Layout.Placement.Pricing;
using TorlaVo.AI.Ir.Layout.Wiring;
using TorlaVo.Core.Geometry;
using Serilog;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace TorlaVo.AI.Ir.Layout;

public sealed partial class ConnectorAnchoredLayoutPlanner {
    private static readonly ILogger s_log = Log.Logger.ForContext<ConnectorAnchoredLayoutPlanner>();

    /// <summary>
    /// AsyncLocal keeps each test's observer to its own async flow, so parallel tests do not see
    /// each other's callbacks.
    /// </summary>
    internal static readonly AsyncLocal<Action<WiredFeedLabelConsolidator.Result>?>
        WiredFeedConsolidationObserverForTests = new();

    internal static readonly AsyncLocal<Action<TorlaVo.AI.Ir.Layout.CostShaped.WirePriceLedger>?>
        CostShapedLedgerObserverForTests = new();

    private static readonly IReadOnlyDictionary<string, NetScope> s_noScopes =
        new Dictionary<string, NetScope>(StringComparer.Ordinal);

    private static readonly WireBlockGeneralStrategy s_wireBlockGeneral = new();

    private static readonly BusPullUpBetweenConnectorsStrategy s_busPullUp = new();

    /// <summary>
    /// Ordinal set, so strategy names must match this spelling and casing exactly.
    /// </summary>
    private static readonly HashSet<string> s_measuredReachStrategies = new(StringComparer.Ordinal) {
        "ButtonChain",
        "RelayDriver",
        "Rs485",
        "TransistorDriver",
        "McuModule",
        "SwitchingConverter",
        "LdoDecoupling",
        "TestPointRow",
        "BusPullUpBetweenConnectors",
    };

    /// <summary>
    /// Test hook observing which channel fill order was chosen, together with the
    /// scores of the column-first and row-first candidates.
    /// </summary>
    internal static readonly AsyncLocal<Action<ConnectorAnchoredLayoutPlanner.ChannelFillOrderDecision>?>
        ChannelFillOrderObserverForTests = new();

    /// <summary>
    /// Orders blocks for placement, preferring the reconciled intent's block order when
    /// it covers every realized block exactly and any extra ids are merged-away support
    /// sources; otherwise falls back to region ordering without row breaks.
    /// </summary>
    private (List<(string Instance, IReadOnlyList<DesignPart> Parts)> ordered, IReadOnlySet<string> rowBreaks, ReconciledIntent? chosenIntent)
        OrderBlocksForIntent(IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks) {
        if (_intent is { IsEmpty: false }) {
            var realized = new HashSet<string>(blocks.Select(b => b.Instance), StringComparer.Ordinal);
            var instanceOrder = _intent.BlockOrder.Where(realized.Contains).ToList();
            // The count check and the set check together reject an intent whose order names a
            // realized block twice or leaves one out.
            bool coversAll = instanceOrder.Count == blocks.Count
                && new HashSet<string>(instanceOrder, StringComparer.Ordinal).SetEquals(realized);
            // Ids the intent names but which were not realized are tolerated only when a support
            // ownership hint shows they were merged into an owner block; any other stray id
            // rejects the intent order.
            bool unknownHintsMergedAway = _intent.BlockOrder.All(id =>
                realized.Contains(id) || IsHintMergedAwaySource(id, _intent, blocks));
            if (coversAll && unknownHintsMergedAway) {
                var byInstance = blocks.ToDictionary(b => b.Instance, StringComparer.Ordinal);
                return (instanceOrder.Select(i => byInstance[i]).ToList(), _intent.RowBreakBefore, _intent);
            }
        }
        // Keyed by list reference, so this relies on the region ordering returning the same part
        // lists it was given; a list it built anew would fail the lookup.
        var byParts = blocks.ToDictionary(b => b.Parts, b => b.Instance);
        var packerOrdered = OrderBlocksByRegion(blocks.Select(b => b.Parts).ToList())
            .Select(p => (Instance: byParts[p], Parts: p))
            .ToList();
        // Region ordering carries no intent, so no rows are forced to break.
        return (packerOrdered, s_noRowBreaks, null);
    }

    /// <summary>
    /// Hint ids may intentionally target strip members merged behind their common
    /// owner. A hint pointing at an ordinary source block is a genuine mismatch.
    /// </summary>
    private static bool IsHintMergedAwaySource(
        string id,
        ReconciledIntent intent,
        IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks) =>
        intent.SupportOwnershipHints.Any(hint =>
            blocks.Any(b => b.Instance.Equals(hint.OwnerBlockId, StringComparison.Ordinal)
                && b.Parts.Any(p => p.RefDes.Equals(hint.SupportRef, StringComparison.Ordinal)
                    && p.BlockInstance.Equals(id, StringComparison.Ordinal))));

    /// <summary>
    /// A level-shift channel is recognised by shape alone: a transistor part with at
    /// least three connected pins.
    /// </summary>
    private static bool IsLevelShiftChannel(IReadOnlyList<DesignPart> block) =>
        block.Any(p => p.PinNets.Count >= 3 &&
                       p.SemanticSymbolLibId.StartsWith("Transistor", StringComparison.Ordinal));

    /// <summary>
    /// A block is a crystal cluster when any of its members is a crystal.
    /// </summary>
    private static bool IsCrystalCluster(IReadOnlyList<DesignPart> block) =>
        block.Any(IsCrystalPart);

    /// <summary>
    /// A crystal is identified by its semantic symbol library id.
    /// </summary>
    private static bool IsCrystalPart(DesignPart part) =>
        part.SemanticSymbolLibId.StartsWith("Device:Crystal", StringComparison.Ordinal);

    /// <summary>
    /// Derives the row gap for an intent that does not set one: each side of the gap
    /// reserves a base margin plus one grid step per character of the longest net name
    /// (with two spare steps), and a readable label gap separates the two sides.
    /// </summary>
    private static long SynthesizedRegionGap(IReadOnlyList<IReadOnlyList<DesignPart>> blocks) {
        // With no pin nets at all the longest length is taken as zero, so the gap still reserves
        // the base margins and the two spare steps.
        int longestNet = blocks
            .SelectMany(b => b)
            .SelectMany(p => p.PinNets.Values)
            .Select(n => n.Length)
            .DefaultIfEmpty(0)
            .Max();
        // Base margin plus one grid step per character of the longest net, with two spare steps; a
        // longest net of 8 characters gives 50800 + 10 * 12700 = 177800.
        long memberBoxEdge = 50800L + (longestNet + 2) * 12700L;
        // Both sides of the gap reserve a member box edge, and the readable label gap sits between
        // them; the sum is snapped to the layout grid.
        return LayoutGrid.SnapCoord(2 * memberBoxEdge + LabelReadableGapIu);
    }

    /// <summary>
    /// A bus pull-up block holds only parts with at most two connected pins, at least
    /// one of which ties a positive rail or ground to a bus net.
    /// </summary>
    private static bool IsBusPullUpBlock(IReadOnlyList<DesignPart> block,
                                         HashSet<string> busNets) =>
        block.All(p => p.PinNets.Count <= 2) &&
        block.Any(p => p.PinNets.Count == 2 &&
                       p.PinNets.Values.Any(n => LayoutNets.IsPositiveRail(n) || LayoutNets.IsGround(n)) &&
                       p.PinNets.Values.Any(busNets.Contains));

    /// <summary>
    /// Nets that appear in more than one block and may be joined by a name label.
    /// </summary>
    internal static HashSet<string> BlockSpanningSignalNets(
        IReadOnlyList<IReadOnlyList<DesignPart>> blocks)
    {
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        // Nets are made distinct within a block first, so a net used on many pins of one block
        // counts once and alone never qualifies as spanning.
        foreach (var block in blocks)
            foreach (var net in block.SelectMany(p => p.PinNets.Values).Distinct(StringComparer.Ordinal))
                occurrences[net] = occurrences.GetValueOrDefault(net) + 1;

        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (net, count) in occurrences)
            if (count > 1 && IsConnectByNameLabelEligible(net))
                result.Add(net);
        return result;
    }

    /// <summary>
    /// Natural order: leading prefix compared ordinally, then trailing number compared
    /// numerically. <c>R1 &lt; R2 &lt; R10</c>; bare prefix sorts first.
    /// </summary>
    private static readonly Comparer<string> NaturalOrder = Comparer<string>.Create((a, b) => {
        var (pa, na, ha) = SplitTrailingNumber(a);
        var (pb, nb, hb) = SplitTrailingNumber(b);
        int c = string.CompareOrdinal(pa, pb);
        // A bare prefix with an equal name part makes no numeric comparison, so the whole strings
        // are compared ordinally and "R" sorts before "R1".
        if (c != 0 || !ha || !hb) return c == 0 ? string.CompareOrdinal(a, b) : c;
        int d = na.CompareTo(nb);
        // Equal numbers with different text, such as "R01" and "R1", fall back to ordinal order so
        // the comparer never returns zero for distinct strings.
        return d != 0 ? d : string.CompareOrdinal(a, b);
    });

    /// <summary>
    /// Empty row-break set used when the block order does not come from an intent.
    /// </summary>
    private static readonly IReadOnlySet<string> s_noRowBreaks = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Dry-runs the plan with the given channel fill order and scores the resulting
    /// channel-group wiring; the trial flag is cleared afterwards.
    /// </summary>
    private (int, int) ScoreChannelFillOrder(
        ChannelFillOrder fill, ref FillOrderTrial state) {
        // The trial flag is set only for the length of the dry run; the finally block clears it
        // even when planning or scoring throws.
        _trialRun = true;
        try {
            return LocalClusterWirer.TrialChannelGroupWiring(
                PlanCore(state.design, fill, true), _geom);
        }
        finally { _trialRun = false; }
    }

    private static string? PhysicalOwnerInstance(string net, ref OwnerLookup lookup) {
        // A net that reaches a connector, has no IC pin owner, or has several owners gives no
        // physical owner.
        if (lookup.connectorNets.Contains(net) || !lookup.icPinInstancesByNet.TryGetValue(net, out var owners) ||
            owners.Count != 1) return null;
        return owners[0];
    }

    private static string? SupportOwnerInstance(DesignPart support, string ownerNet, string? oppositeNet, ref OwnerLookup lookup) {
        var physical = PhysicalOwnerInstance(ownerNet, ref lookup);
        // A semantic owner is considered only after a physical owner exists; when the semantic
        // lookup finds none, the physical owner is used.
        return physical is null
            ? null
            : SemanticOwnerInstance(support, ownerNet, oppositeNet, lookup.semanticDevicesByNet) ?? physical;
    }

    internal static string LowestRefDes(IReadOnlyList<DesignPart> block) =>
        block.Select(part => part.RefDes).Min(StringComparer.Ordinal)!;

    internal sealed record FunctionalBlock(
        string Instance, IReadOnlyList<DesignPart> Parts, Anchor Anchor);

    internal sealed record ChannelFillOrderDecision(
        TorlaVo.AI.Ir.Layout.ConnectorAnchoredLayoutPlanner.ChannelFillOrder Chosen,
        ValueTuple<int, int> ByColumn,
        ValueTuple<int, int> ByRow);

    private readonly partial record struct ForeignPinHit(
        string RefDes, string PinKey, string Net, Vector2L Position);
}
