using System.Diagnostics.CodeAnalysis;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout.Engine;

/// <summary>
/// Thrown when an eligible strategy abstains terminally, i.e. its candidate carries no fragment
/// and is marked as a terminal abstention. <see cref="BlockLayoutEngine" /> falls through to the
/// next strategy on an ordinary abstention; a terminal one stops the ordered pass here.
/// </summary>
public sealed class BlockLayoutAbstentionException : InvalidOperationException
{
    public BlockLayoutAbstentionException(string strategyId, FragmentFallbackReason reason)
        : base($"Block-layout strategy '{strategyId}' abstained: {reason}.")
    {
        StrategyId = strategyId;
        Reason = reason;
    }

    public string StrategyId { get; }

    public FragmentFallbackReason Reason { get; }
}

/// <summary>
/// Engine-owned strategy selector and merger. Two public entry points over one ordered pass:
/// <list type="bullet">
///   <item><description><see cref="LayBlock" /> — walks the <b>caller-supplied ordered snapshot</b>
///         of strategy implementations (the caller, not the engine, owns that list), calls
///         <see cref="IBlockLayoutStrategy.Build" /> on each <see cref="IBlockLayoutStrategy.CanHandle" />-eligible
///         one in order, and returns the first produced fragment. Throws
///         <see cref="InvalidOperationException" /> if no strategy produces one.</description></item>
///   <item><description><see cref="TryLayBlock" /> — same ordered walk, but surfaces "no strategy
///         could" as a clean <c>false</c> return instead of an exception, and exposes the chosen
///         fragment directly.</description></item>
/// </list>
/// Both entry points throw <see cref="BlockLayoutAbstentionException" /> when an eligible strategy
/// abstains terminally. Merging (<see cref="Merge" />) is independent of which entry point produced
/// the fragment — both reach a validated <see cref="LayoutFragment" /> the same way.
/// </summary>
public sealed class BlockLayoutEngine
{
    private readonly IReadOnlyList<IBlockLayoutStrategy> _orderedStrategies;

    /// <summary>
    /// <paramref name="orderedStrategies" /> is the caller's <b>snapshot</b> — the engine walks it
    /// shallowly and never re-reads a mutable registry; swapping implementations or reordering is a
    /// caller decision made between builds, not mid-pass.
    /// </summary>
    public BlockLayoutEngine(IReadOnlyList<IBlockLayoutStrategy> orderedStrategies)
    {
        ArgumentNullException.ThrowIfNull(orderedStrategies);
        // The list is kept by reference, not copied, so the caller must not change it during a
        // pass.
        _orderedStrategies = orderedStrategies;
    }

    /// <summary>
    /// Lay one block via the first strategy that reports eligibility and produces a fragment.
    /// Throws <see cref="InvalidOperationException" /> if no strategy in the ordered list
    /// could finish (<see cref="TryLayBlock" /> surfaces that without an exception).
    /// </summary>
    public LayoutFragment LayBlock(BlockLayoutContext ctx)
    {
        if (TryLayBlock(ctx, out LayoutFragment? fragment))
        {
            return fragment;
        }

        throw new InvalidOperationException(
            "No registered block-layout strategy could lay the block; the ordered strategy list " +
            "needs a fallback.");
    }

    /// <summary>
    /// Try each <see cref="IBlockLayoutStrategy.CanHandle" />-eligible strategy in order until one
    /// produces a fragment. Returns <c>false</c> when every eligible strategy abstains without
    /// producing one; a terminal abstention throws <see cref="BlockLayoutAbstentionException" />.
    /// </summary>
    public bool TryLayBlock(BlockLayoutContext ctx, [NotNullWhen(true)] out LayoutFragment? fragment)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Order is priority: the first eligible strategy that produces a fragment wins and later
        // ones are never called.
        foreach (IBlockLayoutStrategy strategy in _orderedStrategies)
        {
            if (!strategy.CanHandle(ctx))
            {
                continue;
            }

            BlockLayoutCandidate candidate = strategy.Build(ctx);
            if (candidate.Fragment is { } produced)
            {
                // Validation runs before the fragment is returned, so both LayBlock and
                // TryLayBlock hand out only checked fragments and a bad one throws instead of
                // falling through to the next strategy.
                ValidateFragment(produced);
                fragment = produced;
                return true;
            }

            // A candidate without a fragment and without the terminal mark falls through, which is
            // what lets a fallback strategy later in the list still finish the block.
            if (candidate.IsTerminalAbstention)
            {
                // A terminal abstention stops the ordered pass here; a later strategy cannot
                // quietly absorb the miss.
                throw new BlockLayoutAbstentionException(
                    strategy.Id,
                    candidate.Reason ?? FragmentFallbackReason.UnsupportedGeometry);
            }

            // Otherwise move on to the next strategy in the ordered snapshot.
        }

        // Reached when the list is empty or every strategy was ineligible or abstained without the
        // terminal mark.
        fragment = null;
        return false;
    }

    // -- Merge ------------------------------------------------------------------

    /// <summary>
    /// Merge a validated <paramref name="fragment" /> into <paramref name="target" /> using the
    /// caller's already-allocated band — the engine never computes the band itself.
    /// </summary>
    /// <param name="target">
    /// The plan the fragment's elements are appended to. Because <see cref="LayoutFragment.Scratch" />
    /// is a fully independent <see cref="SchematicLayoutPlan" />, several blocks can each be laid into
    /// their own scratch and then folded into the same target.
    /// </param>
    /// <param name="fragment">
    /// The block result. Its <see cref="LayoutFragment.BuildLaneY" /> is read from the fragment
    /// itself, not passed separately; the merge translates the fragment vertically by
    /// <paramref name="allocatedCenterY" /> minus <c>fragment.BuildLaneY</c> before folding it into
    /// <paramref name="target" />.
    /// </param>
    /// <param name="allocatedCenterY">
    /// The caller-drawn center band in global schematic Y for this block.
    /// </param>
    /// <returns>This block's <b>global</b> feed points (<see cref="LayoutFragment.Feeds" />, shifted by
    /// the same translation), for the caller to collect.</returns>
    public IReadOnlyList<FeedPoint> Merge(
        SchematicLayoutPlan target,
        LayoutFragment fragment,
        long allocatedCenterY)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(fragment);

        // BuildLaneY is read from the fragment itself (see the doc above) — not a separate
        // argument; the translation is built in the same frame as every other position below.
        long delta = allocatedCenterY - fragment.BuildLaneY;
        SchematicLayoutPlan scratch = fragment.Scratch;

        // Every element kind is shifted by the same delta so relative geometry, including wire
        // endpoints meeting pins and junctions, survives the move. A new kind of element in the
        // plan needs its own line here, or it would be left out of the target.
        target.Symbols.AddRange(scratch.Symbols.Select(s => s with { Position = Shift(s.Position, delta) }));
        target.Wires.AddRange(scratch.Wires.Select(w => w with { Start = Shift(w.Start, delta), End = Shift(w.End, delta) }));
        target.Junctions.AddRange(scratch.Junctions.Select(j => j with { Position = Shift(j.Position, delta) }));
        target.PowerSymbols.AddRange(scratch.PowerSymbols.Select(p => p with { At = Shift(p.At, delta) }));
        target.BoundaryLabels.AddRange(scratch.BoundaryLabels.Select(b => b with { At = Shift(b.At, delta) }));
        // Both ends of a flag anchor move together so the flag stays attached to its rail point.
        target.FlagAnchors.AddRange(scratch.FlagAnchors.Select(f => f with
        {
            FlagOrigin = Shift(f.FlagOrigin, delta),
            RailPoint = Shift(f.RailPoint, delta),
        }));
        target.Labels.AddRange(scratch.Labels.Select(l => l with { Position = Shift(l.Position, delta) }));
        target.NoConnects.AddRange(scratch.NoConnects.Select(n => n with { Position = Shift(n.Position, delta) }));

        // Feeds are returned in global coordinates rather than written into target, so the caller
        // collects them; the fragment's own Feeds stay in build coordinates.
        return fragment.Feeds.Select(f => f with { At = Shift(f.At, delta) }).ToList();
    }

    /// <summary>
    /// Only Y moves; X is kept, so a block's horizontal placement is whatever its strategy chose in
    /// scratch.
    /// </summary>
    private static Vector2L Shift(Vector2L p, long dy) => new(p.X, p.Y + dy);

    // -- Fragment contract validation -----------------------------------------

    /// <summary>
    /// Contract checks on a produced fragment: a fragment that placed no symbols, or that publishes
    /// a feed or boundary net that no symbol pin or wire in its <see cref="LayoutFragment.Scratch" />
    /// carries, surfaces here as a <see cref="SchematicCompilerContractException" /> instead of
    /// corrupting the caller's plan.
    /// </summary>
    private static void ValidateFragment(LayoutFragment fragment)
    {
        // A successful fragment must place at least one symbol; an empty scratch is treated as a
        // broken promise, not as an abstention.
        if (fragment.Scratch.Symbols.Count == 0)
        {
            throw new SchematicCompilerContractException(
                $"Strategy '{fragment.StrategyId}' reported success but placed no symbols.");
        }

        // Net names compare ordinally, so names differing only in case count as different nets.
        var nets = new HashSet<string>(StringComparer.Ordinal);
        // The known nets are the union of symbol pin nets and wire nets; a feed or port only needs
        // to appear in one of them.
        nets.UnionWith(fragment.Scratch.Symbols.SelectMany(s => s.Part.PinNets.Values));
        // Wires with no net are dropped here so a null can never match a published net.
        nets.UnionWith(fragment.Scratch.Wires.Select(w => w.Net).OfType<string>());

        // Only the first dangling feed net is reported. With no feeds the check passes.
        string? danglingFeedNet = fragment.Feeds.Select(f => f.Net).FirstOrDefault(net => !nets.Contains(net));
        if (danglingFeedNet is not null)
        {
            throw new SchematicCompilerContractException(
                $"Strategy '{fragment.StrategyId}' published feed net '{danglingFeedNet}' absent from the fragment.");
        }

        // Ports are checked against the same net set as feeds; only the first dangling one is
        // reported.
        string? danglingPortNet = fragment.Ports.Select(p => p.Net).FirstOrDefault(net => !nets.Contains(net));
        if (danglingPortNet is not null)
        {
            throw new SchematicCompilerContractException(
                $"Strategy '{fragment.StrategyId}' published boundary net '{danglingPortNet}' absent from the fragment.");
        }
    }
}
