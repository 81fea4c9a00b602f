using System.Text.Json;

namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>One value of a weighted quantile, with the example id that breaks ties and its weight.</summary>
public sealed record WeightedValue(double Value, string Id, double Weight);

/// <summary>
/// The arithmetic shared by <see cref="ConventionBuilder"/> and the report page, which mirrors it
/// line for line: thresholds compare with a 1e-9 tolerance.
/// </summary>
public static class ConventionMath
{
    public const double Tolerance = 1e-9;

    /// <summary>Whether <paramref name="value"/> reaches <paramref name="threshold"/> within the tolerance.</summary>
    public static bool AtLeast(double value, double threshold) => value >= threshold - Tolerance;

    /// <summary>
    /// The weighted nearest-rank quantile, mirrored: the values in (value, id) order, weights summed
    /// from the low end for p below 0.5 and from the high end otherwise, the first value whose
    /// running weight reaches the share of the total; null with no values.
    /// </summary>
    public static double? WeightedQuantile(IReadOnlyList<WeightedValue> values, double p)
    {
        if (values.Count == 0)
            return null;
        var ascending = values.OrderBy(v => v.Value).ThenBy(v => v.Id, StringComparer.Ordinal).ToList();
        double total = 0;
        foreach (var item in ascending)
            total += item.Weight;
        bool upper = p >= 0.5;
        if (!upper)
            ascending.Reverse();
        double target = (upper ? p : 1 - p) * total - Tolerance;
        double cumulative = 0;
        foreach (var item in ascending)
        {
            cumulative += item.Weight;
            if (cumulative >= target)
                return item.Value;
        }
        return ascending[^1].Value;
    }
}

/// <summary>
/// Golden cases the report page checks its own quantile arithmetic against: fixed inputs, each
/// expected value computed by <see cref="ConventionMath.WeightedQuantile"/>.
/// </summary>
public static class ConventionGoldenVector
{
    private static readonly (string Name, double P, WeightedValue[] Values)[] Cases =
    [
        ("empty", 0.5, []),
        ("single", 0.9, [new(2.54, "a", 1)]),
        ("median of four", 0.5, [new(4, "d", 1), new(1, "a", 1), new(3, "c", 1), new(2, "b", 1)]),
        ("low tail sums from the top", 0.1, [new(1, "a", 1), new(2, "b", 1), new(3, "c", 1), new(4, "d", 1), new(5, "e", 1)]),
        ("thirds of one design", 0.75, [new(10, "a", 1d / 3), new(20, "b", 1d / 3), new(30, "c", 1d / 3), new(40, "d", 1)]),
        ("equal values ordered by id", 0.25, [new(5, "b", 0.5), new(5, "a", 0.5), new(7, "c", 1)]),
        ("target on a boundary", 0.9, [new(1, "a", 0.1), new(2, "b", 0.8), new(3, "c", 0.1)]),
    ];

    /// <summary><c>{"cases": [{"name", "p", "values": [{"value", "id", "weight"}], "expected"}]}</c>.</summary>
    public static string ToJson() => PatternJson.Write(writer =>
    {
        writer.WriteStartObject();
        writer.WriteStartArray("cases");
        foreach (var (name, p, values) in Cases)
        {
            writer.WriteStartObject();
            writer.WriteString("name", name);
            writer.WriteNumber("p", p);
            writer.WriteStartArray("values");
            foreach (var value in values)
            {
                writer.WriteStartObject();
                writer.WriteNumber("value", value.Value);
                writer.WriteString("id", value.Id);
                writer.WriteNumber("weight", value.Weight);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            if (ConventionMath.WeightedQuantile(values, p) is double expected)
                writer.WriteNumber("expected", expected);
            else
                writer.WriteNull("expected");
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    });
}
