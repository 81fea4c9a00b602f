/*
 * Builds one placed symbol from a design part and its library symbol. Text fields are stacked on a
 * 0.1-inch grid around the position, and one pin entry is added per numbered library pin. A single
 * unit-1 instance is recorded under the given root path. The symbol is then appended to the
 * schematic and returned. The public overload creates its own UUID session, while the internal one
 * draws every ID from the caller's session in call order.
 */
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Hierarchy;

public static class PartRealizer
{
    /// <summary>
    /// 25400 nm equals 0.1 inch.
    /// </summary>
    const long Grid = 25400;

    public static SchSymbol Realize(
        Schematic sch, DesignPart part, LibSymbol libSym,
        Vector2L pos, double orientation, MirrorDirection mirror,
        string rootPath, string projectName) =>
        Realize(sch, part, libSym, pos, orientation, mirror, rootPath, projectName,
                new SchematicUuidSession(default(Guid?), "compatibility.part-realizer"));

    internal static SchSymbol Realize(
        Schematic sch, DesignPart part, LibSymbol libSym,
        Vector2L pos, double orientation, MirrorDirection mirror,
        string rootPath, string projectName, SchematicUuidSession uuids)
    {
        ArgumentNullException.ThrowIfNull(uuids);
        var symbol = new SchSymbol
        {
            Id = uuids.Next("part.symbol"),
            HasExplicitUuid = true,
            LibId = part.SymbolLibId,
            Position = pos, Orientation = orientation, Mirror = mirror,
            Unit = 1, InBom = true, OnBoard = true,
        };

        var isPower = libSym.IsPower;
        // At pos (0,0), Reference sits at Y=-76200 and Value at 76200. Footprint follows at
        // 101600, Datasheet at 127000 and Description at 152400.
        SchematicCompiler.AddField(symbol, "Reference", part.RefDes, new Vector2L(pos.X, pos.Y - 3 * Grid), isPower);
        SchematicCompiler.AddField(symbol, "Value", part.Value, new Vector2L(pos.X, pos.Y + 3 * Grid), false);
        SchematicCompiler.AddField(symbol, "Footprint", part.FootprintLibId, new Vector2L(pos.X, pos.Y + 4 * Grid), true);
        SchematicCompiler.AddField(symbol, "Datasheet", "~", new Vector2L(pos.X, pos.Y + 5 * Grid), true);
        // Description is added only when present and takes the last slot, so the other offsets
        // never shift.
        if (!string.IsNullOrEmpty(part.Description))
            SchematicCompiler.AddField(symbol, "Description", part.Description, new Vector2L(pos.X, pos.Y + 6 * Grid), true);

        // The ordinal key sort fixes the field order whatever order the dictionary yields; these
        // fields all sit at pos.
        foreach (var field in part.HiddenFields.OrderBy(static field => field.Key, StringComparer.Ordinal))
            SchematicCompiler.AddField(symbol, field.Key, field.Value, pos, true);

        // Pin numbers come from the library pins; the net binding is
        // established when wires and labels connect to the pins.
        foreach (var pin in SchematicCompiler.EnumeratePins(libSym).Where(static p => !string.IsNullOrEmpty(p.Number)))
            symbol.Pins.Add(new SchPin
            {
                Number = pin.Number,
                Id = uuids.Next("part.symbol.pin"),
            });

        // RootSheetBuilder later overwrites this Path with the sheet box path once the schematic
        // becomes a child sheet.
        symbol.Instances.Add(new SchSymbolInstance
        {
            ProjectName = projectName,
            Path = rootPath,
            Reference = part.RefDes,
            Unit = 1,
        });
        // The symbol is added only after its fields and pins are complete.
        sch.Symbols.Add(symbol);
        return symbol;
    }
}
