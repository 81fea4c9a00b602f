namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>
/// The survey's <c>conventions.json</c>: for the examples and verdicts files with the given SHA-256
/// hashes, the convention each scored feature shows across the accepted examples, by feature name.
/// </summary>
public sealed record ConventionSet(
    string Motif,
    int ClassifierVersion,
    string ExamplesSha256,
    string VerdictsSha256,
    IReadOnlyDictionary<string, FeatureConvention> Features);

/// <summary>
/// What the accepted examples show for one feature: counts, weights and, by kind, the
/// dominant category and its share, the weighted share of true, or the weighted quantiles and range.
/// Each design weighs 1 in total; a convention is weak below 8 examples, 4 designs or 2 vendors, and
/// a numeric tail (p90) below 10 designs.
/// </summary>
public sealed record FeatureConvention(
    string Feature,
    string Kind,
    string? Unit,
    int N,
    int Designs,
    int Vendors,
    double LargestVendorShare,
    bool Weak,
    bool WeakTail,
    IReadOnlyList<string> Evidence,
    FeatureValue? Dominant = null,
    double? Share = null,
    IReadOnlyDictionary<string, CategoryCount>? Counts = null,
    double? ShareTrue = null,
    IReadOnlyList<string>? EvidenceFalse = null,
    double? P10 = null,
    double? P25 = null,
    double? P50 = null,
    double? P75 = null,
    double? P90 = null,
    double? Min = null,
    double? Max = null);

/// <summary>How many accepted examples and designs show one category, and its weighted share.</summary>
public sealed record CategoryCount(int N, int Designs, double Share);

/// <summary>Builds <c>conventions.json</c> from the accepted examples, as the report page's live table does.</summary>
public static class ConventionBuilder
{
    private sealed record Row(string Id, string Design, string Vendor, FeatureValue Value)
    {
        public double Weight { get; set; }
    }

    /// <summary>
    /// An example counts when its stored verdict accepts its current drawing. Informational
    /// features get no convention; rail-scoped examples count only for features that apply to a
    /// representative rail; a feature no counted example measures gets none.
    /// </summary>
    public static ConventionSet Build(ExamplesDocument examples, VerdictsDocument verdicts,
        string examplesSha256, string verdictsSha256)
    {
        var accepted = examples.Examples
            .Where(e => verdicts.Verdicts.TryGetValue(e.Id, out var v) && v.Fingerprint == e.Fingerprint && v.Verdict == "accept")
            .ToList();
        var features = new Dictionary<string, FeatureConvention>(StringComparer.Ordinal);
        foreach (var definition in examples.Features.Where(d => d.Scoring != "informational"))
        {
            bool railScoped = definition.AppliesWhen.StartsWith("representative", StringComparison.Ordinal);
            var rows = accepted
                .Where(e => !e.RailScopedOnly || railScoped)
                .SelectMany(e => e.Features.Where(f => f.Key == definition.Name).Take(1)
                    .Select(f => new Row(e.Id, e.Design, e.Vendor, f.Value)))
                .ToList();
            if (rows.Count > 0)
                features[definition.Name] = ConventionFor(definition, rows);
        }
        return new ConventionSet(examples.Motif, examples.ClassifierVersion, examplesSha256, verdictsSha256, features);
    }

    private static FeatureConvention ConventionFor(FeatureDefinition definition, List<Row> rows)
    {
        // Weights 1/k per design, summed in (design, id) order.
        rows = rows.OrderBy(r => r.Design, StringComparer.Ordinal).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
        var perDesign = rows.GroupBy(r => r.Design, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count());
        double total = 0;
        var vendorWeights = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            row.Weight = 1d / perDesign[row.Design];
            total += row.Weight;
            vendorWeights[row.Vendor] = vendorWeights.GetValueOrDefault(row.Vendor) + row.Weight;
        }
        var convention = new FeatureConvention(definition.Name, definition.Kind, definition.Unit, rows.Count,
            perDesign.Count, vendorWeights.Count, vendorWeights.Values.Max() / total,
            vendorWeights.Count < 2 || rows.Count < 8 || perDesign.Count < 4, false, []);
        return definition.Kind switch
        {
            "categorical" => Categorical(convention, rows, total),
            "boolean" => convention with
            {
                ShareTrue = rows.Where(r => IsTrue(r.Value)).Sum(r => r.Weight) / total,
                Evidence = Ids(rows.Where(r => IsTrue(r.Value))),
                EvidenceFalse = Ids(rows.Where(r => !IsTrue(r.Value))),
            },
            _ => Numeric(convention, rows),
        };
    }

    private static FeatureConvention Categorical(FeatureConvention convention, List<Row> rows, double total)
    {
        var counts = new Dictionary<string, CategoryCount>(StringComparer.Ordinal);
        FeatureValue? dominant = null;
        double best = 0;
        foreach (var category in rows.GroupBy(r => r.Value).OrderBy(g => g.Key, Comparer<FeatureValue>.Create(CompareValues)))
        {
            double share = category.Sum(r => r.Weight) / total;
            counts[category.Key.ToString()] = new CategoryCount(category.Count(),
                category.Select(r => r.Design).Distinct(StringComparer.Ordinal).Count(), share);
            if (dominant is null || share > best + ConventionMath.Tolerance)
            {
                dominant = category.Key;
                best = share;
            }
        }
        return convention with
        {
            Dominant = dominant,
            Share = best,
            Counts = counts,
            Evidence = Ids(rows.Where(r => r.Value == dominant)),
        };
    }

    private static FeatureConvention Numeric(FeatureConvention convention, List<Row> rows)
    {
        var values = rows.Select(r => new WeightedValue((double)r.Value.Value, r.Id, r.Weight)).ToList();
        return convention with
        {
            WeakTail = convention.Designs < 10,
            P10 = ConventionMath.WeightedQuantile(values, 0.1),
            P25 = ConventionMath.WeightedQuantile(values, 0.25),
            P50 = ConventionMath.WeightedQuantile(values, 0.5),
            P75 = ConventionMath.WeightedQuantile(values, 0.75),
            P90 = ConventionMath.WeightedQuantile(values, 0.9),
            Min = values.Min(v => v.Value),
            Max = values.Max(v => v.Value),
            Evidence = Ids(rows),
        };
    }

    private static bool IsTrue(FeatureValue value) => value.Value is true;

    private static List<string> Ids(IEnumerable<Row> rows) => rows.Select(r => r.Id).Order(StringComparer.Ordinal).ToList();

    /// <summary>Numbers by value, anything else by its text in ordinal order, as the page sorts categories.</summary>
    private static int CompareValues(FeatureValue a, FeatureValue b) =>
        a.Value is double x && b.Value is double y ? x.CompareTo(y) : string.CompareOrdinal(a.ToString(), b.ToString());
}
