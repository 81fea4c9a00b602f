using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Editing;

/// <summary>
/// Junction dots after a schematic edit: a point needs a dot when three or more connections meet
/// there on a wire (a wire end, a pin or a bus end counts once, a wire or bus running through counts
/// twice). <see cref="Wrap"/> runs an edit, then adds the dots it made necessary and removes the
/// ones it made redundant; undo restores both before undoing the edit.
/// </summary>
public static class JunctionSweep
{
    /// <summary>The world positions of every symbol pin of the sheet (a position repeats per pin on it).</summary>
    public static IReadOnlyList<Vector2L> PinEnds(Schematic schematic)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        SchematicGeometry geometry = SchematicGeometry.Build(schematic);
        return [.. schematic.Symbols.SelectMany(symbol => geometry.Pins(symbol)).Select(pin => pin.World)];
    }

    /// <summary>True when three or more connections meet at <paramref name="point"/> and at least one of them is a wire.</summary>
    public static bool NeedsDot(
        IReadOnlyList<(Vector2L Start, Vector2L End)> wires,
        IReadOnlyList<(Vector2L Start, Vector2L End)> buses,
        IReadOnlyList<Vector2L> pinEnds,
        Vector2L point)
    {
        int wireCount = Count(wires, point);
        return wireCount > 0 && wireCount + Count(buses, point) + pinEnds.Count(end => end == point) >= 3;
    }

    /// <summary>The edit followed by the junction sweep of the sheet, undone in reverse.</summary>
    public static IEditCommand Wrap(Schematic schematic, IEditCommand edit)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(edit);
        return new SweepCommand(schematic, edit);
    }

    private static int Count(IReadOnlyList<(Vector2L Start, Vector2L End)> segments, Vector2L point)
    {
        int count = 0;
        foreach ((Vector2L start, Vector2L end) in segments)
        {
            if (start == end)
            {
                continue;
            }

            if (point == start || point == end)
            {
                count++;
            }
            else if (OnSegment(point, start, end))
            {
                count += 2;
            }
        }

        return count;
    }

    private static bool OnSegment(Vector2L p, Vector2L a, Vector2L b)
    {
        long cross = ((b.X - a.X) * (p.Y - a.Y)) - ((b.Y - a.Y) * (p.X - a.X));
        return cross == 0
            && p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
            && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
    }

    private sealed class SweepCommand(Schematic schematic, IEditCommand edit) : IEditCommand
    {
        private readonly List<SchJunction> _added = [];
        private readonly List<SchJunction> _removed = [];

        public string Description => edit.Description;

        public void Execute()
        {
            edit.Execute();
            _added.Clear();
            _removed.Clear();
            List<(Vector2L, Vector2L)> wires = [.. schematic.Wires.Select(w => (w.Start, w.End))];
            List<(Vector2L, Vector2L)> buses = [.. schematic.Buses.Select(b => (b.Start, b.End))];
            IReadOnlyList<Vector2L> pins = PinEnds(schematic);
            foreach (SchJunction junction in schematic.Junctions.ToList())
            {
                if (!NeedsDot(wires, buses, pins, junction.Position))
                {
                    schematic.Junctions.Remove(junction);
                    _removed.Add(junction);
                }
            }

            HashSet<Vector2L> dotted = [.. schematic.Junctions.Select(j => j.Position)];
            IEnumerable<Vector2L> candidates = schematic.Wires.SelectMany(w => new[] { w.Start, w.End }).Distinct();
            foreach (Vector2L point in candidates.Where(point => !dotted.Contains(point) && NeedsDot(wires, buses, pins, point)).ToList())
            {
                SchJunction junction = new()
                {
                    Id = DeterministicIds.FromName($"junction-sweep|{point.X}|{point.Y}"),
                    Position = point,
                    HasExplicitUuid = true,
                };
                schematic.Junctions.Add(junction);
                _added.Add(junction);
                dotted.Add(point);
            }
        }

        public void Undo()
        {
            foreach (SchJunction junction in _added)
            {
                schematic.Junctions.Remove(junction);
            }

            schematic.Junctions.AddRange(_removed);
            edit.Undo();
        }
    }
}
