/*
 * Holds the product's design contract and keeps its object IDs unique. The JSON constructor checks
 * required text, turns blank optional text into null and copies each list. It then rejects any ID
 * repeated across requirements, assumptions, decisions and domain artifacts taken together. The
 * second constructor maps open questions onto assumptions and goes through the same checks.
 * EnumerateStableIds yields those IDs lazily in the same list order, and because of the
 * constructor check it yields no duplicate.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// What the product must be: its identity and intent summary, support profile and risk
/// classification, requirements, assumptions, decisions and the domain documents it refers to.
/// </summary>
public sealed record DesignContract : ExtensibleDesignRecord
{
    /// <summary>
    /// Only a schema ID is defined here, and the constructor does not compare SchemaId with it, so
    /// a contract with another schema ID still constructs.
    /// </summary>
    public const string V1SchemaId = "torlavo.design.contract";

    /// <summary>
    /// Parameters are named like the properties so that System.Text.Json can bind them, which is
    /// why the body assigns through this.
    /// </summary>
    [JsonConstructor]
    public DesignContract(
        string SchemaId,
        string SchemaVersion,
        string ProductId,
        string ProductName,
        string ProductRevision,
        string IntentSummary,
        string? SupportProfile = null,
        string? RiskClassification = null,
        IReadOnlyList<DesignRequirement>? Requirements = null,
        IReadOnlyList<DesignAssumption>? Assumptions = null,
        IReadOnlyList<DesignDecision>? Decisions = null,
        IReadOnlyList<DomainArtifactRef>? DomainArtifacts = null,
        IReadOnlyDictionary<string, JsonElement>? ExtensionData = null)
        : base(ExtensionData)
    {
        // Each of these six values throws ArgumentException when it is null, empty or
        // whitespace-only, naming the failing parameter.
        this.SchemaId = ContractPrimitives.RequireText(SchemaId, nameof(SchemaId));
        this.SchemaVersion = ContractPrimitives.RequireText(SchemaVersion, nameof(SchemaVersion));
        this.ProductId = ContractPrimitives.RequireText(ProductId, nameof(ProductId));
        this.ProductName = ContractPrimitives.RequireText(ProductName, nameof(ProductName));
        this.ProductRevision = ContractPrimitives.RequireText(ProductRevision, nameof(ProductRevision));
        this.IntentSummary = ContractPrimitives.RequireText(IntentSummary, nameof(IntentSummary));
        // Blank optional text becomes null, so "  " and a missing value are stored alike.
        this.SupportProfile = ContractPrimitives.OptionalText(SupportProfile, nameof(SupportProfile));
        this.RiskClassification = ContractPrimitives.OptionalText(RiskClassification, nameof(RiskClassification));
        this.Requirements = ContractPrimitives.Freeze(Requirements);
        this.Assumptions = ContractPrimitives.Freeze(Assumptions);
        this.Decisions = ContractPrimitives.Freeze(Decisions);
        this.DomainArtifacts = ContractPrimitives.Freeze(DomainArtifacts);
        // Every contract object is addressed by its ID, so no ID may appear twice.
        var ids = this.Requirements.Select(value => value.Id.Value)
            .Concat(this.Assumptions.Select(value => value.Id.Value))
            .Concat(this.Decisions.Select(value => value.Id.Value))
            .Concat(this.DomainArtifacts.Select(value => value.Id.Value))
            .ToArray();
        // The check spans all four lists. For example, a requirement and a decision that both use
        // ID r1 throw, and the error is reported against Requirements whichever lists hold the
        // pair.
        if (ids.Distinct().Count() != ids.Length) throw new ArgumentException("Design contract IDs must be unique.", nameof(Requirements));
    }

    /// <summary>A contract whose assumptions are its open questions.</summary>
    public DesignContract(
        string SchemaId,
        string SchemaVersion,
        string ProductId,
        string ProductName,
        string ProductRevision,
        string IntentSummary,
        IReadOnlyList<DesignRequirement> Requirements,
        IReadOnlyList<DesignAssumption> OpenQuestions)
        : this(SchemaId, SchemaVersion, ProductId, ProductName, ProductRevision, IntentSummary,
            Requirements: Requirements, Assumptions: OpenQuestions)
    {
    }

    public string SchemaId { get; }

    public string SchemaVersion { get; }

    public string ProductId { get; }

    public string ProductName { get; }

    public string ProductRevision { get; }

    public string IntentSummary { get; }

    public string? SupportProfile { get; }

    public string? RiskClassification { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<DesignRequirement> Requirements { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<DesignAssumption> Assumptions { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<DesignDecision> Decisions { get; }

    /// <summary>
    /// Requirements, assumptions and decisions are tagged Ordered, while domain artifacts form a
    /// set keyed on id; the constructor's uniqueness check covers that key as well.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<DomainArtifactRef> DomainArtifacts { get; }

    /// <summary>Every stable ID the contract declares.</summary>
    public IEnumerable<StableDesignId> EnumerateStableIds() =>
        Requirements.Select(value => value.Id.Value)
            .Concat(Assumptions.Select(value => value.Id.Value))
            .Concat(Decisions.Select(value => value.Id.Value))
            .Concat(DomainArtifacts.Select(value => value.Id.Value));
}
