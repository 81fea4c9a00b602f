namespace TorlaVo.AI.Vision;

/// <summary>
/// System-side judgment-aggregation policy for board render review: two independent
/// judgment runs reduced to per-dimension MEDIANS plus a median overall score.
/// The policy is still suggestion grade.
/// </summary>
public static class BoardRenderReviewAggregation
{
    /// <summary>
    /// Number of independent judgment runs per publication.
    /// </summary>
    public const int RunsPerPublication = 2;

    /// <summary>
    /// Median of the dimension scores present in either run; per-run means and their
    /// median for presentation.
    /// </summary>
    /// <param name="run1">First independent judgment run (non-null).</param>
    /// <param name="run2">Second independent judgment run (non-null).</param>
    /// <returns>The aggregated dimension medians, median overall score, and the union of
    /// structural findings across both runs.</returns>
    public static (
        IReadOnlyDictionary<string, double> DimensionMedians,
        double OverallMedian,
        IReadOnlyList<BoardRenderFinding> Findings) Median(
            BoardRenderReviewJudgment run1, BoardRenderReviewJudgment run2)
    {
        ArgumentNullException.ThrowIfNull(run1);
        ArgumentNullException.ThrowIfNull(run2);

        // Dimension names compare ordinally, so "Routing" and "routing" stay separate dimensions.
        var dimensions = new HashSet<string>(run1.DimensionScores.Keys, StringComparer.Ordinal);
        dimensions.UnionWith(run2.DimensionScores.Keys);
        var medians = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var dimension in dimensions)
        {
            var values = new List<double>(capacity: 2);
            if (run1.DimensionScores.TryGetValue(dimension, out var v1)) values.Add(v1);
            if (run2.DimensionScores.TryGetValue(dimension, out var v2)) values.Add(v2);
            // A dimension present in only one run takes that run's score unchanged; with both
            // present the median is their midpoint, for example 6 and 8 give 7.
            if (values.Count > 0) medians[dimension] = SortedMedian(values);
        }

        var mean1 = run1.DimensionScores.Count > 0
            ? run1.DimensionScores.Values.Average()
            : 0D;
        var mean2 = run2.DimensionScores.Count > 0
            ? run2.DimensionScores.Values.Average()
            : 0D;

        // Findings are concatenated in run order without deduplication, so a finding reported by
        // both runs appears twice.
        var findings = new List<BoardRenderFinding>(run1.Findings.Count + run2.Findings.Count);
        findings.AddRange(run1.Findings);
        findings.AddRange(run2.Findings);

        // The overall score is the median of the two per-run means, which with two values is their
        // average; a run with no dimension scores contributes 0, pulling the overall down by half
        // the other run's mean.
        return (medians, SortedMedian([mean1, mean2]), findings);
    }

    /// <summary>
    /// Order-invariant median: sorted traversal, midpoint of the two middle
    /// values for an even count.
    /// </summary>
    internal static double SortedMedian(IReadOnlyList<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        int mid = sorted.Count / 2;
        // An empty list would throw here because mid - 1 is -1; the callers shown always pass one
        // or two values. For [3, 9] the result is 6, for [3, 5, 9] it is 5.
        return sorted.Count % 2 == 0 ? (sorted[mid - 1] + sorted[mid]) / 2 : sorted[mid];
    }
}
