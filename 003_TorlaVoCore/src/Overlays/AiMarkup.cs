using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Overlays;

/// <summary>
/// One highlight the AI draws over a board or schematic view: a circle or rectangle about Center
/// (Radius is the circle radius or the rectangle's half size), an arrow or line from Start to End,
/// or a text at Center. Coordinates in the view's internal units; Color is 0xAARRGGBB.
/// </summary>
public sealed class AiMarkup
{
    public AiMarkupType Type { get; init; }
    public Vector2L Center { get; init; }
    public long Radius { get; init; }
    public Vector2L Start { get; init; }
    public Vector2L End { get; init; }
    public uint Color { get; init; }
    public string? Label { get; init; }
    public long StrokeWidth { get; init; }
}

/// <summary>The highlights drawn over one view, in the order they were added.</summary>
public sealed class AiMarkupLayer
{
    readonly List<AiMarkup> _items = [];

    public IReadOnlyList<AiMarkup> Items => _items;

    public void Add(AiMarkup markup) => _items.Add(markup);

    public void Clear() => _items.Clear();
}
