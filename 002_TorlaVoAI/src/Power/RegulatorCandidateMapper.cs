using System.Globalization;
using System.Text.Json;
namespace TorlaVo.AI.Power;
/// <summary>
/// Maps regulator candidate data into typed values.
/// </summary>
public static class RegulatorCandidateMapper
{
    /// <summary>
    /// Reads a number stored under <paramref name="key"/> (case-insensitive). Doubles, ints,
    /// invariant-culture numeric strings and JSON numbers are accepted; anything else yields null.
    /// </summary>
    private static double? TryGetDouble(Dictionary<string, object?>? map, string key)
    {
        if (map is null) return null;
        foreach (var (k, v) in map)
        {
            if (!k.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            switch (v)
            {
                case double d: return d;
                case int i: return i;
                // NumberStyles.Any with the invariant culture also accepts group separators, so
                // "1,200" reads as 1200.
                case string s when double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double pd): return pd;
                case JsonElement j when j.ValueKind == JsonValueKind.Number: return j.GetDouble();
            }
            // The first key that matches case-insensitively decides. An unsupported value type
            // returns null without checking later keys that differ only in case.
            return null;
        }
        return null;
    }
}
