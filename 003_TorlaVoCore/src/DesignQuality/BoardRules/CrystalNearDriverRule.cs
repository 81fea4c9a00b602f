namespace TorlaVo.Core.DesignQuality.BoardRules;

/// <summary>
/// A crystal belongs next to the IC that drives it, so board layout finds the crystals first; this
/// holds the test for which parts are crystals.
/// </summary>
public static class CrystalNearDriverRule
{
    private static readonly string[] FootprintMarkers = ["Crystal", "Resonator", "Oscillator"];

    /// <summary>
    /// A crystal, resonator or oscillator: reference "Y…" or "X…" followed by a digit, or a
    /// footprint whose library ID names one (case-insensitive).
    /// </summary>
    public static bool IsCrystalIdentity(string? refDes, string? footprintLibId) =>
        refDes is { Length: > 1 } && (refDes[0] is 'Y' or 'y' or 'X' or 'x') && char.IsAsciiDigit(refDes[1]) ||
        footprintLibId is not null && FootprintMarkers.Any(marker => footprintLibId.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
