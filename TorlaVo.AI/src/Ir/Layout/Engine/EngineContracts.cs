/*
 * Layout engine contracts: reasons a fragment falls back, a block layout strategy that pairs a
 * CanHandle test with a Build method over the same context, and whether a port is wired or
 * labeled.
 */
namespace TorlaVo.AI.Ir.Layout.Engine;

public enum FragmentFallbackReason
{
    NoMatch,
    ContainmentOverflow,
    ColumnCollision,
    ForeignPinCrossing,
    EmptyPlacement,
    UnsupportedGeometry,
    AmbiguousEffectiveSymbolVariant,
    MixedPositiveRails,
    NoCleanPlacement,
}

public interface IBlockLayoutStrategy
{
    string Id { get; }

    bool CanHandle(BlockLayoutContext ctx);

    BlockLayoutCandidate Build(BlockLayoutContext ctx);
}

public enum PortRealization
{
    Wired,
    Labeled,
}
