using System.Globalization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// KiCad schematic clipboard text for a verified package: the symbol definition under its
/// library id and one placed instance per unit, with the fields and flags of its clipboard
/// metadata.
/// </summary>
public static class LibraryPackageClipboard
{
    /// <summary>
    /// Unit 0 places every unit, 40 mm apart from X 100; any other unit must be one of the
    /// package's units.
    /// </summary>
    public static string CreateSchematicText(VerifiedLibraryPackage package, int unit)
    {
        ArgumentNullException.ThrowIfNull(package);
        var metadata = package.Metadata;
        if (unit != 0 && !metadata.Units.Contains(unit)) throw new PluginException("Choose one of this symbol's units.");
        var definition = LibrarySExpr.Parse(package.Symbol.Raw).ReplaceAtom(1, metadata.SymbolId);
        IReadOnlyList<int> units = unit == 0 ? metadata.Units : [unit];
        var instances = units.Select((placed, index) => Instance(metadata, placed, 100 + index * 40));
        return $"(kicad_sch (version 20250114) (generator \"torlavo\") (uuid {Q(Guid.NewGuid().ToString())})\n" +
               $"(paper \"A4\") (lib_symbols {definition})\n{string.Join('\n', instances)})\n";
    }

    private static string Instance(LibraryClipboardMetadata metadata, int unit, int x)
    {
        // The reference is the prefix with KiCad's "?" placeholder; the footprint field is written
        // only for a physical part.
        var fields = new List<(string Name, string Value, bool Visible)> { ("Reference", metadata.ReferencePrefix + "?", true), ("Value", metadata.SymbolName, true) };
        if (!metadata.NonPhysical) fields.Add(("Footprint", metadata.FootprintId, false));
        fields.AddRange(metadata.Fields.Where(field => field.Name is not ("Reference" or "Value" or "Footprint")).Select(field => (field.Name, field.Value, field.Visible)));
        var properties = fields.Select(field => $"(property {Q(field.Name)} {Q(field.Value)} (at {x} 100 0) (effects (font (size 1.27 1.27)){(field.Visible ? "" : " (hide yes)")}))");
        // Pins of this unit (or of every unit, for pins common to all) get fresh UUIDs.
        var pins = metadata.Pins.Where(pin => pin.Unit == unit || pin.Unit == 0).Select(pin => $"(pin {Q(pin.Number)} (uuid {Q(Guid.NewGuid().ToString())}))");
        return $"(symbol (lib_id {Q(metadata.SymbolId)}) (at {x.ToString(CultureInfo.InvariantCulture)} 100 0) (unit {unit.ToString(CultureInfo.InvariantCulture)}) " +
               $"(in_bom {YesNo(metadata.InBom)}) (on_board {YesNo(metadata.OnBoard)}) (exclude_from_sim {YesNo(metadata.ExcludeFromSim)}) (dnp no) " +
               $"(uuid {Q(Guid.NewGuid().ToString())})\n{string.Join('\n', properties)}\n{string.Join('\n', pins)})";
    }

    private static string YesNo(bool value) => value ? "yes" : "no";
    private static string Q(string value) => LibraryCadSyntax.Quote(value);
}
