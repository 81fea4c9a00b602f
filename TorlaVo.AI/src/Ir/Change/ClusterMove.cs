using System.Collections.Generic;
using System.Runtime.InteropServices;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>
/// Connectivity-preserving expansion of one schematic item into a cluster. Determination order
/// is fixed by the AI-assisted-editing design: the symbol anchor; symbol pins; wires incident
/// to those pins; wire far ends and connection markers (labels, no_connects, power symbols,
/// junctions); then wires incident to those far ends. Cluster expansion never crosses a sheet
/// boundary — that is the one place the constructive proof stops.
/// </summary>
internal static class ClusterMove
{
    /// <summary>Proves and moves the symbol's whole connectivity cluster; null when undecidable.</summary>
    internal static ChangePatch? Plan(
        Schematic sheet,
        string occurrencePath,
        SchSymbol symbol,
        Vector2L delta,
        IReadOnlySet<Guid> movable)
    {
        return PlanGroup(sheet, occurrencePath, new[] { symbol }, delta, movable);
    }

    internal static ChangePatch? PlanGroup(
        Schematic sheet,
        string occurrencePath,
        IReadOnlyList<SchSymbol> symbols,
        Vector2L delta,
        IReadOnlySet<Guid> movable)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(symbols);
        ArgumentNullException.ThrowIfNull(movable);
        // Only a move along exactly one axis is planned; a zero or diagonal delta, an empty group,
        // or any symbol not in the movable set yields null.
        if (delta.X != 0 == (delta.Y != 0) || symbols.Count == 0 || !symbols.All(s => movable.Contains(s.Id))) return null;
        var pins = symbols.SelectMany(s => DocumentPinGeometry.Pins(sheet, s).Select(p => p.World)).ToHashSet();
        // Pin wires that run along the move axis are left out, since they are stretched in place
        // rather than dragging their far ends along.
        var farEnds = sheet.Wires.Where(w => (pins.Contains(w.Start) || pins.Contains(w.End)) && !IsAlong(w, delta))
            .Select(w => pins.Contains(w.Start) ? w.End : w.Start).Where(p => !pins.Contains(p)).ToHashSet();
        var moved = new HashSet<Vector2L>(pins);
        moved.UnionWith(farEnds);
        var operations = new List<ChangeOperation>();
        var touched = new HashSet<Guid>();
        // Labels and no-connects are picked up where they sit exactly on a moved pin or far end,
        // power symbols only on a moved pin, and junctions only at far ends.
        var cluster = symbols.Cast<SchematicItem>()
            .Concat(sheet.Labels.Where(l => moved.Contains(l.Position)))
            .Concat(sheet.NoConnects.Where(n => moved.Contains(n.Position)))
            .Concat(sheet.Symbols.Where(s => s.LibId.StartsWith("power:", StringComparison.Ordinal) &&
                DocumentPinGeometry.Pins(sheet, s).Any(p => pins.Contains(p.World))))
            .Concat(sheet.Junctions.Where(j => farEnds.Contains(j.Position))).Where(item => touched.Add(item.Id)).ToList();
        // The whole cluster must be movable; a single blocked item makes the plan undecidable.
        if (!cluster.TrueForAll(item => movable.Contains(item.Id))) return null;
        operations.AddRange(cluster.Select(item => (ChangeOperation)new MoveItemOp(item.Id, delta)));
        var others = new HashSet<Vector2L>(sheet.Symbols.Where(s => !symbols.Contains(s))
            .SelectMany(s => DocumentPinGeometry.Pins(sheet, s).Select(p => p.World)));
        // Junctions at far ends travel with the cluster, so only the rest count as obstacles.
        others.UnionWith(sheet.Junctions.Where(j => !farEnds.Contains(j.Position)).Select(j => j.Position));
        // Collision: a far end already sits on, or would move onto, unrelated geometry.
        if (farEnds.Any(p => others.Contains(p) || others.Contains(p + delta))) return null;
        // The list is materialized first because Replace queues operations while this loop is
        // running.
        foreach (var wire in sheet.Wires.Where(w => moved.Contains(w.Start) || moved.Contains(w.End)).ToList())
        {
            // A wire met twice, or not movable, aborts the plan rather than risk moving it twice.
            if (!movable.Contains(wire.Id) || !touched.Add(wire.Id)) return null;
            var startMoved = moved.Contains(wire.Start);
            var endMoved = moved.Contains(wire.End);
            // A wire with both ends moving is translated whole, which keeps its orientation.
            if (startMoved && endMoved) { operations.Add(new MoveItemOp(wire.Id, delta)); continue; }
            var fixedPoint = startMoved ? wire.End : wire.Start;
            var movedPoint = startMoved ? wire.Start : wire.End;
            var target = movedPoint + delta;
            // Stretch only: still along its original axis, not across the fixed endpoint,
            // and not reversed past zero length.
            if (!IsAlong(wire, delta) || target == fixedPoint ||
                Math.Sign(target.X - fixedPoint.X + (target.Y - fixedPoint.Y)) !=
                Math.Sign(movedPoint.X - fixedPoint.X + (movedPoint.Y - fixedPoint.Y))) return null;
            // The stretched wire keeps the fixed end at the new End position, so its direction may
            // differ from the original.
            Replace(wire, target, fixedPoint, occurrencePath, operations);
        }
        return new ChangePatch(ImmutableCollectionsMarshal.AsImmutableArray(operations.ToArray()));
    }

    /// <summary>The symbol's cluster item ids without planning — used to name blockers.</summary>
    internal static IEnumerable<Guid> ClusterItems(Schematic sheet, SchSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(symbol);
        // Unlike the planner, this walk does no axis or collision checks and follows every pin
        // wire, so it can list more items than a plan would move.
        var ids = new HashSet<Guid> { symbol.Id };
        foreach (var pin in DocumentPinGeometry.Pins(sheet, symbol).Select(p => p.World))
        {
            ids.UnionWith(sheet.Labels.Where(l => l.Position == pin).Select(l => l.Id));
            ids.UnionWith(sheet.NoConnects.Where(n => n.Position == pin).Select(n => n.Id));
            ids.UnionWith(sheet.Symbols.Where(s => s.LibId.StartsWith("power:", StringComparison.Ordinal) &&
                DocumentPinGeometry.Pins(sheet, s).Any(p => p.World == pin)).Select(s => s.Id));
            foreach (var wire in sheet.Wires.Where(w => w.Start == pin || w.End == pin))
            {
                ids.Add(wire.Id);
                var far = wire.Start == pin ? wire.End : wire.Start;
                ids.UnionWith(sheet.Junctions.Where(j => j.Position == far).Select(j => j.Id));
                ids.UnionWith(sheet.Labels.Where(l => l.Position == far).Select(l => l.Id));
                ids.UnionWith(sheet.NoConnects.Where(n => n.Position == far).Select(n => n.Id));
                ids.UnionWith(sheet.Wires.Where(w => w.Start == far || w.End == far).Select(w => w.Id));
            }
        }
        return ids;
    }

    /// <summary>True when the wire lies along the translation axis (same orientation).</summary>
    private static bool IsAlong(SchWire wire, Vector2L delta) =>
        delta.X == 0 ? wire.Start.X == wire.End.X : wire.Start.Y == wire.End.Y;

    /// <summary>Replaces the wire with a stretched copy under a fresh identity.</summary>
    private static void Replace(SchWire wire, Vector2L start, Vector2L end, string occurrencePath, List<ChangeOperation> operations)
    {
        // A new id on the clone keeps the removed wire and its replacement distinct within one
        // patch.
        var stretched = (SchWire)wire.Clone();
        stretched.Id = Guid.NewGuid();
        stretched.Start = start;
        stretched.End = end;
        // Remove is queued before Add, so the patch drops the old wire before inserting its
        // replacement in the same occurrence.
        operations.Add(new RemoveItemOp(wire.Id));
        operations.Add(new AddItemOp(stretched.Id, stretched, occurrencePath));
    }
}
