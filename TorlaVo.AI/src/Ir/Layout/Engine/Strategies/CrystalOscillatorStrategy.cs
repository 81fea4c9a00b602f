/*
 * Wraps CrystalOscillatorLayout, where both recognition and building live. The result becomes a
 * fragment whose box is measured from what was actually placed. The fragment carries no feed
 * points or boundary ports.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Crystal + optional load caps clustered between OSC out/in pins.
/// </summary>
public sealed class CrystalOscillatorStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "CrystalOscillator";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return CrystalOscillatorLayout.Recognizes(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        if (!CanHandle(ctx)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        // A block that passed recognition but still cannot be laid out is abstained with
        // TryBuild's own reason, unlike the NoMatch decline above.
        if (!CrystalOscillatorLayout.TryBuild(ctx, out var scratch, out var failure)) {
            return BlockLayoutCandidate.Abstained(failure);
        }

        var box = FragmentExtent.Measure(scratch, ctx.Geom);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            scratch,
            Array.Empty<BlockBoundaryPort>(),
            Array.Empty<FeedPoint>(),
            box,
            Id,
            ctx.BuildLaneY));
    }
}
