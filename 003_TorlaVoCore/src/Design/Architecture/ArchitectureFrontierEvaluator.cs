/*
 * Checks each caller-supplied architecture proposal against a typed requirement revision and the
 * gate assessments filed for it, and gives each proposal a disposition and an ordered list of
 * issues. Evaluate first rejects malformed input: nulls, more than 64 proposals, or duplicate
 * proposal IDs. For each proposal it then checks the revision's authority and hash, the proposal's
 * own hash, trace coverage in both directions, node references and assumptions. It then looks for
 * exactly one valid assessment per gate kind, using ValidAssessment as the per-assessment test.
 * The frontier is Qualified when at least one alternative is Qualified, and Indeterminate
 * otherwise.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Requirements;

namespace TorlaVo.Core.Design.Architecture;

/// <summary>
/// Evaluates caller-provided typed gate evidence without inventing an automatic
/// universe, feasibility, reservation, route, or DRC/DFM "pass".
/// </summary>
public static class ArchitectureFrontierEvaluator
{
    /// <summary>
    /// Every member of ArchitectureGateKind is a required gate, so adding an enum member makes
    /// every proposal need an assessment for it; gate issues are added in this array's order.
    /// </summary>
    private static readonly ArchitectureGateKind[] s_requiredGateKinds =
        Enum.GetValues<ArchitectureGateKind>();

    public static ArchitectureFrontierResult Evaluate(
        TypedRequirementRevision requirementRevision,
        IReadOnlyList<ArchitectureProposal> proposals,
        IReadOnlyList<ArchitectureGateAssessment> gateAssessments,
        ArchitectureSupportedUniverseClaim? callerAuthoredUniverseClaim = null)
    {
        ArgumentNullException.ThrowIfNull(requirementRevision);
        ArgumentNullException.ThrowIfNull(proposals);
        ArgumentNullException.ThrowIfNull(gateAssessments);

        // The cap is inclusive: 64 proposals pass and 65 throw. An empty list passes and yields no
        // alternatives, so the outcome is Indeterminate.
        if (proposals.Count > 64)
        {
            throw new ArgumentException(
                "Architecture frontier exceeds its bounded alternative count.",
                nameof(proposals));
        }

        var proposalIds = proposals.Select(value => value.ProposalId).ToArray();
        // IDs are compared ordinally, so "A" and "a" are distinct. Gate assessments are matched to
        // proposals by ID, so two proposals sharing an ID would draw on the same assessments.
        if (proposalIds.Distinct(StringComparer.Ordinal).Count() != proposalIds.Length)
        {
            throw new ArgumentException(
                "Architecture frontier proposal IDs must be unique.",
                nameof(proposals));
        }

        // This holds the set of requirement IDs the proposal traces must match exactly.
        var requiredRequirementIds = requirementRevision.Requirements.Select(value => value.Id).ToHashSet();
        var evaluations = new List<ArchitectureAlternativeEvaluation>();

        foreach (var proposal in proposals)
        {
            var issues = new List<ArchitectureFrontierIssue>();
            var invalid = false;
            // Revision-level checks run inside the loop, so every alternative carries the same
            // revision issues.
            if (!requirementRevision.IsAuthoritative)
            {
                issues.Add(ArchitectureFrontierIssue.RequirementRevisionNotAuthoritative);
                invalid = true;
            }
            // A revision with no hash counts as a mismatch for every proposal, even one whose own
            // revision hash is also absent.
            if (requirementRevision.RevisionHash is not { } requirementRevisionHash ||
                proposal.RequirementRevisionHash != requirementRevisionHash)
            {
                issues.Add(ArchitectureFrontierIssue.RequirementRevisionHashMismatch);
                invalid = true;
            }
            if (!proposal.Verify())
            {
                issues.Add(ArchitectureFrontierIssue.ProposalHashInvalid);
                invalid = true;
            }

            var coveredRequirementIds = proposal.RequirementTraces
                .Select(value => value.RequirementId)
                .ToHashSet();
            // These two subset checks together demand equal sets. For example, revision {R1, R2}
            // against traces {R1, R3} adds both TraceMissing and TraceForeign.
            if (!requiredRequirementIds.IsSubsetOf(coveredRequirementIds))
            {
                issues.Add(ArchitectureFrontierIssue.RequirementTraceMissing);
                invalid = true;
            }

            if (!coveredRequirementIds.IsSubsetOf(requiredRequirementIds))
            {
                issues.Add(ArchitectureFrontierIssue.RequirementTraceForeign);
                invalid = true;
            }

            // A trace or dependency naming a node the proposal does not declare is reported once
            // as ProposalNodeReferenceMissing, whichever list holds it.
            var nodeIds = proposal.Nodes.Select(value => value.NodeId).ToHashSet(StringComparer.Ordinal);
            var unknownTraceNode = proposal.RequirementTraces
                .SelectMany(value => value.NodeIds)
                .Any(value => !nodeIds.Contains(value));
            var unknownDependencyNode = proposal.Nodes
                .SelectMany(value => value.DependencyNodeIds)
                .Any(value => !nodeIds.Contains(value));
            if (unknownTraceNode || unknownDependencyNode)
            {
                issues.Add(ArchitectureFrontierIssue.ProposalNodeReferenceMissing);
                invalid = true;
            }

            // An assumption counts as open if it is marked Unresolved or has no resolution
            // artifact. This does not set invalid, so it yields Indeterminate unless a gate
            // rejects.
            var unresolved = proposal.Assumptions.Any(value =>
                value.Resolution == ArchitectureAssumptionResolution.Unresolved ||
                value.ResolutionArtifact is null);
            if (unresolved)
            {
                issues.Add(ArchitectureFrontierIssue.AssumptionUnresolved);
            }

            var missingGate = false;
            var rejected = false;
            foreach (var gateKind in s_requiredGateKinds)
            {
                // Assessments for other proposals, or for IDs that match no proposal, are ignored
                // here.
                var assessments = gateAssessments
                    .Where(value => string.Equals(
                        value.ProposalId,
                        proposal.ProposalId,
                        StringComparison.Ordinal) &&
                        value.GateKind == gateKind)
                    .ToArray();
                if (assessments.Length == 0)
                {
                    issues.Add(ArchitectureFrontierIssue.GateAssessmentMissing);
                    missingGate = true;
                    continue;
                }

                // Two or more assessments for one gate are invalid even if all of them pass,
                // because none can be picked as the single result.
                if (assessments.Length != 1 || !ValidAssessment(assessments[0], proposal))
                {
                    issues.Add(ArchitectureFrontierIssue.GateAssessmentInvalid);
                    invalid = true;
                    continue;
                }

                switch (assessments[0].Outcome)
                {
                    case ArchitectureGateOutcome.Pass:
                        break;
                    case ArchitectureGateOutcome.Reject:
                        issues.Add(ArchitectureFrontierIssue.GateRejected);
                        rejected = true;
                        break;
                    // An indeterminate gate is treated like a missing one: it blocks qualification
                    // but does not make the proposal invalid.
                    case ArchitectureGateOutcome.Indeterminate:
                        issues.Add(ArchitectureFrontierIssue.GateIndeterminate);
                        missingGate = true;
                        break;
                    default:
                        issues.Add(ArchitectureFrontierIssue.GateAssessmentInvalid);
                        invalid = true;
                        break;
                }
            }

            // The claim never changes a disposition; it only adds an issue to every proposal.
            if (callerAuthoredUniverseClaim is not null)
            {
                issues.Add(ArchitectureFrontierIssue.UntrustedSupportedUniverseClaimIgnored);
            }

            // Precedence is invalid, then rejected, then missing or unresolved. A proposal with a
            // rejected gate and a hash mismatch is Indeterminate, not Rejected.
            var disposition = invalid
                ? ArchitectureAlternativeDisposition.Indeterminate
                : rejected
                    ? ArchitectureAlternativeDisposition.Rejected
                    : missingGate || unresolved
                        ? ArchitectureAlternativeDisposition.Indeterminate
                        : ArchitectureAlternativeDisposition.Qualified;

            evaluations.Add(new ArchitectureAlternativeEvaluation(
                proposal,
                disposition,
                issues));
        }

        return new ArchitectureFrontierResult(
            evaluations.Any(value => value.Disposition == ArchitectureAlternativeDisposition.Qualified)
                ? ArchitectureFrontierOutcome.Qualified
                : ArchitectureFrontierOutcome.Indeterminate,
            evaluations);
    }

    /// <summary>
    /// Beyond the verifier checks, this requires the assessment to carry the proposal's current
    /// hash, so a proposal with no hash fails every assessment. IsAuthoritative adds the
    /// deterministic-gate flag and the evidence-input check.
    /// </summary>
    private static bool ValidAssessment(
        ArchitectureGateAssessment assessment,
        ArchitectureProposal proposal)
    {
        return assessment.IsAuthoritative &&
               proposal.ProposalHash is { } proposalHash &&
               assessment.ProposalHash == proposalHash &&
               string.Equals(
                   assessment.VerifierId,
                   ArchitectureGateCatalog.VerifierId(assessment.GateKind),
                   StringComparison.Ordinal) &&
               string.Equals(
                   assessment.VerifierVersion,
                   ArchitectureGateCatalog.VerifierVersion(assessment.GateKind),
                   StringComparison.Ordinal) &&
               string.Equals(
                   assessment.EvidenceArtifact.ProducerId,
                   assessment.VerifierId,
                   StringComparison.Ordinal) &&
               string.Equals(
                   assessment.EvidenceArtifact.ProducerVersion,
                   assessment.VerifierVersion,
                   StringComparison.Ordinal);
    }
}
