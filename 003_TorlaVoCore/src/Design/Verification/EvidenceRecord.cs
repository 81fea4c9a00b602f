using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Verification;

/// <summary>An input an evidence record was produced from: its kind and, for "artifact", the artifact.</summary>
public sealed record EvidenceInput(string Kind, ArtifactRef? Artifact = null);

/// <summary>A statement the evidence makes about design objects, backed by the listed results.</summary>
public sealed record EvidenceClaim(
    string ClaimId,
    string Statement,
    IReadOnlyList<StableDesignId> SubjectIds,
    IReadOnlyList<string> ResultIds)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<StableDesignId> SubjectIds { get; init; } = ContractPrimitives.Freeze(SubjectIds);

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> ResultIds { get; init; } = ContractPrimitives.Freeze(ResultIds);
}

/// <summary>
/// One typed result of an evidence record. The value kind says which value member is set:
/// "number" (with unit), "text", "boolean" or "artifact".
/// </summary>
public sealed record EvidenceResult(
    string ResultId,
    string Name,
    string ValueKind,
    decimal? NumberValue,
    string? TextValue,
    string? Unit,
    bool? BooleanValue,
    ArtifactRef? ArtifactValue);

/// <summary>A calculation an evidence record performed: expression, inputs by result ID, and the result it produced.</summary>
public sealed record EvidenceCalculation(string CalculationId, string Expression, IReadOnlyList<string> InputResultIds, string OutputResultId);

/// <summary>
/// One piece of evidence about one exact design revision: who produced it with what tool, from
/// which inputs, the claims it makes with their results and calculations, its attachments, when it
/// was recorded, and (once sealed) the canonical hash of the rest.
/// </summary>
public sealed record EvidenceRecord : ExtensibleDesignRecord
{
    public const string V1SchemaId = "torlavo.design.evidence-record";

    [JsonConstructor]
    public EvidenceRecord(
        string schemaId,
        string schemaVersion,
        EvidenceRecordId id,
        PackageId packageId,
        long packageRevision,
        DesignRevisionHash designRevisionHash,
        string evidenceKind,
        IReadOnlyList<EvidenceInput>? inputs,
        string producerId,
        string producerVersion,
        string toolId,
        string toolVersion,
        IReadOnlyList<EvidenceClaim>? claims,
        IReadOnlyList<EvidenceCalculation>? calculations,
        IReadOnlyList<EvidenceResult>? results,
        IReadOnlyList<ArtifactRef>? attachments,
        CanonicalInstant recordedAt,
        string? signature = null,
        long? ledgerPosition = null,
        long? proposalGeneration = null,
        EvidenceRecordHash? evidenceRecordHash = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown || !packageId.IsKnown || !designRevisionHash.IsKnown)
            throw new ArgumentException("Evidence binds known record, package and revision identities.", nameof(id));
        if (packageRevision < 1) throw new ArgumentOutOfRangeException(nameof(packageRevision));
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        Id = id;
        PackageId = packageId;
        PackageRevision = packageRevision;
        DesignRevisionHash = designRevisionHash;
        EvidenceKind = ContractPrimitives.RequireText(evidenceKind, nameof(evidenceKind));
        Inputs = ContractPrimitives.Freeze(inputs);
        ProducerId = ContractPrimitives.RequireText(producerId, nameof(producerId));
        ProducerVersion = ContractPrimitives.RequireText(producerVersion, nameof(producerVersion));
        ToolId = ContractPrimitives.RequireText(toolId, nameof(toolId));
        ToolVersion = ContractPrimitives.RequireText(toolVersion, nameof(toolVersion));
        Claims = ContractPrimitives.Freeze(claims);
        Calculations = ContractPrimitives.Freeze(calculations);
        Results = ContractPrimitives.Freeze(results);
        if (Results.Select(result => result.ResultId).Distinct(StringComparer.Ordinal).Count() != Results.Count)
            throw new ArgumentException("Evidence result IDs must be unique.", nameof(results));
        // Every claim and calculation refers only to results this record carries.
        var resultIds = Results.Select(result => result.ResultId).ToHashSet(StringComparer.Ordinal);
        if (Claims.SelectMany(claim => claim.ResultIds).Concat(Calculations.SelectMany(calculation => calculation.InputResultIds.Append(calculation.OutputResultId)))
            .Any(resultId => !resultIds.Contains(resultId)))
            throw new ArgumentException("A claim or calculation refers to a result the record does not carry.", nameof(claims));
        Attachments = ContractPrimitives.Freeze(attachments);
        RecordedAt = recordedAt;
        Signature = ContractPrimitives.OptionalText(signature, nameof(signature));
        LedgerPosition = ledgerPosition;
        ProposalGeneration = proposalGeneration;
        EvidenceRecordHash = evidenceRecordHash;
    }

    public string SchemaId { get; }
    public string SchemaVersion { get; }
    public EvidenceRecordId Id { get; }
    public PackageId PackageId { get; }
    public long PackageRevision { get; }
    public DesignRevisionHash DesignRevisionHash { get; }
    public string EvidenceKind { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<EvidenceInput> Inputs { get; }

    public string ProducerId { get; }
    public string ProducerVersion { get; }
    public string ToolId { get; }
    public string ToolVersion { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<EvidenceClaim> Claims { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<EvidenceCalculation> Calculations { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "resultId")]
    public IReadOnlyList<EvidenceResult> Results { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<ArtifactRef> Attachments { get; }

    public CanonicalInstant RecordedAt { get; }
    public string? Signature { get; }
    public long? LedgerPosition { get; }
    public long? ProposalGeneration { get; }

    /// <summary>Canonical hash of the record without this member; null until <see cref="Seal"/>.</summary>
    public EvidenceRecordHash? EvidenceRecordHash { get; }

    /// <summary>True for a sealed record of the known schema with a matching hash and no unknown members.</summary>
    [JsonIgnore]
    public bool IsQualifiable =>
        SchemaId == V1SchemaId &&
        ExtensionData.Count == 0 &&
        EvidenceRecordHash is { } hash && hash == ComputeHash();

    public EvidenceRecord Seal() => WithHash(ComputeHash());

    public EvidenceRecordHash ComputeHash() => new(CanonicalDesignJson.ComputeHash(WithHash(null)));

    private EvidenceRecord WithHash(EvidenceRecordHash? hash) =>
        new(SchemaId, SchemaVersion, Id, PackageId, PackageRevision, DesignRevisionHash, EvidenceKind, Inputs, ProducerId,
            ProducerVersion, ToolId, ToolVersion, Claims, Calculations, Results, Attachments, RecordedAt, Signature,
            LedgerPosition, ProposalGeneration, hash, ExtensionData);
}
