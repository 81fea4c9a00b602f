/*
 * Places the converter block with SwitchingConverterLayout and wraps it in a fragment with a
 * fixed-reach box. No feed points or boundary ports are exported.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Switching converter with ferrite/cap spine and MCU feeds.
/// </summary>
public sealed class SwitchingConverterStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "SwitchingConverter";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return SwitchingConverterLayout.Matches(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        var plan = new SchematicLayoutPlan();
        // Build does not re-run Matches, so a failed layout is the only path to the NoMatch
        // decline.
        if (!SwitchingConverterLayout.Build(plan, ctx.Geom, ctx.Block, ctx.OriginX, ctx.BuildLaneY)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        // The box top is lane minus 254_000, with a height of 711_200; most of the reach lies
        // below the lane.
        var box = FragmentExtent.FromReach(ctx.OriginX, ctx.BuildLaneY, above: 254_000, below: 457_200);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan,
            Array.Empty<BlockBoundaryPort>(),
            Array.Empty<FeedPoint>(),
            box,
            Id,
            ctx.BuildLaneY));
    }
}
