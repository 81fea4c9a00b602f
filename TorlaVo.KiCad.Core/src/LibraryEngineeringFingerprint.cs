using System.Globalization;

namespace TorlaVo.KiCad.Core;

internal static class LibraryEngineeringFingerprint
{
    /// <summary>
    /// Unit and body style of a nested symbol, read from its name "NAME_unit_style"; a name such as
    /// "R_2_1" gives (2, 1). A name that does not end in two numbers gives (0, 0).
    /// </summary>
    internal static (int, int) Unit(LibraryCadNode symbol)
    {
        var parts = (symbol.Atom(1) ?? "").Split('_');
        return parts.Length >= 3 && int.TryParse(parts[^2], NumberStyles.None, CultureInfo.InvariantCulture, out var unit) && int.TryParse(parts[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var style)
            ? (unit, style)
            : (0, 0);
    }
}
