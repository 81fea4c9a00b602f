using Clipper2Lib;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Geometry;

/// <summary>
/// The board outline from the Edge.Cuts drawings of the board and its footprints: segments and
/// curves (arcs, circles, Béziers flattened to short chords) are chained end to end into closed
/// contours. An end left unmatched makes the outline invalid.
/// </summary>
public static class BoardOutlineService
{
    /// <summary>Ends closer than this (nm) count as joined, as KiCad's own chaining allows.</summary>
    const long JoinTolerance = 1_000;
    /// <summary>Curves are cut into chords of at most this many degrees.</summary>
    const double ChordDegrees = 5;

    /// <summary>The closed outline contours (outer edges and cutouts) in nm; empty when none close.</summary>
    public static Paths64 BuildBoardOutline(Board board) => AnalyzeBoardOutline(board).ValidatedContours;

    public static BoardOutlineAnalysis AnalyzeBoardOutline(Board board)
    {
        var shapes = board.Shapes.Concat(board.Footprints.SelectMany(f => f.Graphics.OfType<Shape>()))
            .Where(s => s.Layer == LayerId.EdgeCuts || (s.Layers?.Contains(LayerId.EdgeCuts) ?? false))
            .ToList();
        var diagnostics = new List<BoardOutlineDiagnostic>();
        var contours = new Paths64();
        if (shapes.Count == 0)
        {
            diagnostics.Add(new("no_edge_cuts", "The board has no Edge.Cuts outline.", true));
            return new BoardOutlineAnalysis(false, contours, diagnostics);
        }
        return AnalyzeContours(shapes, diagnostics);
    }

    /// <summary>Chains the given drawings into closed contours (see <see cref="AnalyzeBoardOutline"/>).</summary>
    public static BoardOutlineAnalysis AnalyzeContours(IReadOnlyList<Shape> shapes, List<BoardOutlineDiagnostic> diagnostics)
    {
        var contours = new Paths64();
        var open = new List<List<Vector2L>>();
        foreach (var shape in shapes)
        {
            var points = Flatten(shape);
            if (points.Count < 2) continue;
            if (points[0].SquaredDistanceTo(points[^1]) <= JoinTolerance * JoinTolerance && points.Count > 2)
                contours.Add(ToPath(points));
            else
                open.Add(points);
        }

        // Chain open pieces: extend a chain by any piece whose end meets the chain's end.
        while (open.Count > 0)
        {
            var chain = new List<Vector2L>(open[0]);
            open.RemoveAt(0);
            bool extended = true;
            while (extended && chain[0].SquaredDistanceTo(chain[^1]) > JoinTolerance * JoinTolerance)
            {
                extended = false;
                for (int i = 0; i < open.Count; i++)
                {
                    var piece = open[i];
                    if (Near(chain[^1], piece[0])) chain.AddRange(piece.Skip(1));
                    else if (Near(chain[^1], piece[^1])) chain.AddRange(Enumerable.Reverse(piece).Skip(1));
                    else continue;
                    open.RemoveAt(i);
                    extended = true;
                    break;
                }
            }
            if (Near(chain[0], chain[^1]) && chain.Count > 2)
                contours.Add(ToPath(chain));
            else
                diagnostics.Add(new("open_contour",
                    $"The Edge.Cuts outline is not closed between ({chain[0].X / 1e6:0.###}, {chain[0].Y / 1e6:0.###}) mm and ({chain[^1].X / 1e6:0.###}, {chain[^1].Y / 1e6:0.###}) mm.", true));
        }
        foreach (var contour in contours.Where(c => Math.Abs(Clipper.Area(c)) < 1))
            diagnostics.Add(new("zero_area_contour", "An Edge.Cuts contour encloses no area.", true));
        var valid = contours.Count > 0 && diagnostics.All(d => !d.IsBlocking);
        return new BoardOutlineAnalysis(valid, valid ? contours : [], diagnostics);
    }

    static bool Near(Vector2L a, Vector2L b) => a.SquaredDistanceTo(b) <= JoinTolerance * JoinTolerance;

    static Path64 ToPath(List<Vector2L> points)
    {
        var path = new Path64(points.Count);
        foreach (var p in Near(points[0], points[^1]) ? points.Take(points.Count - 1) : points)
            path.Add(new Point64(p.X, p.Y));
        return path;
    }

    /// <summary>The shape as a polyline in board coordinates; closed shapes repeat their first point.</summary>
    static List<Vector2L> Flatten(Shape s)
    {
        switch (s.ShapeType)
        {
            case ShapeType.Rectangle:
                var (a, b) = (s.AbsoluteStart, s.AbsoluteEnd);
                return [a, new(b.X, a.Y), b, new(a.X, b.Y), a];
            case ShapeType.Polygon:
                return s.AbsolutePolyPoints.Count == 0 ? [] : [.. s.AbsolutePolyPoints, s.AbsolutePolyPoints[0]];
            case ShapeType.Circle:
                var r = s.AbsoluteCenter.DistanceTo(s.AbsoluteEnd);
                var n = (int)Math.Ceiling(360 / ChordDegrees);
                return Enumerable.Range(0, n + 1).Select(i => Polar(s.AbsoluteCenter, r, 2 * Math.PI * i / n)).ToList();
            case ShapeType.Arc:
                return ArcPoints(s.AbsoluteStart, s.AbsoluteMid, s.AbsoluteEnd);
            case ShapeType.Bezier:
                return Enumerable.Range(0, 33).Select(i => Bezier(s, i / 32.0)).ToList();
            default:
                return [s.AbsoluteStart, s.AbsoluteEnd];
        }
    }

    static Vector2L Polar(Vector2L c, double r, double a) =>
        new(c.X + (long)Math.Round(r * Math.Cos(a)), c.Y + (long)Math.Round(r * Math.Sin(a)));

    /// <summary>Points along the arc through start, mid and end (its circle found from the three points).</summary>
    static List<Vector2L> ArcPoints(Vector2L s, Vector2L m, Vector2L e)
    {
        if (!SegmentGeometry.TryArcCircle(s, m, e, out var ux, out var uy, out var r)) return [s, e];
        double a0 = Math.Atan2(s.Y - uy, s.X - ux), am = Math.Atan2(m.Y - uy, m.X - ux), a1 = Math.Atan2(e.Y - uy, e.X - ux);
        double Sweep(double from, double to) => ((to - from) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        // Go the way that passes the mid point.
        var sweep = Sweep(a0, am) <= Sweep(a0, a1) ? Sweep(a0, a1) : Sweep(a0, a1) - 2 * Math.PI;
        var steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) * 180 / Math.PI / ChordDegrees));
        var points = Enumerable.Range(0, steps + 1)
            .Select(i => Polar(new Vector2L((long)Math.Round(ux), (long)Math.Round(uy)), r, a0 + sweep * i / steps)).ToList();
        points[0] = s;
        points[^1] = e;
        return points;
    }

    static Vector2L Bezier(Shape s, double t)
    {
        double u = 1 - t;
        double X(long p0, long p1, long p2, long p3) => u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3;
        return new((long)Math.Round(X(s.AbsoluteStart.X, s.AbsoluteBezierControl1.X, s.AbsoluteBezierControl2.X, s.AbsoluteEnd.X)),
            (long)Math.Round(X(s.AbsoluteStart.Y, s.AbsoluteBezierControl1.Y, s.AbsoluteBezierControl2.Y, s.AbsoluteEnd.Y)));
    }
}

/// <summary>The board outline as analysed: whether it is usable, its closed contours, and what is wrong.</summary>
public sealed record BoardOutlineAnalysis(bool IsValid, Paths64 ValidatedContours, IReadOnlyList<BoardOutlineDiagnostic> Diagnostics)
{
    public bool HasEdgeCutsGeometry => Diagnostics.All(d => d.Code != "no_edge_cuts");
}

/// <summary>One outline problem; a blocking one makes the outline invalid.</summary>
public sealed record BoardOutlineDiagnostic(string Code, string Message, bool IsBlocking);
