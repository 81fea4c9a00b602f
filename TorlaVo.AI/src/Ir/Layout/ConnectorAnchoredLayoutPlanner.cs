using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.AI.Ir.Layout.Engine.Strategies;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Deterministic schematic planner from compiled IR.
/// </summary>
public sealed partial class ConnectorAnchoredLayoutPlanner
{
    /// <summary>
    /// Every spacing below is a multiple of this grid, so derived coordinates stay on grid except
    /// LabelReadableGapIu and the margin tolerances.
    /// </summary>
    private const long Grid = 25_400L;
    // Signal connectors sit on the LEFT as a single column.
    private const long HeaderColumnX = Grid * 14; // 355600
    private const long HeaderTopY = Grid * 8; // 203200
    private const long HeaderGapY = Grid * 6; // 152400
    // Minimum clear vertical gap between two header taps.
    internal const long HeaderMinClearGapY = Grid * 4; // 101600
    private const long LaneGap = Grid; // 25400
    // Every power part gets its OWN column off the board edge: shared
    // rails no longer funnel into one column, and the column-edge
    // stubs no longer stack into a crosshatch pile.
    private const long PowerColumnGap = Grid * 6; // 152400
    private const long PowerStubLen = Grid * 2;   // 50800
    private const long PowerRowGap = Grid * 3;    // 76200
    private const long HeaderLabelStubLen = Grid * 2; // 50800, anchor to label
    /// <summary>
    /// Width target: 98 × 25400 = 2,489,200.
    /// </summary>
    private const long SynthesizedRowWidthTargetIu = Grid * 98;
    /// <summary>
    /// Gap between synthesized rows: 8 × 25400 = 203,200.
    /// </summary>
    private const long SynthesizedRowGap = Grid * 8;
    // Reach of the power glyph: far enough that a stub-aligned label
    // clears the symbol outline.
    private const long PowerGlyphReach = Grid * 4;
    // Readable clearance between a stub label's end and the glyph or
    // pin it annotates.
    private const long LabelReadableGapIu = 3810;
    // Upper bound on the feed-label stagger search: an enumeration
    // over an index, never a walk whose cost is bounded by a layout
    // quantity.
    private const int MaxFeedLabelStagger = 200;
    // The owned-label rescue's escape budget, in rows.
    private const int MaxOwnedLabelEscapeRows = 4;
    // Small per-device allowance so intentional route clearance does
    // not wrongly abort a fan that grazes a peripheral body.
    private const long PowerBodyGrazeMarginIu = 2000;
    // A straight fan run may never pass within a foreign pin's
    // length: landing EXACTLY on the foreign pin reads as a real
    // connection. The tolerance covers rounded detour x's.
    private const long ForeignPinCrossTolerance = 100;
    // The multiplexer lane column band budget: a group that would
    // widen the band past it packs two lanes per column instead.
    private const long LaneColumnBudget = Grid * 72;
    // Corridor fan pitch: the x stride of every corridor-column stub
    // and the y stride of consecutive label rows in a stagger column.
    private const long FanPitch = Grid / 2;
    // A label's readable width is one LabelCharWidth per glyph.
    private const long LabelCharWidth = Grid / 2;
    /// <summary>
    /// 4 × 25400 = 101,600 on each side.
    /// </summary>
    private const long BlockSideMargin = Grid * 4; // each block clears its box's side walls
    /// <summary>
    /// 8 × 25400 = 203,200.
    /// </summary>
    private const long ApproachGap = Grid * 8; // a part's pads clear its ink band
    private readonly IPinGeometry _geom;
    private readonly TorlaVo.AI.Ir.Intent.ReconciledIntent _intent;
    private readonly SchematicConnectorFeedPresentation _feedPresentation;
    private readonly TorlaVo.AI.Ir.Layout.Engine.BlockLayoutEngine _laneEngine;
    private readonly TorlaVo.AI.Ir.Layout.Engine.BlockLayoutEngine _powerEngine;
    private readonly TorlaVo.AI.Ir.Layout.Engine.BlockLayoutEngine _synthesizedPowerEngine;
    private readonly TorlaVo.AI.Ir.Layout.Engine.BlockLayoutEngine _channelEngine;
    private readonly TorlaVo.AI.Ir.Layout.Engine.BlockLayoutEngine _crystalChannelEngine;
    // Six or more isomorphic channel blocks form a channel grid.
    internal const int ChannelGroupColumnMin = 6;
    // At most four channel blocks share one column.
    internal const int ChannelLanesPerColumn = 4;
    // A channel group spreads over at most three columns.
    internal const int MaxChannelColumns = 3;
    /// <summary>
    /// Set while a trial layout runs, so scoring passes can be told apart from the final plan.
    /// </summary>
    private bool _trialRun;
    /// <summary>
    /// The bound on rendered channel-label stub-chain depth.
    /// </summary>
    private const int MaxStubSearchSteps = 8;
    public ConnectorAnchoredLayoutPlanner(IPinGeometry geom) : this(geom, SchematicCompiler.CaptureIntent(), SchematicConnectorFeedPresentation.ByWiringMode)
    {
    }
    internal ConnectorAnchoredLayoutPlanner(IPinGeometry geom, TorlaVo.AI.Ir.Intent.ReconciledIntent intent, SchematicConnectorFeedPresentation feedPresentation = SchematicConnectorFeedPresentation.ByWiringMode)
    {
        // The geometry provider is mandatory, and a null one fails at construction instead of
        // during planning.
        _geom = geom ?? throw new ArgumentNullException(nameof(geom));
        // A cast integer outside the enum's defined values is rejected here rather than reaching
        // layout.
        if (!Enum.IsDefined(feedPresentation))
        {
            throw new ArgumentOutOfRangeException(nameof(feedPresentation));
        }
        _feedPresentation = feedPresentation;
        // A null intent stays null. Otherwise the planner holds the snapshot's value instead of
        // the caller's instance.
        _intent = intent is null ? null : new ReconciledIntentSnapshot(intent).Value;

        // Each engine's list ends with s_wireBlockGeneral, so a block no other strategy takes
        // still has a placement.
        _laneEngine = new TorlaVo.AI.Ir.Layout.Engine.BlockLayoutEngine(new System.Collections.Generic.List<TorlaVo.AI.Ir.Layout.Engine.IBlockLayoutStrategy>
        {
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.ButtonChainStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.RelayDriverStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.Rs485Strategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.TransistorDriverStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.McuDecouplingStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.McuModuleStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.ParallelShuntStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.ChainBuilderStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.DenseIcStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.PassiveHubStrategy(),
            s_busPullUp,
            // The terminal fallback behind every structure strategy.
            s_wireBlockGeneral,
        });
        // The power engine shares the MCU and dense-IC strategies with the lane engine and adds
        // converter, LDO and test-point strategies.
        _powerEngine = new TorlaVo.AI.Ir.Layout.Engine.BlockLayoutEngine(new System.Collections.Generic.List<TorlaVo.AI.Ir.Layout.Engine.IBlockLayoutStrategy>
        {
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.McuDecouplingStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.McuModuleStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.SwitchingConverterStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.LdoDecouplingStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.TestPointRowStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.DenseIcStrategy(),
            s_wireBlockGeneral,
        });
        // The synthesized power engine is the power engine's list without the LDO and dense-IC
        // strategies.
        _synthesizedPowerEngine = new TorlaVo.AI.Ir.Layout.Engine.BlockLayoutEngine(new System.Collections.Generic.List<TorlaVo.AI.Ir.Layout.Engine.IBlockLayoutStrategy>
        {
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.McuDecouplingStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.McuModuleStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.SwitchingConverterStrategy(),
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.TestPointRowStrategy(),
            s_wireBlockGeneral,
        });
        // Channel blocks are placed by the general wire-block strategy alone.
        _channelEngine = new TorlaVo.AI.Ir.Layout.Engine.BlockLayoutEngine(new System.Collections.Generic.List<TorlaVo.AI.Ir.Layout.Engine.IBlockLayoutStrategy>
        {
            s_wireBlockGeneral,
        });
        // The oscillator lane.
        _crystalChannelEngine = new TorlaVo.AI.Ir.Layout.Engine.BlockLayoutEngine(new System.Collections.Generic.List<TorlaVo.AI.Ir.Layout.Engine.IBlockLayoutStrategy>
        {
            new TorlaVo.AI.Ir.Layout.Engine.Strategies.CrystalOscillatorStrategy(),
            s_wireBlockGeneral,
        });
    }
    /// <summary>
    /// Reorder the block list into channel-grid order: every set of at
    /// least <see cref="ChannelGroupColumnMin"/> blocks sharing one
    /// <see cref="TorlaVo.AI.Ir.Intent.ChannelIsomorphism.Signature"/>
    /// is emitted together, in natural instance order, where its first
    /// member stood, spread over at most <see cref="MaxChannelColumns"/>
    /// columns of up to <see cref="ChannelLanesPerColumn"/> blocks.
    /// Grouped blocks get their column index; all others get null.
    /// </summary>
    internal static System.ValueTuple<System.Collections.Generic.List<ConnectorAnchoredLayoutPlanner.FunctionalBlock>, System.Collections.Generic.List<System.Nullable<int>>> OrderChannelGroups(System.Collections.Generic.List<ConnectorAnchoredLayoutPlanner.FunctionalBlock> ordered, ConnectorAnchoredLayoutPlanner.ChannelFillOrder fill = ConnectorAnchoredLayoutPlanner.ChannelFillOrder.ByColumn)
    {
        // An empty list yields two empty lists. Signatures are computed once per slot, so index i
        // in signatures always matches ordered[i].
        System.ArgumentNullException.ThrowIfNull(ordered);
        // Signature once per slot.
        System.Collections.Generic.List<string> signatures = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(ordered, (ConnectorAnchoredLayoutPlanner.FunctionalBlock b) => TorlaVo.AI.Ir.Intent.ChannelIsomorphism.Signature(b.Parts)));
        // THE grouping predicate: at least ChannelGroupColumnMin
        // blocks with one signature may fill a channel-grid column.
        // Counted over the WHOLE ordered list, not consecutive
        // occurrences.
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ConnectorAnchoredLayoutPlanner.FunctionalBlock>> groupRunBySignature = System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.Where(System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Select(ordered, (ConnectorAnchoredLayoutPlanner.FunctionalBlock b, int i) => new System.ValueTuple<ConnectorAnchoredLayoutPlanner.FunctionalBlock, string>(b, signatures[i])), (System.ValueTuple<ConnectorAnchoredLayoutPlanner.FunctionalBlock, string> x) => x.Item2, System.StringComparer.Ordinal), (System.Linq.IGrouping<string, System.ValueTuple<ConnectorAnchoredLayoutPlanner.FunctionalBlock, string>> g) => System.Linq.Enumerable.Count(g) >= ChannelGroupColumnMin), (System.Linq.IGrouping<string, System.ValueTuple<ConnectorAnchoredLayoutPlanner.FunctionalBlock, string>> g) => g.Key, (System.Linq.IGrouping<string, System.ValueTuple<ConnectorAnchoredLayoutPlanner.FunctionalBlock, string>> g) => System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(g, (System.ValueTuple<ConnectorAnchoredLayoutPlanner.FunctionalBlock, string> x) => x.Item1), (ConnectorAnchoredLayoutPlanner.FunctionalBlock b) => b.Instance, NaturalOrder)), System.StringComparer.Ordinal);
        // Both lists are filled in lockstep, one column entry per emitted block.
        System.Collections.Generic.List<ConnectorAnchoredLayoutPlanner.FunctionalBlock> result = new System.Collections.Generic.List<ConnectorAnchoredLayoutPlanner.FunctionalBlock>(ordered.Count);
        System.Collections.Generic.List<int?> columns = new System.Collections.Generic.List<int?>(ordered.Count);
        // This holds the signatures already emitted as a group, using ordinal comparison like the
        // grouping dictionary.
        System.Collections.Generic.HashSet<string> grouped = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        for (int i = 0; i < ordered.Count; i++)
        {
            // A block whose signature has fewer than ChannelGroupColumnMin occurrences keeps its
            // own position and gets a null column.
            if (!groupRunBySignature.TryGetValue(signatures[i], out System.Collections.Generic.List<ConnectorAnchoredLayoutPlanner.FunctionalBlock> members))
            {
                result.Add(ordered[i]);
                columns.Add((int?)default);
            }
            else if (grouped.Add(signatures[i]))
            {
                // Columns are the ceiling of members over ChannelLanesPerColumn, capped at
                // MaxChannelColumns. Examples: 6 members need 2 columns; 13 or more need more than
                // 3 and are capped at 3.
                int columnsNeeded = Math.Min(ConnectorAnchoredLayoutPlanner.MaxChannelColumns, (members.Count + ChannelLanesPerColumn - 1) / ChannelLanesPerColumn);
                // Members are then spread evenly over those columns, so a column can hold more
                // than ChannelLanesPerColumn once the cap bites. Examples: 6 members give 3 per
                // column; 14 members give 3 columns of up to 5.
                int perColumn = (members.Count + columnsNeeded - 1) / columnsNeeded;
                for (int m = 0; m < members.Count; m++)
                {
                    result.Add(members[m]);
                    // ByColumn: member m lands in column m / perColumn,
                    // filling each column before the next. ByRow: members
                    // sweep every column at one row before the next row.
                    columns.Add(fill == ConnectorAnchoredLayoutPlanner.ChannelFillOrder.ByRow ? m % columnsNeeded : m / perColumn);
                }
            }
        }
        return System.ValueTuple.Create(result, columns);
    }
    private static int ColumnOf(Lane lane, System.Nullable<int> hint)
    {
        // With a column hint the lane's column is used as is. Without one it is clamped to at most
        // 1.
        if (hint.HasValue)
        {
            return lane.Column;
        }
        return Math.Min(lane.Column, 1);
    }
    /// <summary>
    /// Split a trailing digit run off <paramref name="s"/>: the prefix,
    /// the number, and whether a number was found.
    /// </summary>
    private static System.ValueTuple<string, long, bool> SplitTrailingNumber(string s)
    {
        int length = s.Length;
        int digitStart = length;
        // Only ASCII digits count, which matches what the invariant-culture parse below accepts.
        while (digitStart > 0 && char.IsAsciiDigit(s[digitStart - 1]))
        {
            digitStart--;
        }
        // An empty digit run returns the whole string, 0 and false. At most the first 18 digits
        // are parsed so the value always fits in a long. A longer run still leaves the full digit
        // run out of the prefix. NumberStyles.None rejects signs and whitespace. Example: "R12"
        // gives ("R", 12, true).
        if (digitStart >= length || !long.TryParse(s.AsSpan(digitStart, Math.Min(length - digitStart, 18)), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long number))
        {
            return System.ValueTuple.Create(s, 0L, false);
        }
        return System.ValueTuple.Create(s.Substring(0, digitStart), number, true);
    }
    public SchematicLayoutPlan Plan(BoardDesign design)
    {
        System.ArgumentNullException.ThrowIfNull(design);
        // The fill order is settled before the final PlanCore call, so the emitted plan always
        // uses the order that scored best.
        return PlanCore(design, ChooseChannelFillOrder(design), false);
    }
    private ConnectorAnchoredLayoutPlanner.ChannelFillOrder ChooseChannelFillOrder(BoardDesign design)
    {
        // Only a connector-anchored board holding a channel group large
        // enough for the grid has a fill order to choose.
        bool hasChannelGroup = design.Parts.Exists((DesignPart p) => p.IsAnchorConnector)
            && System.Linq.Enumerable.Any(
                System.Linq.Enumerable.GroupBy(
                    System.Linq.Enumerable.GroupBy(
                        System.Linq.Enumerable.Where(design.Parts, (DesignPart p) => !string.IsNullOrEmpty(p.BlockInstance) && !p.IsAnchorConnector),
                        (DesignPart p) => p.BlockInstance,
                        System.StringComparer.Ordinal),
                    (System.Linq.IGrouping<string, DesignPart> g) => TorlaVo.AI.Ir.Intent.ChannelIsomorphism.Signature([.. g]),
                    System.StringComparer.Ordinal),
                (System.Linq.IGrouping<string, System.Linq.IGrouping<string, DesignPart>> g) => System.Linq.Enumerable.Count(g) >= ChannelGroupColumnMin);
        // With no anchor connector or no large enough group, the default ByColumn is returned
        // without running any trial layouts.
        if (!hasChannelGroup)
        {
            return ConnectorAnchoredLayoutPlanner.ChannelFillOrder.ByColumn;
        }
        // Trial layouts under each order: (unwired, crossings), lower wins.
        var trial = new FillOrderTrial { design = design };
        System.ValueTuple<int, int> byColumn = ScoreChannelFillOrder(ConnectorAnchoredLayoutPlanner.ChannelFillOrder.ByColumn, ref trial);
        System.ValueTuple<int, int> byRow = ScoreChannelFillOrder(ConnectorAnchoredLayoutPlanner.ChannelFillOrder.ByRow, ref trial);
        // The tuples compare unwired counts first and crossings only on a tie. A full tie keeps
        // ByColumn, because ByRow must be strictly lower to win.
        ConnectorAnchoredLayoutPlanner.ChannelFillOrder chosen = byRow.CompareTo(byColumn) < 0
            ? ConnectorAnchoredLayoutPlanner.ChannelFillOrder.ByRow
            : ConnectorAnchoredLayoutPlanner.ChannelFillOrder.ByColumn;
        s_log.Debug("Channel fill order {Chosen}: by column {ByColumn}, by row {ByRow} (unwired, crossings)", chosen, byColumn, byRow);
        // The observer fires only when a choice was actually scored, never on the early ByColumn
        // return.
        ChannelFillOrderObserverForTests.Value?.Invoke(new ConnectorAnchoredLayoutPlanner.ChannelFillOrderDecision(chosen, byColumn, byRow));
        return chosen;
    }
}
