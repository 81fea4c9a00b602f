/*
 * Three contract records for assumptions, decision alternatives and decisions. Each extends
 * ExtensibleDesignRecord, so JSON members it does not declare are kept and written back. Every
 * constructor checks its input eagerly and throws ArgumentException: ids must be known and
 * required text must be non-blank. Optional text that is blank becomes null, and lists become
 * read-only copies. A decision also ties its selected key to its alternatives. Provenance is
 * marked as a set and alternatives as ordered for canonical serialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// Assumption or open question of the design contract: what is assumed, what follows if it is
/// wrong, whether it blocks progress, and its status and resolution.
/// </summary>
public sealed record DesignAssumption : ExtensibleDesignRecord
{
    /// <summary>
    /// JSON input is built through this constructor, so every check below also refuses a malformed
    /// stored document. The seven-argument overload forwards its Status and Traceability values
    /// here as status and provenance.
    /// </summary>
    [JsonConstructor]
    public DesignAssumption(
        DesignAssumptionId id,
        string kind,
        string statement,
        string? consequence,
        bool isBlocking,
        string status,
        string? resolution = null,
        IReadOnlyList<ArtifactRef>? provenance = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // The default DesignAssumptionId is not known, so an omitted id fails here, before any
        // text is checked.
        if (!id.IsKnown) throw new ArgumentException("Assumption ID must be known.", nameof(id));
        Id = id;
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        Statement = ContractPrimitives.RequireText(statement, nameof(statement));
        // A consequence of "  " is stored as null, so readers see either null or real text, never
        // blank text.
        Consequence = ContractPrimitives.OptionalText(consequence, nameof(consequence));
        IsBlocking = isBlocking;
        Status = ContractPrimitives.RequireText(status, nameof(status));
        Resolution = ContractPrimitives.OptionalText(resolution, nameof(resolution));
        // Freeze copies the caller's list, so later changes to that list do not reach the record.
        // A null list becomes empty.
        Provenance = ContractPrimitives.Freeze(provenance);
    }

    /// <summary>An assumption stated with its status and the artifacts it traces back to.</summary>
    public DesignAssumption(
        DesignAssumptionId id,
        string kind,
        string statement,
        string? consequence,
        bool isBlocking,
        string Status,
        IReadOnlyList<ArtifactRef> Traceability)
        : this(id, kind, statement, consequence, isBlocking, Status, provenance: Traceability)
    {
    }

    public DesignAssumptionId Id { get; }

    public string Kind { get; }

    public string Statement { get; }

    public string? Consequence { get; }

    public bool IsBlocking { get; }

    public string Status { get; }

    public string? Resolution { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactRef> Provenance { get; }

    /// <summary>The artifacts the assumption rests on, by their other name; not serialized.</summary>
    [JsonIgnore]
    public IReadOnlyList<ArtifactRef> ProvenanceArtifactIds => Provenance;
}

/// <summary>One alternative of a design decision: its key, summary and trade-offs.</summary>
public sealed record DesignDecisionAlternative : ExtensibleDesignRecord
{
    [JsonConstructor]
    public DesignDecisionAlternative(
        string key,
        string? summary = null,
        string? tradeoffs = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // The key is required because a decision's selection refers to its alternative by this
        // text.
        Key = ContractPrimitives.RequireText(key, nameof(key));
        Summary = ContractPrimitives.OptionalText(summary, nameof(summary));
        Tradeoffs = ContractPrimitives.OptionalText(tradeoffs, nameof(tradeoffs));
    }

    public string Key { get; }

    public string? Summary { get; }

    public string? Tradeoffs { get; }
}

/// <summary>Decision on one topic: the alternatives weighed, the one selected, why, and its status.</summary>
public sealed record DesignDecision : ExtensibleDesignRecord
{
    [JsonConstructor]
    public DesignDecision(
        DesignDecisionId id,
        string topic,
        IReadOnlyList<DesignDecisionAlternative>? alternatives,
        string? selectedAlternativeKey,
        string? rationale,
        string status,
        IReadOnlyList<ArtifactRef>? provenance = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Decision ID must be known.", nameof(id));
        Id = id;
        Topic = ContractPrimitives.RequireText(topic, nameof(topic));
        Alternatives = ContractPrimitives.Freeze(alternatives);
        // Keys are compared ordinally. For ["a", "a"] there is 1 distinct key against a count of
        // 2, so construction throws. ["a", "A"] passes.
        if (Alternatives.Select(value => value.Key).Distinct(StringComparer.Ordinal).Count() != Alternatives.Count)
            throw new ArgumentException("Decision alternative keys must be unique.", nameof(alternatives));
        // The selection is normalized before it is checked. A blank selection therefore means that
        // nothing is selected and skips the membership check.
        SelectedAlternativeKey = ContractPrimitives.OptionalText(selectedAlternativeKey, nameof(selectedAlternativeKey));
        // A selection must name one of the listed alternatives.
        if (SelectedAlternativeKey is not null && Alternatives.All(value => value.Key != SelectedAlternativeKey))
            throw new ArgumentException("The selected alternative is not one of the decision's alternatives.", nameof(selectedAlternativeKey));
        // Rationale is optional even when an alternative is selected; only the status is required.
        Rationale = ContractPrimitives.OptionalText(rationale, nameof(rationale));
        Status = ContractPrimitives.RequireText(status, nameof(status));
        Provenance = ContractPrimitives.Freeze(provenance);
    }

    public DesignDecisionId Id { get; }

    public string Topic { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<DesignDecisionAlternative> Alternatives { get; }

    public string? SelectedAlternativeKey { get; }

    public string? Rationale { get; }

    public string Status { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactRef> Provenance { get; }

    /// <summary>The artifacts the decision rests on, by their other name; not serialized.</summary>
    [JsonIgnore]
    public IReadOnlyList<ArtifactRef> ProvenanceArtifactIds => Provenance;
}
