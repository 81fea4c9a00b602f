namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// A symbol library file (.kicad_sym): header and symbol definitions.
/// </summary>
public sealed class SymbolLibrary
{
    public int FormatVersion { get; set; } = 20241209;
    public string Generator { get; set; } = "kicad_symbol_editor";
    public string? GeneratorVersion { get; set; }
    public List<LibSymbol> Symbols { get; set; } = [];
}
