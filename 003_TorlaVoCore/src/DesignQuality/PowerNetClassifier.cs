using System.Text.RegularExpressions;

namespace TorlaVo.Core.DesignQuality;

/// <summary>
/// Classifies net names as ground, positive rail or supply rail by the KiCad naming conventions.
/// Only the last segment of a hierarchical name ("/sheet/GND") counts, compared case-insensitively.
/// </summary>
public static partial class PowerNetClassifier
{
    /// <summary>GND, AGND, DGND, PGND, GNDA, GND_ISO, VSS, VSSA, 0V, EARTH and similar.</summary>
    public static bool IsGround(string? net) => Leaf(net) is { } name && GroundPattern().IsMatch(name);

    /// <summary>+3V3, +5V, +12V, +1.8V, VCC, VDD, VCCIO, VBUS, VBAT and similar.</summary>
    public static bool IsPositiveRail(string? net) => Leaf(net) is { } name && PositiveRailPattern().IsMatch(name);

    /// <summary>A positive rail or a negative one such as -12V, -5V or VEE.</summary>
    public static bool IsSupplyRail(string? net) =>
        IsPositiveRail(net) || Leaf(net) is { } name && NegativeRailPattern().IsMatch(name);

    private static string? Leaf(string? net)
    {
        if (string.IsNullOrWhiteSpace(net)) return null;
        var trimmed = net.Trim();
        var slash = trimmed.LastIndexOf('/');
        return slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
    }

    [GeneratedRegex(@"^(([ADPSC]|SIG|CHASSIS)?GND([ADP]|REF|PWR)?([_-]\w+)?|VSS[AD]?|0V|EARTH)$", RegexOptions.IgnoreCase)]
    private static partial Regex GroundPattern();

    [GeneratedRegex(@"^(\+\d+(V\d*|\.\d+V)|\+\d+V\d*|V(CC|DD)\w*|VBUS|VBAT)$", RegexOptions.IgnoreCase)]
    private static partial Regex PositiveRailPattern();

    [GeneratedRegex(@"^(-\d+(V\d*|\.\d+V)|VEE\w*|VNEG)$", RegexOptions.IgnoreCase)]
    private static partial Regex NegativeRailPattern();
}
