using TorlaVo.Core.Export;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.KiCad;

public sealed partial class DesignReviewControl
{
    /// <summary>Units the review shows; copied between viewers so they match.</summary>
    public DimensionUnits Units { get; set; } = DimensionUnits.Millimeters;

    /// <summary>The pin number FocusPin found on the saved footprint; null when it was not found.</summary>
    public string? FocusedPinNumber { get; private set; }

    /// <summary>Where the two focused courtyard outlines overlap; null when they don't or an outline is missing.</summary>
    public Box2L? CourtyardOverlapBounds { get; private set; }

    /// <summary>Why the courtyard overlap could not be measured (a footprint without a saved courtyard), or null.</summary>
    public string? CourtyardGeometryNote { get; private set; }

    private void MeasureCourtyardOverlap(IReadOnlyList<Footprint> footprints)
    {
        var boxes = footprints.Select(CourtyardBox).ToArray();
        var missing = footprints.Where((_, index) => boxes[index] is null).Select(item => item.Reference).ToArray();
        CourtyardGeometryNote = missing.Length == 0 ? null : $"No saved courtyard outline for {string.Join(", ", missing)}";
        CourtyardOverlapBounds = null;
        if (missing.Length > 0 || boxes.Length != 2 || !boxes[0]!.Value.IntersectsWith(boxes[1]!.Value)) return;
        Box2L a = boxes[0]!.Value, b = boxes[1]!.Value;
        CourtyardOverlapBounds = Box2L.FromCorners(
            new Vector2L(Math.Max(a.Left, b.Left), Math.Max(a.Top, b.Top)),
            new Vector2L(Math.Min(a.Right, b.Right), Math.Min(a.Bottom, b.Bottom)));
    }

    /// <summary>The extent of a footprint's shapes on F.CrtYd or B.CrtYd, or null when it has none.</summary>
    private static Box2L? CourtyardBox(Footprint footprint)
    {
        var points = footprint.Graphics.OfType<Shape>()
            .Where(shape => shape.Layer is LayerId.FCrtYd or LayerId.BCrtYd)
            .SelectMany(shape => shape.ShapeType == ShapeType.Circle
                ? [shape.AbsoluteCenter - new Vector2L(shape.Radius, shape.Radius), shape.AbsoluteCenter + new Vector2L(shape.Radius, shape.Radius)]
                : shape.AbsolutePolyPoints.Append(shape.AbsoluteStart).Append(shape.AbsoluteEnd))
            .ToArray();
        return points.Length == 0 ? null : points.Skip(1).Aggregate(new Box2L(points[0], Vector2L.Zero), (box, point) => box.Union(new Box2L(point, Vector2L.Zero)));
    }
}
