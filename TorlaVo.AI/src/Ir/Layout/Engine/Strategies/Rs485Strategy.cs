/*
 * Lays out the transceiver block via Rs485Layout, which adds feed points to the list passed in.
 * The result is a fragment with a fixed-reach box.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// RS-485 transceiver with optional termination.
/// </summary>
public sealed class Rs485Strategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "Rs485";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return Rs485Layout.Matches(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        var plan = new SchematicLayoutPlan();
        var feeds = new List<FeedPoint>();
        // Nothing is matched before building. A false result is declined as NoMatch, and the local
        // plan and feeds are dropped unreturned.
        if (!Rs485Layout.Build(plan, ctx.Geom, ctx.Block, ctx.OriginX, ctx.BuildLaneY, feeds)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        // The box spans 304_800 above and 279_400 below the lane, 584_200 tall in all.
        var box = FragmentExtent.FromReach(ctx.OriginX, ctx.BuildLaneY, above: 304_800, below: 279_400);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan,
            Array.Empty<BlockBoundaryPort>(),
            feeds,
            box,
            Id,
            ctx.BuildLaneY));
    }
}
