/*
 * Immutable, JSON-constructible records for traceability, each checked as it is constructed. A
 * trace edge joins two different known design objects under a kind label. A verifier obligation
 * pins a verifier and policy, each with its version, to at least one stage. An acceptance
 * obligation ties a known requirement to an acceptance method. TraceGraph collects all three lists
 * and rejects duplicate edge IDs. Every record passes unknown JSON members through its
 * extensionData base, and the CanonicalCollection attributes mark lists as sets, some with a key
 * member name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Traceability;

/// <summary>Directed trace from one design object to another, of a kind such as "requirement-to-design".</summary>
public sealed record DesignTraceEdge : ExtensibleDesignRecord
{
    [JsonConstructor]
    public DesignTraceEdge(
        DesignTraceEdgeId id,
        string kind,
        StableDesignId sourceId,
        StableDesignId targetId,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // One check covers all three identities, so the exception names id even when only the
        // source or target is unknown.
        if (!id.IsKnown || !sourceId.IsKnown || !targetId.IsKnown)
            throw new ArgumentException("Trace edge, source and target IDs must be known.", nameof(id));
        // Rejects an edge from an object to itself; the kind plays no part in this check.
        if (sourceId == targetId) throw new ArgumentException("A trace edge joins two different objects.", nameof(targetId));
        Id = id;
        // Kind is free text validated only by RequireText, not against any fixed list of edge
        // kinds.
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        SourceId = sourceId;
        TargetId = targetId;
    }

    public DesignTraceEdgeId Id { get; }

    public string Kind { get; }

    public StableDesignId SourceId { get; }

    public StableDesignId TargetId { get; }
}

/// <summary>A verifier that must run, in one version under one policy, for the listed stages.</summary>
public sealed record VerifierObligation : ExtensibleDesignRecord
{
    [JsonConstructor]
    public VerifierObligation(
        string verifierId,
        string verifierVersion,
        string policyId,
        string policyVersion,
        IReadOnlyList<string> applicableStages,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        VerifierId = ContractPrimitives.RequireText(verifierId, nameof(verifierId));
        VerifierVersion = ContractPrimitives.RequireText(verifierVersion, nameof(verifierVersion));
        PolicyId = ContractPrimitives.RequireText(policyId, nameof(policyId));
        PolicyVersion = ContractPrimitives.RequireText(policyVersion, nameof(policyVersion));
        // The list is frozen first so that the emptiness check below runs on the stored value.
        // Stage names are not compared with DesignWorkflowStages here.
        ApplicableStages = ContractPrimitives.Freeze(applicableStages);
        if (ApplicableStages.Count == 0) throw new ArgumentException("An obligation applies to at least one stage.", nameof(applicableStages));
    }

    public string VerifierId { get; }

    public string VerifierVersion { get; }

    public string PolicyId { get; }

    public string PolicyVersion { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> ApplicableStages { get; }
}

/// <summary>How one requirement is to be accepted.</summary>
public sealed record AcceptanceObligation : ExtensibleDesignRecord
{
    [JsonConstructor]
    public AcceptanceObligation(
        DesignRequirementId requirementId,
        string acceptanceMethod,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // An obligation for an unknown requirement is refused before any member is assigned.
        if (!requirementId.IsKnown) throw new ArgumentException("Requirement ID must be known.", nameof(requirementId));
        RequirementId = requirementId;
        AcceptanceMethod = ContractPrimitives.RequireText(acceptanceMethod, nameof(acceptanceMethod));
    }

    public DesignRequirementId RequirementId { get; }

    public string AcceptanceMethod { get; }
}

/// <summary>Verifier and acceptance obligations and the trace edges between design objects.</summary>
public sealed record TraceGraph : ExtensibleDesignRecord
{
    /// <summary>
    /// The constructor never compares schemaId with this constant; it only passes the value through
    /// RequireText.
    /// </summary>
    public const string V1SchemaId = "torlavo.design.trace-graph";

    [JsonConstructor]
    public TraceGraph(
        string schemaId,
        string schemaVersion,
        IReadOnlyList<VerifierObligation>? verifierObligations = null,
        IReadOnlyList<AcceptanceObligation>? acceptanceObligations = null,
        IReadOnlyList<DesignTraceEdge>? edges = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        VerifierObligations = ContractPrimitives.Freeze(verifierObligations);
        AcceptanceObligations = ContractPrimitives.Freeze(acceptanceObligations);
        Edges = ContractPrimitives.Freeze(edges);
        // Edge IDs are compared with default equality. For example, three edges where two share an
        // ID give a distinct count of 2 against 3, so construction throws. Neither obligation list
        // gets this check.
        if (Edges.Select(edge => edge.Id).Distinct().Count() != Edges.Count)
            throw new ArgumentException("Trace edge IDs must be unique.", nameof(edges));
    }

    /// <summary>A trace graph holding only trace edges.</summary>
    public TraceGraph(string schemaId, string schemaVersion, IReadOnlyList<DesignTraceEdge> Traceability)
        : this(schemaId, schemaVersion, edges: Traceability)
    {
    }

    public string SchemaId { get; }

    public string SchemaVersion { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<VerifierObligation> VerifierObligations { get; }

    /// <summary>
    /// Marked as a set keyed by requirementId, but the constructor accepts two obligations for the
    /// same requirement.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "requirementId")]
    public IReadOnlyList<AcceptanceObligation> AcceptanceObligations { get; }

    /// <summary>
    /// Keyed by id, which matches the uniqueness rule the constructor enforces on edge IDs.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<DesignTraceEdge> Edges { get; }
}
