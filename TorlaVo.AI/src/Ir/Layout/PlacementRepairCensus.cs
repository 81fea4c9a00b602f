/*
 * Builds a census of layout regions whose wire crossings exceed their budget, then summarizes and
 * renders it as Markdown. Rows joins each over-budget region with the movable-part count from its
 * reading plan and multiplies that count into a domain size. Summarize takes those rows and sorts
 * their domain sizes to get a count, max, median, nearest-rank P90 and a fixed-bucket histogram.
 * ToMarkdown prints the rows, that summary and the histogram with invariant-culture formatting.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace TorlaVo.AI.Ir.Layout;

internal static class PlacementRepairCensus
{
    /// <summary>
    /// Each upper bound is inclusive, and each bucket holds sizes above the previous bucket's
    /// bound. For example, 6 falls in "4-6" and 7 falls in "7-12".
    /// </summary>
    private static readonly (string Label, int Upper)[] s_buckets =
    {
        ("0 (no reading plan)", 0), ("1-3", 3), ("4-6", 6), ("7-12", 12), ("13-24", 24),
        ("25-48", 48), ("49+", int.MaxValue)
    };
    /// <summary>
    /// A region with 4 movable parts gets a domain size of 4 * 3 = 12.
    /// </summary>
    internal const int PosesPerPart = 3;

    internal static ImmutableArray<CensusRow> Rows(
        string designId,
        string variant,
        PlanRegionReport measure,
        ImmutableArray<RegionReadingPlan> plans)
    {
        ArgumentNullException.ThrowIfNull(measure);
        // ToDictionary throws if two plans share a region id.
        var movable = plans.ToDictionary(
            plan => plan.RegionId,
            plan => plan.MovableParts.Length,
            StringComparer.Ordinal);
        return measure.Regions.Where(region => region.Crossings > region.CrossingBudget)
            .Select(region =>
            {
                // A region with no reading plan counts zero parts, so its domain size of 0 lands
                // in the first bucket.
                var parts = movable.TryGetValue(region.RegionId, out var n) ? n : 0;
                return new CensusRow(designId, variant, region.RegionId, region.Crossings,
                    region.CrossingBudget, parts, parts * PosesPerPart);
            })
            .ToImmutableArray();
    }

    internal static CensusSummary Summarize(IReadOnlyList<CensusRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The ascending sort lets the max, median and P90 be read by index.
        var sizes = rows.Select(row => row.DomainSize).Order().ToArray();
        var histogram = new List<CensusBucket>();
        foreach (var bucket in s_buckets.Select((value, index) => (value, index)))
        {
            var count = sizes.Count(size => size <= bucket.value.Upper &&
                                            (bucket.index == 0 ||
                                             size > s_buckets[bucket.index - 1].Upper));
            histogram.Add(new CensusBucket(bucket.value.Label, count));
        }
        // Empty input still returns every bucket, each with a zero count.
        if (sizes.Length == 0)
            return new CensusSummary(0, 0, 0, 0, histogram.ToImmutableArray());
        // For even counts the two middle values are averaged: [3, 6, 9, 12] gives (6 + 9) / 2.0 =
        // 7.5.
        var median = sizes.Length % 2 == 1
            ? sizes[sizes.Length / 2]
            : (sizes[sizes.Length / 2 - 1] + sizes[sizes.Length / 2]) / 2.0;
        // This is the nearest rank: with 4 sizes, ceil(3.6) = 4 gives index 3, the largest.
        var p90 = sizes[(int)Math.Ceiling(sizes.Length * 0.9) - 1];
        return new CensusSummary(sizes.Length, sizes[^1], median, p90, histogram.ToImmutableArray());
    }

    internal static string ToMarkdown(IReadOnlyList<CensusRow> rows, CensusSummary summary)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(summary);
        var text = new System.Text.StringBuilder();
        text.AppendLine("| design | variant | region | crossings | budget | movable parts | domain size |");
        text.AppendLine("|---|---|---|---|---|---|---|");
        foreach (var row in rows)
            text.AppendLine(CultureInfo.InvariantCulture, $"| {row.DesignId} | {row.Variant} | {row.RegionId} | {row.Crossings} | {row.CrossingBudget} | {row.MovableParts} | {row.DomainSize} |");
        text.AppendLine();
        // The "0.#" format prints a median of 7.5 as 7.5 and 7 as 7.
        text.AppendLine(CultureInfo.InvariantCulture, $"Over-budget regions: {summary.OverBudgetRegions}. Domain size: max {summary.MaxDomainSize}, median {summary.MedianDomainSize:0.#}, P90 {summary.P90DomainSize}.");
        text.AppendLine();
        text.AppendLine("| domain size | regions |");
        text.AppendLine("|---|---|");
        foreach (var bucket in summary.Histogram)
            text.AppendLine(CultureInfo.InvariantCulture, $"| {bucket.Label} | {bucket.Count} |");
        return text.ToString();
    }
}
