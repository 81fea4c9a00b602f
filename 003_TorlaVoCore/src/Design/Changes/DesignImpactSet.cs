using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Changes;

/// <summary>Selects the design policies a change touches, by policy id and selector text.</summary>
public sealed record DesignPolicySelector(string PolicyId, string Selector);

/// <summary>
/// What a change set declares it touches: design objects, artifact kinds, domain artifact
/// references and policy selectors. Omitted lists are empty.
/// </summary>
public sealed record DesignImpactSet(
    IReadOnlyList<StableDesignId> DesignObjectIds,
    IReadOnlyList<string>? ArtifactKinds = null,
    IReadOnlyList<DomainArtifactRefId>? DomainArtifactRefIds = null,
    IReadOnlyList<DesignPolicySelector>? PolicySelectors = null)
{
    public IReadOnlyList<StableDesignId> DesignObjectIds { get; init; } = ContractPrimitives.Freeze(DesignObjectIds);

    public IReadOnlyList<string> ArtifactKinds { get; init; } = ContractPrimitives.Freeze(ArtifactKinds);

    public IReadOnlyList<DomainArtifactRefId> DomainArtifactRefIds { get; init; } = ContractPrimitives.Freeze(DomainArtifactRefIds);

    public IReadOnlyList<DesignPolicySelector> PolicySelectors { get; init; } = ContractPrimitives.Freeze(PolicySelectors);
}
