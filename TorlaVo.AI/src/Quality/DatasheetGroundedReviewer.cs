using System.Globalization;
using System.Text.Json;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Quality;

/// <summary>
/// Reviews a schematic against its parts' datasheet facts. Only ICs, transistors and relays
/// (references U, Q, K) whose Datasheet field holds an http(s) URL are fetched, at most
/// <c>maxFetches</c> distinct part numbers; the rest are skipped, as are parts whose fetch failed.
/// Each checked part is held to deterministic rules: its symbol has the pin count the datasheet
/// states, its power-input pins sit on a recognised supply rail or ground, and the design hints
/// the datasheet states are surfaced. A fact the datasheet did not state is not checked.
/// </summary>
public static class DatasheetGroundedReviewer
{
    public const string PinCountRule = "datasheet.pin-count";
    public const string PowerPinRailRule = "datasheet.power-pin-rail";
    public const string DesignHintRule = "datasheet.design-hint";

    public static async Task<DatasheetReviewReport> ReviewAsync(
        Schematic schematic, DatasheetFactsProvider provider, int maxFetches = 8,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(provider);
        var graph = SchematicNetGraph.Build(schematic);
        // A pin listed on more than one net keeps the name of the last net enumerated.
        var netOfPin = new Dictionary<(SchSymbol, string), string>();
        foreach (var net in graph.Nets.Values)
            foreach (var pin in net.Pins)
                netOfPin[(pin.Symbol, pin.PinNumber)] = net.Name;

        int checkedParts = 0, skipped = 0;
        var fetched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var findings = new List<QualityViolation>();
        // Ordering by reference makes the fetch budget fall on the same parts and the findings
        // come out in the same order on every run.
        foreach (var symbol in schematic.Symbols.OrderBy(s => s.Reference, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!schematic.LibSymbols.TryGetValue(symbol.LibId, out var definition) || definition.IsPower)
                continue;
            string url = symbol.GetFieldValue("Datasheet").Trim();
            string partNumber = symbol.Value.Trim();
            // The length guard keeps an empty reference from being indexed. Only U, Q and K
            // prefixes are checked.
            bool active = symbol.Reference.Length > 0 && symbol.Reference[0] is 'U' or 'Q' or 'K';
            bool hasUrl = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                          || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            // Part numbers already fetched or already cached pass the budget test. With maxFetches
            // 8, a ninth distinct uncached part number is skipped, and with 0 every uncached part
            // is.
            if (!active || !hasUrl || partNumber.Length == 0
                || (!provider.IsCached(partNumber) && !fetched.Contains(partNumber) && fetched.Count >= maxFetches))
            {
                skipped++;
                continue;
            }
            // The slot is taken before the fetch, so a failed fetch still uses it. Repeats of the
            // same part number, in any case, are never refused by the budget.
            fetched.Add(partNumber);
            var facts = await provider.GetFactsAsync(
                new DatasheetFactsRequest(partNumber, url, partNumber, symbol.Reference), cancellationToken).ConfigureAwait(false);
            // A failed fetch counts as skipped and produces no findings for the part.
            if (facts is null)
            {
                skipped++;
                continue;
            }
            checkedParts++;
            var stated = facts.Parameters?.Additional;
            // Only pins of body style 0 or 1 count, and pins sharing a number count once. Four
            // units each repeating pin 8 give one pin 8.
            var pins = definition.SubSymbols.Where(u => u.BodyStyle <= 1).SelectMany(u => u.Pins)
                .GroupBy(p => p.Number, StringComparer.Ordinal).Select(g => g.First()).ToList();

            // When no pin_count is stated, the rule is not checked.
            if (Number(stated, "pin_count") is { } pinCount && pinCount != pins.Count)
                findings.Add(Finding(PinCountRule, symbol, "pins", DrcSeverity.Warning, QualityCategory.Completeness,
                    string.Create(CultureInfo.InvariantCulture,
                        $"{symbol.Reference} ({partNumber}): the symbol has {pins.Count} pins, the datasheet states {pinCount}.")));

            foreach (var pin in pins.Where(p => p.ElectricalType == PinElectricalType.PowerIn))
            {
                netOfPin.TryGetValue((symbol, pin.Number), out var net);
                // An unconnected power-input pin is also reported as an error.
                if (net is null || (!PowerNetClassifier.IsPositiveRail(net) && !PowerNetClassifier.IsGround(net)))
                    findings.Add(Finding(PowerPinRailRule, symbol, pin.Number, DrcSeverity.Error, QualityCategory.PowerIntegrity,
                        $"{symbol.Reference} ({partNumber}) power pin {pin.Number} ({pin.Name}) is "
                        + (net is null ? "not connected" : $"on '{net}', which is no recognised supply rail or ground") + "."));
            }

            int hintIndex = 0;
            // The running index keeps each hint's id distinct, as in datasheet.design-hint:U3:0
            // and :1.
            foreach (var hint in Texts(stated, "design_hints"))
                findings.Add(Finding(DesignHintRule, symbol, (hintIndex++).ToString(CultureInfo.InvariantCulture), DrcSeverity.Warning, QualityCategory.Documentation,
                    $"{symbol.Reference} ({partNumber}) datasheet: {hint}") with { Confidence = QualityConfidence.Medium });
        }
        return new DatasheetReviewReport(checkedParts, skipped, findings);
    }

    /// <summary>
    /// Ids take the form rule:reference:key. Errors pass 1.0 as the last value, everything else
    /// 0.25.
    /// </summary>
    private static QualityViolation Finding(string rule, SchSymbol symbol, string key, DrcSeverity severity, QualityCategory category, string text) =>
        new($"{rule}:{symbol.Reference}:{key}", rule, text, severity, category,
            symbol.Position, [symbol], severity == DrcSeverity.Error ? 1.0 : 0.25) { Subject = symbol.Reference };

    /// <summary>
    /// The first key matching case-insensitively wins. Strings are parsed with the invariant
    /// culture, so "40" gives 40, and a missing or unparsable value gives null.
    /// </summary>
    private static double? Number(Dictionary<string, object?>? map, string key) =>
        map?.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value switch
        {
            double d => d,
            int i => i,
            JsonElement { ValueKind: JsonValueKind.Number } j => j.GetDouble(),
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) => v,
            _ => null,
        };

    private static IEnumerable<string> Texts(Dictionary<string, object?>? map, string key)
    {
        object? value = map?.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
        // Non-string array elements and empty strings are dropped.
        if (value is JsonElement { ValueKind: JsonValueKind.Array } array)
            return array.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).Where(s => s.Length > 0);
        // A single plain string is not an IEnumerable<string>, so it yields no hints.
        if (value is IEnumerable<string> list)
            return list;
        return [];
    }
}
