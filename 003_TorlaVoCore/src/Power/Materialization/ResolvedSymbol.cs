using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Power.Materialization;

/// <summary>
/// A symbol found for a <see cref="SymbolRequest"/>: its definition, the library ids the design
/// part takes for its symbol and footprint, and where the symbol came from.
/// </summary>
public sealed record ResolvedSymbol(
    LibSymbol Symbol,
    string SymbolLibId,
    string FootprintLibId,
    SymbolOrigin Origin);
