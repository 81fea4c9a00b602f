/*
 * Fixes the identity, search limits and generator vocabulary of a routing generation profile, and
 * checks generator IDs and attempt dispositions against that vocabulary.
 */
namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Sealed method identity for the deterministic two-layer router.
/// </summary>
internal static class QualifiedRoutingGenerationV1
{
    internal const string ProfileId = "torlavo.ai.qualified-routing-generation-profile";
    internal const string ProfileVersion = "v1";
    internal const string FrontCopperLayerKey = "F.Cu";
    internal const string CandidateIdPrefix = "route-candidate:";
    internal const string DeduplicationPolicyId = "exact-waypoint-first-generator";
    internal const string DeduplicationPolicyVersion = "v1";

    internal const string AttemptEmitted = "emitted";
    internal const string AttemptNoUniqueCandidate = "no-unique-candidate";

    internal const int WalkaroundMaxIterations = 50;
    internal const int AStarMaxGridCells = 512;
    internal const int WidthAwareAStarMaxNodes = 150_000;
    internal const int AiGuidedMaxObstacles = 24;
    internal const int AiGuidedMaxNodes = 96;
    internal const int AiGuidedNeighborCount = 24;

    internal const string DirectVerticalGenerator = "direct-vertical";
    internal const string DirectDiagonalGenerator = "direct-diagonal";
    internal const string PadEscapeGenerator = "pad-escape";
    internal const string ManhattanGenerator = "manhattan";

    /// <summary>
    /// The declaration order here is the order that AttemptedGeneratorIds exposes.
    /// </summary>
    private static readonly string[] s_attemptedGeneratorIds =
    [
        DirectVerticalGenerator,
        DirectDiagonalGenerator,
        PadEscapeGenerator,
        ManhattanGenerator
    ];

    /// <summary>
    /// Each access copies the array before wrapping it, so callers can neither reach nor mutate the
    /// backing list.
    /// </summary>
    internal static IReadOnlyList<string> AttemptedGeneratorIds => Array.AsReadOnly(s_attemptedGeneratorIds.ToArray());

    /// <summary>
    /// Membership is ordinal and case-sensitive, so unknown or differently cased IDs return false.
    /// </summary>
    internal static bool IsAttemptedGenerator(string generatorId) =>
        s_attemptedGeneratorIds.Contains(generatorId, StringComparer.Ordinal);

    /// <summary>
    /// Only the two disposition constants are accepted; string == compares ordinally, and null
    /// returns false.
    /// </summary>
    internal static bool IsAttemptDisposition(string disposition) =>
        disposition == AttemptEmitted || disposition == AttemptNoUniqueCandidate;
}
