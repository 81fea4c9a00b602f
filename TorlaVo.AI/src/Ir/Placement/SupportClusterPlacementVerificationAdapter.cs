/*
 * Adapts the support-cluster read-back verifier to the design verification adapter interface for
 * one placement publication. The adapter holds one read-back input from construction, and
 * VerifyAsync runs synchronously through VerifyBound. VerifyBound first checks the incoming input
 * with MatchesExactInput and only then replays the read-back. The read-back outcome becomes the
 * report status, and each issue code becomes one hard error finding.
 */
using TorlaVo.AI.Design.Verification;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// The mandatory placement-stage checker ("torlavo.placement-constraints" v1) for one placement
/// publication: it replays the read-back of the bound input and reports pass (matched), fail
/// (mismatch, one hard finding per issue code) or indeterminate, with the evidence attached.
/// It answers only for the exact verification input the publication builds.
/// </summary>
internal sealed class SupportClusterPlacementVerificationAdapter : IDesignVerificationAdapter
{
    internal const string ToolId = "torlavo.support-cluster-read-back";
    internal const string ToolVersion = "v1";
    /// <summary>
    /// Reported when the input is not the exact publication input. The report is then indeterminate
    /// rather than fail, because nothing was read back.
    /// </summary>
    internal const string IssueInputMismatch = "placement-verification-input-mismatch";
    private readonly SupportClusterPlacementReadBackInput _readBackInput;

    internal SupportClusterPlacementVerificationAdapter(SupportClusterPlacementReadBackInput readBackInput)
    {
        _readBackInput = readBackInput ?? throw new ArgumentNullException(nameof(readBackInput));
    }

    public string CheckerId => SupportClusterPlacementReadBackVerifier.CheckerId;

    public string CheckerVersion => SupportClusterPlacementReadBackVerifier.CheckerVersion;

    public ValueTask<VerificationReport> VerifyAsync(
        DesignVerificationInput input,
        VerificationPolicyDefinition policy,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only before the work starts. The verification itself is
        // synchronous and is returned as a completed ValueTask.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(VerifyBound(input, policy));
    }

    internal VerificationReport VerifyBound(DesignVerificationInput input, VerificationPolicyDefinition policy)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(policy);
        // A mismatched input returns before the read-back runs, so the bound read-back input is
        // never judged against a foreign input.
        if (!MatchesExactInput(input, policy, _readBackInput))
        {
            return VerificationReportFactory.Indeterminate(input, policy, CheckerId, CheckerVersion, IssueInputMismatch,
                "The verification input is not the exact placement publication input.");
        }

        var readBack = SupportClusterPlacementReadBackVerifier.Verify(_readBackInput);
        // Only Matched and Mismatch give a definite status. Any other outcome value is reported as
        // indeterminate.
        var status = readBack.Outcome switch
        {
            SupportClusterPlacementReadBackOutcome.Matched => "pass",
            SupportClusterPlacementReadBackOutcome.Mismatch => "fail",
            _ => "indeterminate"
        };
        // Evidence is empty when the read-back issued none. The same array is attached to every
        // finding and to the report itself.
        ArtifactRef[] evidence = readBack.Evidence is { } issued ? [issued.Artifact] : [];
        // Every finding names all affected parts of the admitted plan, not only the part its issue
        // code concerns.
        StableDesignId[] parts = [.. _readBackInput.Admission.ApprovedPlan.AffectedPartIds.Select(partId => partId.Value)];
        var findings = readBack.IssueCodes
            .Select(code => new VerificationFindingDraft(code, "hard", "error", false,
                $"Support-cluster placement read-back: {code}.", parts, null, evidence))
            .ToArray();
        return VerificationReportFactory.Create(input, policy, CheckerId, CheckerVersion, ToolId, ToolVersion, status,
            findings, Array.Empty<VerificationMeasurement>(),
            "Read the placed board back against the admitted support-cluster plan.",
            evidenceAttachments: evidence);
    }

    /// <summary>
    /// The input must be the placement stage of the evaluated successor (package, revision and
    /// hash rebuilt from the admission), carry no proposal and no artifact set, and inspect exactly
    /// the admitted plan and the placed board, under the run id the publication derives.
    /// </summary>
    internal static bool MatchesExactInput(
        DesignVerificationInput? input,
        VerificationPolicyDefinition policy,
        SupportClusterPlacementReadBackInput? readBackInput)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Both the policy stage and the input stage must be "placement". A null input, a null
        // read-back input or bindings that fail to resolve give false instead of throwing. Only a
        // null policy throws.
        if (input is null || readBackInput is null
            || !string.Equals(policy.Stage, "placement", StringComparison.Ordinal)
            || !string.Equals(input.Stage, "placement", StringComparison.Ordinal)
            || !SupportClusterPlacementReadBackVerifier.TryResolveRevisionBindings(readBackInput, out var bindings)
            || bindings is null)
            return false;
        var hash = bindings.EvaluatedDesignRevisionHash;
        // The transaction id is rebuilt from the evaluated hash, so hash h must appear as
        // "support-cluster-placement-publication-v1:h". Artifact order matters: index 0 must be
        // the plan artifact and index 1 the current board, so a swapped pair fails.
        return string.Equals(input.TransactionId, $"support-cluster-placement-publication-v1:{hash}", StringComparison.Ordinal)
            && input.PackageId == bindings.PackageId
            && input.PackageRevision == bindings.EvaluatedPackageRevision
            && input.DesignRevisionHash == hash
            && input.ApplicableProposalHash is null
            && input.InspectedArtifactSetHashes.Count == 0
            && input.InspectedArtifacts.Count == 2
            && CanonicalEquals(input.InspectedArtifacts[0], readBackInput.Admission.PlanArtifact.Artifact)
            && CanonicalEquals(input.InspectedArtifacts[1], readBackInput.CurrentBoardArtifact);
    }

    /// <summary>
    /// Equality is by canonical JSON bytes, so every serialized field of both references takes
    /// part.
    /// </summary>
    private static bool CanonicalEquals(ArtifactRef left, ArtifactRef right) =>
        CanonicalDesignJson.SerializeToUtf8Bytes(left).AsSpan().SequenceEqual(CanonicalDesignJson.SerializeToUtf8Bytes(right));
}
