using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Design.Persistence;

/// <summary>
/// One workflow stage as a v2 package records it: its state, the qualification level it has
/// reached, where the projection came from, the legacy status it was read from, its artifacts and
/// the finding codes that explain a degraded projection.
/// </summary>
public sealed record WorkflowStageSnapshot(
    string Stage,
    WorkflowStageState State,
    ArtifactQualificationLevel QualificationLevel,
    string Source,
    string? LegacyStatus,
    IReadOnlyList<string> ArtifactReferences,
    IReadOnlyList<string> Reasons);

/// <summary>
/// One item the package lists: its kind, reference, the stage it belongs to (null for whole-workflow
/// items), its content hash, whether its content was captured, and the captured bytes (Base64)
/// where the package carries them itself.
/// </summary>
public sealed record WorkflowManifestEntry(
    string Kind,
    string Reference,
    string? Stage,
    string? Sha256 = null,
    bool IsCommitted = false,
    string? ContentBase64 = null);

/// <summary>A problem found while importing a legacy workflow (codes in <see cref="WorkflowImportFindingCodes"/>).</summary>
public sealed record WorkflowImportFinding(
    string Code,
    string Stage,
    string? ArtifactReference,
    bool IsBlocking,
    string Message);

/// <summary>A legacy decision kept as provenance only: its kind, stage, status, what it means now, and the raw legacy record.</summary>
public sealed record LegacyDecisionProvenance(
    string Kind,
    string? Stage,
    string Status,
    string Note,
    string? RawJson = null);

/// <summary>A verifier a workflow can run for a stage, and whether it is mandatory and whether it is a legacy one.</summary>
public sealed record WorkflowVerifierCapability(string VerifierId, string VerifierVersion, bool IsMandatory, bool IsLegacy);
