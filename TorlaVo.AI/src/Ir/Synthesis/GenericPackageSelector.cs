/*
 * Maps a generic part's pin count and optional package text to a fixed footprint library id, and
 * reads the pin count back out of such an id. SelectFootprint first picks a family through
 * ResolveFamily, then looks up the (family, pin count) pair in the table. A pair that is not in
 * the table gives null; no nearest size is chosen. TryParsePinCount drops any "library:" prefix
 * and then matches the family-dash-number segment at the start of the name.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace TorlaVo.AI.Ir.Synthesis;

public static partial class GenericPackageSelector
{
    /// <summary>
    /// Keys use the family spelled exactly as ResolveFamily returns it ("LQFP", "QFN", "SOIC",
    /// "TSSOP"), so a new family has to be added in both places.
    /// </summary>
    private static readonly Dictionary<(string Family, int PinCount), string> s_footprints = new()
    {
        [("LQFP", 32)] = "Package_QFP:LQFP-32_7x7mm_P0.8mm",
        [("LQFP", 44)] = "Package_QFP:LQFP-44_10x10mm_P0.8mm",
        [("LQFP", 48)] = "Package_QFP:LQFP-48_7x7mm_P0.5mm",
        [("LQFP", 64)] = "Package_QFP:LQFP-64_10x10mm_P0.5mm",
        [("LQFP", 100)] = "Package_QFP:LQFP-100_14x14mm_P0.5mm",
        [("QFN", 20)] = "Package_DFN_QFN:QFN-20-1EP_4x4mm_P0.5mm_EP2.5x2.5mm",
        [("QFN", 32)] = "Package_DFN_QFN:QFN-32-1EP_5x5mm_P0.5mm_EP3.45x3.45mm",
        [("QFN", 48)] = "Package_DFN_QFN:QFN-48-1EP_7x7mm_P0.5mm_EP5.6x5.6mm",
        [("SOIC", 8)] = "Package_SO:SOIC-8_3.9x4.9mm_P1.27mm",
        [("SOIC", 14)] = "Package_SO:SOIC-14_3.9x8.7mm_P1.27mm",
        [("SOIC", 16)] = "Package_SO:SOIC-16_3.9x9.9mm_P1.27mm",
        [("TSSOP", 14)] = "Package_SO:TSSOP-14_4.4x5mm_P0.65mm",
        [("TSSOP", 16)] = "Package_SO:TSSOP-16_4.4x5mm_P0.65mm",
        [("TSSOP", 20)] = "Package_SO:TSSOP-20_4.4x6.5mm_P0.65mm",
    };

    /// <summary>
    /// Returns the fixed footprint library id for a generic part of the given pin count
    /// and package hint, or null when that combination is not in the table.
    /// </summary>
    public static string? SelectFootprint(int pinCount, string? packageHint)
    {
        // Example: pin count 20 with hint "tssop" gives TSSOP-20. With no hint, 20 > 16 picks
        // LQFP, and since ("LQFP", 20) is absent the result is null.
        string family = ResolveFamily(pinCount, packageHint);

        return s_footprints.TryGetValue((family, pinCount), out string? footprint) ? footprint : null;
    }

    /// <summary>
    /// Extracts the pin count from a footprint library id (e.g. "Package_SO:SOIC-8_3.9x4.9mm_P1.27mm" => 8).
    /// </summary>
    public static bool TryParsePinCount(string? footprintLibId, out int pinCount)
    {
        // Setting the count to zero first means every false return leaves it at 0.
        pinCount = 0;
        if (string.IsNullOrWhiteSpace(footprintLibId))
        {
            return false;
        }

        // Only the text after the first colon is matched; an id without a colon is matched whole.
        int separator = footprintLibId.IndexOf(':', StringComparison.Ordinal);
        string footprintName = separator >= 0 ? footprintLibId[(separator + 1)..] : footprintLibId;

        // The pattern needs letters, a dash, digits, an optional "-1EP" and then an underscore at
        // the start of the name. "QFN-32-1EP_5x5mm..." gives 32, but a bare "LQFP-48" with no
        // underscore does not match.
        Match match = PinCountPattern().Match(footprintName);

        // NumberStyles.None rejects signs and whitespace, a digit run too large for int fails the
        // parse, and the final check rejects a count of 0.
        return match.Success
               && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out pinCount)
               && pinCount > 0;
    }

    /// <summary>
    /// A hint that matches none of the tests falls through to the pin-count default, just like a
    /// missing hint.
    /// </summary>
    private static string ResolveFamily(int pinCount, string? packageHint)
    {
        if (!string.IsNullOrWhiteSpace(packageHint))
        {
            // These are case-insensitive substring tests and the first match wins. For example,
            // "TQFP-44" contains "QFP" and so resolves to LQFP.
            if (packageHint.Contains("QFN", StringComparison.OrdinalIgnoreCase)) return "QFN";

            if (packageHint.Contains("QFP", StringComparison.OrdinalIgnoreCase)) return "LQFP";

            if (packageHint.Contains("TSSOP", StringComparison.OrdinalIgnoreCase)) return "TSSOP";

            // "SO-" also catches hints such as "SO-8" that never spell out SOIC.
            if (packageHint.Contains("SOIC", StringComparison.OrdinalIgnoreCase)
                || packageHint.Contains("SO-", StringComparison.OrdinalIgnoreCase)) return "SOIC";
        }

        // No usable hint: small parts default to SOIC, large parts to LQFP.
        return pinCount > 16 ? "LQFP" : "SOIC";
    }

    /// <summary>
    /// The regex is anchored at the start of the name and matched culture-invariantly.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]+-(\d+)(?:-1EP)?_", RegexOptions.CultureInvariant)]
    private static partial Regex PinCountPattern();
}
