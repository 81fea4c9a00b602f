/*
 * Runs one production finalist pass: it issues a frontier from the input and geometry, then
 * materializes and evaluates each retained candidate. It keeps only evidence whose authority
 * matches one shared expectation, builds frontier evidence from that, and asks the selector for a
 * winner. Stage failures become engine issues attached to the result rather than stopping the run.
 * All three returns from Run go through Issue, which records the result so WasIssued can later
 * tell results produced here from results constructed elsewhere. Cancellation is checked before
 * frontier issuance and before each candidate.
 */
using System.Runtime.CompilerServices;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Write-free production execution boundary for bounded finalist evaluation over one qualified schematic source.
/// </summary>
internal static class SchematicProductionFinalistEngine
{
    internal const string PolicyIdentity = "schematic-production-finalist-engine/write-free-v1";

    /// <summary>
    /// Keys are held weakly, so recording a result does not keep it alive; the value object is
    /// never read, only whether the key is present.
    /// </summary>
    private static readonly ConditionalWeakTable<SchematicProductionFinalistEngineResult, object> Issued = new();

    internal static SchematicProductionFinalistEngineResult Run(
        SchematicProductionInputRoot input,
        IPinGeometry geometry,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(geometry);

        var issues = new List<SchematicProductionFinalistEngineIssue>();
        // Cancellation here returns a result with no frontier, candidates, authority, selection or
        // selected candidate, carrying only the cancellation issue.
        if (cancellationToken.IsCancellationRequested)
        {
            return Issue(new SchematicProductionFinalistEngineResult(
                input,
                null,
                Array.Empty<SchematicProductionMaterializedCandidate>(),
                Array.Empty<SchematicProductionFinalistEvaluationResult>(),
                null,
                null,
                null,
                null,
                [new SchematicProductionFinalistEngineIssue(
                    SchematicProductionFinalistEngineIssueCode.CancellationRequested,
                    null,
                    "Production finalist execution was cancelled before frontier issuance.")]));
        }

        var frontierResult = SchematicProductionFinalistFrontierIssuer.Issue(input, geometry, cancellationToken);
        if (!frontierResult.IsReady)
        {
            // Each frontier issue keeps its candidate id, and its original code and diagnostic are
            // joined as "Code:Diagnostic" so the detail survives the re-wrapping.
            issues.AddRange(frontierResult.Issues.Select(issue => new SchematicProductionFinalistEngineIssue(
                SchematicProductionFinalistEngineIssueCode.FrontierIssuanceFailed,
                issue.CandidateId,
                $"{issue.Code}:{issue.Diagnostic}")));
            return Issue(new SchematicProductionFinalistEngineResult(input, null, Array.Empty<SchematicProductionMaterializedCandidate>(), Array.Empty<SchematicProductionFinalistEvaluationResult>(), null, null, null, null, issues));
        }

        var sourceFrontier = frontierResult.RequireFrontier();
        var authorityExpectation = SchematicProductionFinalistEvaluator.CreateAuthorityExpectation(input);
        var materialized = new List<SchematicProductionMaterializedCandidate>();
        var evaluationResults = new List<SchematicProductionFinalistEvaluationResult>();
        var evidence = new List<SchematicFinalistCandidateEvidence>();
        // Candidates with any disposition other than Retained are skipped without producing an
        // issue.
        foreach (var candidate in sourceFrontier.ProductionCandidates.Where(candidate =>
                     candidate.Disposition == SchematicFinalistSourceCandidateDisposition.Retained))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                issues.Add(new SchematicProductionFinalistEngineIssue(
                    SchematicProductionFinalistEngineIssueCode.CancellationRequested,
                    candidate.CandidateId,
                    "Production finalist execution was cancelled before the retained census completed."));
                // Leaving the loop still runs the source check, frontier evidence and selection
                // over whatever evidence was gathered before cancellation.
                break;
            }

            var materialization = SchematicProductionFinalistMaterializer.Materialize(sourceFrontier, candidate, cancellationToken);
            if (!materialization.IsMaterialized)
            {
                issues.AddRange(materialization.Issues.Select(issue => new SchematicProductionFinalistEngineIssue(
                    SchematicProductionFinalistEngineIssueCode.MaterializationFailed,
                    candidate.CandidateId,
                    $"{issue.Code}:{issue.Diagnostic}")));
                // A candidate that fails materialization appears in neither the materialized list
                // nor the evaluation results.
                continue;
            }

            var materializedCandidate = materialization.RequireCandidate();
            // The candidate is added before evaluation, so the materialized list can hold
            // candidates that end up contributing no evidence.
            materialized.Add(materializedCandidate);
            var evaluation = SchematicProductionFinalistEvaluator.Evaluate(materializedCandidate, cancellationToken);
            evaluationResults.Add(evaluation);
            // Evaluator issues are recorded even when the evaluation also carries evidence.
            issues.AddRange(evaluation.Issues.Select(issue => new SchematicProductionFinalistEngineIssue(
                SchematicProductionFinalistEngineIssueCode.EvaluationFailed,
                candidate.CandidateId,
                $"{issue.Code}:{issue.Diagnostic}")));
            if (!evaluation.HasEvidence)
            {
                // This makes sure every candidate that yields no evidence leaves at least one
                // issue behind.
                if (evaluation.Issues.IsEmpty)
                {
                    issues.Add(new SchematicProductionFinalistEngineIssue(
                        SchematicProductionFinalistEngineIssueCode.EvaluationFailed,
                        candidate.CandidateId,
                        "The production evaluator returned neither evidence nor a typed issue."));
                }
                continue;
            }

            // The stable identities are compared ordinally. A mismatched candidate keeps its
            // evaluation result, but none of its evidence reaches the frontier.
            if (!evaluation.Authority.StableIdentity.Equals(authorityExpectation.StableIdentity, StringComparison.Ordinal))
            {
                issues.Add(new SchematicProductionFinalistEngineIssue(
                    SchematicProductionFinalistEngineIssueCode.AuthorityMismatch,
                    candidate.CandidateId,
                    "Candidate evaluation does not bind the common production frontier authority."));
                continue;
            }

            evidence.Add(evaluation.RequireEvidence());
        }

        // The source check runs only after the loop, so a changed source adds an issue while the
        // frontier and selection are still built.
        if (!input.IsSourceCurrent || !sourceFrontier.IsSourceCurrent)
        {
            issues.Add(new SchematicProductionFinalistEngineIssue(
                SchematicProductionFinalistEngineIssueCode.SourceChanged,
                null,
                "The qualified source changed during production finalist execution."));
        }

        var frontier = SchematicFinalistFrontierEvidence.Create(sourceFrontier, authorityExpectation, evidence);
        var selection = SchematicFinalistSelector.Select(frontier);
        // The selector's representative id is mapped back to a materialized candidate.
        // SingleOrDefault gives null when nothing matches and throws if two materialized
        // candidates share the id.
        var selected = selection.SelectedCandidate is null
            ? null
            : materialized.SingleOrDefault(candidate => candidate.SourceCandidate.CandidateId.Equals(selection.SelectedCandidate.RepresentativeCandidateId, StringComparison.Ordinal));

        return Issue(new SchematicProductionFinalistEngineResult(
            input,
            sourceFrontier,
            materialized,
            evaluationResults,
            authorityExpectation,
            frontier,
            selection,
            selected,
            issues));
    }

    /// <summary>
    /// A null result returns false instead of throwing. The table compares by reference, so only
    /// the exact instance that went through Issue counts.
    /// </summary>
    internal static bool WasIssued(SchematicProductionFinalistEngineResult result)
    {
        return result is not null && Issued.TryGetValue(result, out _);
    }

    private static SchematicProductionFinalistEngineResult Issue(SchematicProductionFinalistEngineResult result)
    {
        // ConditionalWeakTable.Add throws for a key that is already present; each call here passes
        // a newly constructed result.
        Issued.Add(result, new object());
        return result;
    }
}
