using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// A symbol definition (lib_symbols entry or symbol library entry): properties and its units
/// (sub-symbols "Name_unit_style") holding graphics and pins.
/// </summary>
public sealed class LibSymbol
{
    /// <summary>The name as written, "Library:Symbol" inside a schematic.</summary>
    public string Name { get; set; } = "";
    public string? Extends { get; set; }
    public bool IsPower { get; set; }
    public PowerScope PowerScope { get; set; }
    public bool InBom { get; set; } = true;
    public bool OnBoard { get; set; } = true;
    public List<SchField> Properties { get; set; } = [];
    public List<string> FootprintFilters { get; set; } = [];
    public List<LibSubSymbol> SubSymbols { get; set; } = [];
    /// <summary>The library the definition was taken from, when known.</summary>
    public string? SourceLibraryName { get; set; }
    /// <summary>The definition's exact source text when it was read from a file.</summary>
    public string? RawSExpr { get; set; }

    /// <summary>"Library:Symbol" → "Library:Symbol"; a bare name stays bare.</summary>
    public string LibraryId => Name;
}

/// <summary>One unit/body style of a symbol: its graphics and pins (symbol units, Y up as in KiCad libraries).</summary>
public sealed class LibSubSymbol
{
    public string Name { get; set; } = "";
    public int Unit { get; set; }
    public int BodyStyle { get; set; } = 1;
    public List<LibSymbolGraphic> Graphics { get; } = [];
    public List<LibSymbolPin> Pins { get; } = [];
    public List<LibSymbolText> Texts { get; } = [];
    public List<LibSymbolTextBox> TextBoxes { get; } = [];
}

/// <summary>A text drawn as part of a symbol body, kept with its source text.</summary>
public sealed record LibSymbolText(string Value, Vector2L Position, double Orientation, string RawSExpr);

/// <summary>A text box drawn as part of a symbol body, kept with its source text.</summary>
public sealed record LibSymbolTextBox(string Value, Vector2L Start, Vector2L End, string RawSExpr);

/// <summary>A symbol pin: connection point Position, direction Orientation (degrees), Length.</summary>
public sealed class LibSymbolPin
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public PinElectricalType ElectricalType { get; set; }
    public PinGraphicShape GraphicShape { get; set; }
    public Vector2L Position { get; set; }
    public double Orientation { get; set; }
    public long Length { get; set; } = 25_400;
    public long NameTextSize { get; set; } = 12_700;
    public long NumberTextSize { get; set; } = 12_700;
    public bool IsHidden { get; set; }
}

/// <summary>A symbol body primitive.</summary>
public sealed class LibSymbolGraphic
{
    public SchShapeType ShapeType { get; set; }
    public Vector2L Start { get; set; }
    public Vector2L End { get; set; }
    public Vector2L Center { get; set; }
    public long Radius { get; set; }
    public List<Vector2L> Points { get; } = [];
    public long StrokeWidth { get; set; }
    public SchStrokeType StrokeStyle { get; set; }
    public SchFillType Fill { get; set; }
}
