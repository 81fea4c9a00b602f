using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// The drawn wires of a sheet as a graph of their end points, to walk the path the wires take
/// between two points. Wires join only where they share an end point (after
/// <see cref="SplitAtJunctions"/>); two wires that merely cross stay apart.
/// </summary>
public sealed class WirePathGraph
{
    private readonly Dictionary<Vector2L, List<Vector2L>> _adjacent;

    private WirePathGraph(Dictionary<Vector2L, List<Vector2L>> adjacent) => _adjacent = adjacent;

    /// <summary>
    /// The sheet's wires as segments, each cut where a junction dot or another wire's end lies
    /// inside it (a T joint), so every connection is a shared end point.
    /// </summary>
    public static IReadOnlyList<(Vector2L Start, Vector2L End)> SplitAtJunctions(Schematic sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        var cuts = new HashSet<Vector2L>(sheet.Junctions.Select(j => j.Position));
        foreach (var wire in sheet.Wires)
        {
            cuts.Add(wire.Start);
            cuts.Add(wire.End);
        }
        var segments = new List<(Vector2L, Vector2L)>();
        foreach (var wire in sheet.Wires.Where(w => w.Start != w.End))
        {
            var inner = cuts.Where(p => p != wire.Start && p != wire.End && OnSegment(p, wire.Start, wire.End))
                .OrderBy(p => Math.Abs(p.X - wire.Start.X) + Math.Abs(p.Y - wire.Start.Y))
                .ToList();
            var from = wire.Start;
            foreach (var point in inner)
            {
                segments.Add((from, point));
                from = point;
            }
            segments.Add((from, wire.End));
        }
        return segments;
    }

    /// <summary>A graph whose nodes are the segments' end points and whose edges are the segments.</summary>
    public static WirePathGraph Build(IEnumerable<(Vector2L Start, Vector2L End)> segments)
    {
        ArgumentNullException.ThrowIfNull(segments);
        var adjacent = new Dictionary<Vector2L, List<Vector2L>>();
        foreach (var (start, end) in segments)
        {
            if (start == end) continue;
            Link(adjacent, start, end);
            Link(adjacent, end, start);
        }
        return new WirePathGraph(adjacent);
    }

    /// <summary>
    /// The shortest drawn path (by wire length) from <paramref name="from"/> to
    /// <paramref name="to"/> as its points in order, both ends included; a single point when both
    /// are the same wire end; null when no wire reaches both.
    /// </summary>
    public List<Vector2L>? FindPath(Vector2L from, Vector2L to)
    {
        if (!_adjacent.ContainsKey(from) || !_adjacent.ContainsKey(to)) return null;
        var distance = new Dictionary<Vector2L, long> { [from] = 0 };
        var previous = new Dictionary<Vector2L, Vector2L>();
        var queue = new PriorityQueue<Vector2L, long>();
        queue.Enqueue(from, 0);
        while (queue.TryDequeue(out var node, out var reached))
        {
            if (reached > distance[node]) continue;
            if (node == to) break;
            foreach (var next in _adjacent[node])
            {
                var length = reached + Math.Abs(next.X - node.X) + Math.Abs(next.Y - node.Y);
                if (distance.TryGetValue(next, out var known) && known <= length) continue;
                distance[next] = length;
                previous[next] = node;
                queue.Enqueue(next, length);
            }
        }
        if (!distance.ContainsKey(to)) return null;
        var path = new List<Vector2L> { to };
        for (var node = to; node != from; node = previous[node]) path.Add(previous[node]);
        path.Reverse();
        return path;
    }

    /// <summary>The points of a path where it changes direction.</summary>
    public static int Corners(IReadOnlyList<Vector2L> path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var corners = 0;
        for (var i = 1; i < path.Count - 1; i++)
        {
            var inbound = Direction(path[i] - path[i - 1]);
            var outbound = Direction(path[i + 1] - path[i]);
            if (inbound != outbound) corners++;
        }
        return corners;
    }

    private static void Link(Dictionary<Vector2L, List<Vector2L>> adjacent, Vector2L from, Vector2L to)
    {
        if (!adjacent.TryGetValue(from, out var list)) adjacent[from] = list = [];
        if (!list.Contains(to)) list.Add(to);
    }

    private static Vector2L Direction(Vector2L v) => new(Math.Sign(v.X), Math.Sign(v.Y));

    private static bool OnSegment(Vector2L p, Vector2L a, Vector2L b)
    {
        var cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
        return cross == 0
            && p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
            && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
    }
}
