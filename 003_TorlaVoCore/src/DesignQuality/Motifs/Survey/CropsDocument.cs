using System.Text.Json.Serialization;

namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>The survey's <c>crops.json</c>: the sheet drawings kicad-cli exported and each example's window on its sheet.</summary>
public sealed record CropsDocument(IReadOnlyList<CropSheet> Sheets, IReadOnlyList<ExampleCrop> Crops);

/// <summary>One exported sheet drawing (<c>sheets/&lt;key&gt;.svg</c>) and its size in mm; no file when the export failed.</summary>
public sealed record CropSheet(
    [property: JsonPropertyName("key")] string Key16,
    string? File,
    double WidthMm,
    double HeightMm);

/// <summary>An example's window on its sheet: the SVG view box (x, y, width, height in mm), clamped when it was cut to 120 mm.</summary>
public sealed record ExampleCrop(
    string ExampleId,
    [property: JsonPropertyName("sheet")] string SheetKey16,
    IReadOnlyList<double> ViewBox,
    bool Clamped);

/// <summary>The value-parse coverage of the survey's <c>nets.json</c>: decoupling-cap values parsed, not parsed, and the parsed share.</summary>
public sealed record NetsDocument(int ValuesParsed, int ValuesUnparsed, double Coverage);
