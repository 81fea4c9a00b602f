/*
 * Decides whether a planned schematic point is wired to any label, power symbol or boundary label
 * of a given net. It does this with a breadth-first search over the planned wires, where a point
 * is connected to every other point that lies on a wire passing through it.
 */
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout;

internal static class PlannedNetConnectivity
{
    internal static bool HasName(SchematicLayoutPlan plan, Vector2L start, string net)
    {
        var names = plan.Labels.Where(label => label.Net == net).Select(label => label.Position)
            .Concat(plan.PowerSymbols.Where(power => power.Net == net)
                .Select(power => power.At))
            .Concat(plan.BoundaryLabels.Where(label => label.Net == net).Select(label => label.At))
            .ToHashSet();
        // With no named positions for the net there is nothing to reach, so the search is skipped.
        if (names.Count == 0)
        {
            return false;
        }
        // Candidate points are wire ends, junctions and name positions; start need not be one of
        // them.
        var vertices = plan.Wires.SelectMany(wire => new[] { wire.Start, wire.End })
            .Concat(plan.Junctions.Select(junction => junction.Position))
            .Concat(names)
            .Distinct()
            .ToArray();
        var visited = new HashSet<Vector2L>();
        var visitedWires = new HashSet<PlannedWire>();
        var available = new Queue<Vector2L>();
        available.Enqueue(start);
        while (available.TryDequeue(out var point))
        {
            if (!visited.Add(point))
            {
                continue;
            }
            if (names.Contains(point))
            {
                return true;
            }
            foreach (var wire in plan.Wires)
            {
                // Each wire is expanded at most once, because every point on it is enqueued the
                // first time.
                if (visitedWires.Contains(wire) || !OnWire(point, wire))
                {
                    continue;
                }
                visitedWires.Add(wire);
                // Any candidate lying on the wire connects, not just its ends, so a label or wire
                // end in mid-span joins it.
                foreach (var vertex in vertices.Where(vertex => OnWire(vertex, wire)))
                {
                    available.Enqueue(vertex);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// A zero cross product means the point is collinear with the wire; the decimal math carries
    /// products past long's range.
    /// </summary>
    private static bool OnWire(Vector2L point, PlannedWire wire) =>
        ((decimal)wire.End.X - wire.Start.X) * (point.Y - wire.Start.Y) ==
        ((decimal)wire.End.Y - wire.Start.Y) * (point.X - wire.Start.X) &&
        SegmentGeometry.OnSegment(wire.Start, wire.End, point);
}
