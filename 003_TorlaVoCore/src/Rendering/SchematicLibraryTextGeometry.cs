using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Rendering;

/// <summary>Which parts of a library symbol's drawing a placed symbol shows.</summary>
public static class SchematicLibraryTextGeometry
{
    /// <summary>
    /// True when <paramref name="symbol"/> draws <paramref name="sub"/>: the sub-symbol is shared by
    /// every unit (unit 0) or is the symbol's own unit, and shared by every body style (style 0) or
    /// drawn in the symbol's body style, as KiCad draws unit and De Morgan variants.
    /// </summary>
    public static bool IsSubSymbolVisible(SchSymbol symbol, LibSubSymbol sub) =>
        (sub.Unit == 0 || sub.Unit == symbol.Unit) && (sub.BodyStyle == 0 || sub.BodyStyle == symbol.BodyStyle);
}
