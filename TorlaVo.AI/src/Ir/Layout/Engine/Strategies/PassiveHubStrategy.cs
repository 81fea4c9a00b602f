/*
 * Lays out small passive hubs through PassiveHubLayout, which receives the feed nets and foreign
 * pins and fills the feed list. The box is measured from the placed items.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Small passive hub (3–4 parts, local nets only).
/// </summary>
public sealed class PassiveHubStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "PassiveHub";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        // Dense blocks are excluded even when the hub shape matches, so a block that
        // DenseIcStrategy accepts is never also accepted here.
        return PassiveHubLayout.Matches(ctx.Block) && !DenseIcClassifier.IsDense(ctx);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        var plan = new SchematicLayoutPlan();
        var feeds = new List<FeedPoint>();
        // Build skips the CanHandle test, and any false from the layout is declined as NoMatch.
        if (!PassiveHubLayout.Build(
                plan,
                ctx.Geom,
                ctx.Block,
                ctx.OriginX,
                ctx.BuildLaneY,
                ctx.FeedNets,
                feeds,
                ctx.ForeignPins)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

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
