/*
 * Delegates the regulator and its capacitors to LdoDecouplingLayout, passing EmitBoundaryLabels
 * through. The result is wrapped in a fragment with a fixed-reach box and no feed points.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// LDO regulator with local in/out filter caps (and optional boundary interposes).
/// </summary>
public sealed class LdoDecouplingStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "LdoDecoupling";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return LdoDecouplingLayout.Matches(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        // There is no Matches check here, so a block that LdoDecouplingLayout.Build rejects for
        // any reason is declined as NoMatch.
        var plan = new SchematicLayoutPlan();
        if (!LdoDecouplingLayout.Build(
                plan,
                ctx.Geom,
                ctx.Block,
                ctx.OriginX,
                ctx.BuildLaneY,
                ctx.EmitBoundaryLabels)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        // The box runs from lane minus 203_200 down to lane plus 228_600, a height of 431_800,
        // regardless of what was placed.
        var box = FragmentExtent.FromReach(ctx.OriginX, ctx.BuildLaneY, above: 203_200, below: 228_600);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan,
            Array.Empty<BlockBoundaryPort>(),
            Array.Empty<FeedPoint>(),
            box,
            Id,
            ctx.BuildLaneY));
    }
}
