/*
 * Builds the switch stage with TransistorDriverLayout, which returns one feed point. The stage is
 * reported with a fixed-reach box.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// MOSFET or BJT switch with optional gate-source pull-down.
/// </summary>
public sealed class TransistorDriverStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "TransistorDriver";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return TransistorDriverLayout.Matches(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        var plan = new SchematicLayoutPlan();
        // The single feed is used only on success. Failure is declined as NoMatch without
        // re-checking Matches.
        if (!TransistorDriverLayout.Build(plan, ctx.Geom, ctx.Block, ctx.OriginX, ctx.BuildLaneY, out var feed)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        // The box top is at lane minus 254_000, with a height of 457_200 and zero width.
        var box = FragmentExtent.FromReach(ctx.OriginX, ctx.BuildLaneY, above: 254_000, below: 203_200);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan,
            Array.Empty<BlockBoundaryPort>(),
            new[] { feed },
            box,
            Id,
            ctx.BuildLaneY));
    }
}
