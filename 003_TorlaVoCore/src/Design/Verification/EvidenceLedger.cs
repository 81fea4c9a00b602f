using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Verification;

/// <summary>
/// Decision of one stage gate on one exact revision: outcome ("pass", "fail" or "waived"), the
/// reports it rests on, who decided and why, sealed by the canonical hash of the rest.
/// </summary>
public sealed record GateDecision : ExtensibleDesignRecord
{
    [JsonConstructor]
    public GateDecision(
        GateDecisionId id,
        DesignRevisionHash designRevisionHash,
        string stage,
        string outcome,
        IReadOnlyList<VerificationReportId>? reportIds,
        string decidedBy,
        string? rationale,
        CanonicalInstant decidedAt,
        ArtifactHash? gateDecisionHash = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown || !designRevisionHash.IsKnown) throw new ArgumentException("A gate decision binds known identities.", nameof(id));
        Id = id;
        DesignRevisionHash = designRevisionHash;
        Stage = ContractPrimitives.RequireText(stage, nameof(stage));
        Outcome = ContractPrimitives.RequireText(outcome, nameof(outcome));
        ReportIds = ContractPrimitives.Freeze(reportIds);
        DecidedBy = ContractPrimitives.RequireText(decidedBy, nameof(decidedBy));
        Rationale = ContractPrimitives.OptionalText(rationale, nameof(rationale));
        DecidedAt = decidedAt;
        GateDecisionHash = gateDecisionHash;
    }

    public GateDecisionId Id { get; }
    public DesignRevisionHash DesignRevisionHash { get; }
    public string Stage { get; }
    public string Outcome { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<VerificationReportId> ReportIds { get; }

    public string DecidedBy { get; }
    public string? Rationale { get; }
    public CanonicalInstant DecidedAt { get; }
    public ArtifactHash? GateDecisionHash { get; }
}

/// <summary>Index from design objects to the evidence records that cite them.</summary>
public sealed record EvidenceTraceIndex(IReadOnlyDictionary<StableDesignId, IReadOnlyList<EvidenceRecordId>> RecordsBySubject);

/// <summary>
/// Append-only ledger of a package revision's evidence records, verification reports and gate
/// decisions.
/// </summary>
public sealed record EvidenceLedger : ExtensibleDesignRecord
{
    public const string V1SchemaId = "torlavo.design.evidence-ledger";
    public const string V1SchemaVersion = "v1";

    [JsonConstructor]
    public EvidenceLedger(
        string schemaId,
        string schemaVersion,
        StableDesignId id,
        PackageId packageId,
        long packageRevision,
        DesignRevisionHash designRevisionHash,
        IReadOnlyList<EvidenceRecord>? evidenceRecords,
        IReadOnlyList<VerificationReport>? verificationReports,
        IReadOnlyList<GateDecision>? gateDecisions,
        EvidenceTraceIndex? evidenceTraceIndex = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!packageId.IsKnown || !designRevisionHash.IsKnown) throw new ArgumentException("A ledger binds a known package revision.", nameof(packageId));
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        Id = id;
        PackageId = packageId;
        PackageRevision = packageRevision;
        DesignRevisionHash = designRevisionHash;
        EvidenceRecords = ContractPrimitives.Freeze(evidenceRecords);
        if (EvidenceRecords.Select(record => record.Id).Distinct().Count() != EvidenceRecords.Count)
            throw new ArgumentException("Evidence record IDs must be unique in a ledger.", nameof(evidenceRecords));
        VerificationReports = ContractPrimitives.Freeze(verificationReports);
        GateDecisions = ContractPrimitives.Freeze(gateDecisions);
        EvidenceTraceIndex = evidenceTraceIndex;
    }

    public string SchemaId { get; }
    public string SchemaVersion { get; }
    public StableDesignId Id { get; }
    public PackageId PackageId { get; }
    public long PackageRevision { get; }
    public DesignRevisionHash DesignRevisionHash { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<EvidenceRecord> EvidenceRecords { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<VerificationReport> VerificationReports { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<GateDecision> GateDecisions { get; }

    public EvidenceTraceIndex? EvidenceTraceIndex { get; }

    /// <summary>
    /// True for the exact v1 schema with no unknown members, whose records, reports and decisions
    /// all belong to this package revision and whose records and reports are qualifiable.
    /// </summary>
    [JsonIgnore]
    public bool IsSupportedForQualification =>
        SchemaId == V1SchemaId &&
        SchemaVersion == V1SchemaVersion &&
        ExtensionData.Count == 0 &&
        EvidenceRecords.All(record => record.IsQualifiable && record.PackageId == PackageId && record.PackageRevision == PackageRevision) &&
        VerificationReports.All(report => report.IsQualifiable && report.PackageId == PackageId && report.PackageRevision == PackageRevision) &&
        GateDecisions.All(decision => decision.ExtensionData.Count == 0);

    /// <summary>
    /// Checks that this ledger is the earlier one with entries appended: same identity and
    /// revision, and every earlier record, report and decision unchanged at its position.
    /// </summary>
    /// <exception cref="InvalidDataException">Thrown when anything earlier was changed or removed.</exception>
    public void ValidateAppendOf(EvidenceLedger earlier)
    {
        ArgumentNullException.ThrowIfNull(earlier);
        if (SchemaId != earlier.SchemaId || Id != earlier.Id || PackageId != earlier.PackageId ||
            PackageRevision != earlier.PackageRevision || DesignRevisionHash != earlier.DesignRevisionHash)
            throw new InvalidDataException("The ledger is not a continuation of the earlier ledger.");
        if (!IsPrefix(earlier.EvidenceRecords, EvidenceRecords) ||
            !IsPrefix(earlier.VerificationReports, VerificationReports) ||
            !IsPrefix(earlier.GateDecisions, GateDecisions))
            throw new InvalidDataException("An earlier ledger entry was changed or removed.");
    }

    private static bool IsPrefix<T>(IReadOnlyList<T> earlier, IReadOnlyList<T> later) =>
        earlier.Count <= later.Count &&
        earlier.Select((item, index) => CanonicalDesignJson.Serialize(item) == CanonicalDesignJson.Serialize(later[index])).All(same => same);
}
