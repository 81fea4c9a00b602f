/*
 * Checks that a generation batch and its hard-verification batch belong to the given routing
 * problem and describe the same complete candidate census, then builds one ranked entry per
 * generated candidate. Rank collects every integrity mismatch before deciding, so an Indeterminate
 * result lists all of them at once. Hard-pass candidates get metrics from TryBuildMetrics, and
 * other dispositions are kept with null metrics. Argument, invalid-operation and overflow
 * exceptions raised during the work become a single RankerFailure issue rather than escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Ranks the complete generated candidate census once every candidate has
/// been through the absolute hard gate.
/// </summary>
internal static class QualifiedRoutingPostGateRanker
{
    internal static QualifiedRoutingRankingResult Rank(
        QualifiedRoutingProblem problem,
        QualifiedRoutingGenerationBatch generation,
        QualifiedRoutingVerificationBatch verification)
    {
        // These null checks sit outside the try, so an ArgumentNullException reaches the caller
        // instead of being turned into an Indeterminate result.
        ArgumentNullException.ThrowIfNull(problem);
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(verification);

        try
        {
            // One problem hash and one source PCB hash are computed here and compared against both
            // batches, tying them all to the same problem and board.
            var problemHash = problem.ComputeHash();
            var sourcePcbHash = problem.SourceBoardArtifact.ContentHash;
            var integrity = new List<QualifiedRoutingRankingIssue>();

            if (generation.ProblemHash != problemHash)
                integrity.Add(Issue(QualifiedRoutingRankingIssueCode.GenerationProblemHashMismatch,
                    problem.RoutingIntentId.ToString(), "The detached generation batch is bound to a different routing problem."));
            if (generation.SourcePcbHash != sourcePcbHash)
                integrity.Add(Issue(QualifiedRoutingRankingIssueCode.GenerationSourcePcbHashMismatch,
                    problem.SourceBoardArtifact.RelativePath, "The detached generation batch is bound to a different source PCB."));
            if (verification.ProblemHash != problemHash)
                integrity.Add(Issue(QualifiedRoutingRankingIssueCode.VerificationProblemHashMismatch,
                    problem.RoutingIntentId.ToString(), "The hard-verification batch is bound to a different routing problem."));
            if (verification.SourcePcbHash != sourcePcbHash)
                integrity.Add(Issue(QualifiedRoutingRankingIssueCode.VerificationSourcePcbHashMismatch,
                    problem.SourceBoardArtifact.RelativePath, "The hard-verification batch is bound to a different source PCB."));
            if (verification.GenerationCandidateSetHash != generation.CandidateSetHash)
                integrity.Add(Issue(QualifiedRoutingRankingIssueCode.VerificationGenerationCandidateSetHashMismatch,
                    problem.RoutingIntentId.ToString(), "Hard verification is bound to a different generated candidate set."));

            // The generation census must be marked complete, its declared count must match its
            // candidate list, and it needs one attempt per attempted generator id in its profile.
            // Router id and version must also match the problem exactly under ordinal comparison.
            if (!generation.IsComplete || generation.CandidateCount != generation.Candidates.Count ||
                generation.Attempts.Count != generation.Profile.AttemptedGeneratorIds.Count ||
                !string.Equals(generation.RouterId, problem.RouterId, System.StringComparison.Ordinal) ||
                !string.Equals(generation.RouterVersion, problem.RouterVersion, System.StringComparison.Ordinal))
            {
                integrity.Add(Issue(QualifiedRoutingRankingIssueCode.GenerationCandidateCensusMismatch,
                    problem.RoutingIntentId.ToString(), "Ranking requires the complete fixed-profile generation census."));
            }
            // The pass, fail and indeterminate counts must add up to the candidate count. For
            // example, 2 + 1 + 0 is accepted for three candidates, but 2 + 0 + 0 is not. The
            // verifier id and version must equal the fixed strings exactly.
            if (!verification.IsComplete || verification.CandidateCount != verification.Candidates.Count ||
                verification.PassCount + verification.FailCount + verification.IndeterminateCount != verification.CandidateCount ||
                !string.Equals(verification.VerifierId, "torlavo.routing.absolute-hard-verifier", System.StringComparison.Ordinal) ||
                !string.Equals(verification.VerifierVersion, "v1", System.StringComparison.Ordinal))
            {
                integrity.Add(Issue(QualifiedRoutingRankingIssueCode.VerificationCandidateCensusMismatch,
                    problem.RoutingIntentId.ToString(), "Ranking requires the complete fixed absolute-verifier census."));
            }

            // SequenceEqual compares position by position, so both batches must list the same id
            // and hash pairs in the same order.
            var generatedIds = generation.Candidates.Select(static value => (value.CandidateId, value.CandidateContentHash)).ToArray();
            var verifiedIds = verification.Candidates.Select(static value => (value.CandidateId, value.CandidateContentHash)).ToArray();
            if (!generatedIds.SequenceEqual(verifiedIds))
                integrity.Add(Issue(QualifiedRoutingRankingIssueCode.VerificationCandidateCensusMismatch,
                    problem.RoutingIntentId.ToString(), "Generated and hard-verified candidate identities do not form the same exact set."));

            // Any recorded mismatch stops the run before ranking, so no partial ranking is
            // produced from inconsistent batches.
            if (integrity.Count != 0)
                return QualifiedRoutingRankingResult.Indeterminate(integrity);

            var ranked = new List<QualifiedRoutingRankedCandidate>(generation.Candidates.Count);
            foreach (var candidate in generation.Candidates)
            {
                // Single throws InvalidOperationException if an id is missing or repeated in the
                // verification list. The boundary handler catches it and turns it into
                // RankerFailure.
                var candidateVerification = verification.Candidates.Single(
                    value => string.Equals(value.CandidateId, candidate.CandidateId, System.StringComparison.Ordinal));
                // Issue codes from all checks are de-duplicated and sorted, so the result does not
                // depend on check order.
                var issueCodes = candidateVerification.Checks.SelectMany(static value => value.Issues)
                    .Select(static value => value.Code).Distinct().Order().ToArray();
                QualifiedRoutingRankMetrics? metrics = null;
                // When a single hard-pass candidate lacks usable evidence, the whole ranking is
                // abandoned, not just that candidate.
                if (candidateVerification.Disposition == QualifiedRoutingHardDisposition.Pass &&
                    !TryBuildMetrics(candidate, candidateVerification, out metrics))
                {
                    return QualifiedRoutingRankingResult.Indeterminate(
                        [Issue(QualifiedRoutingRankingIssueCode.RankerFailure, candidate.CandidateId,
                            "A hard-pass candidate lacks the exact route-local evidence required by rank profile v1.")]);
                }
                ranked.Add(new QualifiedRoutingRankedCandidate(candidate.CandidateId, candidate.CandidateContentHash,
                    candidateVerification.Disposition, issueCodes, metrics));
            }

            // The ranked list keeps the generation order, one entry per generated candidate.
            return QualifiedRoutingRankingResult.Completed(QualifiedRoutingCandidateRankingBatch.Create(
                problem, sourcePcbHash, generation, verification, ranked));
        }
        catch (Exception ex) when (IsBoundaryException(ex))
        {
            // Only the exception types accepted by IsBoundaryException reach this point. Any other
            // exception propagates unchanged.
            return QualifiedRoutingRankingResult.Indeterminate([Issue(
                QualifiedRoutingRankingIssueCode.RankerFailure, problem.RoutingIntentId.ToString(),
                "Post-hard-gate ranking could not seal a complete deterministic candidate census.")]);
        }
    }

    /// <summary>
    /// Returns false, leaving metrics null, unless every check passed and exactly one usable length
    /// measurement and one via-count measurement of zero are present.
    /// </summary>
    private static bool TryBuildMetrics(
        QualifiedRoutingGeneratedCandidate candidate,
        QualifiedRoutingCandidateVerification verification,
        out QualifiedRoutingRankMetrics? metrics)
    {
        metrics = null;
        // One non-passing check is enough to refuse metrics, even when the overall disposition is
        // Pass.
        if (verification.Checks.Any(static value => value.Disposition != QualifiedRoutingHardDisposition.Pass))
            return false;

        // Single throws when the named check is absent or duplicated, which ends in RankerFailure
        // through the boundary handler. Only measurements with no subject and an exact integer are
        // counted.
        var lengthMeasurements = verification.Checks.Single(
            static value => string.Equals(value.CheckId, "route-length-limit", System.StringComparison.Ordinal)).Measurements
            .Where(static value => value.Code == QualifiedRoutingHardMeasurementCode.RouteLengthNm &&
                                   value.Subject is null && value.ExactInteger.HasValue).ToArray();
        var viaMeasurements = verification.Checks.Single(
            static value => string.Equals(value.CheckId, "via-foreign-copper-census", System.StringComparison.Ordinal)).Measurements
            .Where(static value => value.Code == QualifiedRoutingHardMeasurementCode.ViaCount &&
                                   value.Subject is null && value.ExactInteger.HasValue).ToArray();
        // The pattern also rejects a null value. For example, a single length of 12000 with a via
        // count of 0 succeeds, while a via count of 1 or two length entries fails.
        if (lengthMeasurements.Length != 1 || lengthMeasurements[0].ExactInteger is not >= 0 ||
            viaMeasurements.Length != 1 || viaMeasurements[0].ExactInteger != 0)
        {
            return false;
        }

        // The first field takes the measured length and the third takes the bend count from the
        // candidate's segments. The remaining fields are fixed at zero.
        metrics = new QualifiedRoutingRankMetrics(
            lengthMeasurements[0].ExactInteger!.Value,
            0,
            QualifiedRoutingRouteMetrics.CountBends(candidate.Segments),
            0,
            0L,
            0L);
        return true;
    }

    private static QualifiedRoutingRankingIssue Issue(
        QualifiedRoutingRankingIssueCode code,
        string subject,
        string diagnostic)
        => new(code, subject, diagnostic);

    /// <summary>
    /// ArgumentNullException derives from ArgumentException, so it is caught here when it is thrown
    /// inside the try.
    /// </summary>
    private static bool IsBoundaryException(Exception exception)
        => exception is ArgumentException or InvalidOperationException or OverflowException;
}
