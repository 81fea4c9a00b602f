/*
 * Compiles the caller's constraint input, searches placements for one requested constraint, and
 * issues a plan artifact or a not-issued result with issue codes. Work runs in a fixed order:
 * argument checks, compilation with exactly one exact row for the requested constraint, a rebuilt
 * policy, the search, checks on the selected candidate and census, a selection receipt checked
 * against the search, and finally the plan body and artifact. Each stage catches a narrow set of
 * exception types and maps them to an Indeterminate outcome with one fixed issue code, so other
 * exception types propagate. NoLegalPose is the only not-issued outcome other than Indeterminate.
 */
using System.Globalization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>Issues one placement plan from search over one exact authored board and constraint.</summary>
internal static class SupportClusterPlacementPlanIssuer
{
    /// <summary>
    /// Engine identity and version are written into every issued plan body alongside the policy
    /// identity.
    /// </summary>
    internal const string EngineId = "torlavo.ai.support-cluster-placement-plan-issuer";
    internal const string EngineVersion = "v1";
    /// <summary>
    /// Issue codes placed in not-issued results: invalid input covers bad arguments and a rejected
    /// policy, not-exact covers compile failures or an unusable compiled row, selected-search
    /// covers an inconsistent selected result or receipt, and construction covers exceptions from
    /// the search or from plan building.
    /// </summary>
    internal const string IssueInvalidInput = "plan-issuance-input-invalid";
    internal const string IssueCompilationNotExact = "plan-issuance-compilation-not-exact";
    internal const string IssueInvalidSelectedSearch = "plan-issuance-selected-search-invalid";
    internal const string IssueConstructionFailed = "plan-issuance-construction-failed";

    /// <summary>
    /// Returns Issued only when every stage passes; after the search has run, its result is
    /// attached to every outcome so callers can inspect the census even when no plan is issued.
    /// </summary>
    internal static SupportClusterPlacementPlanIssuanceResult Issue(
        SupportClusterConstraintCompilerInput compilerInput,
        DesignConstraintId requestedConstraintId,
        ArtifactHash sourceBoardContentHash,
        DesignRevisionHash sourceDesignRevisionHash,
        DesignBoardPlanId boardPlanId,
        DesignPlacementPlanId planId,
        SupportClusterPlacementSearchPolicy policy)
    {
        // Identity values must all be known before any work starts; no search has run yet, so the
        // result carries a null search.
        if (compilerInput == null || policy == null ||
            !requestedConstraintId.IsKnown || !sourceBoardContentHash.IsKnown ||
            !sourceDesignRevisionHash.IsKnown || !boardPlanId.IsKnown || !planId.IsKnown)
        {
            return SupportClusterPlacementPlanIssuanceResult.NotIssued(
                SupportClusterPlacementPlanIssuanceOutcome.Indeterminate,
                null,
                [IssueInvalidInput]);
        }

        IReadOnlyList<SupportClusterConstraintCompilation> compilations;
        try
        {
            compilations = SupportClusterConstraintCompiler.Compile(compilerInput);
        }
        catch (Exception exception)
        when (exception is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            return SupportClusterPlacementPlanIssuanceResult.NotIssued(
                SupportClusterPlacementPlanIssuanceOutcome.Indeterminate,
                null,
                [IssueCompilationNotExact]);
        }

        // Rows are filtered by the requested constraint id; zero matches and duplicate matches
        // both leave compilation null below, so an ambiguous constraint is never planned.
        SupportClusterConstraintCompilation[] ownerRows = compilations
            .Where(row => row.ConstraintId == requestedConstraintId)
            .ToArray();
        SupportClusterConstraintCompilation? compilation = ownerRows.Length == 1 ? ownerRows[0] : null;
        // A usable row must be resolved by ordinal comparison, so a value such as "Resolved"
        // fails; it must also have a compiled constraint and no issue codes.
        if (compilation is null ||
            compilation.ConstraintId != requestedConstraintId ||
            !string.Equals(compilation.Disposition, "resolved", StringComparison.Ordinal) ||
            compilation.CompiledConstraint is null ||
            compilation.IssueCodes.Count != 0)
        {
            // Issue codes from every matching row are forwarded, followed by the not-exact code;
            // with no matching rows only that single code remains.
            return SupportClusterPlacementPlanIssuanceResult.NotIssued(
                SupportClusterPlacementPlanIssuanceOutcome.Indeterminate,
                null,
                ownerRows.SelectMany(row => row.IssueCodes).Append(IssueCompilationNotExact));
        }

        SupportClusterConstraint constraint = compilation.CompiledConstraint;
        SupportClusterPlacementSearchPolicy searchPolicy;
        try
        {
            // The policy is rebuilt through its constructor so the constructor's validation
            // applies to the caller's values; rotations are copied to a fresh array, so later
            // changes to the caller's collection cannot reach this search. A null rotation list
            // becomes empty, and the constructor decides whether that is accepted.
            searchPolicy = new SupportClusterPlacementSearchPolicy(
                policy.PolicyId,
                policy.PolicyVersion,
                policy.GridStepNm,
                policy.RingCount,
                Array.AsReadOnly((policy.RotationDegrees ?? []).ToArray()),
                policy.MaximumCandidateCount);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return SupportClusterPlacementPlanIssuanceResult.NotIssued(
                SupportClusterPlacementPlanIssuanceOutcome.Indeterminate,
                null,
                [IssueInvalidInput]);
        }

        SupportClusterPlacementSearchResult searchResult;
        try
        {
            // The search uses the rebuilt policy and the board materialized in the compiler input,
            // together with the caller's board content hash.
            searchResult = SupportClusterPlacementSearch.Search(new SupportClusterPlacementSearchInput(
                constraint,
                compilerInput.MaterializedBoard,
                sourceBoardContentHash,
                searchPolicy));
        }
        catch (Exception exception)
        when (exception is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            return SupportClusterPlacementPlanIssuanceResult.NotIssued(
                SupportClusterPlacementPlanIssuanceOutcome.Indeterminate,
                null,
                [IssueConstructionFailed]);
        }

        if (searchResult.Outcome == SupportClusterPlacementSearchOutcome.NoLegalPose)
        {
            return SupportClusterPlacementPlanIssuanceResult.NotIssued(
                SupportClusterPlacementPlanIssuanceOutcome.NoLegalPose,
                searchResult,
                searchResult.IssueCodes);
        }
        // Any outcome other than NoLegalPose or Selected is passed through as Indeterminate with
        // the search's own codes.
        if (searchResult.Outcome != SupportClusterPlacementSearchOutcome.Selected)
        {
            return SupportClusterPlacementPlanIssuanceResult.NotIssued(
                SupportClusterPlacementPlanIssuanceOutcome.Indeterminate,
                searchResult,
                searchResult.IssueCodes);
        }

        SupportClusterPlacementCandidate? selected = searchResult.SelectedCandidate;
        SupportClusterPlacementCandidateCensus census = searchResult.Census;
        // A Selected outcome is still rechecked. The census must be complete and must have
        // evaluated every candidate it counted, with at least one candidate and one legal
        // candidate; for example, 40 total with 39 evaluated is rejected.
        if (selected is null ||
            searchResult.IssueCodes.Count != 0 ||
            !census.IsComplete ||
            census.TotalCandidateCount <= 0 ||
            census.EvaluatedCandidateCount != census.TotalCandidateCount ||
            census.LegalCandidateCount <= 0)
        {
            return SupportClusterPlacementPlanIssuanceResult.NotIssued(
                SupportClusterPlacementPlanIssuanceOutcome.Indeterminate,
                searchResult,
                searchResult.IssueCodes.Append(IssueInvalidSelectedSearch));
        }

        try
        {
            // Rotations are deduplicated and sorted ascending for the receipt, so {90, 0, 90} is
            // recorded as [0, 90].
            int[] normalizedRotations = searchPolicy.RotationDegrees.Distinct().Order().ToArray();
            SupportClusterPlacementSelectionReceipt receipt = new(
                sourceBoardContentHash,
                searchPolicy.PolicyId,
                searchPolicy.PolicyVersion,
                searchPolicy.GridStepNm,
                searchPolicy.RingCount,
                normalizedRotations,
                searchPolicy.MaximumCandidateCount,
                census.TotalCandidateCount,
                census.EvaluatedCandidateCount,
                census.LegalCandidateCount,
                census.IsComplete,
                census.CandidateSetHash,
                selected.Metrics);
            // The receipt is checked against the search inputs and census it was built from; a
            // mismatch returns only the selected-search code, because the search's own codes are
            // already known to be empty here.
            if (!receipt.MatchesSearch(
                    sourceBoardContentHash,
                    searchPolicy,
                    census,
                    selected.Metrics))
            {
                return SupportClusterPlacementPlanIssuanceResult.NotIssued(
                    SupportClusterPlacementPlanIssuanceOutcome.Indeterminate,
                    searchResult,
                    [IssueInvalidSelectedSearch]);
            }

            const string PlanKind = "torlavo.ai.support-cluster-placement-plan";
            const int PlanSchemaVersion = 1;
            // The compiled constraint is paired with the winning candidate's id, its poses and the
            // receipt; it is the only entry in the plan body.
            SupportClusterPlannedConstraint plannedConstraint = new(
                constraint,
                selected.CandidateId,
                selected.Poses,
                receipt);
            // The policy version is formatted with the invariant culture so the text in the plan
            // does not depend on the current thread's culture.
            SupportClusterPlacementPlanBody body = new(
                PlanKind,
                PlanSchemaVersion,
                planId,
                boardPlanId,
                sourceDesignRevisionHash,
                EngineId,
                EngineVersion,
                searchPolicy.PolicyId,
                searchPolicy.PolicyVersion.ToString(CultureInfo.InvariantCulture),
                [plannedConstraint]);
            // Exceptions raised while creating the artifact, like those from receipt or body
            // construction, fall into the catch below and keep the search result attached.
            SupportClusterPlacementPlanArtifact plan = SupportClusterPlacementArtifactFactory.CreatePlan(body);
            return SupportClusterPlacementPlanIssuanceResult.Issued(plan, searchResult);
        }
        catch (Exception exception)
        when (exception is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            return SupportClusterPlacementPlanIssuanceResult.NotIssued(
                SupportClusterPlacementPlanIssuanceOutcome.Indeterminate,
                searchResult,
                [IssueConstructionFailed]);
        }
    }
}
