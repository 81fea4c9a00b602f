using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Model;

/// <summary>
/// A graphic primitive (line, rectangle, circle, arc, Bézier, polygon) on a board or footprint.
/// All points are in board coordinates (nm); a circle keeps its centre in AbsoluteCenter and its
/// rim point in AbsoluteEnd.
/// </summary>
public sealed class Shape : LayeredBoardItem
{
    public ShapeType ShapeType { get; set; }
    public Vector2L AbsoluteStart { get; set; }
    public Vector2L AbsoluteEnd { get; set; }
    public Vector2L AbsoluteMid { get; set; }
    public Vector2L AbsoluteCenter { get; set; }
    public Vector2L AbsoluteBezierControl1 { get; set; }
    public Vector2L AbsoluteBezierControl2 { get; set; }
    public List<Vector2L> AbsolutePolyPoints { get; set; } = [];
    public long Radius { get; set; }
    public long StrokeWidth { get; set; }
    public FillType Fill { get; set; }
    public int NetCode { get; set; }
    /// <summary>Extra layers of a multi-layer shape; null when the shape sits on Layer alone.</summary>
    public List<LayerId>? Layers { get; set; }

    /// <summary>Moves the shape from footprint-local coordinates onto the board.</summary>
    public void PlaceOnFootprint(Vector2L position, Angle orientation)
    {
        Vector2L Place(Vector2L p) => position + Vector2L.Rotate(p, orientation);
        AbsoluteStart = Place(AbsoluteStart);
        AbsoluteEnd = Place(AbsoluteEnd);
        AbsoluteMid = Place(AbsoluteMid);
        AbsoluteCenter = Place(AbsoluteCenter);
        AbsoluteBezierControl1 = Place(AbsoluteBezierControl1);
        AbsoluteBezierControl2 = Place(AbsoluteBezierControl2);
        AbsolutePolyPoints = AbsolutePolyPoints.Select(Place).ToList();
    }

    /// <summary>The shape's points relative to a footprint at <paramref name="position"/>/<paramref name="orientation"/>.</summary>
    public ShapeLocalGeometry LocalGeometry(Vector2L position, Angle orientation)
    {
        Vector2L Local(Vector2L p) => Vector2L.Rotate(p - position, -orientation.Degrees);
        return new(Local(AbsoluteStart), Local(AbsoluteEnd), Local(AbsoluteMid), Local(AbsoluteCenter),
            AbsolutePolyPoints.Select(Local).ToList());
    }

    public Shape Clone()
    {
        var copy = (Shape)MemberwiseClone();
        copy.AbsolutePolyPoints = [.. AbsolutePolyPoints];
        copy.Layers = Layers?.ToList();
        return copy;
    }
}

/// <summary>A shape's points in footprint-local coordinates.</summary>
public sealed record ShapeLocalGeometry(Vector2L Start, Vector2L End, Vector2L Mid, Vector2L Center, IReadOnlyList<Vector2L> PolyPoints);
