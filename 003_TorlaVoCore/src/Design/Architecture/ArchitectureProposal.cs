using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Architecture;

/// <summary>Block of a proposed architecture and the blocks it depends on.</summary>
public sealed record ArchitectureNode(string NodeId, string Kind, IReadOnlyList<string> DependencyNodeIds)
{
    public string NodeId { get; } = ArchitectureContractGuards.RequireText(NodeId, nameof(NodeId), 128);

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> DependencyNodeIds { get; } = ContractPrimitives.Freeze(DependencyNodeIds);
}

/// <summary>Requirement and the proposal nodes that satisfy it.</summary>
public sealed record ArchitectureRequirementTrace(DesignRequirementId RequirementId, IReadOnlyList<string> NodeIds)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> NodeIds { get; } = ContractPrimitives.Freeze(NodeIds);
}

/// <summary>Assumption the proposal rests on, with its resolution and the artifact that resolves it.</summary>
public sealed record ArchitectureAssumption(
    string AssumptionId,
    string Statement,
    ArchitectureAssumptionResolution Resolution,
    ArtifactRef? ResolutionArtifact = null);

/// <summary>
/// One architecture alternative for an exact requirement revision: nodes, requirement traces and
/// assumptions, sealed by the canonical hash of its content.
/// </summary>
public sealed record ArchitectureProposal
{
    public ArchitectureProposal(
        string proposalId,
        ArtifactHash requirementRevisionHash,
        IReadOnlyList<ArchitectureNode> nodes,
        IReadOnlyList<ArchitectureRequirementTrace> requirementTraces,
        IReadOnlyList<ArchitectureAssumption>? assumptions = null,
        ArtifactHash? proposalHash = null)
    {
        ProposalId = ArchitectureContractGuards.RequireText(proposalId, nameof(proposalId), 128);
        if (!requirementRevisionHash.IsKnown) throw new ArgumentException("A proposal binds a known requirement revision hash.", nameof(requirementRevisionHash));
        RequirementRevisionHash = requirementRevisionHash;
        Nodes = ContractPrimitives.Freeze(nodes);
        RequirementTraces = ContractPrimitives.Freeze(requirementTraces);
        Assumptions = ContractPrimitives.Freeze(assumptions);
        ProposalHash = proposalHash;
    }

    public string ProposalId { get; }

    public ArtifactHash RequirementRevisionHash { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "nodeId")]
    public IReadOnlyList<ArchitectureNode> Nodes { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "requirementId")]
    public IReadOnlyList<ArchitectureRequirementTrace> RequirementTraces { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "assumptionId")]
    public IReadOnlyList<ArchitectureAssumption> Assumptions { get; }

    /// <summary>Canonical hash of the proposal without this member; null until sealed.</summary>
    public ArtifactHash? ProposalHash { get; init; }

    public ArtifactHash ComputeHash() => CanonicalDesignJson.ComputeHash(this with { ProposalHash = null });

    public ArchitectureProposal Seal() => this with { ProposalHash = ComputeHash() };

    /// <summary>True when the proposal is sealed and its hash matches its content.</summary>
    public bool Verify() => ProposalHash is { } hash && hash == ComputeHash();
}
