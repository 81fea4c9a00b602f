using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Connectivity;

/// <summary>
/// Routed length of nets: the sum of their track segments (each truncated to whole nm) and track
/// arcs (arc length through the three arc points, rounded), in nm.
/// </summary>
public static class NetLengthCalculator
{
    public static NetLengthInfo ComputeNetLength(Board board, int netCode)
    {
        // Each straight segment counts its length truncated to whole nm (3-4-5 gives 5, a 1x1 nm
        // diagonal 1), so a route's length is the exact sum its planner computed per segment.
        long segments = board.Tracks.Where(t => t.NetCode == netCode).Sum(t => (long)t.Start.DistanceTo(t.End));
        double arcs = board.Arcs.Where(a => a.NetCode == netCode).Sum(ArcLength);
        return new NetLengthInfo(netCode, board.Nets.GetByCode(netCode)?.Name ?? "", segments + (long)Math.Round(arcs));
    }

    /// <summary>The length of every net of the board that has a name (net 0 left out).</summary>
    public static IReadOnlyList<NetLengthInfo> ComputeAllNetLengths(Board board) =>
        board.Nets.Where(n => n.NetCode > 0).Select(n => ComputeNetLength(board, n.NetCode)).ToList();

    static double ArcLength(TrackArc arc)
    {
        if (!SegmentGeometry.TryArcCircle(arc.Start, arc.Mid, arc.End, out _, out _, out var r)) return arc.Start.DistanceTo(arc.End);
        // The chord angles: the arc through the mid point spans both halves.
        double Half(Vector2L p, Vector2L q) => 2 * Math.Asin(Math.Min(1, p.DistanceTo(q) / (2 * r)));
        return r * (Half(arc.Start, arc.Mid) + Half(arc.Mid, arc.End));
    }
}

/// <summary>A net's routed length in nm.</summary>
public sealed record NetLengthInfo(int NetCode, string NetName, long TotalLengthNm);
