using System.Globalization;
using System.Text;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// Renders the rounds' REAPPLIED outcomes (<see cref="RepairOutcome.CounterfactualDelta"/> — each
/// repair alone on the pre-round design, scored by <see cref="CounterfactualScorer"/>) as a prompt
/// section, so the proposer LEARNS from measurement which of its own repairs combine destructively
/// and avoids re-proposing them next round. Replay deltas are the weaker signal and are NOT shown —
/// they are artifacts of validating the COMBINED agenda, not of any single action.
/// </summary>
internal static class CounterfactualHistoryFormatter
{
    private const string Header =
        "MEASURED PROPOSAL HISTORY (each repair below was applied ALONE and scored earlier this run — " +
        "a negative measurement means it hurt the combined score; do not re-propose an unprofitable repair):";

    /// <summary>
    /// Formats the labeled outcomes across <paramref name="rounds"/> (every round's outcomes, any
    /// round); empty string when no outcome carries a counterfactual label.
    /// </summary>
    internal static string Format(IReadOnlyList<IterationRound> rounds)
    {
        ArgumentNullException.ThrowIfNull(rounds);

        var lines = new List<string>();
        foreach (IterationRound round in rounds)
        {
            foreach (RepairOutcome outcome in round.Outcomes)
            {
                // Only outcomes with a measured counterfactual are listed. Unlabeled outcomes,
                // including failed solo scorings, stay out of the prompt.
                if (outcome.CounterfactualDelta is double cf)
                {
                    // Invariant culture keeps the decimal point fixed whatever the host locale.
                    // The explicit sign format renders 0.1234 as "+0.12" and -0.5 as "-0.50".
                    lines.Add(string.Create(
                        CultureInfo.InvariantCulture,
                        $"{outcome.Item.Action} {outcome.Item.Target}: measured {cf:+0.00;-0.00}"));
                }
            }
        }

        // No labeled outcome means no header either, so callers can test for an empty string and
        // skip the section.
        if (lines.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.Append(Header);
        foreach (string line in lines)
        {
            // Each entry goes on its own indented line under the header, with no trailing newline.
            sb.Append("\n  ").Append(line);
        }

        return sb.ToString();
    }
}
