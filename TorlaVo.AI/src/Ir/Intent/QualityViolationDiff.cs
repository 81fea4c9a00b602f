using System.Globalization;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// Shared "what did composition WORSEN?" diff for the grow-only quality gates. Choosing only when the
/// candidate's weighted violation score ties or beats its baseline already keeps composition grow-only,
/// but a tie can still land a quality REGRESSION. This diff turns "the score" into per-violation-type
/// tallies so a chooser can name the violations a candidate newly introduces.
/// </summary>
internal static class QualityViolationDiff
{
    /// <summary>How many of the candidate's NEW violation TYPES the diagnostic lists, worst-penalty first.</summary>
    internal const int MaxNewViolationsShown = 5;

    /// <summary>
    /// Length at which a candidate violation's description is clipped in the diagnostic.
    /// Only descriptions longer than this are shortened (with a "..." tail); shorter ones are shown verbatim.
    /// </summary>
    internal const int MaxDescriptionLength = 120;

    private const string TruncationMarker = "...";

    /// <summary>
    /// Returns the top NEW violation TYPES the candidate introduces beyond the baseline, each rendered via
    /// <see cref="FormatViolationEntry"/> and ordered worst-penalty-first (deterministic regardless of list order).
    /// A violation's type identity is (RuleId, description); the group penalty is the max over its members.
    /// Empty when the candidate introduces none beyond the baseline.
    /// </summary>
    internal static List<string> DescribeTopNewViolations<T>(
        IReadOnlyList<T> candidateViolations,
        IReadOnlyList<T> baselineViolations,
        Func<T, string> ruleId,
        Func<T, string> description,
        Func<T, double> penalty)
    {
        // Counts baseline occurrences per (RuleId, description) type, so duplicates are matched
        // one for one rather than by presence.
        var baselineByType = new Dictionary<(string RuleId, string Description), int>();
        foreach (var violation in baselineViolations)
        {
            var key = (ruleId(violation), description(violation));
            baselineByType[key] = baselineByType.GetValueOrDefault(key) + 1;
        }
        var seenSoFar = new Dictionary<(string RuleId, string Description), int>();
        var newViolations = new List<T>();
        // A candidate violation is new only past the baseline's count of its type: with 2 baseline
        // and 3 candidate occurrences, only the third is kept.
        foreach (var violation in candidateViolations)
        {
            var key = (ruleId(violation), description(violation));
            var seen = seenSoFar.GetValueOrDefault(key);
            seenSoFar[key] = seen + 1;
            if (seen >= baselineByType.GetValueOrDefault(key)) newViolations.Add(violation);
        }
        // Ties on weight break by ordinal RuleId; entries that also share RuleId keep candidate
        // list order, as OrderBy is stable.
        return newViolations
            .GroupBy(v => (RuleId: ruleId(v), Desc: description(v)))
            .Select(g => (RuleId: g.Key.RuleId, Desc: g.Key.Desc, Weight: g.Max(penalty), Count: g.Count()))
            .OrderByDescending(e => e.Weight).ThenBy(e => e.RuleId, StringComparer.Ordinal)
            .Take(MaxNewViolationsShown)
            .Select(e => FormatViolationEntry(e.RuleId, e.Desc, e.Count))
            .ToList();
    }

    /// <summary>
    /// "RULE (description)", plus an "xN" suffix when N &gt; 1 — the single source the top-N listing draws
    /// from. The description is truncated to <see cref="MaxDescriptionLength"/> characters when longer
    /// (shorter descriptions shown verbatim).
    /// </summary>
    internal static string FormatViolationEntry(string ruleId, string description, int count)
    {
        var shown = Truncate(description, MaxDescriptionLength);
        // A count of one gets no suffix; the count uses the invariant culture so the text does not
        // vary by locale.
        return count <= 1
            ? $"{ruleId} ({shown})"
            : $"{ruleId} ({shown}) x{count.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// The marker counts toward the limit, so a 200-character description becomes 117 characters
    /// plus "...", 120 in all.
    /// </summary>
    private static string Truncate(string text, int maxLength) =>
        text.Length > maxLength ? string.Concat(text.AsSpan(0, maxLength - TruncationMarker.Length), TruncationMarker) : text;
}
