namespace TorlaVo.Core.Geometry;

/// <summary>
/// Distances between points and segments in integer coordinates; squared forms avoid the root.
/// </summary>
public static class SegmentGeometry
{
    /// <summary>Squared distance from <paramref name="p"/> to the segment a–b.</summary>
    public static double SquaredPointToSegmentDistance(Vector2L p, Vector2L a, Vector2L b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        var t = len2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        double ex = p.X - (a.X + t * dx), ey = p.Y - (a.Y + t * dy);
        return ex * ex + ey * ey;
    }

    /// <summary>Squared distance between segments a–b and c–d; 0 when they cross or touch.</summary>
    public static double SquaredSegmentToSegmentDistance(Vector2L a, Vector2L b, Vector2L c, Vector2L d)
    {
        if (Intersect(a, b, c, d)) return 0;
        return Math.Min(
            Math.Min(SquaredPointToSegmentDistance(a, c, d), SquaredPointToSegmentDistance(b, c, d)),
            Math.Min(SquaredPointToSegmentDistance(c, a, b), SquaredPointToSegmentDistance(d, a, b)));
    }

    /// <summary>True when <paramref name="p"/> lies exactly on the segment a–b, ends included.</summary>
    public static bool OnSegment(Vector2L a, Vector2L b, Vector2L p) =>
        Cross(a, b, p) == 0 && p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
        && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);

    static long Cross(Vector2L a, Vector2L b, Vector2L p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    static bool Intersect(Vector2L a, Vector2L b, Vector2L c, Vector2L d)
    {
        long d1 = Math.Sign(Cross(c, d, a)), d2 = Math.Sign(Cross(c, d, b));
        long d3 = Math.Sign(Cross(a, b, c)), d4 = Math.Sign(Cross(a, b, d));
        if (d1 * d2 < 0 && d3 * d4 < 0) return true;
        return (d1 == 0 && OnSegment(c, d, a)) || (d2 == 0 && OnSegment(c, d, b))
            || (d3 == 0 && OnSegment(a, b, c)) || (d4 == 0 && OnSegment(a, b, d));
    }

    /// <summary>
    /// The circle through start, mid and end of an arc: its centre (<paramref name="ux"/>,
    /// <paramref name="uy"/>) and radius; false when the three points are in line.
    /// </summary>
    internal static bool TryArcCircle(Vector2L s, Vector2L m, Vector2L e, out double ux, out double uy, out double r)
    {
        double ax = s.X, ay = s.Y, bx = m.X, by = m.Y, cx = e.X, cy = e.Y;
        var d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
        (ux, uy, r) = (0, 0, 0);
        if (Math.Abs(d) < 1e-9) return false;
        ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d;
        uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d;
        r = Math.Sqrt((ax - ux) * (ax - ux) + (ay - uy) * (ay - uy));
        return true;
    }
}
