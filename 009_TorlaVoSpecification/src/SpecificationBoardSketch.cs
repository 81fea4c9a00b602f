using System.Globalization;

namespace TorlaVo.Specification;

/// <summary>
/// A board outline drawn into the 400 by 280 diagram the board editors use: the board fitted into
/// 328 by 208 with its aspect ratio kept and centred, as SVG path data with its holes.
/// </summary>
public sealed record SpecificationBoardSketch(
    string Path,
    IReadOnlyList<SpecificationBoardSketchHole> Holes,
    string Dimensions)
{
    public const double Width = 400, Height = 280;

    /// <summary>Draws an outline; its exterior and cut-outs become closed sub-paths.</summary>
    public static SpecificationBoardSketch Create(SpecificationBoardOutline outline)
    {
        ArgumentNullException.ThrowIfNull(outline);
        var project = Frame(outline);
        var region = outline.Shape == "contours"
            ? SpecificationOutlineGeometry.Analyze(outline.Primitives!)
            : new SpecificationOutlineRegion(SpecificationOutlineGeometry.Exterior(outline), []);
        var path = string.Join(" ", new[] { region.Exterior }.Concat(region.Cutouts).Select(points =>
            "M " + string.Join(" L ", points.Select(point => Point(project(point)))) + " Z"));
        var scale = project(new SpecificationBoardPoint(1, 0)).X - project(new SpecificationBoardPoint(0, 0)).X;
        var holes = outline.Holes.Select(hole =>
        {
            var (x, y) = project(new SpecificationBoardPoint(hole.X, hole.Y));
            return new SpecificationBoardSketchHole(x, y, (double)hole.Diameter / 2 * scale);
        }).ToArray();
        var (_, _, width, height) = SpecificationOutlineGeometry.Bounds(outline);
        var size = outline.Shape == "circle" ? "Ø" + Mm(width) : Mm(width) + " × " + Mm(height);
        var cutouts = region.Cutouts.Count == 0 ? "" : $" · {region.Cutouts.Count.ToString(CultureInfo.InvariantCulture)} cut-outs";
        return new(path, holes, $"{size} mm {outline.Shape} · {outline.Holes.Count.ToString(CultureInfo.InvariantCulture)} holes{cutouts}");
    }

    /// <summary>One edge of an outline as SVG path data in the outline's sketch frame, to highlight it.</summary>
    public static string EdgePath(SpecificationBoardOutline outline, SpecificationBoardPrimitive primitive)
    {
        ArgumentNullException.ThrowIfNull(primitive);
        primitive.Validate();
        var project = Frame(outline);
        var points = primitive.Points.Select(project).ToArray();
        switch (primitive.Kind)
        {
            case "line":
                return $"M {Point(points[0])} L {Point(points[1])}";
            case "rectangle":
                return $"M {Point(points[0])} L {Point((points[1].X, points[0].Y))} L {Point(points[1])} L {Point((points[0].X, points[1].Y))} Z";
            case "circle":
            {
                var radius = Math.Sqrt(Math.Pow(points[1].X - points[0].X, 2) + Math.Pow(points[1].Y - points[0].Y, 2));
                var r = Number(radius);
                return $"M {Point((points[0].X - radius, points[0].Y))} A {r} {r} 0 1 0 {Point((points[0].X + radius, points[0].Y))} A {r} {r} 0 1 0 {Point((points[0].X - radius, points[0].Y))} Z";
            }
            case "arc":
            {
                var (start, mid, end) = (points[0], points[1], points[2]);
                // The centre is where the perpendicular bisectors of the two chords meet; collinear
                // points draw as a straight edge.
                var d = 2 * (start.X * (mid.Y - end.Y) + mid.X * (end.Y - start.Y) + end.X * (start.Y - mid.Y));
                if (Math.Abs(d) < 1e-12) return $"M {Point(start)} L {Point(end)}";
                var cx = ((start.X * start.X + start.Y * start.Y) * (mid.Y - end.Y) + (mid.X * mid.X + mid.Y * mid.Y) * (end.Y - start.Y) + (end.X * end.X + end.Y * end.Y) * (start.Y - mid.Y)) / d;
                var cy = ((start.X * start.X + start.Y * start.Y) * (end.X - mid.X) + (mid.X * mid.X + mid.Y * mid.Y) * (start.X - end.X) + (end.X * end.X + end.Y * end.Y) * (mid.X - start.X)) / d;
                var radius = Math.Sqrt(Math.Pow(start.X - cx, 2) + Math.Pow(start.Y - cy, 2));
                // Angles grow clockwise on the y-down diagram, which is SVG's positive sweep. The
                // arc runs the way that passes the mid point; it is large past half a turn.
                double Angle((double X, double Y) point) => (Math.Atan2(point.Y - cy, point.X - cx) - Math.Atan2(start.Y - cy, start.X - cx) + 4 * Math.PI) % (2 * Math.PI);
                var positive = Angle(mid) < Angle(end);
                var extent = positive ? Angle(end) : 2 * Math.PI - Angle(end);
                var large = extent > Math.PI ? 1 : 0;
                var sweep = positive ? 1 : 0;
                return $"M {Point(start)} A {Number(radius)} {Number(radius)} 0 {large} {sweep} {Point(end)}";
            }
            case "bezier":
                return $"M {Point(points[0])} C {Point(points[1])} {Point(points[2])} {Point(points[3])}";
            default:
                return "M " + string.Join(" L ", points.Select(Point)) + " Z";
        }
    }

    /// <summary>The millimetre-to-diagram mapping of an outline's bounding box.</summary>
    private static Func<SpecificationBoardPoint, (double X, double Y)> Frame(SpecificationBoardOutline outline)
    {
        var (x, y, width, height) = SpecificationOutlineGeometry.Bounds(outline);
        var scale = Math.Min(328 / Math.Max((double)width, 1e-9), 208 / Math.Max((double)height, 1e-9));
        var offsetX = (Width - (double)width * scale) / 2;
        var offsetY = (Height - (double)height * scale) / 2;
        return point => ((double)(point.X - x) * scale + offsetX, (double)(point.Y - y) * scale + offsetY);
    }

    private static string Point((double X, double Y) point) => Number(point.X) + "," + Number(point.Y);
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    private static string Mm(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>A mounting hole drawn in the sketch frame.</summary>
public sealed record SpecificationBoardSketchHole(double X, double Y, double Radius);
