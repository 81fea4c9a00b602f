using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Specification;

/// <summary>
/// One board-edge primitive in the neutral board frame (millimetres): a line or rectangle by two
/// corners, an arc by start, mid and end, a circle by centre and rim point, a Bézier by start, two
/// controls and end, or a polygon by its vertices.
/// </summary>
public sealed record SpecificationBoardPrimitive(string Kind, IReadOnlyList<SpecificationBoardPoint> Points)
{
    /// <summary>Checks the kind, its number of points, and that every coordinate lies within ±10 m.</summary>
    public void Validate()
    {
        int? count = Kind switch { "line" or "rectangle" or "circle" => 2, "arc" => 3, "bezier" => 4, "polygon" => null, _ => -1 };
        if (count == -1) throw new ArgumentException("Use line, rectangle, arc, circle, bezier or polygon edges.");
        if (Points is null || Points.Any(point => point is null) || (count is { } exact ? Points.Count != exact : Points.Count < 3))
            throw new ArgumentException($"A {Kind} edge needs {(count is { } value ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "at least 3")} points.");
        if (Points.Any(point => Math.Abs(point.X) > 10_000m || Math.Abs(point.Y) > 10_000m))
            throw new ArgumentException("Edge coordinates must lie within 10 m of the origin.");
    }

    /// <summary>The Edge.Cuts shape this primitive describes, in board nanometres.</summary>
    public Shape ToShape()
    {
        Validate();
        Vector2L[] points = [.. Points.Select(point => new Vector2L(SpecificationOutlineGeometry.Nm(point.X), SpecificationOutlineGeometry.Nm(point.Y)))];
        var shape = new Shape { Layer = LayerId.EdgeCuts };
        switch (Kind)
        {
            case "line": shape.ShapeType = ShapeType.Line; shape.AbsoluteStart = points[0]; shape.AbsoluteEnd = points[1]; break;
            case "rectangle": shape.ShapeType = ShapeType.Rectangle; shape.AbsoluteStart = points[0]; shape.AbsoluteEnd = points[1]; break;
            case "arc": shape.ShapeType = ShapeType.Arc; shape.AbsoluteStart = points[0]; shape.AbsoluteMid = points[1]; shape.AbsoluteEnd = points[2]; break;
            case "circle": shape.ShapeType = ShapeType.Circle; shape.AbsoluteCenter = points[0]; shape.AbsoluteEnd = points[1]; break;
            case "bezier":
                shape.ShapeType = ShapeType.Bezier; shape.AbsoluteStart = points[0]; shape.AbsoluteBezierControl1 = points[1];
                shape.AbsoluteBezierControl2 = points[2]; shape.AbsoluteEnd = points[3];
                break;
            default: shape.ShapeType = ShapeType.Polygon; shape.AbsolutePolyPoints = [.. points]; break;
        }
        return shape;
    }
}
