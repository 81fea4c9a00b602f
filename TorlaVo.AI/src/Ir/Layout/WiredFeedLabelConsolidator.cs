using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// After the wiring pass has wired connector feeds, a net's labels that now sit on one wire tree
/// say the same thing twice (the header pin's label and the block feed's label, say). Of the
/// labels of one net on one tree only one is kept: the one on an anchor connector pin, else the
/// leftmost. A tree that also touches a pin of another net is left as it is and reported as an
/// abstention, since its labels may be the only sign of the conflict.
/// </summary>
internal static class WiredFeedLabelConsolidator
{
    /// <summary>The labels removed and, per tree left alone, why.</summary>
    internal sealed record Result(IReadOnlyList<PlannedLabel> Removed, IReadOnlyList<string> Abstentions);

    internal static Result Apply(SchematicLayoutPlan plan, IPinGeometry geom)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);

        var trees = new PointForest();
        foreach (var wire in plan.Wires) trees.Union(wire.Start, wire.End);
        // A wire end or junction inside another wire joins it (a T); crossing wires do not.
        var joints = plan.Wires.SelectMany(w => new[] { w.Start, w.End })
            .Concat(plan.Junctions.Select(j => j.Position))
            .Distinct()
            .ToList();
        foreach (var wire in plan.Wires)
            foreach (var point in joints.Where(p => p != wire.Start && p != wire.End && Inside(p, wire.Start, wire.End)))
                trees.Union(point, wire.Start);

        var pins = plan.Symbols.SelectMany(s => s.Part.PinNets.Select(kv => (
                At: geom.PinPosition(s.Part, kv.Key, s.Position, s.Orientation, s.Mirror),
                Net: kv.Value,
                Anchor: s.Part.IsAnchorConnector)))
            .ToList();
        var netsByTree = new Dictionary<Vector2L, HashSet<string>>();
        foreach (var pin in pins.Where(p => trees.Contains(p.At) && !string.IsNullOrWhiteSpace(p.Net)))
        {
            var root = trees.Find(pin.At);
            if (!netsByTree.TryGetValue(root, out var nets)) netsByTree[root] = nets = new(StringComparer.Ordinal);
            nets.Add(pin.Net);
        }
        var anchorPins = pins.Where(p => p.Anchor).Select(p => p.At).ToHashSet();

        var removed = new List<PlannedLabel>();
        var abstentions = new List<string>();
        var groups = plan.Labels
            .Where(l => trees.Contains(l.Position))
            .GroupBy(l => (l.Net, Tree: trees.Find(l.Position)))
            .Where(g => g.Count() > 1);
        foreach (var group in groups)
        {
            var foreign = netsByTree.TryGetValue(group.Key.Tree, out var treeNets)
                ? treeNets.Where(n => !n.Equals(group.Key.Net, StringComparison.Ordinal)).Order(StringComparer.Ordinal).ToList()
                : [];
            if (foreign.Count > 0)
            {
                abstentions.Add($"net '{group.Key.Net}': its wire tree also reaches pins of {string.Join(", ", foreign)}");
                continue;
            }
            var keep = group
                .OrderBy(l => anchorPins.Contains(l.Position) ? 0 : 1)
                .ThenBy(l => l.Position.X)
                .ThenBy(l => l.Position.Y)
                .First();
            // A label that alone ends a wire stays: removing it would leave that wire end dangling.
            removed.AddRange(group.Where(l => !ReferenceEquals(l, keep) && !EndsWireAlone(plan, pins.Select(p => p.At), l.Position)));
        }
        foreach (var label in removed) plan.Labels.Remove(label);
        return new Result(removed, abstentions);
    }

    private static bool EndsWireAlone(SchematicLayoutPlan plan, IEnumerable<Vector2L> pins, Vector2L at) =>
        plan.Wires.Count(w => w.Start == at || w.End == at) == 1
        && !pins.Contains(at)
        && !plan.Junctions.Any(j => j.Position == at)
        && !plan.Wires.Any(w => w.Start != at && w.End != at && Inside(at, w.Start, w.End));

    /// <summary>Strictly inside an axis-aligned or diagonal segment (not at either end).</summary>
    private static bool Inside(Vector2L p, Vector2L a, Vector2L b) =>
        (b.X - a.X) * (p.Y - a.Y) == (b.Y - a.Y) * (p.X - a.X)
        && p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
        && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);

    /// <summary>Union-find over wire points.</summary>
    private sealed class PointForest
    {
        private readonly Dictionary<Vector2L, Vector2L> _parent = new();

        internal bool Contains(Vector2L p) => _parent.ContainsKey(p);

        internal Vector2L Find(Vector2L p)
        {
            if (!_parent.TryGetValue(p, out var parent))
            {
                _parent[p] = p;
                return p;
            }
            if (parent == p) return p;
            var root = Find(parent);
            _parent[p] = root;
            return root;
        }

        internal void Union(Vector2L a, Vector2L b)
        {
            var ra = Find(a);
            var rb = Find(b);
            if (ra != rb) _parent[ra] = rb;
        }
    }
}
