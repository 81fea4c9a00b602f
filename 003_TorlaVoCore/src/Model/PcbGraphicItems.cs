using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model;

// Board items the engine reads for their layer and placement and otherwise keeps as written
// (RawSExpr), so they survive a read/write cycle unchanged.

/// <summary>A text box (gr_text_box / fp_text_box): its text and corner points.</summary>
public sealed class PcbTextBox : LayeredBoardItem
{
    public string Value { get; set; } = "";
    public Vector2L AbsoluteStart { get; set; }
    public Vector2L AbsoluteEnd { get; set; }

    public void PlaceOnFootprint(Vector2L position, Angle orientation)
    {
        AbsoluteStart = position + Vector2L.Rotate(AbsoluteStart, orientation);
        AbsoluteEnd = position + Vector2L.Rotate(AbsoluteEnd, orientation);
    }
}

/// <summary>A barcode (QR, Data Matrix...) with its encoded text, position and size.</summary>
public sealed class PcbBarcode : LayeredBoardItem
{
    public string Value { get; set; } = "";
    public PcbBarcodeKind Kind { get; set; }
    public Vector2L AbsolutePosition { get; set; }
    public Vector2L Size { get; set; }

    public void PlaceOnFootprint(Vector2L position, Angle orientation) =>
        AbsolutePosition = position + Vector2L.Rotate(AbsolutePosition, orientation);
}

/// <summary>A dimension annotation measured between its points.</summary>
public sealed class Dimension : LayeredBoardItem
{
    public string DimensionType { get; set; } = "";
    public List<Vector2L> AbsolutePoints { get; set; } = [];

    public void PlaceOnFootprint(Vector2L position, Angle orientation) =>
        AbsolutePoints = AbsolutePoints.Select(p => position + Vector2L.Rotate(p, orientation)).ToList();
}

/// <summary>A table of text cells.</summary>
public sealed class PcbTable : LayeredBoardItem
{
    public int ColumnCount { get; set; }
}

/// <summary>An alignment target.</summary>
public sealed class PcbTarget : LayeredBoardItem
{
    public PcbTargetShape Shape { get; set; }
    public Vector2L Position { get; set; }
    public long Size { get; set; }
    public long StrokeWidth { get; set; }
}

/// <summary>A bitmap image placed on a layer.</summary>
public sealed class PcbImage : LayeredBoardItem
{
    public Vector2L Position { get; set; }
}

/// <summary>A reference point.</summary>
public sealed class PcbPoint : LayeredBoardItem
{
    public Vector2L Position { get; set; }
}

/// <summary>A named group of items, by member uuid.</summary>
public sealed class PcbGroup : LayeredBoardItem
{
    public string Name { get; set; } = "";
    public List<Guid> Members { get; } = [];
}

/// <summary>A generator (e.g. a tuning pattern) with its generated members.</summary>
public sealed class PcbGenerator : LayeredBoardItem
{
    public string GeneratorType { get; set; } = "";
    public string Name { get; set; } = "";
}
