namespace TorlaVo.Core.Routing.Intent;

/// <summary>The kind of one design-intent item.</summary>
public enum IntentItemKind
{
    /// <summary>
    /// NetClassAssignment is zero and is the default item kind.
    /// </summary>
    NetClassAssignment,
    DiffPair,
    MatchedLengthGroup,
    CriticalNet,
    Keepout,
    LayerPlan,
    Component
}
