/*
 * Holds the inputs and outcomes of the support-cluster placement stages: admission, its integrity
 * check, the successor-revision build, read-back, publication and DQA precedence. The admission
 * model is what the read-back and publication inputs carry forward. Most result classes pair a
 * nullable payload with issue codes behind a private constructor and derive their Outcome from
 * whether the payload is present. Their Require methods either return that payload or throw
 * InvalidOperationException with the codes joined by semicolons. The input classes copy the
 * caller's byte buffers into immutable arrays when they are built.
 */
using System.Collections.Immutable;
using TorlaVo.AI.Design.Verification;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>The creation binding of the placement result for one affected part.</summary>
internal sealed record SupportClusterPlacementResultCreation(DesignPartId PartId, CreationBinding Creation);

/// <summary>
/// Everything one admission reads: the current root with its revision hash and history, the
/// compiler input, the requested constraint and policy, the exact plan bytes and reference, the
/// creation bindings of plan, plan input and results, and the change-set identities.
/// </summary>
internal sealed record SupportClusterPlacementAdmissionInput(
    DesignRevisionRoot? CurrentRoot,
    DesignRevisionHash CurrentRevisionHash,
    IReadOnlyList<DesignRevisionRoot> CurrentRootHistory,
    SupportClusterConstraintCompilerInput? CompilerInput,
    DesignConstraintId RequestedConstraintId,
    SupportClusterPlacementSearchPolicy? SearchPolicy,
    ReadOnlyMemory<byte> ExactPlanBytes,
    ArtifactRef? PlanArtifact,
    CreationBinding? PlanCreation,
    CreationBinding? PlanInputCreation,
    IReadOnlyList<SupportClusterPlacementResultCreation> ResultCreations,
    DesignOperationId OperationId,
    DesignChangeSetId ChangeSetId,
    string IdempotencyKey);

/// <summary>
/// An admitted placement: the root and lineage it was admitted against, the strictly read plan,
/// the approved plan reference and plan input it introduces, the result creations and the sealed
/// change set.
/// </summary>
internal sealed record SupportClusterPlacementAdmissionModel(
    DesignRevisionRoot CurrentRoot,
    DesignRevisionHash CurrentRevisionHash,
    IReadOnlyList<DesignRevisionRoot> CurrentRootHistory,
    SupportClusterPlacementPlanArtifact PlanArtifact,
    PlacementPlanRef ApprovedPlan,
    AuthoritativeDesignInput PlanInput,
    IReadOnlyList<SupportClusterPlacementResultCreation> ResultCreations,
    DesignChangeSet ChangeSet);

/// <summary>Either the admission or the issue codes that refused it.</summary>
internal sealed class SupportClusterPlacementAdmissionResult
{
    /// <summary>
    /// Null exactly when no admission was made; the constructor derives Outcome from this field
    /// rather than taking it as an argument.
    /// </summary>
    private readonly SupportClusterPlacementAdmissionModel? _admission;

    private SupportClusterPlacementAdmissionResult(SupportClusterPlacementAdmissionModel? admission, IEnumerable<string> issueCodes)
    {
        _admission = admission;
        // Codes are deduplicated ordinally but kept in the caller's order; the integrity and
        // read-back results also sort theirs.
        IssueCodes = [.. issueCodes.Distinct(StringComparer.Ordinal)];
        Outcome = admission is null ? SupportClusterPlacementAdmissionOutcome.Indeterminate : SupportClusterPlacementAdmissionOutcome.Admitted;
    }

    internal SupportClusterPlacementAdmissionOutcome Outcome { get; }
    internal IReadOnlyList<string> IssueCodes { get; }

    /// <summary>
    /// Codes are joined with ';', so codes ["a", "b"] give the message "The placement was not
    /// admitted: a;b".
    /// </summary>
    internal SupportClusterPlacementAdmissionModel RequireAdmission() => _admission ?? throw new InvalidOperationException(
        "The placement was not admitted: " + string.Join(';', IssueCodes));

    internal static SupportClusterPlacementAdmissionResult Admitted(SupportClusterPlacementAdmissionModel admission) =>
        new(admission ?? throw new ArgumentNullException(nameof(admission)), []);

    internal static SupportClusterPlacementAdmissionResult Indeterminate(IEnumerable<string> issueCodes)
    {
        // A null sequence is taken as empty and then rejected like one, so an indeterminate
        // admission always names at least one code.
        var codes = issueCodes?.ToArray() ?? [];
        if (codes.Length == 0) throw new ArgumentException("An indeterminate admission needs an issue code.", nameof(issueCodes));
        return new(null, codes);
    }
}

/// <summary>The integrity check of an admission: valid with its strictly re-read plan, or the
/// issue codes found.</summary>
internal sealed class SupportClusterPlacementAdmissionIntegrityResult
{
    /// <summary>
    /// The strictly re-read plan; IsValid and RequireStrictPlan both go by whether it is set.
    /// </summary>
    private readonly SupportClusterPlacementPlanArtifact? _plan;

    private SupportClusterPlacementAdmissionIntegrityResult(SupportClusterPlacementPlanArtifact? plan, IEnumerable<string> issueCodes)
    {
        _plan = plan;
        // Sorting makes the list independent of the order the checks reported in: ["b", "a", "b"]
        // becomes ["a", "b"].
        IssueCodes = [.. issueCodes.Distinct(StringComparer.Ordinal).OrderBy(code => code, StringComparer.Ordinal)];
    }

    internal bool IsValid => _plan is not null;
    internal IReadOnlyList<string> IssueCodes { get; }

    internal SupportClusterPlacementPlanArtifact RequireStrictPlan() => _plan ?? throw new InvalidOperationException(
        "The placement admission is invalid: " + string.Join(';', IssueCodes));

    internal static SupportClusterPlacementAdmissionIntegrityResult Valid(SupportClusterPlacementPlanArtifact plan) =>
        new(plan ?? throw new ArgumentNullException(nameof(plan)), []);

    internal static SupportClusterPlacementAdmissionIntegrityResult Invalid(IEnumerable<string> issueCodes)
    {
        // Same rule as an indeterminate admission: a null or empty code list throws, so an invalid
        // integrity result always explains itself.
        var codes = issueCodes?.ToArray() ?? [];
        if (codes.Length == 0) throw new ArgumentException("An invalid admission needs an issue code.", nameof(issueCodes));
        return new(null, codes);
    }
}

/// <summary>The projected successor root, its revision hash and the exact canonical preimage, or
/// the issue codes that stopped the projection.</summary>
internal sealed class SupportClusterPlacementRevisionBuildResult
{
    private readonly DesignRevisionRoot? _successor;
    /// <summary>
    /// Left at default when no successor was built. It is read only through
    /// RequireSuccessorRevisionHash, which checks the successor first, so the default hash is never
    /// handed out.
    /// </summary>
    private readonly DesignRevisionHash _hash;

    private SupportClusterPlacementRevisionBuildResult(
        DesignRevisionRoot? successor, DesignRevisionHash hash, ReadOnlySpan<byte> preimage, IEnumerable<string> issueCodes)
    {
        _successor = successor;
        _hash = hash;
        // The preimage is copied, so later writes to the caller's byte[] cannot change
        // ExactSuccessorBytes.
        ExactSuccessorBytes = [.. preimage];
        // Codes are stored exactly as given, without deduplication or sorting.
        IssueCodes = [.. issueCodes];
        Outcome = successor is null ? SupportClusterPlacementRevisionBuildOutcome.Indeterminate : SupportClusterPlacementRevisionBuildOutcome.Built;
    }

    /// <summary>
    /// Built when a successor root is present and Indeterminate otherwise; it is set in the
    /// constructor from that one field.
    /// </summary>
    internal SupportClusterPlacementRevisionBuildOutcome Outcome { get; }
    internal IReadOnlyList<string> IssueCodes { get; }
    internal ImmutableArray<byte> ExactSuccessorBytes { get; }

    internal DesignRevisionRoot RequireSuccessorRoot() => _successor ?? throw new InvalidOperationException(
        "No placement successor was built: " + string.Join(';', IssueCodes));

    /// <summary>
    /// The successor, not the hash, decides whether this throws, because an indeterminate result
    /// holds a default hash.
    /// </summary>
    internal DesignRevisionHash RequireSuccessorRevisionHash() => _successor is null
        ? throw new InvalidOperationException("No placement successor was built: " + string.Join(';', IssueCodes))
        : _hash;

    internal static SupportClusterPlacementRevisionBuildResult Built(
        DesignRevisionRoot successor, DesignRevisionHash hash, byte[] exactSuccessorBytes)
    {
        ArgumentNullException.ThrowIfNull(successor);
        ArgumentNullException.ThrowIfNull(exactSuccessorBytes);
        // Only a known hash is accepted, which keeps a built result from pairing a successor with
        // an incomplete revision hash.
        if (!hash.IsKnown) throw new ArgumentException("The successor hash must be known.", nameof(hash));
        return new(successor, hash, exactSuccessorBytes, []);
    }

    /// <summary>
    /// A null code sequence counts as empty; the hash is default and the exact successor bytes are
    /// empty.
    /// </summary>
    internal static SupportClusterPlacementRevisionBuildResult Indeterminate(IEnumerable<string> issueCodes) =>
        new(null, default, [], issueCodes ?? []);
}

/// <summary>What a read-back checks: the admission, the evaluated successor root, the exact
/// source and current board bytes and the current board's artifact reference.</summary>
internal sealed class SupportClusterPlacementReadBackInput
{
    /// <summary>
    /// Only the byte buffers are processed here; the admission, evaluated root and current board
    /// reference are stored as passed.
    /// </summary>
    internal SupportClusterPlacementReadBackInput(
        SupportClusterPlacementAdmissionModel admission,
        DesignRevisionRoot evaluatedRoot,
        ReadOnlyMemory<byte> exactSourceBoardBytes,
        ReadOnlyMemory<byte> exactCurrentBoardBytes,
        ArtifactRef currentBoardArtifact)
    {
        Admission = admission;
        EvaluatedRoot = evaluatedRoot;
        // Copied so later changes to the caller's buffers cannot alter what is verified.
        ExactSourceBoardBytes = [.. exactSourceBoardBytes.Span];
        ExactCurrentBoardBytes = [.. exactCurrentBoardBytes.Span];
        CurrentBoardArtifact = currentBoardArtifact;
    }

    internal SupportClusterPlacementAdmissionModel Admission { get; }
    internal DesignRevisionRoot EvaluatedRoot { get; }
    internal ImmutableArray<byte> ExactSourceBoardBytes { get; }
    internal ImmutableArray<byte> ExactCurrentBoardBytes { get; }
    internal ArtifactRef CurrentBoardArtifact { get; }
}

/// <summary>The read-back verdict, its sorted issue codes and the evidence issued (absent when
/// the bindings could not be trusted).</summary>
internal sealed class SupportClusterPlacementReadBackResult
{
    private SupportClusterPlacementReadBackResult(
        SupportClusterPlacementReadBackOutcome outcome,
        SupportClusterPlacementEvidenceArtifact? evidence,
        IEnumerable<string> issueCodes)
    {
        Outcome = outcome;
        Evidence = evidence;
        // Codes are deduplicated and sorted ordinally, so two read-backs with the same findings
        // report identical code lists.
        IssueCodes = [.. issueCodes.Distinct(StringComparer.Ordinal).OrderBy(code => code, StringComparer.Ordinal)];
    }

    internal SupportClusterPlacementReadBackOutcome Outcome { get; }
    internal SupportClusterPlacementEvidenceArtifact? Evidence { get; }
    internal IReadOnlyList<string> IssueCodes { get; }

    /// <summary>
    /// Evidence may also be present on an Indeterminate result, so this succeeds for any outcome
    /// that carries evidence, not only Matched.
    /// </summary>
    internal SupportClusterPlacementEvidenceArtifact RequireEvidence() => Evidence ?? throw new InvalidOperationException(
        "The placement read-back issued no evidence: " + string.Join(';', IssueCodes));

    /// <summary>
    /// Matched always carries evidence and no issue codes.
    /// </summary>
    internal static SupportClusterPlacementReadBackResult Matched(SupportClusterPlacementEvidenceArtifact evidence) =>
        new(SupportClusterPlacementReadBackOutcome.Matched, evidence ?? throw new ArgumentNullException(nameof(evidence)), []);

    /// <summary>
    /// A mismatch still requires evidence; the issue codes travel alongside it.
    /// </summary>
    internal static SupportClusterPlacementReadBackResult Mismatch(
        SupportClusterPlacementEvidenceArtifact evidence, IEnumerable<string> issueCodes) =>
        new(SupportClusterPlacementReadBackOutcome.Mismatch, evidence ?? throw new ArgumentNullException(nameof(evidence)), issueCodes);

    /// <summary>
    /// Evidence is optional here and defaults to null, and this is the only factory where it may be
    /// absent.
    /// </summary>
    internal static SupportClusterPlacementReadBackResult Indeterminate(
        IEnumerable<string> issueCodes, SupportClusterPlacementEvidenceArtifact? evidence = null) =>
        new(SupportClusterPlacementReadBackOutcome.Indeterminate, evidence, issueCodes);
}

/// <summary>One file of a placement publication: its role, reference and exact bytes.</summary>
internal sealed class SupportClusterPlacementPublicationFile
{
    internal SupportClusterPlacementPublicationFile(string role, ArtifactRef artifact, ReadOnlyMemory<byte> exactBytes)
    {
        // The role is validated against SupportClusterPlacementPublicationFileRoles.IsKnown before
        // anything else is stored, so an unknown role fails before the artifact is null-checked.
        Role = SupportClusterPlacementPublicationFileRoles.IsKnown(role)
            ? role
            : throw new ArgumentException("Unknown placement publication file role.", nameof(role));
        Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        // The bytes are copied so the file keeps what it was built with, whatever the caller later
        // does to its buffer.
        ExactBytes = [.. exactBytes.Span];
    }

    internal string Role { get; }
    internal ArtifactRef Artifact { get; }
    internal ImmutableArray<byte> ExactBytes { get; }
}

/// <summary>What a publication is built from: the admission, the exact source board bytes and the
/// board-generated quality settings.</summary>
internal sealed class SupportClusterPlacementPublicationInput
{
    internal SupportClusterPlacementPublicationInput(
        SupportClusterPlacementAdmissionModel admission,
        ReadOnlyMemory<byte> exactSourceBoardBytes,
        QualitySettings boardQualitySettings)
    {
        Admission = admission;
        // Copied like the read-back input's buffers; the admission and quality settings are stored
        // as given.
        ExactSourceBoardBytes = [.. exactSourceBoardBytes.Span];
        BoardQualitySettings = boardQualitySettings;
    }

    internal SupportClusterPlacementAdmissionModel Admission { get; }
    internal ImmutableArray<byte> ExactSourceBoardBytes { get; }
    internal QualitySettings BoardQualitySettings { get; }
}

/// <summary>Either the qualified publication bundle or the issue codes that stopped it.</summary>
internal sealed class SupportClusterPlacementPublicationResult
{
    private readonly SupportClusterPlacementPublicationBundle? _bundle;

    private SupportClusterPlacementPublicationResult(SupportClusterPlacementPublicationBundle? bundle, IEnumerable<string> issueCodes)
    {
        _bundle = bundle;
        // Codes are deduplicated but not sorted, in the same way as the admission result.
        IssueCodes = [.. issueCodes.Distinct(StringComparer.Ordinal)];
        // Qualified when a bundle is present and Indeterminate otherwise; no other outcome can be
        // produced.
        Outcome = bundle is null ? SupportClusterPlacementPublicationOutcome.Indeterminate : SupportClusterPlacementPublicationOutcome.Qualified;
    }

    internal SupportClusterPlacementPublicationOutcome Outcome { get; }
    internal IReadOnlyList<string> IssueCodes { get; }

    internal SupportClusterPlacementPublicationBundle RequireBundle() => _bundle ?? throw new InvalidOperationException(
        "The placement publication is not qualified: " + string.Join(';', IssueCodes));

    internal static SupportClusterPlacementPublicationResult Qualified(SupportClusterPlacementPublicationBundle bundle) =>
        new(bundle ?? throw new ArgumentNullException(nameof(bundle)), []);

    /// <summary>
    /// A null code sequence counts as empty and is not rejected, unlike the admission and integrity
    /// factories.
    /// </summary>
    internal static SupportClusterPlacementPublicationResult Indeterminate(IEnumerable<string> issueCodes) =>
        new(null, issueCodes ?? []);
}

/// <summary>The trusted placement context DQA precedence is applied under: the read-back input and
/// result, the placement verification input and report, and the board quality settings.</summary>
internal sealed record SupportClusterDqaPrecedenceContext(
    SupportClusterPlacementReadBackInput? ReadBackInput,
    SupportClusterPlacementReadBackResult? ReadBackResult,
    DesignVerificationInput? PlacementVerificationInput,
    VerificationReport? PlacementVerificationReport,
    QualitySettings? BoardQualitySettings);

/// <summary>One proxy violation superseded by matched placement evidence, and what supersedes it.</summary>
internal sealed record SupportClusterDqaSupersessionAudit(
    string ViolationId,
    DesignConstraintId ConstraintId,
    DesignPartId PartId,
    string MaterializedReference,
    Guid FootprintId,
    ArtifactRef EvidenceArtifact,
    ArtifactHash? PlacementVerificationReportHash);

/// <summary>The board score after DQA precedence, its outcome, issue codes, the supersessions made
/// and the placement report it rests on.</summary>
internal sealed class SupportClusterDqaPrecedenceResult
{
    private SupportClusterDqaPrecedenceResult(
        SupportClusterDqaPrecedenceOutcome outcome,
        BoardQualityScore score,
        IEnumerable<string> issueCodes,
        IEnumerable<SupportClusterDqaSupersessionAudit> supersessions,
        VerificationReport? placementVerificationReport)
    {
        Outcome = outcome;
        // A score is required for every outcome, so even NotApplicable and Indeterminate results
        // carry the board score.
        Score = score ?? throw new ArgumentNullException(nameof(score));
        IssueCodes = [.. issueCodes.Distinct(StringComparer.Ordinal)];
        // Supersessions are copied as given; only the Matched factory passes a non-empty sequence.
        Supersessions = [.. supersessions];
        PlacementVerificationReport = placementVerificationReport;
    }

    internal SupportClusterDqaPrecedenceOutcome Outcome { get; }
    internal BoardQualityScore Score { get; }
    internal IReadOnlyList<string> IssueCodes { get; }
    internal IReadOnlyList<SupportClusterDqaSupersessionAudit> Supersessions { get; }
    internal VerificationReport? PlacementVerificationReport { get; }

    /// <summary>
    /// No precedence was applied, so there are no codes, no supersessions and no placement report.
    /// </summary>
    internal static SupportClusterDqaPrecedenceResult NotApplicable(BoardQualityScore score) =>
        new(SupportClusterDqaPrecedenceOutcome.NotApplicable, score, [], [], null);

    /// <summary>
    /// This is the only outcome that records supersessions, and it carries no issue codes; the
    /// placement report is required.
    /// </summary>
    internal static SupportClusterDqaPrecedenceResult Matched(
        BoardQualityScore score, IEnumerable<SupportClusterDqaSupersessionAudit> supersessions, VerificationReport placementReport) =>
        new(SupportClusterDqaPrecedenceOutcome.Matched, score, [], supersessions, placementReport);

    /// <summary>
    /// Adverse carries issue codes and the placement report but never supersessions, so no proxy
    /// violation is superseded on this path.
    /// </summary>
    internal static SupportClusterDqaPrecedenceResult Adverse(
        BoardQualityScore score, IEnumerable<string> issueCodes, VerificationReport placementReport) =>
        new(SupportClusterDqaPrecedenceOutcome.Adverse, score, issueCodes, [], placementReport);

    /// <summary>
    /// The placement report is optional here, because the precedence may stop before a report is
    /// available.
    /// </summary>
    internal static SupportClusterDqaPrecedenceResult Indeterminate(
        BoardQualityScore score, IEnumerable<string> issueCodes, VerificationReport? placementReport = null) =>
        new(SupportClusterDqaPrecedenceOutcome.Indeterminate, score, issueCodes, [], placementReport);
}
