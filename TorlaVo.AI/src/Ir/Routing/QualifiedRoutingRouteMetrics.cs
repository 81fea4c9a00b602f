/*
 * Computes two metrics over an ordered list of generated route segments: the total track length
 * and the number of direction changes between consecutive segments.
 */
namespace TorlaVo.AI.Ir.Routing;

internal static class QualifiedRoutingRouteMetrics
{
    /// <summary>
    /// Each segment's Euclidean length is truncated before it is added. For example, dx=3, dy=4
    /// adds 5, and dx=dy=1 adds 1. An empty list returns 0, and checked arithmetic throws
    /// OverflowException instead of wrapping.
    /// </summary>
    internal static long ComputeTrackLengthNm(
        IReadOnlyList<QualifiedRoutingGeneratedSegment> segments)
    {
        ArgumentNullException.ThrowIfNull(segments);
        long total = 0;
        foreach (var segment in segments)
        {
            long dx = checked(segment.EndXNm - segment.StartXNm);
            long dy = checked(segment.EndYNm - segment.StartYNm);
            long length = (long)Math.Sqrt((double)checked(dx * dx + dy * dy));
            total = checked(total + length);
        }
        return total;
    }

    internal static int CountBends(IReadOnlyList<QualifiedRoutingGeneratedSegment> segments)
    {
        ArgumentNullException.ThrowIfNull(segments);
        int bends = 0;
        // With fewer than two segments the loop never runs, and the result is 0.
        for (int index = 1; index < segments.Count; index++)
        {
            var previous = segments[index - 1];
            var next = segments[index];
            // BigInteger keeps the differences and the cross and dot products from overflowing.
            var previousDx = (System.Numerics.BigInteger)previous.EndXNm -
                previous.StartXNm;
            var previousDy = (System.Numerics.BigInteger)previous.EndYNm -
                previous.StartYNm;
            var nextDx = (System.Numerics.BigInteger)next.EndXNm - next.StartXNm;
            var nextDy = (System.Numerics.BigInteger)next.EndYNm - next.StartYNm;
            var cross = previousDx * nextDy - previousDy * nextDx;
            var dot = previousDx * nextDx + previousDy * nextDy;
            // A bend is counted when the directions are not parallel (nonzero cross), or when they
            // are parallel but reversed or one segment has zero length (dot <= 0). For example,
            // (1,0) then (2,0) is not a bend, but (1,0) then (-1,0) is.
            if (cross != System.Numerics.BigInteger.Zero ||
                dot <= System.Numerics.BigInteger.Zero)
            {
                bends = checked(bends + 1);
            }
        }
        return bends;
    }
}
