using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Pad lookup and the measures a support-cluster pose is ranked by, all in exact nanometres:
/// the distance from each support pad to the owner pad of the same role, the perimeter and area
/// of each current loop (owner pads out, support pads back), and the ratsnest length of the
/// cluster's pads net by net. Arithmetic is checked, so an overflow throws.
/// </summary>
internal static class SupportClusterPlacementMetricCalculator
{
    /// <summary>The footprint's pads with this pad number, in stable id order.</summary>
    internal static Pad[] Pads(Footprint footprint, string footprintPadKey)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        return [.. footprint.Pads
            .Where(pad => string.Equals(pad.Number, footprintPadKey, StringComparison.Ordinal))
            .OrderBy(pad => pad.Id)];
    }

    /// <summary>The mean position of the pads with this number, rounded away from zero.</summary>
    internal static Vector2L PadCentroid(Footprint footprint, string footprintPadKey)
    {
        var pads = Pads(footprint, footprintPadKey);
        if (pads.Length == 0)
            throw new InvalidOperationException($"Footprint {footprint.Reference} has no pad {footprintPadKey}.");
        decimal x = pads.Sum(pad => (decimal)pad.AbsolutePosition.X) / pads.Length;
        decimal y = pads.Sum(pad => (decimal)pad.AbsolutePosition.Y) / pads.Length;
        return new Vector2L(
            (long)Math.Round(x, MidpointRounding.AwayFromZero),
            (long)Math.Round(y, MidpointRounding.AwayFromZero));
    }

    internal static SupportClusterPlacementMetrics Compute(
        SupportClusterConstraint constraint,
        IReadOnlyDictionary<DesignPartId, Footprint> footprintsByPartId)
    {
        ArgumentNullException.ThrowIfNull(constraint);
        ArgumentNullException.ThrowIfNull(footprintsByPartId);
        var anchor = constraint.Participants.Single(participant => participant.PartId == constraint.AnchorPartId);
        var anchorFootprint = footprintsByPartId[anchor.PartId];
        // Only roles the owner carries exactly once can pair a support pad with an owner pad.
        var ownerPadsByRole = anchor.Pads.GroupBy(pad => pad.Role, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => PadCentroid(anchorFootprint, group.Single().FootprintPadKey),
                StringComparer.Ordinal);

        long ownerDistance = 0, loopPerimeter = 0, loopArea = 0;
        foreach (var participant in constraint.Participants
                     .Where(participant => participant.PartId != constraint.AnchorPartId)
                     .OrderBy(participant => participant.PartId.ToString(), StringComparer.Ordinal))
        {
            var footprint = footprintsByPartId[participant.PartId];
            var paired = participant.Pads.Where(pad => ownerPadsByRole.ContainsKey(pad.Role))
                .OrderBy(pad => pad.Role, StringComparer.Ordinal)
                .Select(pad => (Owner: ownerPadsByRole[pad.Role], Support: PadCentroid(footprint, pad.FootprintPadKey)))
                .ToArray();
            foreach (var (owner, support) in paired)
                ownerDistance = checked(ownerDistance + Distance(owner, support));
            // The loop runs out along the owner pads and back along the support pads.
            Vector2L[] loop = [.. paired.Select(pair => pair.Owner), .. paired.Reverse().Select(pair => pair.Support)];
            loopPerimeter = checked(loopPerimeter + Perimeter(loop));
            loopArea = checked(loopArea + DoubleArea(loop) / 2);
        }

        long ratsnest = 0;
        foreach (var net in constraint.Participants
                     .SelectMany(participant => participant.Pads.Select(pad => (participant.PartId, pad)))
                     .GroupBy(item => item.pad.NetId.ToString(), StringComparer.Ordinal)
                     .OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            var points = net.Select(item => PadCentroid(footprintsByPartId[item.PartId], item.pad.FootprintPadKey)).ToArray();
            ratsnest = checked(ratsnest + SpanningTreeLength(points));
        }

        return new SupportClusterPlacementMetrics(ownerDistance, loopPerimeter, loopArea, ratsnest);
    }

    static long Distance(Vector2L a, Vector2L b)
    {
        double dx = checked(a.X - b.X), dy = checked(a.Y - b.Y);
        var length = Math.Round(Math.Sqrt(dx * dx + dy * dy), MidpointRounding.AwayFromZero);
        return length > long.MaxValue ? throw new OverflowException("Distance exceeds the nanometre range.") : (long)length;
    }

    static long Perimeter(IReadOnlyList<Vector2L> loop)
    {
        if (loop.Count < 2) return 0;
        long total = 0;
        for (int i = 0; i < loop.Count; i++)
            total = checked(total + Distance(loop[i], loop[(i + 1) % loop.Count]));
        return total;
    }

    /// <summary>Twice the enclosed area by the shoelace formula, as a non-negative value.</summary>
    static long DoubleArea(IReadOnlyList<Vector2L> loop)
    {
        long sum = 0;
        for (int i = 0; i < loop.Count; i++)
        {
            var (a, b) = (loop[i], loop[(i + 1) % loop.Count]);
            sum = checked(sum + checked(a.X * b.Y) - checked(b.X * a.Y));
        }
        return Math.Abs(sum);
    }

    /// <summary>Length of the minimum spanning tree over the points (Prim), ties by index.</summary>
    static long SpanningTreeLength(IReadOnlyList<Vector2L> points)
    {
        if (points.Count < 2) return 0;
        var inTree = new bool[points.Count];
        var best = Enumerable.Repeat(long.MaxValue, points.Count).ToArray();
        best[0] = 0;
        long total = 0;
        for (int step = 0; step < points.Count; step++)
        {
            int next = -1;
            for (int i = 0; i < points.Count; i++)
                if (!inTree[i] && (next < 0 || best[i] < best[next])) next = i;
            inTree[next] = true;
            total = checked(total + best[next]);
            for (int i = 0; i < points.Count; i++)
                if (!inTree[i]) best[i] = Math.Min(best[i], Distance(points[next], points[i]));
        }
        return total;
    }
}
