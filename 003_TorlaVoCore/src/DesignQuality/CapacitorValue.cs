using System.Globalization;
using System.Text.RegularExpressions;

namespace TorlaVo.Core.DesignQuality;

/// <summary>Reads capacitor values as written on parts: "100nF", "4.7uF", "4u7", "10p", "0.1µF", "1F".</summary>
public static partial class CapacitorValue
{
    /// <summary>
    /// Parses the leading value and SI prefix (p, n, u/µ, m or none), optionally followed by "F"
    /// and other text such as a voltage ("10uF 16V"). The prefix may stand for the decimal point
    /// ("4u7" is 4.7 µF). Returns false for anything else.
    /// </summary>
    public static bool TryParseFarads(string? value, out double farads)
    {
        farads = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var match = ValuePattern().Match(value.Trim());
        if (!match.Success) return false;
        var prefix = match.Groups["prefix"].Value;
        var number = match.Groups["fraction"].Success
            ? match.Groups["whole"].Value + "." + match.Groups["fraction"].Value
            : match.Groups["number"].Value;
        // A bare number with neither prefix nor "F" is not read as farads.
        if (prefix.Length == 0 && !match.Groups["farad"].Success) return false;
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var magnitude)) return false;
        var scale = prefix switch
        {
            "p" => 1e-12,
            "n" => 1e-9,
            "u" or "µ" or "μ" => 1e-6,
            "m" => 1e-3,
            _ => 1.0
        };
        farads = magnitude * scale;
        return true;
    }

    [GeneratedRegex(@"^(?:(?<whole>\d+)(?<prefix>[pnuµμm])(?<fraction>\d+)|(?<number>\d+(?:\.\d+)?|\.\d+)\s*(?<prefix>[pnuµμm]?))(?<farad>F)?(?![A-Za-z0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex ValuePattern();
}
