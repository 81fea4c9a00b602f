/*
 * Connects a net's pins by growing a tree from the first pin, routing each remaining pin back to
 * the nearest part of the tree with an A* search over (cell, incoming direction) states. Each
 * found path is recomputed for cost, crossings and bends, merged into straight segments, and
 * committed to the shared wire cost field before the next pin is routed, so later paths see
 * earlier wires. Pins that cannot be reached within the search cap are reported as cuts instead of
 * failing the whole net.
 */
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout.CostShaped;

/// <summary>
/// Rips up and reroutes one net with a small grid search (states are cell × incoming
/// direction so bends are chargeable, and endpoint pads are walkable goals).
/// </summary>
public sealed class CostShapedNetRouter
{
    private readonly WireCostField _field;
    private readonly WireCostTerms _terms;

    public CostShapedNetRouter(WireCostField field, WireCostTerms terms)
    {
        _field = field ?? throw new ArgumentNullException(nameof(field));
        _terms = terms ?? throw new ArgumentNullException(nameof(terms));
    }

    public NetRoute Route(string net, IReadOnlyList<Vector2L> pins)
    {
        ArgumentNullException.ThrowIfNull(net);
        ArgumentNullException.ThrowIfNull(pins);
        var wires = new List<PlannedWire>();
        var cuts = new List<Vector2L>();
        var cropped = new List<Vector2L>();
        int cost = 0, crossings = 0, bends = 0;
        // steiner: grow a tree from pin 0, bolting the nearest unconnected pin onto wherever
        // it already touches. States are (cell, arrival direction) so a bend is chargeable;
        // endpoint goals are any cell already in the tree.
        if (pins.Count == 0)
        {
            return new NetRoute(net, wires, cropped, cuts, 0, 0, 0);
        }
        var tree = new HashSet<GridCell> { GridCell.Of(pins[0]) };
        // Pins sharing a grid cell collapse to one entry, and any that fall on pin 0's cell are
        // skipped in the loop.
        var unconnected = pins.Skip(1).Select(GridCell.Of).Distinct().ToList();
        while (unconnected.Count > 0)
        {
            // Picks the pin closest to any tree cell by Manhattan distance; ties go to the smaller
            // X, then the smaller Y, so routing order is deterministic.
            var goal = unconnected.OrderBy(p => tree.Min(t => t.Manhattan(p)))
                .ThenBy(p => p.X).ThenBy(p => p.Y).First();
            unconnected.Remove(goal);
            if (tree.Contains(goal))
            {
                continue;
            }
            // The search runs from the pin toward the tree, so the path's last cell is where it
            // joins the tree.
            var path = Search(net, goal, tree, out int c, out int x, out int b);
            if (path is null)
            {
                cuts.Add(goal.World);
                continue;
            }
            cost += c; crossings += x; bends += b;
            var end = path[^1].Cell;
            // A join that lands inside an existing wire of this net, not at its end, is recorded
            // as cropped.
            if (_field.IsWireInterior(end, net))
            {
                cropped.Add(end.World);
            }
            foreach (var (from, to) in Straighten(path.Select(p => p.Cell).ToList()))
            {
                wires.Add(new PlannedWire(from, to, net));
                // Committing each segment before the next pin is searched lets later step costs
                // account for this wire.
                _field.Commit(net, from, to);
            }
            foreach (var (cell, _) in path)
            {
                tree.Add(cell);
            }
        }
        return new NetRoute(net, wires, cropped, cuts, cost, crossings, bends);
    }

    private List<(GridCell Cell, int Incoming)>? Search(string net, GridCell start, HashSet<GridCell> goals,
        out int cost, out int crossings, out int bends)
    {
        // Manhattan distance to the nearest goal, scaled by the per-step cost.
        int H(GridCell n)
        {
            int d = goals.Min(o => o.Manhattan(n));
            return d * _terms.Step;
        }
        cost = crossings = bends = 0;
        // Priority is (estimate, cost so far, X, Y): on equal estimates the lower cost wins, then
        // the smaller coordinates.
        var queue = new PriorityQueue<(GridCell, int), (int, int, int, int)>();
        var dist = new Dictionary<(GridCell, int), int>();
        var prev = new Dictionary<(GridCell, int), (GridCell, int)>();
        // Seeding the start in all four directions means the first move is never charged as a
        // bend.
        for (int i = 0; i < 4; i++)
        {
            dist[(start, i)] = 0;
            queue.Enqueue((start, i), (H(start), 0, start.X, start.Y));
        }
        // Cap the expansion: an unroutable net gains nothing from further futile expansions.
        int expanded = 0;
        while (queue.TryDequeue(out var state, out var key))
        {
            // Entries whose cost no longer matches the best recorded for their state are stale
            // duplicates and are skipped.
            if (key.Item2 != dist[state])
            {
                continue;
            }
            if (goals.Contains(state.Item1) && state.Item1 != start)
            {
                return Reconstruct(prev, state, start, net, goals, out cost, out crossings, out bends);
            }
            if (++expanded > _terms.SearchCap)
            {
                return null;
            }
            for (int d = 0; d < 4; d++)
            {
                var next = state.Item1.Step(d);
                // A negative step cost marks the cell as impassable for this net.
                int step = _field.StepCost(net, next, d, goals);
                if (step < 0)
                {
                    continue;
                }
                int arrived = state.Item2 + step + (d != state.Item2 && state.Item1 != start ? _terms.Bend : 0);
                var ns = (next, d);
                if (!dist.TryGetValue(ns, out int best) || best > arrived)
                {
                    dist[ns] = arrived;
                    prev[ns] = state;
                    queue.Enqueue(ns, (arrived + H(next), arrived, next.X, next.Y));
                }
            }
        }
        return null;
    }

    private List<(GridCell, int)>? Reconstruct(Dictionary<(GridCell, int), (GridCell, int)> prev,
        (GridCell, int) end, GridCell start, string net, HashSet<GridCell> goals,
        out int cost, out int crossings, out int bends)
    {
        var path = new List<(GridCell, int)> { end };
        // Walks back until the predecessor is the start, then adds the start with the first step's
        // direction so the recount below sees no bend there.
        while (prev.TryGetValue(path[^1], out var before) && before.Item1 != start)
        {
            path.Add(before);
        }
        path.Add((start, path[^1].Item2));
        path.Reverse();
        cost = crossings = bends = 0;
        for (int i = 1; i < path.Count; i++)
        {
            int step = _field.StepCost(net, path[i].Item1, path[i].Item2, goals);
            cost += step;
            // A step costing at least a plain step plus a crossing is counted as a crossing,
            // except when it enters a goal cell.
            if (step >= _terms.Step + _terms.Crossing && !goals.Contains(path[i].Item1))
            {
                crossings++;
            }
            if (i > 1 && path[i].Item2 != path[i - 1].Item2)
            {
                bends++;
                cost += _terms.Bend;
            }
        }
        return path;
    }

    /// <summary>
    /// Merges runs of same-orientation steps into single segments: cells (0,0),(1,0),(2,0),(2,1)
    /// give (0,0)→(2,0) and (2,0)→(2,1).
    /// </summary>
    private static IEnumerable<(Vector2L, Vector2L)> Straighten(List<GridCell> cells)
    {
        for (int i = 0; i < cells.Count - 1;)
        {
            int j = i + 1;
            // The orientation comes from the run's first step: same Y means horizontal.
            bool h = cells[j].Y == cells[i].Y;
            while (j + 1 < cells.Count && (cells[j + 1].Y == cells[j].Y) == h)
            {
                j++;
            }
            yield return (cells[i].World, cells[j].World);
            i = j;
        }
    }
}
