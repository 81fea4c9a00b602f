/*
 * Wraps McuDecouplingLayout: Recognizes gates the block, and TryBuild produces the plan, the feed
 * points and a failure reason together. The box is measured from the resulting plan rather than
 * taken from a fixed reach.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Single MCU/SoC with ferrite-filtered decoupling, per-cap HF pads, and optional boundary nets.
/// </summary>
public sealed class McuDecouplingStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "McuDecoupling";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return McuDecouplingLayout.Recognizes(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        if (!CanHandle(ctx)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        // TryBuild supplies its own plan and feed list. On failure the already recognized block is
        // abstained with TryBuild's reason rather than declined.
        if (!McuDecouplingLayout.TryBuild(ctx, out var scratch, out var feeds, out var failure)) {
            return BlockLayoutCandidate.Abstained(failure);
        }

        var box = FragmentExtent.Measure(scratch, ctx.Geom);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            scratch,
            Array.Empty<BlockBoundaryPort>(),
            feeds,
            box,
            Id,
            ctx.BuildLaneY));
    }
}
