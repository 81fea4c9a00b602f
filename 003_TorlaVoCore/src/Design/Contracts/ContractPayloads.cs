using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Traceability;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>Creates or replaces a requirement, with the identity it creates or the state hash it replaces.</summary>
public sealed record UpsertRequirementPayload(
    DesignRequirement Requirement,
    CreationBinding? Creation = null,
    StateHash? StateHash = null,
    IReadOnlyList<DesignTraceEdge>? TraceEdges = null,
    string? Rationale = null)
{
    public IReadOnlyList<DesignTraceEdge> TraceEdges { get; init; } = ContractPrimitives.Freeze(TraceEdges);
}

/// <summary>Creates or replaces an assumption, with the identity it creates or the state hash it replaces.</summary>
public sealed record UpsertAssumptionPayload(
    DesignAssumption Assumption,
    CreationBinding? Creation = null,
    StateHash? ExpectedRevisionHash = null,
    IReadOnlyList<DesignTraceEdge>? TraceEdges = null,
    string? Rationale = null)
{
    public IReadOnlyList<DesignTraceEdge> TraceEdges { get; init; } = ContractPrimitives.Freeze(TraceEdges);
}

/// <summary>Creates or replaces a net in its electrical domain, with the identities it creates.</summary>
public sealed record UpsertNetPayload
{
    public UpsertNetPayload(
        LogicalNet net,
        string electricalDomain,
        IReadOnlyList<StableDesignId>? addedEndpointIds = null,
        IReadOnlyList<StableDesignId>? removedEndpointIds = null,
        IReadOnlyList<CreationBinding>? creations = null,
        StateHash? expectedNetHash = null)
    {
        Net = net ?? throw new ArgumentNullException(nameof(net));
        ElectricalDomain = ContractPrimitives.RequireText(electricalDomain, nameof(electricalDomain));
        AddedEndpointIds = ContractPrimitives.Freeze(addedEndpointIds);
        RemovedEndpointIds = ContractPrimitives.Freeze(removedEndpointIds);
        Creations = ContractPrimitives.Freeze(creations);
        ExpectedNetHash = expectedNetHash;
    }

    public LogicalNet Net { get; }
    public string ElectricalDomain { get; }
    public IReadOnlyList<StableDesignId> AddedEndpointIds { get; }
    public IReadOnlyList<StableDesignId> RemovedEndpointIds { get; }
    public IReadOnlyList<CreationBinding> Creations { get; }
    public StateHash? ExpectedNetHash { get; }
}

/// <summary>Creates or replaces a trace edge, with the identities it creates.</summary>
public sealed record UpsertTraceEdgePayload(
    DesignTraceEdge Edge,
    StateHash? ExpectedEdgeHash = null,
    DesignTraceEdgeId? ReplacedEdgeId = null,
    IReadOnlyList<CreationBinding>? Creations = null,
    string? Rationale = null)
{
    public IReadOnlyList<CreationBinding> Creations { get; init; } = ContractPrimitives.Freeze(Creations);
}

/// <summary>Records a decision, creating its identity or replacing the prior decision with that state hash.</summary>
public sealed record RecordDecisionPayload(DesignDecision Decision, CreationBinding? Creation = null, StateHash? ExpectedHash = null);
