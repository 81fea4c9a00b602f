using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Verification;

/// <summary>How a quality rule's findings were suppressed for a run: rule, kind, source and sheet.</summary>
public sealed record VerificationRuleSuppression(string RuleId, string Kind, string Source, string? SheetName = null);

/// <summary>One measured value a verifier reports, with the objects it was measured on.</summary>
public sealed record VerificationMeasurement(
    string MeasurementId,
    string QuantityKind,
    decimal Value,
    string Unit,
    IReadOnlyList<StableDesignId>? SubjectIds = null)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<StableDesignId> SubjectIds { get; init; } = ContractPrimitives.Freeze(SubjectIds);
}

/// <summary>How to reproduce a verification: an optional script artifact and instructions.</summary>
public sealed record VerificationReproduction(ArtifactRef? ScriptArtifact, string Instructions);

/// <summary>
/// One finding of a verifier: code, class ("hard" or "soft"), severity ("error", "warning" or
/// "info"), whether it may be waived, message, the objects, measurements and evidence involved,
/// and the waiver or rule suppression that applies.
/// </summary>
public sealed record VerificationFinding(
    VerificationFindingId Id,
    string FindingCode,
    string FindingClass,
    string Severity,
    bool Waivable,
    string Message,
    IReadOnlyList<StableDesignId>? AffectedDesignIds = null,
    IReadOnlyList<string>? MeasurementIds = null,
    IReadOnlyList<ArtifactRef>? EvidenceArtifacts = null,
    string? WaiverReason = null,
    VerificationRuleSuppression? RuleSuppression = null)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<StableDesignId> AffectedDesignIds { get; init; } = ContractPrimitives.Freeze(AffectedDesignIds);

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> MeasurementIds { get; init; } = ContractPrimitives.Freeze(MeasurementIds);

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactRef> EvidenceArtifacts { get; init; } = ContractPrimitives.Freeze(EvidenceArtifacts);

    /// <summary>A hard error that no waiver covers.</summary>
    [JsonIgnore]
    public bool IsHardFailure => FindingClass == "hard" && Severity == "error" && !(Waivable && WaiverReason is not null);
}

/// <summary>
/// What one checker found for one stage of one exact design revision: the inspected artifacts,
/// checker, policy and tool, status ("pass", "fail" or "indeterminate"), findings, measurements,
/// evidence and reproduction. A sealed report carries the canonical hash of the rest.
/// </summary>
public sealed record VerificationReport : ExtensibleDesignRecord
{
    public const string V1SchemaId = "torlavo.design.verification-report";

    [JsonConstructor]
    public VerificationReport(
        string schemaId,
        string schemaVersion,
        VerificationReportId id,
        PackageId packageId,
        long packageRevision,
        DesignRevisionHash designRevisionHash,
        ProposalHash? applicableProposalHash,
        string stage,
        IReadOnlyList<ArtifactSetHash>? inspectedArtifactSetHashes,
        IReadOnlyList<ArtifactRef>? inspectedArtifacts,
        string checkerId,
        string checkerVersion,
        string policyId,
        string policyVersion,
        string toolId,
        string toolVersion,
        string status,
        IReadOnlyList<VerificationFinding>? findings,
        IReadOnlyList<VerificationMeasurement>? measurements,
        IReadOnlyList<EvidenceRecordHash>? evidenceRecordHashes,
        IReadOnlyList<ArtifactRef>? evidenceAttachments,
        VerificationReproduction reproduction,
        SchematicProtectedRuleExecutionCensus? protectedRuleCensus = null,
        ArtifactHash? verificationReportHash = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown || !packageId.IsKnown || !designRevisionHash.IsKnown)
            throw new ArgumentException("A report binds known report, package and revision identities.", nameof(id));
        if (packageRevision < 1) throw new ArgumentOutOfRangeException(nameof(packageRevision));
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        Id = id;
        PackageId = packageId;
        PackageRevision = packageRevision;
        DesignRevisionHash = designRevisionHash;
        ApplicableProposalHash = applicableProposalHash;
        Stage = ContractPrimitives.RequireText(stage, nameof(stage));
        InspectedArtifactSetHashes = ContractPrimitives.Freeze(inspectedArtifactSetHashes);
        InspectedArtifacts = ContractPrimitives.Freeze(inspectedArtifacts);
        CheckerId = ContractPrimitives.RequireText(checkerId, nameof(checkerId));
        CheckerVersion = ContractPrimitives.RequireText(checkerVersion, nameof(checkerVersion));
        PolicyId = ContractPrimitives.RequireText(policyId, nameof(policyId));
        PolicyVersion = ContractPrimitives.RequireText(policyVersion, nameof(policyVersion));
        ToolId = ContractPrimitives.RequireText(toolId, nameof(toolId));
        ToolVersion = ContractPrimitives.RequireText(toolVersion, nameof(toolVersion));
        Status = ContractPrimitives.RequireText(status, nameof(status));
        Findings = ContractPrimitives.Freeze(findings);
        Measurements = ContractPrimitives.Freeze(measurements);
        EvidenceRecordHashes = ContractPrimitives.Freeze(evidenceRecordHashes);
        EvidenceAttachments = ContractPrimitives.Freeze(evidenceAttachments);
        Reproduction = reproduction ?? throw new ArgumentNullException(nameof(reproduction));
        ProtectedRuleCensus = protectedRuleCensus;
        VerificationReportHash = verificationReportHash;
    }

    public string SchemaId { get; }
    public string SchemaVersion { get; }
    public VerificationReportId Id { get; }
    public PackageId PackageId { get; }
    public long PackageRevision { get; }
    public DesignRevisionHash DesignRevisionHash { get; }
    public ProposalHash? ApplicableProposalHash { get; }
    public string Stage { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactSetHash> InspectedArtifactSetHashes { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "relativePath")]
    public IReadOnlyList<ArtifactRef> InspectedArtifacts { get; }

    public string CheckerId { get; }
    public string CheckerVersion { get; }
    public string PolicyId { get; }
    public string PolicyVersion { get; }
    public string ToolId { get; }
    public string ToolVersion { get; }
    public string Status { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<VerificationFinding> Findings { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "measurementId")]
    public IReadOnlyList<VerificationMeasurement> Measurements { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<EvidenceRecordHash> EvidenceRecordHashes { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "relativePath")]
    public IReadOnlyList<ArtifactRef> EvidenceAttachments { get; }

    public VerificationReproduction Reproduction { get; }

    public SchematicProtectedRuleExecutionCensus? ProtectedRuleCensus { get; }

    /// <summary>Canonical hash of the report without this member; null until <see cref="Seal"/>.</summary>
    public ArtifactHash? VerificationReportHash { get; }

    /// <summary>True when some finding is a hard error that no waiver covers.</summary>
    [JsonIgnore]
    public bool HasHardFailure => Findings.Any(finding => finding.IsHardFailure);

    /// <summary>
    /// True for a sealed report of the known schema with a matching hash, a known status, no
    /// unknown members, and a "pass" status only when no finding is a hard failure.
    /// </summary>
    [JsonIgnore]
    public bool IsQualifiable =>
        SchemaId == V1SchemaId &&
        ExtensionData.Count == 0 &&
        Status is "pass" or "fail" or "indeterminate" &&
        (Status != "pass" || !HasHardFailure) &&
        VerificationReportHasher.Verify(this);

    public VerificationReport Seal() => WithHash(VerificationReportHasher.Compute(this));

    internal VerificationReport WithHash(ArtifactHash? hash) =>
        new(SchemaId, SchemaVersion, Id, PackageId, PackageRevision, DesignRevisionHash, ApplicableProposalHash, Stage,
            InspectedArtifactSetHashes, InspectedArtifacts, CheckerId, CheckerVersion, PolicyId, PolicyVersion, ToolId,
            ToolVersion, Status, Findings, Measurements, EvidenceRecordHashes, EvidenceAttachments, Reproduction,
            ProtectedRuleCensus, hash, ExtensionData);
}

/// <summary>Computes and checks the canonical hash a sealed verification report carries.</summary>
public static class VerificationReportHasher
{
    public static ArtifactHash Compute(VerificationReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return CanonicalDesignJson.ComputeHash(report.WithHash(null));
    }

    public static bool Verify(VerificationReport report) =>
        report?.VerificationReportHash is { } hash && hash == Compute(report);
}
