namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// Geometry of a schematic sheet: paper sizes and the placed positions and boxes of symbols,
/// pins and texts, in schematic units (1 unit = 100 nm, 10 000 per mm).
/// </summary>
public sealed partial class SchematicGeometry
{
    public const long IuPerMm = 10_000;

    static readonly Dictionary<string, (long Width, long Height)> Papers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A5"] = (210, 148),
        ["A4"] = (297, 210),
        ["A3"] = (420, 297),
        ["A2"] = (594, 420),
        ["A1"] = (841, 594),
        ["A0"] = (1189, 841),
        ["A"] = (279, 216),
        ["B"] = (432, 279),
        ["C"] = (559, 432),
        ["D"] = (864, 559),
        ["E"] = (1118, 864),
        ["USLetter"] = (279, 216),
        ["USLegal"] = (356, 216),
        ["USLedger"] = (432, 279),
    };

    /// <summary>
    /// Width and height in whole mm of a KiCad paper name (landscape unless portrait); an unknown
    /// name is taken as A4.
    /// </summary>
    public static (long Width, long Height) PaperSizeMm(string paper, bool portrait)
    {
        var (w, h) = Papers.TryGetValue(paper, out var size) ? size : Papers["A4"];
        return portrait ? (h, w) : (w, h);
    }
}
