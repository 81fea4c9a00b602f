using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>One pin of a placed symbol: its name, number and connection point on the sheet.</summary>
public readonly record struct DocumentPin(string Name, string Number, Vector2L World);

/// <summary>
/// Pins of symbols placed in a document, resolved against the sheet's own embedded library
/// symbols (lib_name when given, else lib_id) for the symbol's unit and body style.
/// </summary>
public static class DocumentPinGeometry
{
    /// <summary>The embedded definition the placed symbol uses, when the sheet holds it.</summary>
    public static bool TryResolve(Schematic sheet, SchSymbol symbol, out LibSymbol definition)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(symbol);
        definition = SchematicGeometry.ResolveLibSymbol(sheet, symbol)!;
        return definition is not null;
    }

    /// <summary>The placed pins of the symbol; none when its definition is not embedded.</summary>
    public static IReadOnlyList<DocumentPin> Pins(Schematic sheet, SchSymbol symbol)
    {
        if (!TryResolve(sheet, symbol, out var definition)) return [];
        return [.. SchematicGeometry.Pins(definition, symbol.Position, symbol.Orientation, symbol.Mirror,
                symbol.Unit, symbol.BodyStyle, [.. sheet.LibSymbols.Values])
            .Select(pin => new DocumentPin(pin.PinName, pin.PinNumber, pin.World))];
    }

    /// <summary>The first pin with this number in the symbol's placed unit.</summary>
    public static bool TryPin(Schematic sheet, SchSymbol symbol, string pinNumber, out DocumentPin pin)
    {
        foreach (var candidate in Pins(sheet, symbol))
        {
            if (!string.Equals(candidate.Number, pinNumber, StringComparison.Ordinal)) continue;
            pin = candidate;
            return true;
        }

        pin = default;
        return false;
    }
}
