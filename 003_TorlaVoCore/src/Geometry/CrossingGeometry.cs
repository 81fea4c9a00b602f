using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Geometry;

/// <summary>
/// Proper crossings of segments: two segments that cross at one point inside both of them (not at
/// an end, not overlapping along a line), as wires crossing without joining.
/// </summary>
public static class CrossingGeometry
{
    public static bool TryGetProperCrossing(SchWire a, SchWire b, out Vector2L point) =>
        TryGetProperCrossing(a.Start, a.End, b.Start, b.End, out point);

    /// <summary>The crossing point (rounded to the unit grid) when segment a1–a2 properly crosses b1–b2.</summary>
    public static bool TryGetProperCrossing(Vector2L a1, Vector2L a2, Vector2L b1, Vector2L b2, out Vector2L point)
    {
        point = default;
        static long Cross(Vector2L o, Vector2L p, Vector2L q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        long d1 = Math.Sign(Cross(b1, b2, a1)), d2 = Math.Sign(Cross(b1, b2, a2));
        long d3 = Math.Sign(Cross(a1, a2, b1)), d4 = Math.Sign(Cross(a1, a2, b2));
        if (d1 * d2 >= 0 || d3 * d4 >= 0) return false;
        double rx = a2.X - a1.X, ry = a2.Y - a1.Y, sx = b2.X - b1.X, sy = b2.Y - b1.Y;
        var t = ((b1.X - a1.X) * sy - (b1.Y - a1.Y) * sx) / (rx * sy - ry * sx);
        point = new Vector2L((long)Math.Round(a1.X + t * rx), (long)Math.Round(a1.Y + t * ry));
        return true;
    }
}
