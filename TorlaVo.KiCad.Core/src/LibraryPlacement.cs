/*
 * Turns a downloaded KiCad library file into clipboard text for pasting into the schematic or PCB
 * editor. The constructor checks that the component kind fits the editor, decodes the bytes as
 * strict UTF-8 and parses them. It then picks out the single symbol or the footprint root and
 * works out the symbol's units. ClipboardText builds either a schematic fragment with one placed
 * instance per unit, or a footprint expression. Both outputs add hidden provenance properties
 * taken from Provenance.
 */
using System.Globalization;
using System.Text;

namespace TorlaVo.KiCad.Core;

public sealed class LibraryPlacement
{
    private readonly LibraryComponent _component;
    private readonly LibraryFile _file;
    private readonly LibrarySExpr _root;
    private readonly LibrarySExpr _item;

    public EditorKind Editor { get; }
    public IReadOnlyList<int> Units { get; }

    /// <summary>
    /// Reads the value atom of the first "Footprint" property, or returns an empty string when
    /// there is none.
    /// </summary>
    public string Footprint =>
        _item.Named("property").FirstOrDefault(p => p.Atom(1) == "Footprint")?.Atom(2) ?? "";

    public LibraryPlacement(LibraryComponent component, LibraryFile file, EditorKind editor)
    {
        _component = component; _file = file; Editor = editor;
        var kind = editor == EditorKind.Schematic ? "symbol" : "footprint";
        if (!component.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase))
            throw new PluginException($"Choose a {kind} for this editor. Open the plugin from the other editor to place the other component type.");
        string text;
        // The decoder is set to throw on invalid bytes, so a non-UTF-8 file is rejected instead of
        // being decoded with replacement characters.
        try { text = new UTF8Encoding(false, true).GetString(file.Content); }
        catch (DecoderFallbackException) { throw new PluginException("The component is not a UTF-8 KiCad library file."); }
        _root = LibrarySExpr.Parse(text);
        if (editor == EditorKind.Schematic)
        {
            if (_root.Keyword != "kicad_symbol_lib") throw new PluginException("The downloaded component does not contain a KiCad symbol library.");
            var symbols = _root.Named("symbol").ToList();
            if (symbols.Count != 1 || symbols[0].Atom(1) != component.Name || symbols[0].Child("extends") is not null)
                throw new PluginException("The server must supply a standalone symbol with its inheritance resolved and the selected name.");
            _item = symbols[0];
            // Unit numbers come from child symbol names. For example, "R_2_1" splits into
            // ["R","2","1"], and parts[^2] gives unit 2. Names with fewer than three parts, or
            // with a non-numeric second-to-last part, are skipped. Unit 0 is dropped by the u > 0
            // filter.
            Units = _item.Named("symbol").Select(s => s.Atom(1).Split('_'))
                .Where(parts => parts.Length >= 3 && int.TryParse(parts[^2], out _))
                .Select(parts => int.Parse(parts[^2], CultureInfo.InvariantCulture))
                .Where(u => u > 0).Distinct().Order().ToArray();
            // A symbol with no numbered unit children is treated as having the single unit 1.
            if (Units.Count == 0) Units = [1];
            if (Units.Count > 100 || Units.Any(u => u > 100)) throw new PluginException("This symbol has an unsupported unit count.");
        }
        else
        {
            if (_root.Keyword != "footprint" || _root.Atom(1) != component.Name)
                throw new PluginException("The downloaded footprint does not match the selected component.");
            _item = _root;
            Units = [];
        }
    }

    public string ClipboardText(int unit = 0)
    {
        if (Editor == EditorKind.Pcb) return FootprintText();
        // A unit of 0 means every unit in Units is emitted.
        if (unit != 0 && !Units.Contains(unit)) throw new PluginException("Choose one of this symbol's units.");
        var id = $"{_component.LibraryName}:{_component.Name}";
        var definition = _item.ReplaceAtom(1, id);
        IReadOnlyList<int> output = unit == 0 ? Units : [unit];
        // Instances are spaced 40 apart on X, so three units land at x = 100, 140 and 180.
        var instances = output.Select((u, index) => SymbolInstance(id, u, 100 + index * 40));
        return $"(kicad_sch (version 20250114) (generator \"torlavo\") (uuid {Q(Guid.NewGuid().ToString())})\n" +
               $"(paper \"A4\") (lib_symbols {definition})\n{string.Join('\n', instances)})\n";
    }

    private string SymbolInstance(string id, int unit, int x)
    {
        var lines = new List<string>();
        var properties = _item.Named("property").Where(p => !p.Atom(1).StartsWith("ki_", StringComparison.Ordinal)).ToList();
        foreach (var property in properties)
        {
            var name = property.Atom(1);
            var value = property.Atom(2);
            // A reference such as "U?" becomes "U1", and "R" becomes "R1".
            if (name == "Reference") value = value.TrimEnd('?') + "1";
            var at = property.Child("at");
            // Property positions are offset from the instance origin at (x, 100). Y is mirrored,
            // so a library "at 0 2.54" on the instance at x = 140 becomes (at 140 97.46 0).
            var sourceX = Number(at?.Atom(1), 0) + x;
            var sourceY = Number(at?.Atom(2), 0);
            var rotation = Number(at?.Atom(3), 0);
            // Skip(3) passes over the keyword, name and value. The at and id children are also
            // dropped because at is rewritten above.
            var effects = property.Children.Skip(3).Where(c => c.Keyword != "at" && c.Keyword != "id").Select(c => c.Raw);
            lines.Add($"(property {Q(name)} {Q(value)} (at {N(sourceX)} {N(100 - sourceY)} {N(rotation)}) {string.Join(' ', effects)})");
        }
        if (!properties.Any(p => p.Atom(1) == "Reference")) lines.Add(SymbolProperty("Reference", "U1", x, false));
        if (!properties.Any(p => p.Atom(1) == "Value")) lines.Add(SymbolProperty("Value", _component.Name, x, false));
        lines.AddRange(Provenance().Select(p => SymbolProperty(p.Key, p.Value, x, true)));
        // Flags are copied from the library symbol when it has them. Otherwise they default to
        // in_bom yes, on_board yes and exclude_from_sim no.
        var flags = new[] { "in_bom", "on_board", "exclude_from_sim" }.Select(name =>
            _item.Child(name)?.Raw ?? $"({name} {(name == "exclude_from_sim" ? "no" : "yes")})");
        return $"(symbol (lib_id {Q(id)}) (at {x} 100 0) (unit {unit}) {string.Join(' ', flags)} (dnp no) " +
               $"(uuid {Q(Guid.NewGuid().ToString())})\n{string.Join('\n', lines)})";
    }

    private string FootprintText()
    {
        // Skip(2) passes over the keyword and name. Placement-specific children (at, path,
        // sheetname, sheetfile) are not copied.
        var preserved = _item.Children.Skip(2)
            .Where(c => c.Keyword is not "at" and not "path" and not "sheetname" and not "sheetfile")
            .Select(c => c.Raw);
        var properties = Provenance().Select(p => $"(property {Q(p.Key)} {Q(p.Value)} (at 0 0 0) (layer \"F.Fab\") (hide yes) (effects (font (size 1 1) (thickness 0.15))))");
        return $"(footprint {Q($"{_component.LibraryName}:{_component.Name}")}\n{string.Join('\n', preserved)}\n{string.Join('\n', properties)})\n";
    }

    private Dictionary<string, string> Provenance()
    {
        // The handle entry is always present. The other entries are added only when their value is
        // non-blank, or when ShareAlike is set.
        var result = new Dictionary<string, string> { ["TorlaVo Library Handle"] = _component.Handle };
        if (!string.IsNullOrWhiteSpace(_file.Attribution)) result["TorlaVo Attribution"] = _file.Attribution;
        if (!string.IsNullOrWhiteSpace(_file.License)) result["TorlaVo License"] = _file.License;
        if (!string.IsNullOrWhiteSpace(_file.LicenseUrl)) result["TorlaVo License URL"] = _file.LicenseUrl;
        if (_file.ShareAlike) result["TorlaVo Share Alike"] = "true";
        return result;
    }

    private static string SymbolProperty(string name, string value, int x, bool hidden) =>
        $"(property {Q(name)} {Q(value)} (at {x} 100 0) (effects (font (size 1.27 1.27)){(hidden ? " (hide yes)" : "")}))";

    /// <summary>
    /// Missing, unparseable, NaN or infinite text yields the fallback.
    /// </summary>
    private static double Number(string? value, double fallback) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : fallback;
    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator whatever the system locale is.
    /// </summary>
    private static string N(double value) => value.ToString("G", CultureInfo.InvariantCulture);
    private static string Q(string value) => LibrarySExpr.Quote(value);
}
