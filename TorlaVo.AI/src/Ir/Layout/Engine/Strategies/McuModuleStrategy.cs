/*
 * Places a single MCU/SoC block through McuModuleLayout into a fresh plan. It is reported with a
 * fixed-reach box and no feed points.
 */
namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Single MCU/SoC module stack (decouple + boundary flags).
/// </summary>
public sealed class McuModuleStrategy : IBlockLayoutStrategy
{
    /// <inheritdoc />
    public string Id => "McuModule";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return McuModuleLayout.Matches(ctx.Block);
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        // A shape mismatch is a decline. Only after Matches passes does a failed Build become an
        // abstention with NoCleanPlacement.
        if (!McuModuleLayout.Matches(ctx.Block)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        var plan = new SchematicLayoutPlan();
        if (!McuModuleLayout.Build(plan, ctx.Geom, ctx.Block, ctx.OriginX, ctx.BuildLaneY)) {
            return BlockLayoutCandidate.Abstained(FragmentFallbackReason.NoCleanPlacement);
        }

        // The box starts 457_200 above the lane and is 1_016_000 tall (457_200 plus 558_800), with
        // zero width.
        var box = FragmentExtent.FromReach(ctx.OriginX, ctx.BuildLaneY, above: 457_200, below: 558_800);
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan,
            Array.Empty<BlockBoundaryPort>(),
            Array.Empty<FeedPoint>(),
            box,
            Id,
            ctx.BuildLaneY));
    }
}
