/*
 * Places the test-point row with TestPointRowLayout and reports it with a symmetric fixed-reach
 * box. No feed points are exported.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Vertical test-point row tied to one net.
/// </summary>
public sealed class TestPointRowStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "TestPointRow";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return TestPointRowLayout.Matches(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        var plan = new SchematicLayoutPlan();
        // With no prior Matches check here, any Build failure is declined as NoMatch.
        if (!TestPointRowLayout.Build(plan, ctx.Geom, ctx.Block, ctx.OriginX, ctx.BuildLaneY)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        // The reach is symmetric, from lane minus 101_600 to lane plus 101_600, for a height of
        // 203_200.
        var box = FragmentExtent.FromReach(ctx.OriginX, ctx.BuildLaneY, above: 101_600, below: 101_600);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan,
            Array.Empty<BlockBoundaryPort>(),
            Array.Empty<FeedPoint>(),
            box,
            Id,
            ctx.BuildLaneY));
    }
}
