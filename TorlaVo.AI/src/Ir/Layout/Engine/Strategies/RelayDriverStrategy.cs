/*
 * Builds the driver through RelayDriverLayout, which yields exactly one feed point. The block is
 * reported with a fixed-reach box.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Freewheeled MOSFET + coil load.
/// </summary>
public sealed class RelayDriverStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "RelayDriver";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return RelayDriverLayout.Matches(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        var plan = new SchematicLayoutPlan();
        // The out feed is read only after Build returns true; on false the block is declined as
        // NoMatch.
        if (!RelayDriverLayout.Build(plan, ctx.Geom, ctx.Block, ctx.OriginX, ctx.BuildLaneY, out var feed)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        // The top edge is at lane minus 355_600, and the total height is 508_000.
        var box = FragmentExtent.FromReach(ctx.OriginX, ctx.BuildLaneY, above: 355_600, below: 152_400);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan,
            Array.Empty<BlockBoundaryPort>(),
            new[] { feed },
            box,
            Id,
            ctx.BuildLaneY));
    }
}
