/*
 * Evaluates a composed layout plan using only the layout integrity check against the request's
 * geometry. It first confirms that its policy is the exact one bound to the attempt request.
 * Request inputs are checked for changes before and after the integrity check, so the returned
 * evaluation pairs the candidate id, plan, blockers and policy from one state.
 */
namespace TorlaVo.AI.Ir.Layout;

internal sealed class FoundationSchematicPlanCandidateEvaluator : ISchematicPlanCandidateEvaluator
{
    internal FoundationSchematicPlanCandidateEvaluator(SchematicPlanEvaluationPolicySnapshot policy)
    {
        Policy = policy ?? throw new ArgumentNullException(nameof(policy));

        // Any other coverage is rejected here, so Evaluate does not branch on coverage.
        if (policy.Coverage != SchematicPlanEvaluationCoverage.PlanIntegrityOnly)
            throw new ArgumentException(
                "The foundation evaluator supports only plan-integrity coverage.", nameof(policy));
    }

    public SchematicPlanEvaluationPolicySnapshot Policy { get; }

    public SchematicPlanCandidateEvaluation Evaluate(
        SchematicPlanCompositionAttemptRequest request,
        SchematicLayoutPlan plan,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(plan);
        cancellationToken.ThrowIfCancellationRequested();
        request.ThrowIfExecutionInputsChanged();

        // The comparison is ordinal, so identities that differ only in case count as a mismatch.
        if (!Policy.StableIdentity.Equals(
                request.ExecutionPolicy.Evaluation.StableIdentity,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The evaluator policy does not match the exact policy bound by the attempt request.");
        }

        var blockers = LayoutPlanIntegrity.Check(plan, request.Geometry);
        // This repeats the earlier check so that changed inputs are caught before blockers
        // computed from them are returned.
        request.ThrowIfExecutionInputsChanged();
        cancellationToken.ThrowIfCancellationRequested();
        return SchematicPlanCandidateEvaluation.CreatePlanIntegrityOnly(
            new SchematicPlanCandidate(request.Candidate.CandidateId,plan),
            blockers,
            Policy);
    }
}
