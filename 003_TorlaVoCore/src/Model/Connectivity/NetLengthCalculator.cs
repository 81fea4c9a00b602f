using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Connectivity;

/// <summary>
/// Routed length of nets: the sum of their track segments and track arcs (arc length through the
/// three arc points), in nm.
/// </summary>
public static class NetLengthCalculator
{
    public static NetLengthInfo ComputeNetLength(Board board, int netCode)
    {
        double length = board.Tracks.Where(t => t.NetCode == netCode).Sum(t => t.Start.DistanceTo(t.End))
            + board.Arcs.Where(a => a.NetCode == netCode).Sum(ArcLength);
        return new NetLengthInfo(netCode, board.Nets.GetByCode(netCode)?.Name ?? "", (long)Math.Round(length));
    }

    /// <summary>The length of every net of the board that has a name (net 0 left out).</summary>
    public static IReadOnlyList<NetLengthInfo> ComputeAllNetLengths(Board board) =>
        board.Nets.Where(n => n.NetCode > 0).Select(n => ComputeNetLength(board, n.NetCode)).ToList();

    static double ArcLength(TrackArc arc)
    {
        double ax = arc.Start.X, ay = arc.Start.Y, bx = arc.Mid.X, by = arc.Mid.Y, cx = arc.End.X, cy = arc.End.Y;
        var d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
        if (Math.Abs(d) < 1e-9) return arc.Start.DistanceTo(arc.End);
        var ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d;
        var uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d;
        var r = Math.Sqrt((ax - ux) * (ax - ux) + (ay - uy) * (ay - uy));
        // The chord angles: the arc through the mid point spans both halves.
        double Half(Vector2L p, Vector2L q) => 2 * Math.Asin(Math.Min(1, p.DistanceTo(q) / (2 * r)));
        return r * (Half(arc.Start, arc.Mid) + Half(arc.Mid, arc.End));
    }
}

/// <summary>A net's routed length in nm.</summary>
public sealed record NetLengthInfo(int NetCode, string NetName, long TotalLengthNm);
