/*
 * Lays out blocks that DenseIcClassifier judges dense. The block, its feed nets and its foreign
 * pins go to DenseIcLayout, which fills both the plan and the feed list. The box is then measured
 * from the placed items, and boundary labels decide whether hierarchy feed ink is reserved.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Dense-IC escape + decouple + boundary shell (fanOut + centralIc recursive peers).
/// </summary>
public sealed class DenseIcStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "DenseIc";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return DenseIcClassifier.IsDense(ctx);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        // Build does not repeat the classifier test, so it relies on the caller having checked
        // CanHandle.
        var plan = new SchematicLayoutPlan();
        var feeds = new List<FeedPoint>();
        bool ok = DenseIcLayout.Build(
            plan,
            ctx.Geom,
            ctx.Block,
            ctx.OriginX,
            ctx.BuildLaneY,
            ctx.FeedNets,
            feeds,
            ctx.ForeignPins,
            reserveHierarchyFeedInk: ctx.EmitBoundaryLabels);

        // Every false from DenseIcLayout.Build is reported as a foreign-pin crossing, whatever the
        // cause inside the layout.
        if (!ok) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.ForeignPinCrossing);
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
