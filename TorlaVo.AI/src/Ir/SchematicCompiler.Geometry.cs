using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Pin and body geometry of a library symbol placed at a pose, computed the way the quality
/// checker reads a written sheet: the symbol is placed on a scratch sheet that embeds its
/// definition and measured through <see cref="SchematicGeometry"/>.
/// </summary>
internal static partial class SchematicCompiler
{
    /// <summary>The sheet position of one pin (named by pin name or number) of a placed symbol.</summary>
    internal static Vector2L PinWorldFor(
        IReadOnlyDictionary<string, LibSymbol> loaded,
        string libId,
        string pinKey,
        Vector2L origin,
        double orientation,
        MirrorDirection mirror,
        SchematicUuidSession uuids,
        string context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pinKey);
        var (sheet, symbol) = Scratch(loaded, libId, origin, orientation, mirror, uuids, context);
        var pins = SchematicGeometry.Build(sheet).Pins(symbol);
        foreach (var pin in pins.Where(p => p.PinName == pinKey && p.PinNumber.Length > 0)
                     .Concat(pins.Where(p => p.PinNumber == pinKey)))
            return pin.World;
        throw new SchematicCompilerContractException(
            $"{context}: symbol '{libId}' has no pin '{pinKey}' in its first unit.");
    }

    /// <summary>The sheet positions of every pin of the placed symbol's first unit.</summary>
    internal static IReadOnlyList<Vector2L> AllPinWorldsFor(
        IReadOnlyDictionary<string, LibSymbol> loaded,
        string libId,
        Vector2L origin,
        double orientation,
        MirrorDirection mirror,
        SchematicUuidSession uuids)
    {
        var (sheet, symbol) = Scratch(loaded, libId, origin, orientation, mirror, uuids, libId);
        return [.. SchematicGeometry.Build(sheet).Pins(symbol).Select(p => p.World)];
    }

    /// <summary>The box a placed symbol's body drawing and pin lines take on the sheet.</summary>
    internal static Box2L SymbolBoxFor(
        IReadOnlyDictionary<string, LibSymbol> loaded,
        string libId,
        Vector2L origin,
        double orientation,
        MirrorDirection mirror)
    {
        var (sheet, symbol) = Scratch(loaded, libId, origin, orientation, mirror, null, libId);
        return SchematicGeometry.Build(sheet).SymbolGraphicalBodyBox(symbol);
    }

    /// <summary>The graphical body box (drawing and pin lines) the quality rules measure.</summary>
    internal static Box2L SymbolGraphicalBodyBoxFor(
        IReadOnlyDictionary<string, LibSymbol> loaded,
        string libId,
        Vector2L origin,
        double orientation,
        MirrorDirection mirror,
        SchematicUuidSession uuids)
    {
        var (sheet, symbol) = Scratch(loaded, libId, origin, orientation, mirror, uuids, libId);
        return SchematicGeometry.Build(sheet).SymbolGraphicalBodyBox(symbol);
    }

    static (Schematic Sheet, SchSymbol Symbol) Scratch(
        IReadOnlyDictionary<string, LibSymbol> loaded,
        string libId,
        Vector2L origin,
        double orientation,
        MirrorDirection mirror,
        SchematicUuidSession? uuids,
        string context)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentException.ThrowIfNullOrWhiteSpace(libId);
        if (!loaded.TryGetValue(libId, out var definition))
            throw new SchematicCompilerContractException(
                $"{context}: symbol '{libId}' is not in the loaded symbol cache — it failed to load from the project library (see the compile warnings for the load failure).");
        var sheet = new Schematic();
        sheet.LibSymbols[libId] = definition;
        var symbol = new SchSymbol
        {
            Id = uuids?.Next("geometry.scratch-symbol") ?? Guid.NewGuid(),
            LibId = libId,
            Position = origin,
            Orientation = orientation,
            Mirror = mirror,
            Unit = 1,
            BodyStyle = 1,
        };
        sheet.Symbols.Add(symbol);
        return (sheet, symbol);
    }
}
