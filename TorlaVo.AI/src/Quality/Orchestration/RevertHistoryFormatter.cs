using System.Globalization;
using System.Text;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// Renders the reverted-round history for the designer agent's next-round user message: WHAT
/// was applied, WHAT measured worse, and a fixed instruction that those specific repairs must
/// not be re-proposed. Pure and deterministic. Returns "" when no round reverted, so rounds
/// untouched by revert produce no extra prompt text.
/// </summary>
internal static class RevertHistoryFormatter
{
    /// <summary>Last-N rounds of revert memory.</summary>
    private const int MaxRounds = 2;

    /// <summary>The fixed steer line that names the causal reason.</summary>
    internal const string Instruction =
        "These repairs measured worse and were rolled back for the reasons above. Do not re-propose identical items; address the cause instead.";

    private const string Header = "REVERTED HISTORY (repairs from recent rounds that measured worse and were rolled back — do not repeat them):";

    /// <summary>
    /// Formats the last <see cref="MaxRounds"/> reverted rounds (those with a <see cref="IterationRound.Diagnosis"/>), most recent first,
    /// naming each round's Applied items, its measured Deltas, and — where available — the causal violations.
    /// </summary>
    internal static string Format(IReadOnlyList<IterationRound> rounds)
    {
        ArgumentNullException.ThrowIfNull(rounds);

        // A round must be both reverted and diagnosed to be listed; a reverted round without a
        // Diagnosis is skipped silently.
        var reverted = rounds.Where(r => r.Reverted && r.Diagnosis is not null).ToList();
        if (reverted.Count == 0)
        {
            // An empty result lets callers append unconditionally without adding a header.
            return string.Empty;
        }

        // Reverse keeps the input order otherwise, so the input is assumed oldest first; if there
        // are more than MaxRounds reverted rounds, the older ones are dropped.
        var recent = reverted.Reverse<IterationRound>().Take(MaxRounds); // most-recent MaxRounds, newest first
        var sb = new StringBuilder();
        sb.Append(Header);

        foreach (var round in recent)
        {
            // A blank line separates the header from each round block, with no trailing newline
            // after the last one.
            sb.Append('\n').Append('\n');
            AppendRound(sb, round);
        }

        return sb.ToString();
    }

    private static void AppendRound(StringBuilder sb, IterationRound round)
    {
        var d = round.Diagnosis!; // non-null by construction: only reverted rounds are selected.

        sb.Append(CultureInfo.InvariantCulture, $"Round {round.Round} — applied then rolled back:");

        sb.Append("\n  Applied: ");
        sb.Append(d.AppliedItems.Count == 0 ? "(no items succeeded)" : string.Join("; ", d.AppliedItems));

        // The three-part format prints an explicit sign, with zero as plain "0.00"; for example
        // -0.125 prints as "-0.13" and 0.4 as "+0.40".
        sb.Append(CultureInfo.InvariantCulture, $"\n  Measured score change: schematic {d.SchematicDelta:+0.00;-0.00;0.00}, " +
            $"board {d.BoardDelta:+0.00;-0.00;0.00}, mean {d.MeanDelta:+0.00;-0.00;0.00}");

        // Count lines only appear when either count changed, so score-only regressions stay short.
        if (d.ErcErrorDelta != 0 || d.DrcViolationDelta != 0)
        {
            sb.Append(CultureInfo.InvariantCulture, $"\n  ERC errors {d.ErcErrorDelta:+0;-0;0}; DRC violations {d.DrcViolationDelta:+0;-0;0}");
        }

        if (d.WorsenedViolations.Count > 0)
        {
            sb.Append("\n  Worsened violations: ").Append(string.Join("; ", d.WorsenedViolations));
        }

        sb.Append("\n  ").Append(Instruction);
    }
}
