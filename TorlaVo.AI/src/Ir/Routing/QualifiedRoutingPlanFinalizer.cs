/*
 * Turns the four stage outputs of a qualified routing search (problem, generation, verification
 * and ranking) into one of three results: a sealed plan, a no-hard-pass verdict, or an
 * indeterminate result carrying issues. Finalize first binds the stages into a search receipt and
 * stops with an issue if that binding fails. If ranking found no hard pass, it returns the receipt
 * alone. Otherwise it looks up the selected candidate and turns its segments into tracks with
 * derived ids. It then seals those tracks with the problem data into a plan artifact. Argument,
 * invalid-operation and overflow exceptions in the guarded steps become Indeterminate results, and
 * other exceptions propagate.
 */
using System.Collections.Immutable;

using TorlaVo.Core.Algorithms.Routing;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Holds one finalization outcome and only the payload that outcome allows; the private constructor
/// checks this, so results come only from the three factories below.
/// </summary>
internal sealed class QualifiedRoutingPlanFinalizationResult
{
    private QualifiedRoutingPlanFinalizationResult(
        QualifiedRoutingPlanFinalizationOutcome outcome,
        QualifiedRoutingSearchReceipt? searchReceipt,
        QualifiedRoutingFinalizedPlan? finalizedPlan,
        IEnumerable<QualifiedRoutingPlanFinalizationIssue> issues)
    {
        // Rejects integer values cast into the enum that match no declared member.
        if (!Enum.IsDefined(outcome))
        {
            throw new ArgumentOutOfRangeException(
                nameof(outcome),
                outcome,
                "Unknown routing finalization outcome.");
        }
        ArgumentNullException.ThrowIfNull(issues);
        // Materializes the sequence once, so the null check and the sort below both see the same
        // items.
        QualifiedRoutingPlanFinalizationIssue[] resolvedIssues = issues.ToArray();
        if (resolvedIssues.Any(static value => value is null))
        {
            throw new ArgumentException(
                "Routing finalization issues cannot contain null values.",
                nameof(issues));
        }
        // Duplicates are dropped using the issue type's own equality. Sorting by code, then
        // ordinally by subject and diagnostic, gives the same order whatever order the caller
        // supplied.
        Issues = [.. resolvedIssues
            .Distinct()
            .OrderBy(static value => value.Code)
            .ThenBy(static value => value.Subject, StringComparer.Ordinal)
            .ThenBy(static value => value.Diagnostic, StringComparer.Ordinal)];
        // Finalized needs both a plan and a receipt, and the receipt inside the plan body must
        // hash the same as the one passed. NoHardPass needs a receipt whose completion says so,
        // and no plan. Indeterminate needs neither, plus at least one issue. No other outcome
        // value is accepted.
        bool exactOneShape = outcome switch
        {
            QualifiedRoutingPlanFinalizationOutcome.Finalized => finalizedPlan is not null
                && searchReceipt is not null
                && finalizedPlan.Artifact.Document.Body.SearchReceipt.ComputeHash() == searchReceipt.ComputeHash()
                && Issues.IsEmpty,
            QualifiedRoutingPlanFinalizationOutcome.NoHardPass => finalizedPlan is null
                && searchReceipt is not null
                && searchReceipt.Completion == QualifiedRoutingRankingCompletion.NoHardPass
                && Issues.IsEmpty,
            QualifiedRoutingPlanFinalizationOutcome.Indeterminate => finalizedPlan is null
                && searchReceipt is null
                && !Issues.IsEmpty,
            _ => false
        };
        if (!exactOneShape)
        {
            throw new ArgumentException(
                "Routing finalization outcome payload has an invalid exact-one shape.");
        }

        Outcome = outcome;
        SearchReceipt = searchReceipt;
        FinalizedPlan = finalizedPlan;
    }

    internal QualifiedRoutingPlanFinalizationOutcome Outcome { get; }

    internal QualifiedRoutingSearchReceipt? SearchReceipt { get; }

    internal QualifiedRoutingFinalizedPlan? FinalizedPlan { get; }

    internal ImmutableArray<QualifiedRoutingPlanFinalizationIssue> Issues { get; }

    /// <summary>
    /// The message names the issue codes joined by ';' when there are any, otherwise the outcome
    /// name, e.g. "Qualified routing was not finalized: NoHardPass".
    /// </summary>
    internal QualifiedRoutingFinalizedPlan RequireFinalizedPlan() =>
        FinalizedPlan ?? throw new InvalidOperationException(
            "Qualified routing was not finalized: "
            + (Issues.IsEmpty ? Outcome.ToString() : string.Join(';', Issues.Select(static value => value.Code))));

    internal static QualifiedRoutingPlanFinalizationResult Finalized(
        QualifiedRoutingSearchReceipt searchReceipt,
        QualifiedRoutingFinalizedPlan finalizedPlan) =>
        new(QualifiedRoutingPlanFinalizationOutcome.Finalized, searchReceipt, finalizedPlan, []);

    internal static QualifiedRoutingPlanFinalizationResult NoHardPass(
        QualifiedRoutingSearchReceipt searchReceipt) =>
        new(QualifiedRoutingPlanFinalizationOutcome.NoHardPass, searchReceipt, null, []);

    /// <summary>
    /// An empty issue sequence makes the constructor throw, because an indeterminate result must
    /// explain itself.
    /// </summary>
    internal static QualifiedRoutingPlanFinalizationResult Indeterminate(
        IEnumerable<QualifiedRoutingPlanFinalizationIssue> issues) =>
        new(QualifiedRoutingPlanFinalizationOutcome.Indeterminate, null, null, issues);
}

/// <summary>
/// Stateless pipeline whose only entry point is Finalize.
/// </summary>
internal static class QualifiedRoutingPlanFinalizer
{
    internal const string FinalizerId = "torlavo.routing.qualified-plan-finalizer";
    internal const string FinalizerVersion = "v1";

    internal static QualifiedRoutingPlanFinalizationResult Finalize(
        QualifiedRoutingProblem problem,
        QualifiedRoutingGenerationBatch generation,
        QualifiedRoutingVerificationBatch verification,
        QualifiedRoutingCandidateRankingBatch ranking)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(verification);
        ArgumentNullException.ThrowIfNull(ranking);

        QualifiedRoutingSearchReceipt receipt;
        // Receipt creation is where the four batches are checked against one another; a mismatch
        // surfaces as one of the caught exception types.
        try
        {
            receipt = QualifiedRoutingSearchReceipt.Create(
                problem, generation, verification, ranking);
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            return Indeterminate(
                QualifiedRoutingPlanFinalizationIssueCode.SearchLineageInvalid,
                problem.RoutingIntentId.ToString(),
                "Routing finalization requires one complete, mutually bound search-stage lineage.");
        }

        // A no-hard-pass ranking ends here: there is no candidate to materialize, yet the receipt
        // is still returned.
        if (receipt.Completion == QualifiedRoutingRankingCompletion.NoHardPass)
        {
            return QualifiedRoutingPlanFinalizationResult.NoHardPass(receipt);
        }
        // The selected id is matched ordinally. This lookup is outside both try blocks, so a
        // duplicate id raises InvalidOperationException straight to the caller instead of becoming
        // an issue.
        QualifiedRoutingGeneratedCandidate? generated = generation.Candidates.SingleOrDefault(
            value => string.Equals(
                value.CandidateId,
                receipt.SelectedCandidateId,
                StringComparison.Ordinal));
        if (generated is null)
        {
            return Indeterminate(
                QualifiedRoutingPlanFinalizationIssueCode.SelectedCandidateMissing,
                receipt.SelectedCandidateId,
                "The selected ranked candidate is absent from the exact generated census.");
        }

        try
        {
            // The plan identity is derived from the package, the board plan, the problem hash and
            // the receipt hash, so rerunning with identical inputs yields the same plan id.
            CreationBinding planCreation = QualifiedRoutingStableIdentity.PlanCreation(
                problem.PackageId,
                problem.BoardPlanId,
                problem.ComputeHash(),
                receipt.ComputeHash());
            DesignRoutingPlanId planId = new(planCreation.ExpectedDerivedId);
            // Both Single calls need exactly one affected net and exactly one binding for it. Any
            // other count throws InvalidOperationException, which the catch below turns into
            // PlanConstructionFailed.
            QualifiedRoutingMaterializationBinding material = problem.MaterializationBindings.Single(
                value => value.NetId == problem.AffectedNetIds.Single());

            // Both lists are sized to the segment count, since each segment yields exactly one
            // creation and one track.
            List<QualifiedRoutingTrackCreation> creations = new(generated.Segments.Count);
            List<QualifiedRoutingTrack> tracks = new(generated.Segments.Count);
            foreach (QualifiedRoutingGeneratedSegment segment in generated.Segments)
            {
                // Each track id depends on the plan id, the candidate's content hash and the
                // segment ordinal. Two segments in one candidate differ only by ordinal, so
                // distinct ordinals keep their ids distinct.
                CreationBinding binding = QualifiedRoutingStableIdentity.TrackCreation(
                    problem.PackageId,
                    planId,
                    generated.CandidateContentHash,
                    segment.Ordinal);
                creations.Add(new QualifiedRoutingTrackCreation(segment.Ordinal, binding));
                tracks.Add(new QualifiedRoutingTrack(
                    binding.ExpectedDerivedId,
                    segment.Ordinal,
                    material.NetId,
                    material.NetCode,
                    segment.LayerKey,
                    segment.StartXNm,
                    segment.StartYNm,
                    segment.EndXNm,
                    segment.EndYNm,
                    segment.WidthNm));
            }

            // Everything except the selected copper and the receipt is copied from the problem, so
            // the plan carries the full context it was routed against.
            QualifiedRoutingPlanBody body = new(
                "torlavo.ai.qualified-routing-plan",
                1,
                problem.PackageId,
                problem.ComputeHash(),
                planId,
                problem.BoardPlanId,
                problem.SourceDesignRevisionHash,
                problem.RoutingIntentId,
                problem.RoutingIntentHash,
                problem.CompilerId,
                problem.CompilerVersion,
                problem.RouterId,
                problem.RouterVersion,
                problem.PolicyId,
                problem.PolicyVersion,
                problem.AffectedNetIds,
                problem.Inputs,
                problem.MaterializationBindings,
                problem.EndpointBindings,
                problem.PhysicalClosure,
                problem.NetRules,
                new QualifiedRoutingSelectedCopper(tracks),
                receipt,
                problem.DifferentialPairs,
                problem.LengthGroups,
                problem.PlaneAssignments,
                problem.ReturnPaths,
                problem.Keepouts);
            // The Finalized factory re-checks that this receipt matches the one embedded in the
            // plan body.
            return QualifiedRoutingPlanFinalizationResult.Finalized(
                receipt,
                new QualifiedRoutingFinalizedPlan(
                    QualifiedRoutingArtifactFactory.CreatePlan(body),
                    planCreation,
                    creations));
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            // The issue subject is the candidate id here; lineage failures above use the routing
            // intent id instead.
            return Indeterminate(
                QualifiedRoutingPlanFinalizationIssueCode.PlanConstructionFailed,
                generated.CandidateId,
                "Selected generated copper could not be sealed into a stable qualified-routing plan.");
        }
    }

    /// <summary>
    /// Wraps a single issue into an Indeterminate result, so each failure path reports exactly one
    /// issue.
    /// </summary>
    private static QualifiedRoutingPlanFinalizationResult Indeterminate(
        QualifiedRoutingPlanFinalizationIssueCode code,
        string subject,
        string diagnostic) =>
        QualifiedRoutingPlanFinalizationResult.Indeterminate([
            new QualifiedRoutingPlanFinalizationIssue(code, subject, diagnostic)
        ]);

    /// <summary>
    /// Only these exception types are treated as data problems at the finalization boundary; any
    /// other exception propagates unchanged.
    /// </summary>
    private static bool IsBoundaryException(Exception exception) =>
        exception is ArgumentException or InvalidOperationException or OverflowException;
}
