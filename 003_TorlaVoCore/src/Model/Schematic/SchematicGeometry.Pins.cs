using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// Placed symbol pins. Library symbols are drawn Y-up; a placed symbol flips Y, applies its mirror,
/// then turns by its orientation (counter-clockwise on screen) about its position.
/// </summary>
public sealed partial class SchematicGeometry
{
    readonly Schematic _sheet;
    readonly Dictionary<SchSymbol, IReadOnlyList<QualityPin>> _pins = new(ReferenceEqualityComparer.Instance);

    SchematicGeometry(Schematic sheet)
    {
        _sheet = sheet;
    }

    /// <summary>The geometry of one sheet's symbols, resolved against its embedded library symbols.</summary>
    public static SchematicGeometry Build(Schematic sheet) => new(sheet);

    /// <summary>The placed pins of a symbol of the sheet; none when its definition is missing.</summary>
    public IReadOnlyList<QualityPin> Pins(SchSymbol symbol)
    {
        if (_pins.TryGetValue(symbol, out var pins)) return pins;
        pins = ResolveLibSymbol(_sheet, symbol) is { } def
            ? Pins(def, symbol.Position, symbol.Orientation, symbol.Mirror, symbol.Unit, symbol.BodyStyle, _sheet.LibSymbols.Values.ToList())
            : [];
        _pins[symbol] = pins;
        return pins;
    }

    /// <summary>True when the symbol's definition is a power symbol (it names a global net).</summary>
    public bool IsPowerSymbol(SchSymbol symbol) => ResolveLibSymbol(_sheet, symbol)?.IsPower ?? false;

    /// <summary>The embedded definition a placed symbol uses (lib_name when given, else lib_id).</summary>
    public static LibSymbol? ResolveLibSymbol(Schematic sheet, SchSymbol symbol)
    {
        var name = symbol.LibName ?? symbol.LibId;
        return sheet.LibSymbols.GetValueOrDefault(name);
    }

    /// <summary>
    /// The pins of <paramref name="unit"/> (and of the common unit 0) placed at
    /// <paramref name="origin"/>. A derived symbol (extends) takes its parent's units from
    /// <paramref name="library"/>.
    /// </summary>
    public static IReadOnlyList<QualityPin> Pins(LibSymbol def, Vector2L origin, double orientation,
        MirrorDirection mirror, int unit = 1, int bodyStyle = 1, IReadOnlyList<LibSymbol>? library = null) =>
        PlacedPins(def, origin, orientation, mirror, unit, bodyStyle, library).Select(p => p.Placed).ToList();

    /// <summary>The placed pins of a symbol of the sheet with the library pins they come from.</summary>
    internal IEnumerable<(LibSymbolPin Pin, QualityPin Placed)> PlacedPins(SchSymbol symbol) =>
        ResolveLibSymbol(_sheet, symbol) is { } def
            ? PlacedPins(def, symbol.Position, symbol.Orientation, symbol.Mirror, symbol.Unit, symbol.BodyStyle, _sheet.LibSymbols.Values.ToList())
            : [];

    static IEnumerable<(LibSymbolPin Pin, QualityPin Placed)> PlacedPins(LibSymbol def, Vector2L origin, double orientation,
        MirrorDirection mirror, int unit, int bodyStyle, IReadOnlyList<LibSymbol>? library)
    {
        var source = def;
        if (def.Extends is { } parentName && library is not null)
        {
            var prefix = def.Name.Contains(':') ? def.Name[..(def.Name.IndexOf(':') + 1)] : "";
            source = library.FirstOrDefault(d => d.Name == prefix + parentName || d.Name == parentName) ?? def;
        }
        foreach (var sub in source.SubSymbols)
        {
            if (sub.Unit != 0 && sub.Unit != unit) continue;
            if (sub.BodyStyle != 0 && sub.BodyStyle != bodyStyle) continue;
            foreach (var pin in sub.Pins)
            {
                var world = ToWorld(pin.Position, origin, orientation, mirror);
                // The pin runs from its connection point into the body along its orientation, so
                // it points outward the opposite way.
                var inward = ToWorld(Vector2L.Rotate(new Vector2L(1000, 0), -pin.Orientation), Vector2L.Zero, orientation, mirror);
                yield return (pin, new QualityPin(pin.Name, pin.Number, world, new Vector2L(-Math.Sign(inward.X), -Math.Sign(inward.Y)), pin.ElectricalType));
            }
        }
    }

    /// <summary>A library-space point (Y up) placed on the sheet (Y down).</summary>
    public static Vector2L ToWorld(Vector2L libPoint, Vector2L origin, double orientation, MirrorDirection mirror)
    {
        var p = new Vector2L(libPoint.X, -libPoint.Y);
        if (mirror is MirrorDirection.X or MirrorDirection.XY) p = new Vector2L(p.X, -p.Y);
        if (mirror is MirrorDirection.Y or MirrorDirection.XY) p = new Vector2L(-p.X, p.Y);
        return origin + Vector2L.Rotate(p, orientation);
    }
}
