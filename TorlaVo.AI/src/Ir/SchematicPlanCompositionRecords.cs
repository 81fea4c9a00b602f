using System.Numerics;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>
/// One build of a composition: its index, the bound attempt request, the frontier candidate it
/// built, the planner's result and the plan signatures (as built and as kept), the postprocess
/// context signature, the disposition, the attempt it duplicates (if any) and its evaluation.
/// </summary>
internal sealed class SchematicPlanCompositionAttempt(
    int attemptIndex,
    SchematicPlanCompositionAttemptRequest attemptRequest,
    SchematicPlanFrontierCandidate candidate,
    SchematicPlanBuildResult buildResult,
    string? buildPlanSemanticSignature,
    string? planSemanticSignature,
    string postprocessContextSignature,
    SchematicPlanCompositionAttemptDisposition disposition,
    int? duplicateOfAttemptIndex,
    SchematicPlanCandidateEvaluation? evaluation)
{
    internal int AttemptIndex { get; } = attemptIndex;
    internal SchematicPlanCompositionAttemptRequest AttemptRequest { get; } = attemptRequest;
    internal SchematicPlanFrontierCandidate Candidate { get; } = candidate;
    internal SchematicPlanBuildResult BuildResult { get; } = buildResult;
    internal string? BuildPlanSemanticSignature { get; } = buildPlanSemanticSignature;
    internal string? PlanSemanticSignature { get; } = planSemanticSignature;
    internal string PostprocessContextSignature { get; } = postprocessContextSignature;
    internal SchematicPlanCompositionAttemptDisposition Disposition { get; } = disposition;
    internal int? DuplicateOfAttemptIndex { get; } = duplicateOfAttemptIndex;
    internal SchematicPlanCandidateEvaluation? Evaluation { get; } = evaluation;
    internal SchematicPostprocessContextSnapshot PostprocessContext => AttemptRequest.PostprocessContext;

    /// <summary>True while the built plan still has the signature recorded when it was built.</summary>
    internal bool IsPlanSignatureCurrent => BuildResult.Plan is null
        ? BuildPlanSemanticSignature is null
        : SchematicLayoutPlanSemanticSignature.Create(BuildResult.Plan)
            .Equals(BuildPlanSemanticSignature, StringComparison.Ordinal);
}

/// <summary>
/// What one composition produced: the request, its attempts in order, the full Cartesian count,
/// and the first candidate left out when the admission cap was reached.
/// </summary>
internal sealed class SchematicPlanCompositionResult(
    SchematicPlanCompositionRequest request,
    IReadOnlyList<SchematicPlanCompositionAttempt> attempts,
    BigInteger totalCartesianCount,
    SchematicPlanFrontierCandidate? firstOmittedCandidate)
{
    internal SchematicPlanCompositionRequest Request { get; } = request;
    internal IReadOnlyList<SchematicPlanCompositionAttempt> Attempts { get; } = [.. attempts];
    internal BigInteger TotalCartesianCount { get; } = totalCartesianCount;
    internal BigInteger OmittedCandidateCount => TotalCartesianCount - Attempts.Count;
    internal SchematicPlanFrontierCandidate? FirstOmittedCandidate { get; } = firstOmittedCandidate;
}

/// <summary>
/// The bounded composer's issuance boundary. No composer run is part of this tree (nothing
/// composes a SchematicPlanCompositionResult), so no result has crossed it and a historical
/// frontier built over one never counts as authentic.
/// </summary>
internal static class SchematicPlanComposer
{
    internal static bool WasIssued(SchematicPlanCompositionResult composition)
    {
        ArgumentNullException.ThrowIfNull(composition);
        return false;
    }
}

/// <summary>The counts a plan realization reports: symbols placed and nets realized.</summary>
internal sealed record SchematicPlanRealizationOutcome(int SymbolsPlaced, int NetsRealized);

/// <summary>
/// How a plan is realized: whether the text pass also repairs fields sitting near foreign bodies
/// (the default, like the field-pair pass's own default, does not).
/// </summary>
internal sealed record SchematicPlanRealizationProfile(bool RepairFieldsNearForeignBodies)
{
    internal static SchematicPlanRealizationProfile Default { get; } = new(false);
}
