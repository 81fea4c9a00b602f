using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// One requirement of the design contract: its kind and statement, who stated it and where, its
/// priority, how it is accepted, its lifecycle status, an optional typed payload and provenance.
/// </summary>
public sealed record DesignRequirement : ExtensibleDesignRecord
{
    [JsonConstructor]
    public DesignRequirement(
        DesignRequirementId id,
        string kind,
        string statement,
        string origin,
        string? sourceReference = null,
        string? priority = null,
        string? acceptanceMethod = null,
        string lifecycleStatus = "draft",
        string? payloadSchemaId = null,
        JsonElement? payload = null,
        IReadOnlyList<ArtifactRef>? provenance = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Requirement ID must be known.", nameof(id));
        // A payload is only meaningful with the schema that reads it, and the reverse.
        if ((payloadSchemaId is null) != (payload is null))
            throw new ArgumentException("A requirement payload and its schema ID go together.", nameof(payload));
        Id = id;
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        Statement = ContractPrimitives.RequireText(statement, nameof(statement));
        Origin = ContractPrimitives.RequireText(origin, nameof(origin));
        SourceReference = ContractPrimitives.OptionalText(sourceReference, nameof(sourceReference));
        Priority = ContractPrimitives.OptionalText(priority, nameof(priority));
        AcceptanceMethod = ContractPrimitives.OptionalText(acceptanceMethod, nameof(acceptanceMethod));
        LifecycleStatus = ContractPrimitives.RequireText(lifecycleStatus, nameof(lifecycleStatus));
        PayloadSchemaId = ContractPrimitives.OptionalText(payloadSchemaId, nameof(payloadSchemaId));
        Payload = payload?.Clone();
        Provenance = ContractPrimitives.Freeze(provenance);
    }

    /// <summary>A requirement stated with its lifecycle status and the artifacts it traces back to.</summary>
    public DesignRequirement(
        DesignRequirementId id,
        string kind,
        string statement,
        string origin,
        string? sourceReference,
        string Status,
        IReadOnlyList<ArtifactRef> Traceability)
        : this(id, kind, statement, origin, sourceReference, lifecycleStatus: Status, provenance: Traceability)
    {
    }

    /// <summary>A draft requirement stated by the user, with no source, criteria or payload yet.</summary>
    public DesignRequirement(DesignRequirementId id, string kind, string statement)
        : this(id, kind, statement, "user")
    {
    }

    public DesignRequirementId Id { get; }

    public string Kind { get; }

    public string Statement { get; }

    public string Origin { get; }

    public string? SourceReference { get; }

    public string? Priority { get; }

    public string? AcceptanceMethod { get; }

    public string LifecycleStatus { get; }

    public string? PayloadSchemaId { get; }

    public JsonElement? Payload { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactRef> Provenance { get; }

    /// <summary>The artifacts the requirement rests on, by their other name; not serialized.</summary>
    [JsonIgnore]
    public IReadOnlyList<ArtifactRef> EvidenceArtifactIds => Provenance;
}
