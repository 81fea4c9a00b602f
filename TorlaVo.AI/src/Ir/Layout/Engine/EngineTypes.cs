using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout.Engine;

/// <summary>
/// What a strategy is given to lay one block: its parts, the pin geometry, the block's left edge
/// and build lane, the net its connector feeds, the nets fed from outside, whether ports become
/// boundary labels, the net scopes, and foreign pins the block's wires must not cross.
/// </summary>
public sealed record BlockLayoutContext(
    IReadOnlyList<DesignPart> Block,
    IPinGeometry Geom,
    long OriginX,
    long BuildLaneY,
    string ConnectorNet,
    IReadOnlyList<string> FeedNets,
    bool EmitBoundaryLabels,
    IReadOnlyDictionary<string, NetScope> Scopes,
    IReadOnlyList<(Vector2L Position, string Net)> ForeignPins)
{
    /// <summary>Set when the block is laid in the power section, whose supplies stay on the dense IC's own face.</summary>
    public bool DenseFaceLocalPower { get; init; }

    /// <summary>The sheet's nets joined by name labels rather than wires; null when the caller gives none.</summary>
    public IReadOnlySet<string>? ConnectByNameLabelNets { get; init; }
}

/// <summary>A net a fragment hands to the sheet outside it, wired or labelled.</summary>
public sealed record BlockBoundaryPort(string Net, Vector2L At, PortRealization Realization);

/// <summary>
/// One block laid out in its own scratch plan at build lane <see cref="BuildLaneY"/>, with its
/// feeds, boundary ports, the box it covers and the strategy that made it.
/// </summary>
public sealed record LayoutFragment(
    SchematicLayoutPlan Scratch,
    IReadOnlyList<BlockBoundaryPort> Ports,
    IReadOnlyList<FeedPoint> Feeds,
    Box2L MeasuredExtent,
    string StrategyId,
    long BuildLaneY);

/// <summary>
/// A strategy's answer: a fragment, or none with the reason; a terminal abstention stops the
/// engine's ordered pass instead of falling through to the next strategy.
/// </summary>
public sealed record BlockLayoutCandidate(LayoutFragment? Fragment, FragmentFallbackReason? Reason, bool IsTerminalAbstention)
{
    public static BlockLayoutCandidate Ok(LayoutFragment fragment) => new(fragment, null, false);

    /// <summary>The block is not this strategy's; a later one may take it.</summary>
    public static BlockLayoutCandidate Declined(FragmentFallbackReason reason) => new(null, reason, false);

    /// <summary>The block is this strategy's but it cannot lay it; the pass stops here.</summary>
    public static BlockLayoutCandidate Abstained(FragmentFallbackReason reason) => new(null, reason, true);
}
