namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Strict 2-pin passive chains in series through internal nets.
/// </summary>
public sealed class ChainBuilderStrategy : IBlockLayoutStrategy
{
    /// <summary>
    /// This is the spacing handed to ChainBuilder between consecutive parts, in the same units as
    /// the lane coordinates.
    /// </summary>
    private const long PartSpacingIu = 101_600;

    /// <inheritdoc />
    public string Id => "ChainBuilder";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return IsSimpleSeriesBlock(ctx.Block, ctx.ConnectorNet);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        if (!IsSimpleSeriesBlock(ctx.Block, ctx.ConnectorNet)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        var plan = new SchematicLayoutPlan();
        var start = LayoutGrid.Snap(new TorlaVo.Core.Geometry.Vector2L(ctx.OriginX, ctx.BuildLaneY));
        // ChainBuilder returns the extra height the chain needs, and that value is the fragment
        // box's height below.
        long extraHeight = new ChainBuilder(ctx.Geom, PartSpacingIu)
            .Build(plan, start, ctx.BuildLaneY, ctx.ConnectorNet, ctx.Block);

        // The only feed enters at the snapped start on the connector net, matching the entry point
        // passed to ChainBuilder.
        var feeds = new List<FeedPoint> { new FeedPoint(ctx.ConnectorNet, start) };
        var box = new TorlaVo.Core.Geometry.Box2L(
            new TorlaVo.Core.Geometry.Vector2L(ctx.OriginX, ctx.BuildLaneY),
            new TorlaVo.Core.Geometry.Vector2L(0, extraHeight));
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan, Array.Empty<BlockBoundaryPort>(), feeds, box, Id, ctx.BuildLaneY));
    }

    /// <summary>True when every part has exactly two nets and the connector net participates.</summary>
    private static bool IsSimpleSeriesBlock(IReadOnlyList<DesignPart> block, string connectorNet) {
        // An empty block is rejected here, so the counting below always sees at least one part.
        // Any part without exactly two pin nets disqualifies the block.
        if (block.Count == 0 || block.Any(p => p.PinNets.Count != 2)) {
            return false;
        }

        // Count how many times each net appears across the block.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        bool touchesConnector = false;
        foreach (DesignPart p in block) {
            foreach (string net in p.PinNets.Values) {
                // A net shared by two parts counts 2, so R1(A,B) with R2(B,C) gives A=1, B=2, C=1.
                counts[net] = counts.TryGetValue(net, out int c) ? c + 1 : 1;
                // The comparison is ordinal, so nets differing only by case are treated as
                // distinct.
                if (net.Equals(connectorNet, StringComparison.Ordinal)) {
                    touchesConnector = true;
                }
            }
        }

        // ChainBuilder chains parts through an INTERNAL net (count 2). If the connector net is
        // internal, this shape is exactly a series chain entered at that net.
        return touchesConnector && counts.Values.All(c => c <= 2);
    }
}
