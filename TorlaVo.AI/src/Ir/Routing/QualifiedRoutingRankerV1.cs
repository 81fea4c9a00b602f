/*
 * Declares the ranking outcome, completion and issue codes, and the fixed ranker and profile
 * identity for qualified routing ranking.
 */
using System.Security.Cryptography;

namespace TorlaVo.AI.Ir.Routing;

internal enum QualifiedRoutingRankingOutcome
{
    Completed,
    Indeterminate
}

/// <summary>
/// Completion is a separate enum from the outcome, so a Completed ranking can still carry
/// NoHardPass instead of Ranked.
/// </summary>
internal enum QualifiedRoutingRankingCompletion
{
    Ranked,
    NoHardPass
}

internal enum QualifiedRoutingRankingIssueCode
{
    ProblemHashMismatch,
    SourcePcbHashMismatch,
    GenerationProblemHashMismatch,
    GenerationSourcePcbHashMismatch,
    VerificationProblemHashMismatch,
    VerificationSourcePcbHashMismatch,
    VerificationGenerationCandidateSetHashMismatch,
    GenerationCandidateCensusMismatch,
    VerificationCandidateCensusMismatch,
    RankerFailure
}

internal static class QualifiedRoutingRankingV1
{
    internal const string RankerId = "torlavo.routing.lexicographic-ranker";
    internal const string RankerVersion = "v1";
    internal const string ProfileId = "torlavo.routing.frontier-rank-profile";
    internal const string ProfileVersion = "v1";
}
