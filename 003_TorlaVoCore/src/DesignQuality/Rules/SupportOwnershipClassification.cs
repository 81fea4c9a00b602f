namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// Decides from reference designators, library IDs and pin counts which parts own support
/// components (ICs, crystals, transistors, LEDs) and which two-pin parts support them.
/// </summary>
public static class SupportOwnershipClassification
{
    /// <summary>An IC: reference "U…" or "IC…" with at least three pins.</summary>
    public static bool IsIcOwnerRefDes(string? reference, int pinCount) =>
        pinCount >= 3 && (HasPrefix(reference, "U") || HasPrefix(reference, "IC"));

    /// <summary>A two-pin passive that can support an owner: a resistor, capacitor, inductor or ferrite bead.</summary>
    public static bool IsSupportRefDes(string? reference) =>
        HasPrefix(reference, "R") || HasPrefix(reference, "C") || HasPrefix(reference, "L") || HasPrefix(reference, "FB");

    /// <summary>A crystal or resonator: reference "Y…" or "X…", or a crystal/resonator symbol, with two to four pins.</summary>
    public static bool IsCrystalSemanticOwner(string? reference, string? libId, int pinCount) =>
        pinCount is >= 2 and <= 4 &&
        (HasPrefix(reference, "Y") || HasPrefix(reference, "X") || LibNameContains(libId, "Crystal") || LibNameContains(libId, "Resonator"));

    /// <summary>A transistor: reference "Q…" or a transistor/MOSFET symbol, with three or four pins.</summary>
    public static bool IsTransistorSemanticOwner(string? reference, string? libId, int pinCount) =>
        pinCount is 3 or 4 &&
        (HasPrefix(reference, "Q") || LibNameContains(libId, "Transistor") || LibNameContains(libId, "MOSFET") ||
         LibNameContains(libId, "BJT"));

    /// <summary>An LED: reference "LED…", or "D…" with an LED symbol, with two pins.</summary>
    public static bool IsLedSemanticOwner(string? reference, string? libId, int pinCount) =>
        pinCount == 2 && (HasPrefix(reference, "LED") || (HasPrefix(reference, "D") && LibNameContains(libId, "LED")));

    /// <summary>A crystal load capacitor: a capacitor whose other side is ground.</summary>
    public static bool IsCrystalLoadSupportRole(string? reference, string? oppositeNet) =>
        HasPrefix(reference, "C") && PowerNetClassifier.IsGround(oppositeNet);

    /// <summary>A level-shift pull-up: a resistor whose other side is a positive rail.</summary>
    public static bool IsLevelShiftPullupSupportRole(string? reference, string? oppositeNet) =>
        HasPrefix(reference, "R") && PowerNetClassifier.IsPositiveRail(oppositeNet);

    /// <summary>An LED series resistor candidate: any resistor.</summary>
    public static bool IsLedSeriesSupportRole(string? reference) => HasPrefix(reference, "R");

    /// <summary>The reference's letters are exactly the prefix (case-insensitive) and a digit follows.</summary>
    private static bool HasPrefix(string? reference, string prefix)
    {
        if (reference is null || reference.Length <= prefix.Length) return false;
        var letters = reference.TakeWhile(char.IsAsciiLetter).Count();
        return letters == prefix.Length &&
               reference.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
               char.IsAsciiDigit(reference[letters]);
    }

    /// <summary>Matches the symbol name after the library prefix ("Device:Crystal" gives "Crystal").</summary>
    private static bool LibNameContains(string? libId, string text)
    {
        if (string.IsNullOrEmpty(libId)) return false;
        var colon = libId.IndexOf(':');
        return libId[(colon + 1)..].Contains(text, StringComparison.OrdinalIgnoreCase);
    }
}
