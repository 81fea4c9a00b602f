using System.Globalization;
using System.Text.Json;
using TorlaVo.AI.Models;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Selection;
namespace TorlaVo.AI.Power;
/// <summary>
/// Maps regulator candidate data into typed values.
/// </summary>
public static class RegulatorCandidateMapper
{
    /// <summary>
    /// A candidate of the requested kind from a part's datasheet facts: its ratings as the
    /// analysis stated them (missing ones stay null, for the scorer to refuse); adjustable when
    /// the datasheet gives a feedback reference or an output range. Null without a part name.
    /// </summary>
    public static RegulatorCandidate? Map(ComponentAnalysisResult facts, ConverterKind kind)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (string.IsNullOrWhiteSpace(facts.ComponentName)) return null;
        Dictionary<string, object?>? map = facts.Parameters?.Additional;
        double? voutMin = TryGetDouble(map, "vout_min") ?? TryGetDouble(map, "vout");
        double? voutMax = TryGetDouble(map, "vout_max");
        double? vref = TryGetDouble(map, "feedback_reference") ?? TryGetDouble(map, "vref");
        return new RegulatorCandidate(facts.ComponentName.Trim(), kind,
            vref is not null || (voutMax is not null && voutMax != voutMin))
        {
            VinMinV = TryGetDouble(map, "vin_min"),
            VinMaxV = TryGetDouble(map, "vin_max"),
            VoutMinV = voutMin,
            VoutMaxV = voutMax,
            IoutMaxA = facts.Parameters?.CurrentMax ?? TryGetDouble(map, "iout_max"),
            DropoutV = TryGetDouble(map, "dropout"),
            FeedbackReferenceV = vref,
        };
    }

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
