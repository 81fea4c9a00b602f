using System.Collections.Immutable;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// What a plan records of the search that selected its poses: the source board hash, the policy
/// it ran (rotations deduplicated and sorted), the candidate census and the selected metrics.
/// </summary>
internal sealed record SupportClusterPlacementSelectionReceipt(
    ArtifactHash SourceBoardContentHash,
    string SearchPolicyId,
    int SearchPolicyVersion,
    long GridStepNm,
    int RingCount,
    IReadOnlyList<int> RotationDegrees,
    long MaximumCandidateCount,
    long TotalCandidateCount,
    long EvaluatedCandidateCount,
    long LegalCandidateCount,
    bool IsComplete,
    ArtifactHash CandidateSetHash,
    SupportClusterPlacementMetrics SelectedMetrics)
{
    /// <summary>True when this receipt records exactly the given board, policy, census and
    /// selected metrics; the policy's rotations count as their sorted distinct set.</summary>
    internal bool MatchesSearch(
        ArtifactHash sourceBoardContentHash,
        SupportClusterPlacementSearchPolicy policy,
        SupportClusterPlacementCandidateCensus census,
        SupportClusterPlacementMetrics selectedMetrics)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(census);
        return SourceBoardContentHash == sourceBoardContentHash
            && string.Equals(SearchPolicyId, policy.PolicyId, StringComparison.Ordinal)
            && SearchPolicyVersion == policy.PolicyVersion
            && GridStepNm == policy.GridStepNm
            && RingCount == policy.RingCount
            && RotationDegrees.SequenceEqual(policy.RotationDegrees.Distinct().Order())
            && MaximumCandidateCount == policy.MaximumCandidateCount
            && TotalCandidateCount == census.TotalCandidateCount
            && EvaluatedCandidateCount == census.EvaluatedCandidateCount
            && LegalCandidateCount == census.LegalCandidateCount
            && IsComplete == census.IsComplete
            && CandidateSetHash == census.CandidateSetHash
            && SelectedMetrics == selectedMetrics;
    }
}

/// <summary>One compiled constraint of a plan with the selected candidate, its poses and the
/// search receipt.</summary>
internal sealed record SupportClusterPlannedConstraint(
    SupportClusterConstraint Constraint,
    string SelectedCandidateId,
    IReadOnlyList<SupportClusterComponentPose> Poses,
    SupportClusterPlacementSelectionReceipt SelectionReceipt);

/// <summary>The sealed content of a placement plan.</summary>
internal sealed record SupportClusterPlacementPlanBody(
    string SchemaId,
    int SchemaVersion,
    DesignPlacementPlanId PlanId,
    DesignBoardPlanId BoardPlanId,
    DesignRevisionHash SourceDesignRevisionHash,
    string EngineId,
    string EngineVersion,
    string SearchPolicyId,
    string SearchPolicyVersion,
    IReadOnlyList<SupportClusterPlannedConstraint> PlannedConstraints);

/// <summary>A plan body and the hash that seals it.</summary>
internal sealed record SupportClusterPlacementPlanDocument(
    SupportClusterPlacementPlanBody Body,
    ArtifactHash BodyHash);

/// <summary>A plan document, its exact canonical bytes and its content-addressed reference.</summary>
internal sealed class SupportClusterPlacementPlanArtifact
{
    internal SupportClusterPlacementPlanArtifact(
        SupportClusterPlacementPlanDocument document,
        ReadOnlyMemory<byte> exactBytes,
        ArtifactRef artifact)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        ExactBytes = [.. exactBytes.Span];
        Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
    }

    internal SupportClusterPlacementPlanDocument Document { get; }
    internal ImmutableArray<byte> ExactBytes { get; }
    internal ArtifactRef Artifact { get; }
}

/// <summary>A pad as observed on the current board: its centroid and the net name it carries.</summary>
internal sealed record SupportClusterObservedPad(long XNm, long YNm, string MaterializedNetName);

/// <summary>One bound pad of a participant: the expected centroid from the plan and what the
/// current board shows (null when the pad could not be observed).</summary>
internal sealed record SupportClusterPadEvidence(
    DesignPinId PinId,
    string FootprintPadKey,
    DesignNetId NetId,
    string MaterializedNetName,
    long ExpectedXNm,
    long ExpectedYNm,
    SupportClusterObservedPad? Observed);

/// <summary>One participant as read back: its expected and actual pose and its pads.</summary>
internal sealed record SupportClusterComponentEvidence(
    DesignPartId PartId,
    string MaterializedReference,
    ArtifactHash FootprintContentHash,
    SupportClusterComponentPose ExpectedPose,
    SupportClusterComponentPose? ActualPose,
    IReadOnlyList<SupportClusterPadEvidence> Pads);

/// <summary>The read-back of one planned constraint: its compilation, search and read-back
/// dispositions, the census, the selected candidate and metrics, the components and the issues.</summary>
internal sealed record SupportClusterConstraintEvidence(
    DesignConstraintId ConstraintId,
    SupportClusterConstraint CompiledConstraint,
    string CompilationDisposition,
    string SearchDisposition,
    string ReadBackDisposition,
    long TotalCandidateCount,
    ArtifactHash CandidateSetHash,
    string SelectedCandidateId,
    SupportClusterPlacementMetrics SelectedMetrics,
    IReadOnlyList<SupportClusterComponentEvidence> Components,
    IReadOnlyList<string> IssueCodes);

/// <summary>The sealed content of placement evidence: the revisions and plan it binds, the board
/// it read, the verifier and policy, and one row per constraint.</summary>
internal sealed record SupportClusterPlacementEvidenceBody(
    string SchemaId,
    int SchemaVersion,
    DesignBoardPlanId BoardPlanId,
    DesignRevisionHash SourceDesignRevisionHash,
    DesignRevisionHash EvaluatedDesignRevisionHash,
    DesignPlacementPlanId PlanId,
    ArtifactHash? PlanContentHash,
    ArtifactHash? PlanBodyHash,
    ArtifactRef? BoardArtifact,
    string VerifierId,
    string VerifierVersion,
    string PolicyId,
    string PolicyVersion,
    IReadOnlyList<SupportClusterConstraintEvidence> Constraints);

/// <summary>An evidence body and the hash that seals it.</summary>
internal sealed record SupportClusterPlacementEvidenceDocument(
    SupportClusterPlacementEvidenceBody Body,
    ArtifactHash BodyHash);

/// <summary>An evidence document, its exact canonical bytes and its content-addressed reference.</summary>
internal sealed class SupportClusterPlacementEvidenceArtifact
{
    internal SupportClusterPlacementEvidenceArtifact(
        SupportClusterPlacementEvidenceDocument document,
        ReadOnlyMemory<byte> exactBytes,
        ArtifactRef artifact)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        ExactBytes = [.. exactBytes.Span];
        Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
    }

    internal SupportClusterPlacementEvidenceDocument Document { get; }
    internal ImmutableArray<byte> ExactBytes { get; }
    internal ArtifactRef Artifact { get; }
}

/// <summary>Why a stored placement artifact failed read-back, and where.</summary>
internal sealed record SupportClusterPlacementArtifactReadIssue(
    SupportClusterPlacementArtifactReadIssueCode Code,
    string? RelativePath,
    string Diagnostic);

/// <summary>Either the strictly read artifact or the issue that refused it.</summary>
internal sealed class SupportClusterPlacementArtifactReadResult<T>
    where T : class
{
    private readonly T? _model;

    private SupportClusterPlacementArtifactReadResult(T? model, IReadOnlyList<SupportClusterPlacementArtifactReadIssue> issues)
    {
        _model = model;
        Issues = issues;
    }

    internal bool IsComplete => _model is not null;

    internal IReadOnlyList<SupportClusterPlacementArtifactReadIssue> Issues { get; }

    internal T RequireModel() => _model ?? throw new InvalidOperationException(
        "The placement artifact failed read-back: " + string.Join(';', Issues.Select(issue => issue.Code)));

    internal static SupportClusterPlacementArtifactReadResult<T> Complete(T model) =>
        new(model ?? throw new ArgumentNullException(nameof(model)), []);

    internal static SupportClusterPlacementArtifactReadResult<T> Invalid(
        SupportClusterPlacementArtifactReadIssueCode code, string? relativePath, string diagnostic) =>
        new(null, [new SupportClusterPlacementArtifactReadIssue(code, relativePath, diagnostic)]);
}

/// <summary>The outcome of issuing one plan: the plan (only when issued), the search it rests on
/// and the issue codes.</summary>
internal sealed class SupportClusterPlacementPlanIssuanceResult
{
    private readonly SupportClusterPlacementPlanArtifact? _artifact;

    private SupportClusterPlacementPlanIssuanceResult(
        SupportClusterPlacementPlanIssuanceOutcome outcome,
        SupportClusterPlacementPlanArtifact? artifact,
        SupportClusterPlacementSearchResult? searchResult,
        IEnumerable<string> issueCodes)
    {
        Outcome = outcome;
        _artifact = artifact;
        SearchResult = searchResult;
        IssueCodes = [.. issueCodes.Distinct(StringComparer.Ordinal)];
    }

    internal SupportClusterPlacementPlanIssuanceOutcome Outcome { get; }
    internal SupportClusterPlacementSearchResult? SearchResult { get; }
    internal IReadOnlyList<string> IssueCodes { get; }

    internal SupportClusterPlacementPlanArtifact RequireArtifact() => _artifact ?? throw new InvalidOperationException(
        "No placement plan was issued: " + string.Join(';', IssueCodes));

    internal static SupportClusterPlacementPlanIssuanceResult Issued(
        SupportClusterPlacementPlanArtifact artifact,
        SupportClusterPlacementSearchResult searchResult) =>
        new(SupportClusterPlacementPlanIssuanceOutcome.Issued,
            artifact ?? throw new ArgumentNullException(nameof(artifact)), searchResult, []);

    internal static SupportClusterPlacementPlanIssuanceResult NotIssued(
        SupportClusterPlacementPlanIssuanceOutcome outcome,
        SupportClusterPlacementSearchResult? searchResult,
        IEnumerable<string> issueCodes)
    {
        if (outcome == SupportClusterPlacementPlanIssuanceOutcome.Issued)
            throw new ArgumentException("An issued outcome needs a plan.", nameof(outcome));
        return new(outcome, null, searchResult, issueCodes ?? []);
    }
}
