namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Parallel shunt stack: one net per port, each 2-pin part lands clean on its shared bare net.
/// </summary>
public sealed class ParallelShuntStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "ParallelShunt";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        // Build does not re-check Matches, and a failed build is reported as NoMatch.
        return ParallelShuntLayout.Matches(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        var plan = new SchematicLayoutPlan();
        var feeds = new List<FeedPoint>();
        // The layout appends its own feed points into feeds, which are passed through unchanged.
        if (!ParallelShuntLayout.Build(plan, ctx.Geom, ctx.Block, ctx.OriginX, ctx.BuildLaneY, feeds)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        // The box is measured because the stack height depends on the number of parts.
        var box = FragmentExtent.Measure(plan, ctx.Geom);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan,
            Array.Empty<BlockBoundaryPort>(),
            feeds,
            box,
            Id,
            ctx.BuildLaneY));
    }
}
