using System.Text.RegularExpressions;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.DesignQuality.BoardRules;

/// <summary>
/// Multilayer ceramic chip capacitors crack when the board flexes near its edge, so board layout
/// keeps them away from it. This holds the test for which footprints are such capacitors.
/// </summary>
public static partial class MlccNearBoardEdgeRule
{
    /// <summary>
    /// A capacitor ("C" and a digit) whose footprint is a chip of a four-digit size code, as the
    /// KiCad library names them ("Capacitor_SMD:C_0603_1608Metric"); electrolytic and tantalum
    /// packages ("CP_Elec_…", "C_Elec_…", "CP_EIA-…") are not chips and do not count.
    /// </summary>
    public static bool IsMlcc(Footprint footprint)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        var name = footprint.LibraryId[(footprint.LibraryId.IndexOf(':') + 1)..];
        return CapacitorReference().IsMatch(footprint.Reference) && ChipName().IsMatch(name);
    }

    [GeneratedRegex(@"^C\d", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CapacitorReference();

    [GeneratedRegex(@"^C_\d{4}(_|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ChipName();
}
