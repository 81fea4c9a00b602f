using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Physical;

/// <summary>
/// Applies an approved placement plan: the plan and the input it was admitted from, the physical
/// plan hash it was computed against, the identities it creates, and the plan and placements it
/// replaces.
/// </summary>
public sealed record ApplyPlacementPlanPayload(
    PlacementPlanRef Plan,
    AuthoritativeDesignInput PlanInput,
    StateHash BasePhysicalHash,
    CreationBinding PlanCreation,
    CreationBinding PlanInputCreation,
    IReadOnlyList<CreationBinding> ResultObjectBindings,
    DesignPlacementPlanId? ReplacedPlanId,
    IReadOnlyList<DesignPlacementId> ReplacedResultObjectIds)
{
    public IReadOnlyList<CreationBinding> ResultObjectBindings { get; init; } = ContractPrimitives.Freeze(ResultObjectBindings);

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignPlacementId> ReplacedResultObjectIds { get; init; } = ContractPrimitives.Freeze(ReplacedResultObjectIds);
}
