using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model;

/// <summary>
/// KiCad's render_cache of a text: the outline polygons of the glyphs as last drawn, tied to the
/// text string they were drawn for. Points in board coordinates (nm).
/// </summary>
public sealed class TextRenderCache
{
    public string Text { get; init; } = "";
    public List<List<Vector2L>> Contours { get; private set; } = [];

    /// <summary>A cache of <paramref name="contours"/> drawn for <paramref name="text"/>'s current value.</summary>
    public static TextRenderCache For(PcbText text, List<List<Vector2L>> contours) =>
        new() { Text = text.Value, Contours = contours };

    /// <summary>Moves the contours from footprint-local coordinates onto the board.</summary>
    public void Place(Vector2L position, Angle orientation) =>
        Contours = Contours.Select(c => c.Select(p => position + Vector2L.Rotate(p, orientation)).ToList()).ToList();

    public TextRenderCache Clone() => new() { Text = Text, Contours = Contours.Select(c => c.ToList()).ToList() };
}
