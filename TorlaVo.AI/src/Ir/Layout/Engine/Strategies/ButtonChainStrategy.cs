/*
 * Lays out a block holding a push-button as a chain hanging off the connector net, starting at the
 * grid-snapped point on the build lane. A block is recognized when any part's symbol id contains
 * "SW_Push" or its instance name starts with "BTN". An empty block is never recognized.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Series push-button(s) between a node and an end net.
/// </summary>
public sealed class ButtonChainStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "ButtonChain";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return IsButtonBlock(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        // Build repeats the shape test, so it declines on its own when called without CanHandle.
        if (!IsButtonBlock(ctx.Block)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        var plan = new SchematicLayoutPlan();
        var start = LayoutGrid.Snap(new TorlaVo.Core.Geometry.Vector2L(ctx.OriginX, ctx.BuildLaneY));
        ButtonChainLayout.Build(plan, ctx.Geom, start, ctx.BuildLaneY, ctx.ConnectorNet, ctx.Block);
        // An empty plan means ButtonChainLayout placed nothing, which is reported as
        // EmptyPlacement rather than as a shape mismatch.
        if (plan.Symbols.Count == 0) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.EmptyPlacement);
        }

        var feeds = new List<FeedPoint> { new FeedPoint(ctx.ConnectorNet, start) };
        // Fixed box, not measured: the top sits at lane minus 254000, the height is 304800 and the
        // width is zero.
        var box = FragmentExtent.FromReach(ctx.OriginX, ctx.BuildLaneY, above: 254000, below: 50800);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan, Array.Empty<BlockBoundaryPort>(), feeds, box, Id, ctx.BuildLaneY));
    }

    private static bool IsButtonBlock(IReadOnlyList<DesignPart> block) =>
        block.Any(p => p.SemanticSymbolLibId.Contains("SW_Push", StringComparison.Ordinal) ||
                       p.BlockInstance.StartsWith("BTN", StringComparison.Ordinal));
}
