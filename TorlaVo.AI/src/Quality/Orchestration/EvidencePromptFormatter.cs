/*
 * Turns the bundle's profile advisory lines into one prompt block under a fixed heading, or an
 * empty string when there are none.
 */
namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// Formats parts of an <see cref="EvidenceBundle"/> into human-readable prompt blocks.
/// </summary>
internal static class EvidencePromptFormatter
{
    internal const string ProfileAdvisoryHeading =
        "PROFILE SCORE-EXEMPT / ADVISORY DQA FINDINGS " +
        "(challenge-only; not included in aggregate scores and not approval/release authority):";

    internal static string FormatProfileAdvisories(EvidenceBundle evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        // The heading and each advisory line go on separate lines, so two lines "a" and "b" give
        // the heading, then "a", then "b".
        return evidence.ProfileAdvisoryLines.Count == 0
            ? string.Empty
            : $"{ProfileAdvisoryHeading}\n{string.Join('\n', evidence.ProfileAdvisoryLines)}";
    }
}
