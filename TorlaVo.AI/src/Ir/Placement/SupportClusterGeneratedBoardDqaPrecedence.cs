/*
 * Decides whether verified support-cluster placement evidence may change a generated board's
 * design-quality score, and how. Apply first has TryResolveTrustedContext rebuild every supplied
 * artifact: it replays the placement read-back, recomputes the verification report, parses the
 * exact board bytes and checks the evidence body. It then rescores the parsed board and resolves
 * each constrained participant to exactly one footprint. When all three matched signals agree,
 * ApplyMatched removes the proxy violations for those footprints and records an audit for each one
 * removed. Otherwise ApplyAdverse replaces them with one direct warning per participant. Any
 * failed check returns an Indeterminate result instead. The caller's score must equal the fresh
 * score or the result score.
 */
using System.Text;
using System.Text.Json;
using TorlaVo.AI.Design.Verification;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using System;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Applies mandatory support-constraint evidence to a freshly scored generated-board DQA snapshot.
/// </summary>
/// <remarks>
/// Verified read-back is the exclusive matched-status mutation gate: exactly one materialized
/// footprint must own the non-empty compiled constraint's unique participant reference, and
/// only stable proxy violation IDs for that participant/rule are superseded. A bounded
/// current-coordinate direct warning carries adverse status otherwise.
/// </remarks>
internal static class SupportClusterGeneratedBoardDqaPrecedence
{
    /// <summary>
    /// Rule ID of the warnings that ApplyAdverse adds, and also the first segment of their
    /// violation IDs (see DirectViolationId).
    /// </summary>
    internal const string DirectEvidenceRuleId = "support_cluster_direct_placement_evidence";
    /// <summary>
    /// Issue codes reported on Indeterminate results. Each one names the check that stopped
    /// precedence from being applied.
    /// </summary>
    internal const string IssueContextInvalid = "dqa-precedence-context-invalid";
    internal const string IssueEvidenceUnavailable = "dqa-precedence-evidence-unavailable";
    internal const string IssueMaterializedReferenceMissing = "dqa-precedence-materialized-reference-missing";
    internal const string IssueMaterializedReferenceAmbiguous = "dqa-precedence-materialized-reference-ambiguous";
    internal const string IssueProxyIdentityAmbiguous = "dqa-precedence-proxy-identity-ambiguous";
    internal const string IssueScoreBindingMismatch = "dqa-precedence-score-binding-mismatch";

    /// <summary>
    /// Proxy rule IDs that this class can supersede. A "decoupling" constraint binds the first one;
    /// every other constraint kind binds the crystal rule.
    /// </summary>
    private const string DecouplingRuleId = "decoupling_cap_near_power_pin";
    private const string CrystalRuleId = "crystal_near_driver";
    /// <summary>
    /// With throwOnInvalidBytes, invalid board bytes raise DecoderFallbackException, which is an
    /// ArgumentException. The catch in TryResolveTrustedContext turns that into a failed context.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// One resolved participant, paired with its single matching footprint and the proxy identity
    /// expected in the score: RuleId plus a ViolationId of the form "ruleId:footprintId".
    /// </summary>
    internal sealed record ProxyTarget(
        SupportClusterParticipant Participant,
        Footprint Footprint,
        string RuleId,
        string ViolationId);

    /// <summary>
    /// Returns NotApplicable when the context is null and Matched or Adverse when every check
    /// passes. Every failed check gives Indeterminate, keeping the caller's score unless the fresh
    /// score has been shown to bind to it.
    /// </summary>
    internal static SupportClusterDqaPrecedenceResult Apply(
        BoardQualityScore originalScore,
        SupportClusterDqaPrecedenceContext context)
    {
        ArgumentNullException.ThrowIfNull(originalScore);
        // A null context means there is no support-cluster evidence to apply, so the score passes
        // through unchanged.
        if (context == null)
        {
            return SupportClusterDqaPrecedenceResult.NotApplicable(originalScore);
        }

        // If any part of the context fails re-derivation, only the generic context-invalid code is
        // reported, and the caller's score is kept.
        if (!TryResolveTrustedContext(
            context,
            out SupportClusterPlacementReadBackResult? replayed,
            out Board? board,
            out SupportClusterPlacementEvidenceArtifact? evidence) || replayed == null || board == null)
        {
            return SupportClusterDqaPrecedenceResult.Indeterminate(
                originalScore,
                new[] { IssueContextInvalid });
        }

        // An indeterminate read-back passes its own issue codes through, and no rescoring happens.
        if (replayed.Outcome == SupportClusterPlacementReadBackOutcome.Indeterminate)
        {
            return SupportClusterDqaPrecedenceResult.Indeterminate(originalScore, replayed.IssueCodes, context.PlacementVerificationReport);
        }

        BoardQualityScore boardScore;
        try
        {
            // BoardQualitySettings is non-null here because TryResolveTrustedContext rejected a
            // null value. Scoring failures of the listed exception types are treated as an invalid
            // context.
            boardScore = BoardQualityEngine.CreateDefault().Run(board, context.BoardQualitySettings!);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            return SupportClusterDqaPrecedenceResult.Indeterminate(
                originalScore,
                new[] { IssueContextInvalid });
        }

        // Without evidence nothing can be superseded. The fresh score is returned, with
        // evidence-unavailable appended to the read-back codes, but only if the caller's score
        // matches it exactly.
        if (evidence == null)
        {
            if (!ScoreBindsExactBoard(originalScore, boardScore))
            {
                return SupportClusterDqaPrecedenceResult.Indeterminate(
                    originalScore,
                    new[] { IssueScoreBindingMismatch },
                    context.PlacementVerificationReport);
            }
            return SupportClusterDqaPrecedenceResult.Indeterminate(
                boardScore,
                replayed.IssueCodes.Append(IssueEvidenceUnavailable),
                context.PlacementVerificationReport);
        }

        // Generated support clusters deliberately contain one non-empty mandatory
        // constraint; multiple constraint rows would make compiled-ID equality an
        // incomplete binding rather than evidence of this proxy's semantic plan.
        SupportClusterConstraintEvidence row = evidence.Document.Body.Constraints.Single();
        // Resolution failure keeps the caller's score, because no binding to the fresh score has
        // been checked at this point.
        if (!TryResolveProxyTargets(board, row.CompiledConstraint, out IReadOnlyList<ProxyTarget> targets, out var targetIssue))
        {
            return SupportClusterDqaPrecedenceResult.Indeterminate(
                originalScore,
                new[] { targetIssue! },
                context.PlacementVerificationReport);
        }
        // If a proxy identity appears more than once in the fresh score, removing by identity
        // could not tell which occurrence the evidence covers.
        if (HasAmbiguousProxyIdentity(boardScore, targets))
        {
            return SupportClusterDqaPrecedenceResult.Indeterminate(
                boardScore,
                new[] { IssueProxyIdentityAmbiguous },
                context.PlacementVerificationReport);
        }

        // The matched path needs three agreeing signals: replayed outcome Matched, row disposition
        // "matched" and report status "pass". Any disagreement takes the adverse path.
        SupportClusterDqaPrecedenceResult result = replayed.Outcome == SupportClusterPlacementReadBackOutcome.Matched &&
            string.Equals(row.ReadBackDisposition, "matched", StringComparison.Ordinal) &&
            string.Equals(context.PlacementVerificationReport!.Status, "pass", StringComparison.Ordinal)
                ? ApplyMatched(boardScore, board, targets, row.ConstraintId, evidence, context.PlacementVerificationReport)
                : ApplyAdverse(boardScore, board, targets, row, replayed.IssueCodes, context.PlacementVerificationReport);

        // Applying upgrades/renumbers may legitimately change the score, but every
        // supplied score must be an upgrade of, or exact fresh score for, this board.
        return ScoreBindsExactBoard(originalScore, boardScore) || ScoreBindsExactBoard(originalScore, result.Score)
            ? result
            : SupportClusterDqaPrecedenceResult.Indeterminate(
                originalScore,
                new[] { IssueScoreBindingMismatch },
                context.PlacementVerificationReport);
    }

    private static SupportClusterDqaPrecedenceResult ApplyMatched(
        BoardQualityScore originalScore,
        Board board,
        IReadOnlyList<ProxyTarget> targets,
        DesignConstraintId constraintId,
        SupportClusterPlacementEvidenceArtifact evidence,
        VerificationReport placementReport)
    {
        // Key is the exact (rule, violation ID) pair that a proxy violation must carry to be
        // superseded.
        var targetsByIdentity = targets.ToDictionary(
            target => (target.RuleId, target.ViolationId));
        var retained = new List<BoardQualityViolation>(originalScore.Violations.Count);
        var audits = new List<SupportClusterDqaSupersessionAudit>();
        foreach (var violation in originalScore.Violations)
        {
            // Violations that do not belong to any target stay as they are. A target with no
            // violation in the score produces no audit.
            if (!targetsByIdentity.TryGetValue((violation.RuleId, violation.ViolationId), out var target))
            {
                retained.Add(violation);
                continue;
            }

            // The superseded violation is left out of the retained list. Its audit records the
            // constraint, part, materialized reference, footprint, evidence artifact and the hash
            // of the verification report that permitted the removal.
            audits.Add(new SupportClusterDqaSupersessionAudit(
                violation.ViolationId,
                constraintId,
                target.Participant.PartId,
                target.Participant.MaterializedReference,
                target.Footprint.Id,
                evidence.Artifact,
                placementReport.VerificationReportHash.Value));
        }
        // Rebuilds the score from the remaining violations, using the board's footprint count and
        // the fresh score's rule coverage unchanged.
        BoardQualityViolation[] sorted = SortViolations(retained);
        return SupportClusterDqaPrecedenceResult.Matched(BoardQualityScore.From(
            sorted,
            board.Footprints.Count,
            originalScore.RuleCoverage), audits, placementReport);
    }

    private static SupportClusterDqaPrecedenceResult ApplyAdverse(
        BoardQualityScore originalScore,
        Board board,
        IReadOnlyList<ProxyTarget> targets,
        SupportClusterConstraintEvidence row,
        IReadOnlyList<string> readBackIssues,
        VerificationReport placementReport)
    {
        // Two sets of identities to strip: the proxy violations, and any direct warnings with IDs
        // this method is about to recreate.
        var proxyIdentities = targets
            .Select(target => (target.RuleId, target.ViolationId))
            .ToHashSet();
        var directIdentities = targets
            .Select(target => (DirectEvidenceRuleId, DirectViolationId(row.ConstraintId, target.Participant.PartId)))
            .ToHashSet();
        // Removing earlier direct warnings first means applying the method twice to the same board
        // yields one warning per participant, not duplicates.
        var retained = originalScore.Violations
            .Where(violation => !proxyIdentities.Contains(
                (violation.RuleId, violation.ViolationId)) &&
                // The read-back and compiler version pins make the stable ID a
                // unique catalog owner. Recomputing the same ID replaces only
                // that owner; all unrelated contradiction/proxy violations stay.
                !directIdentities.Contains((violation.RuleId, violation.ViolationId)))
            .ToList();
        // The read-back and row issue codes are merged, deduplicated and sorted ordinally, so the
        // warning text is deterministic. For example, {b,a} and {a} give "a,b".
        string[] issueCodes = readBackIssues
            .Concat(row.IssueCodes)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        // One warning per target, placed at the footprint position. Decoupling maps to
        // PowerIntegrity and a 1.0 penalty; crystal maps to SignalIntegrity and 2.0. Constraint C
        // and part P give ID "support_cluster_direct_placement_evidence:C:P".
        foreach (var target in targets)
        {
            string violationId = DirectViolationId(row.ConstraintId, target.Participant.PartId);
            retained.Add(new BoardQualityViolation(
                violationId,
                DirectEvidenceRuleId,
                $"Mandatory placement evidence for '{target.Participant.MaterializedReference}' is adverse " +
                    $"({string.Join(',', issueCodes)}).",
                DrcSeverity.Warning,
                row.CompiledConstraint.Kind == "decoupling"
                    ? QualityCategory.PowerIntegrity
                    : QualityCategory.SignalIntegrity,
                target.Footprint.Position,
                new[] { target.Footprint },
                target.RuleId == DecouplingRuleId ? 1.0 : 2.0));
        }
        BoardQualityViolation[] sorted = SortViolations(retained);
        return SupportClusterDqaPrecedenceResult.Adverse(
            BoardQualityScore.From(sorted, board.Footprints.Count, originalScore.RuleCoverage),
            issueCodes,
            placementReport);
    }

    /// <summary>
    /// Rebuilds the read-back result, verification report, board and evidence from the context's
    /// inputs and accepts only if each one matches what was supplied. Returns true with null
    /// evidence when the read-back produced none.
    /// </summary>
    private static bool TryResolveTrustedContext(
        SupportClusterDqaPrecedenceContext context,
        out SupportClusterPlacementReadBackResult? replayed,
        out Board? board,
        out SupportClusterPlacementEvidenceArtifact? evidence)
    {
        // The outs are cleared first so that every early false return leaves them null.
        replayed = null;
        board = null;
        evidence = null;
        // Every input must be present, and the quality profile must be exactly the board-generated
        // profile.
        if (context.ReadBackInput == null ||
            context.ReadBackResult == null ||
            context.PlacementVerificationInput == null ||
            context.PlacementVerificationReport == null ||
            context.BoardQualitySettings == null ||
            !IsExactBoardGeneratedProfile(context.BoardQualitySettings.Profile))
        {
            return false;
        }

        // The current mandatory policy for the "placement" stage. It is used for input matching,
        // report recomputation and the evidence policy check.
        var placementPolicy = MandatoryStageVerificationPolicies.CreateCurrent()
            .GetRequiredForStage("placement");
        if (!SupportClusterPlacementVerificationAdapter.MatchesExactInput(
            context.PlacementVerificationInput,
            placementPolicy,
            context.ReadBackInput))
        {
            return false;
        }

        try
        {
            // The read-back is replayed from its input rather than trusted, and the supplied
            // result must then agree with the replay field by field.
            replayed = SupportClusterPlacementReadBackVerifier.Verify(context.ReadBackInput);
            if (!ReadBackMatches(context.ReadBackResult, replayed))
            {
                return false;
            }

            var adapter = new SupportClusterPlacementVerificationAdapter(context.ReadBackInput);
            // The report is recomputed from the same input and policy. The supplied report must be
            // qualifiable and canonically byte-equal to the recomputed one.
            VerificationReport expectedReport = adapter.VerifyBound(
                context.PlacementVerificationInput,
                placementPolicy);
            if (!context.PlacementVerificationReport.IsQualifiable ||
                !CanonicalEquals(context.PlacementVerificationReport, expectedReport))
            {
                return false;
            }

            // Verification already reparsed these bytes strictly. Keep replay
            // tolerant so byte/reference failures remain evidence-indeterminate,
            // then noncanonical extras reject mutation in the gate below.
            board = KicadPcbParser.Parse(StrictUtf8.GetString(
                context.ReadBackInput.ExactCurrentBoardBytes.AsSpan()));
            // Any parser source recovery rejects the context, so only boards that parse without
            // repair reach scoring.
            if (board.SourceRecoveries.Count != 0)
            {
                return false;
            }
            evidence = replayed.Evidence;
            // Missing evidence is a valid context here. Apply reports it as evidence-unavailable.
            if (evidence == null)
            {
                return true;
            }

            SupportClusterPlacementEvidenceBody body = evidence.Document.Body;
            // The verifier ID and version are pinned, and the policy must match the current
            // placement policy. Requiring exactly one row with a compiled constraint is what lets
            // Apply call Single() safely.
            return string.Equals(body.VerifierId, "torlavo.placement-constraints", StringComparison.Ordinal) &&
                string.Equals(body.VerifierVersion, "v1", StringComparison.Ordinal) &&
                string.Equals(body.PolicyId, placementPolicy.PolicyId, StringComparison.Ordinal) &&
                string.Equals(body.PolicyVersion, placementPolicy.PolicyVersion, StringComparison.Ordinal) &&
                body.Constraints.Count == 1 &&
                body.Constraints[0].CompiledConstraint != null;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or FormatException or
                OverflowException or JsonException or NotSupportedException)
        {
            // All outs are reset so a partly assigned replay or board never leaks from a failed
            // resolution.
            replayed = null;
            board = null;
            evidence = null;
            return false;
        }
    }

    /// <summary>
    /// Maps each participant of the constraint's role to its unique footprint by materialized
    /// reference. The first participant with zero or several matches stops resolution and sets the
    /// corresponding issue code.
    /// </summary>
    internal static bool TryResolveProxyTargets(
        Board board,
        SupportClusterConstraint constraint,
        out IReadOnlyList<ProxyTarget> targets,
        out string? issueCode)
    {
        string participantRole;
        string ruleId;
        // "decoupling" selects capacitor participants and the decoupling rule. Every other kind
        // selects crystal participants and the crystal rule.
        if (constraint.Kind == "decoupling")
        {
            participantRole = "decoupling-capacitor";
            ruleId = DecouplingRuleId;
        }
        else
        {
            // Exhaustive over evidence's closed constraint vocabulary; this
            // precedence applier binds only capacitor and crystal proxy rules.
            participantRole = "crystal";
            ruleId = CrystalRuleId;
        }

        var resolved = new List<ProxyTarget>();
        // Participants are ordered by the ordinal text of PartId, so the target order, and
        // therefore the warning and audit order, is deterministic.
        foreach (SupportClusterParticipant participant in constraint.Participants
            .Where(value => string.Equals(value.Role, participantRole, StringComparison.Ordinal))
            .OrderBy(value => value.PartId.ToString(), StringComparer.Ordinal))
        {
            // Reference matching is exact and ordinal. Footprints are ordered by Id only so the
            // array has a stable order.
            Footprint[] matches = board.Footprints
                .Where(footprint => string.Equals(
                    footprint.Reference,
                    participant.MaterializedReference,
                    StringComparison.Ordinal))
                .OrderBy(footprint => footprint.Id)
                .ToArray();
            // Zero matches gives reference-missing; two or more gives reference-ambiguous.
            if (matches.Length != 1)
            {
                targets = null!;
                issueCode = matches.Length == 0
                    ? IssueMaterializedReferenceMissing
                    : IssueMaterializedReferenceAmbiguous;
                return false;
            }

            Footprint footprint = matches[0];
            // Rule "crystal_near_driver" and footprint id F give the proxy violation ID
            // "crystal_near_driver:F".
            resolved.Add(new ProxyTarget(
                participant,
                footprint,
                ruleId,
                $"{ruleId}:{footprint.Id}"));
        }
        targets = resolved;
        issueCode = null;
        // Succeeds only if at least one target resolved. When no participant has the role, this
        // returns false with a null issue code.
        return resolved.Count > 0;
    }

    /// <summary>
    /// Outcome and issue codes must agree, with the codes in the same order. Evidence must be
    /// absent on both sides, or have identical exact bytes and canonically equal artifacts.
    /// </summary>
    private static bool ReadBackMatches(
        SupportClusterPlacementReadBackResult supplied,
        SupportClusterPlacementReadBackResult replayed)
    {
        if (supplied.Outcome != replayed.Outcome ||
            !supplied.IssueCodes.SequenceEqual(replayed.IssueCodes))
        {
            return false;
        }
        if (supplied.Evidence == null || replayed.Evidence == null)
        {
            return supplied.Evidence == null && replayed.Evidence == null;
        }
        return supplied.Evidence.ExactBytes.AsSpan().SequenceEqual(replayed.Evidence.ExactBytes.AsSpan()) &&
            CanonicalEquals(supplied.Evidence.Artifact, replayed.Evidence.Artifact);
    }

    private static bool HasAmbiguousProxyIdentity(
        BoardQualityScore score,
        IReadOnlyList<ProxyTarget> targets)
    {
        // Counts how often each (rule, violation ID) pair occurs, so that a target seen twice can
        // be detected.
        Dictionary<(string RuleId, string ViolationId), int> occurrences = score.Violations
            .GroupBy(violation => (violation.RuleId, violation.ViolationId))
            .ToDictionary(group => group.Key, group => group.Count());
        return targets.Any(target => occurrences.GetValueOrDefault(
            (target.RuleId, target.ViolationId)) > 1);
    }

    /// <summary>
    /// Checks that two scores are the same score: summary numbers, capped rules and subscores match
    /// exactly. Violations and coverage are then compared as sorted canonical JSON strings, so only
    /// list order may differ.
    /// </summary>
    private static bool ScoreBindsExactBoard(BoardQualityScore supplied, BoardQualityScore exact)
    {
        // Doubles are compared with Equals, so the values must match exactly, with no tolerance.
        // Subscores must have the same keys and values.
        if (!supplied.Overall.Equals(exact.Overall) ||
            supplied.ErrorCount != exact.ErrorCount ||
            supplied.WarningCount != exact.WarningCount ||
            !supplied.CappedRuleIds.SequenceEqual(exact.CappedRuleIds) ||
            supplied.Subscores.Count != exact.Subscores.Count ||
            supplied.Subscores.Any(pair => !exact.Subscores.TryGetValue(pair.Key, out double value) ||
                !pair.Value.Equals(value)))
        {
            return false;
        }

        // Violation/region primitive identity is the DQA score's materialized
        // board binding.
        string[] supppliedViolations = supplied.Violations
            .Select(violation => CanonicalDesignJson.Serialize(ViolationBinding(violation)))
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        string[] exactViolations = exact.Violations
            .Select(violation => CanonicalDesignJson.Serialize(ViolationBinding(violation)))
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        if (!supppliedViolations.AsSpan().SequenceEqual(exactViolations.AsSpan(), StringComparer.Ordinal))
        {
            return false;
        }

        string[] suppliedCoverage = supplied.RuleCoverage
            .Select(coverage => CanonicalDesignJson.Serialize(CoverageBinding(coverage)))
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        string[] exactCoverage = exact.RuleCoverage
            .Select(coverage => CanonicalDesignJson.Serialize(CoverageBinding(coverage)))
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        return suppliedCoverage.AsSpan().SequenceEqual(exactCoverage.AsSpan(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Captures every violation field that ScoreBindsExactBoard compares. Item IDs are sorted, so
    /// two violations naming the same items in a different order bind equally.
    /// </summary>
    private static DqaViolationBindingDigest ViolationBinding(BoardQualityViolation violation) =>
        new(
            violation.ViolationId,
            violation.RuleId,
            violation.Description,
            violation.Severity,
            violation.Category,
            violation.Location.X,
            violation.Location.Y,
            violation.Penalty,
            violation.Region?.Position.X,
            violation.Region?.Position.Y,
            violation.Region?.Size.X,
            violation.Region?.Size.Y,
            violation.Confidence,
            violation.Occurrences,
            violation.IsExcluded,
            violation.Items.Select(item => item.Id).Order().ToArray());

    /// <summary>
    /// Exclusions are sorted by scope, code and detail, and their item IDs are sorted, so the order
    /// of exclusions and of items does not affect the comparison.
    /// </summary>
    private static DqaCoverageBindingDigest CoverageBinding(BoardQualityRuleCoverage coverage) =>
        new(
            coverage.RuleId,
            coverage.EligibleInputCount,
            coverage.MeasuredInputCount,
            coverage.Exclusions
                .OrderBy(exclusion => exclusion.Scope, StringComparer.Ordinal)
                .ThenBy(exclusion => exclusion.Code, StringComparer.Ordinal)
                .ThenBy(exclusion => exclusion.Detail, StringComparer.Ordinal)
                .Select(exclusion => new DqaCoverageExclusionBindingDigest(
                    exclusion.Scope,
                    exclusion.Code,
                    exclusion.Detail,
                    exclusion.Items.Select(item => item.Id).Order().ToArray()))
                .ToArray());

    /// <summary>
    /// Stable ID per constraint and part, so a later run produces the same ID and ApplyAdverse can
    /// replace an earlier warning.
    /// </summary>
    private static string DirectViolationId(
        DesignConstraintId constraintId,
        DesignPartId partId) =>
        $"{DirectEvidenceRuleId}:{constraintId}:{partId}";

    /// <summary>
    /// Ordinal order by rule, then ID, then description gives a deterministic violation list for
    /// the rebuilt score.
    /// </summary>
    private static BoardQualityViolation[] SortViolations(
        IEnumerable<BoardQualityViolation> violations) =>
        violations.OrderBy(violation => violation.RuleId, StringComparer.Ordinal)
            .ThenBy(violation => violation.ViolationId, StringComparer.Ordinal)
            .ThenBy(violation => violation.Description, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Equal only when the canonical UTF-8 serializations match byte for byte.
    /// </summary>
    private static bool CanonicalEquals<T>(T left, T right)
        where T : class =>
        CanonicalDesignJson.SerializeToUtf8Bytes(left).AsSpan()
            .SequenceEqual(CanonicalDesignJson.SerializeToUtf8Bytes(right).AsSpan());

    /// <summary>
    /// Compares the profile's normalized slots with the board-generated profile;
    /// any other profile is outside this trusted lane.
    /// </summary>
    private static bool IsExactBoardGeneratedProfile(QualityProfile profile)
    {
        // Serialization failures count as a profile mismatch rather than propagating.
        try
        {
            return CanonicalEquals(
                ProfileBinding(profile),
                ProfileBinding(QualityProfile.BoardGenerated));
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or JsonException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sorts severity overrides, exempt rule IDs and confidence ceilings so that the order in which
    /// entries were added cannot affect equality.
    /// </summary>
    private static QualityProfileBindingDigest ProfileBinding(QualityProfile profile) =>
        new(
            profile.Name,
            profile.PinnedGridIu,
            profile.SeverityOverrides
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new QualityProfileSeverityBinding(pair.Key, pair.Value))
                .ToArray(),
            profile.ScoreExemptRuleIds.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            profile.ConfidenceCeilings
                .OrderBy(pair => pair.Key)
                .Select(pair => new QualityProfileConfidenceBinding(pair.Key, pair.Value))
                .ToArray());

    /// <summary>
    /// ItemIds is declared ExactOrder because ViolationBinding has already sorted it.
    /// </summary>
    private sealed record DqaViolationBindingDigest(
        string ViolationId,
        string RuleId,
        string Description,
        DrcSeverity Severity,
        QualityCategory Category,
        long LocationXNm,
        long LocationYNm,
        double Penalty,
        long? RegionXNm,
        long? RegionYNm,
        long? RegionWidthNm,
        long? RegionHeightNm,
        QualityConfidence Confidence,
        int Occurrences,
        bool IsExcluded,
        [property: CanonicalCollection(CanonicalCollectionSemantics.ExactOrder)]
        IReadOnlyList<Guid> ItemIds);

    /// <summary>
    /// Exclusions are unordered for canonical comparison, and each exclusion's item IDs are
    /// compared in their presorted order.
    /// </summary>
    private sealed record DqaCoverageBindingDigest(
        string RuleId,
        int EligibleInputCount,
        int MeasuredInputCount,
        [property: CanonicalCollection(CanonicalCollectionSemantics.Unordered)]
        IReadOnlyList<DqaCoverageExclusionBindingDigest> Exclusions);

    private sealed record DqaCoverageExclusionBindingDigest(
        string Scope,
        string Code,
        string Detail,
        [property: CanonicalCollection(CanonicalCollectionSemantics.ExactOrder)]
        IReadOnlyList<Guid> ItemIds);

    /// <summary>
    /// Profile collections are marked unordered, in addition to the sorting done in ProfileBinding.
    /// </summary>
    private sealed record QualityProfileBindingDigest(
        string Name,
        long? PinnedGridIu,
        [property: CanonicalCollection(CanonicalCollectionSemantics.Unordered)]
        IReadOnlyList<QualityProfileSeverityBinding> SeverityOverrides,
        [property: CanonicalCollection(CanonicalCollectionSemantics.Unordered)]
        IReadOnlyList<string> ScoreExemptRuleIds,
        [property: CanonicalCollection(CanonicalCollectionSemantics.Unordered)]
        IReadOnlyList<QualityProfileConfidenceBinding> ConfidenceCeilings);

    private sealed record QualityProfileSeverityBinding(
        string RuleId,
        DrcSeverity Severity);

    private sealed record QualityProfileConfidenceBinding(
        QualityConfidence Confidence,
        DrcSeverity Severity);
}
