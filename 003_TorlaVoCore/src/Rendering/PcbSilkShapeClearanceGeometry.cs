using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.Rendering;

/// <summary>
/// Clearance between a text's stroke ink and a footprint's silkscreen shape, stroke to stroke:
/// the shape's outline as pen segments (arcs and circles as chords), its inside too when filled.
/// </summary>
public static class PcbSilkShapeClearanceGeometry
{
    /// <summary>Chords a full circle is drawn with (10° each).</summary>
    const int CircleSteps = 36;

    /// <summary>
    /// True when the shape is one of <paramref name="owner"/>'s graphics and its outline can be
    /// drawn as segments: a line, an arc through three distinct points, a circle with a radius, a
    /// rectangle, or a polygon of two points or more.
    /// </summary>
    public static bool CanMeasure(Shape shape, Footprint owner)
    {
        if (!owner.Graphics.Contains(shape)) return false;
        return shape.ShapeType switch
        {
            ShapeType.Line or ShapeType.Rectangle => true,
            ShapeType.Circle => Radius(shape) > 0,
            ShapeType.Arc => SegmentGeometry.TryArcCircle(shape.AbsoluteStart, shape.AbsoluteMid, shape.AbsoluteEnd, out _, out _, out _),
            ShapeType.Polygon => shape.AbsolutePolyPoints.Count >= 2,
            _ => false,
        };
    }

    /// <summary>
    /// True when the text's ink, moved by <paramref name="translation"/>, comes nearer the shape
    /// than <paramref name="minimumSilkClearUm"/> (in board IU, nm) edge to edge, with both pens'
    /// half widths taken off; a shape point inside the text's ink box, or ink inside a filled
    /// shape, is a clearance of 0. False for a shape that cannot be measured.
    /// </summary>
    public static bool HasInsufficientClearance(PcbStrokeTextPrimitive textInk, Vector2L translation, Shape shape,
        Footprint footprint, long minimumSilkClearUm)
    {
        if (!CanMeasure(shape, footprint)) return false;
        var (outline, closed) = Outline(shape, footprint);
        var ink = PcbReferenceAssociationGeometry.Translate(textInk.InkBounds, translation);
        if (outline.Any(ink.Contains)) return true;
        var textSegments = textInk.Segments.Select(s => (s.Start + translation, s.End + translation)).ToList();
        if (closed && shape.Fill != FillType.NoFill
            && textSegments.Any(s => Inside(s.Item1, outline) || Inside(s.Item2, outline)))
            return true;

        double reach = minimumSilkClearUm + Math.Max(0, textInk.StrokeWidthIu) / 2.0 + Math.Max(0, shape.StrokeWidth) / 2.0;
        double reachSquared = reach * reach;
        int edges = closed ? outline.Count : outline.Count - 1;
        foreach (var (a, b) in textSegments)
        {
            for (int i = 0; i < edges; i++)
            {
                if (SegmentGeometry.SquaredSegmentToSegmentDistance(a, b, outline[i], outline[(i + 1) % outline.Count]) < reachSquared)
                    return true;
            }
        }
        return false;
    }

    static long Radius(Shape shape) =>
        shape.Radius > 0 ? shape.Radius : (long)Math.Round(shape.AbsoluteCenter.DistanceTo(shape.AbsoluteEnd));

    /// <summary>The shape's outline points in board IU, and whether the last joins the first.</summary>
    static (List<Vector2L> Points, bool Closed) Outline(Shape shape, Footprint footprint)
    {
        switch (shape.ShapeType)
        {
            case ShapeType.Rectangle:
                var local = shape.LocalGeometry(footprint.Position, footprint.Orientation);
                Vector2L Place(long x, long y) => footprint.Position + Vector2L.Rotate(new Vector2L(x, y), footprint.Orientation);
                return ([shape.AbsoluteStart, Place(local.End.X, local.Start.Y), shape.AbsoluteEnd, Place(local.Start.X, local.End.Y)], true);
            case ShapeType.Circle:
                long r = Radius(shape);
                return ([.. Enumerable.Range(0, CircleSteps).Select(i => OnCircle(shape.AbsoluteCenter.X, shape.AbsoluteCenter.Y, r, 2 * Math.PI * i / CircleSteps))], true);
            case ShapeType.Arc:
                SegmentGeometry.TryArcCircle(shape.AbsoluteStart, shape.AbsoluteMid, shape.AbsoluteEnd, out var ux, out var uy, out var radius);
                double start = Math.Atan2(shape.AbsoluteStart.Y - uy, shape.AbsoluteStart.X - ux);
                double Sweep(Vector2L p) => ((Math.Atan2(p.Y - uy, p.X - ux) - start) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                double sweep = Sweep(shape.AbsoluteEnd);
                // The arc runs the way that passes its mid point.
                if (Sweep(shape.AbsoluteMid) > sweep) sweep -= 2 * Math.PI;
                int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (2 * Math.PI) * CircleSteps));
                var points = Enumerable.Range(0, steps + 1).Select(i => OnCircle(ux, uy, radius, start + sweep * i / steps)).ToList();
                points[0] = shape.AbsoluteStart;
                points[^1] = shape.AbsoluteEnd;
                return (points, false);
            case ShapeType.Polygon:
                return ([.. shape.AbsolutePolyPoints], shape.AbsolutePolyPoints.Count > 2);
            default:
                return ([shape.AbsoluteStart, shape.AbsoluteEnd], false);
        }
    }

    static Vector2L OnCircle(double x, double y, double radius, double angle) =>
        new((long)Math.Round(x + radius * Math.Cos(angle)), (long)Math.Round(y + radius * Math.Sin(angle)));

    /// <summary>Even-odd test of a point against a closed outline.</summary>
    static bool Inside(Vector2L p, List<Vector2L> polygon)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var (a, b) = (polygon[i], polygon[j]);
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < (double)(b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }
}
