/*
 * Computes removal patches for schematic items instead of editing the sheet. Detach deletes the
 * chosen symbols and the no-connect markers on their pins. It then rebuilds a SheetView snapshot
 * of what remains and removes wires left with a loose end, labels off every wire and pin,
 * unconnected power symbols and junctions with fewer than three wire ends, repeating until a pass
 * removes nothing. StripStub walks the unbranched wire chain leaving one pin and removes it
 * together with its labels.
 */
using System.Runtime.InteropServices;
using TorlaVo.AI.Ir.Change;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Removes whole document items, keeping the rest consistent: a wire cut loose from
/// its pins and wires leaves the document, as does a label or junction that no longer
/// sits on anything.
/// </summary>
public static class DocumentDetach
{
    /// <summary>
    /// Snapshot of one sheet with the removed items left out; it must be rebuilt after removals to
    /// see them.
    /// </summary>
    private sealed class SheetView
    {
        private readonly List<SchWire> _wires;
        /// <summary>
        /// Counts pins per world point, so a point shared by two pins holds 2.
        /// </summary>
        private readonly Dictionary<Vector2L, int> _pins = new();

        /// <summary>
        /// Points where a label or no-connect sits; these anchor a wire end just as a pin does.
        /// </summary>
        private readonly HashSet<Vector2L> _names = new();

        public SheetView(Schematic sheet, HashSet<SchematicItem> removed)
        {
            _wires = sheet.Wires.Where(w => !removed.Contains(w)).ToList();

            foreach (var symbol in sheet.Symbols.Where(s => !removed.Contains(s)))
                foreach (var pin in DocumentPinGeometry.Pins(sheet, symbol).Select(p => p.World))
                    _pins[pin] = _pins.GetValueOrDefault(pin) + 1;
            foreach (
                var pin in sheet
                    .Sheets.Where(s => !removed.Contains(s))
                    .SelectMany(s => s.Pins)
                    .Select(p => p.Position)
            )
                _pins[pin] = _pins.GetValueOrDefault(pin) + 1;

            _names.UnionWith(
                sheet.Labels.Where(l => !removed.Contains(l)).Select(l => l.Position)
            );
            _names.UnionWith(
                sheet
                    .GlobalLabels.Where(l => !removed.Contains(l))
                    .Select(l => l.Position)
            );
            _names.UnionWith(
                sheet
                    .HierarchicalLabels.Where(l => !removed.Contains(l))
                    .Select(l => l.Position)
            );
            _names.UnionWith(
                sheet.NoConnects.Where(n => !removed.Contains(n)).Select(n => n.Position)
            );
        }

        /// <summary>
        /// The wire's own segment is skipped, so a wire never anchors its own end.
        /// </summary>
        public bool Anchored(Vector2L point, SchWire self)
        {
            if (_pins.ContainsKey(point))
                return true;
            if (_names.Contains(point))
                return true;
            return _wires.Any(w =>
                !ReferenceEquals(w, self) && DocumentPlanProjection.OnSegment(point, w.Start, w.End)
            );
        }

        /// <summary>
        /// ownPins discounts pins of the item being tested: a power symbol's lone pin gives a count
        /// of 1, which is not above 1, so it counts as unconnected until a second pin or a wire
        /// reaches it.
        /// </summary>
        public bool OnWireOrPin(Vector2L point, int ownPins = 0)
        {
            if (_wires.Any(w => DocumentPlanProjection.OnSegment(point, w.Start, w.End)))
                return true;
            return _pins.GetValueOrDefault(point) > ownPins;
        }

        public int PinsAt(Vector2L point) => _pins.GetValueOrDefault(point);

        /// <summary>
        /// Counts how many wire ends meet at a point, as a junction test.
        /// </summary>
        public int WireEndsAt(Vector2L point) => _wires.Sum(w => EndsAt(w, point));

        private static int EndsAt(SchWire wire, Vector2L point)
        {
            if (wire.Start == point || wire.End == point)
                return 1;
            // A wire passing through the point counts as two ends; for example, one wire through
            // plus one ending there gives 3, a T-joint.
            return DocumentPlanProjection.OnSegment(point, wire.Start, wire.End) ? 2 : 0;
        }
    }

    public static ChangePatch Detach(Schematic sheet, IEnumerable<Guid> symbolIds)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(symbolIds);

        var targets = symbolIds.ToHashSet();
        if (targets.Count == 0)
            return ChangePatch.Empty;

        // Reference equality, so items are matched by identity and not by value.
        var removed = new HashSet<SchematicItem>(ReferenceEqualityComparer.Instance);
        foreach (var symbol in sheet.Symbols.Where(s => targets.Contains(s.Id)))
        {
            removed.Add(symbol);
            var pinPoints = new HashSet<Vector2L>(
                DocumentPinGeometry.Pins(sheet, symbol).Select(p => p.World)
            );
            // No-connect markers on a deleted symbol's pins would be left marking nothing, so they
            // go with it.
            foreach (var nc in sheet.NoConnects.Where(n => pinPoints.Contains(n.Position)))
                removed.Add(nc);
        }

        // Each removal can free further items, such as a wire whose end was held only by a removed
        // wire, so passes repeat until none adds anything; removed only grows, so the loop ends.
        var changed = true;
        while (changed)
        {
            changed = false;
            var view = new SheetView(sheet, removed);

            foreach (
                var wire in sheet
                    .Wires.Where(w =>
                        !removed.Contains(w) && (!view.Anchored(w.Start, w) || !view.Anchored(w.End, w))
                    )
                    .ToList()
            )
                changed |= removed.Add(wire);

            // Rebuilt so labels, power symbols and junctions see the wires removed in this pass;
            // later removals in the pass are seen on the next one.
            view = new SheetView(sheet, removed);
            foreach (
                var label in sheet.Labels.Where(l =>
                    !removed.Contains(l) && !view.OnWireOrPin(l.Position)
                )
            )
                changed |= removed.Add(label);

            // Only power symbols are dropped, and only when none of their pins touches a wire or
            // another pin.
            foreach (
                var symbol in sheet
                    .Symbols.Where(s =>
                        !removed.Contains(s)
                        && DocumentPlanProjection.IsPowerSymbol(sheet, s)
                        && DocumentPinGeometry.Pins(sheet, s).All(p => !view.OnWireOrPin(p.World, 1))
                    )
                    .ToList()
            )
                changed |= removed.Add(symbol);

            // Two wire ends meeting, or a lone wire through a point, no longer need a junction.
            foreach (
                var junction in sheet.Junctions.Where(j =>
                    !removed.Contains(j) && view.WireEndsAt(j.Position) < 3
                )
            )
                changed |= removed.Add(junction);
        }

        return new ChangePatch(
            [
                .. removed.Select(item => (ChangeOperation)new RemoveItemOp(item.Id)),
            ]
        );
    }

    /// <summary>
    /// Removes a wire and any label dangling from it when that is all the wire
    /// does.
    /// </summary>
    public static ChangePatch StripStub(Schematic sheet, Vector2L pin)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        // Nothing is excluded, so the start pin itself is counted in PinsAt.
        var view = new SheetView(sheet, new HashSet<SchematicItem>(ReferenceEqualityComparer.Instance));
        var wires = new List<SchWire>();
        var labels = new List<SchLabel>();
        var visited = new HashSet<Vector2L> { pin };
        var queue = new Queue<Vector2L>([pin]);

        while (queue.Count > 0)
        {
            var at = queue.Dequeue();
            // Wires already taken are skipped, so the wire just walked in on is not counted again.
            var attached = sheet
                .Wires.Where(w => !wires.Contains(w) && (w.Start == at || w.End == at))
                .ToList();
            // Stops with no change on a T-joint, a junction, another pin, or a branch of more than
            // one new wire, since the chain then connects to more than a label.
            if (
                sheet.Wires.Any(w =>
                    DocumentPlanProjection.OnSegment(at, w.Start, w.End) && w.Start != at && w.End != at
                )
                || sheet.Junctions.Any(j => j.Position == at)
                || (at != pin && view.PinsAt(at) > 0)
                || attached.Count > 1
            )
                return ChangePatch.Empty;

            // Labels are gathered at every point of the chain, the start pin included.
            labels.AddRange(sheet.Labels.Where(l => l.Position == at && !labels.Contains(l)));
            foreach (var wire in attached)
            {
                wires.Add(wire);
                var next = wire.Start == at ? wire.End : wire.Start;
                if (visited.Add(next))
                    queue.Enqueue(next);
            }
        }

        // A chain with no wires, or no label to dangle, is left untouched.
        if (wires.Count == 0 || labels.Count == 0)
            return ChangePatch.Empty;

        var operations = new List<ChangeOperation>();
        operations.AddRange(wires.Select(w => (ChangeOperation)new RemoveItemOp(w.Id)));
        operations.AddRange(labels.Select(l => (ChangeOperation)new RemoveItemOp(l.Id)));
        return new ChangePatch([.. operations]);
    }

    /// <summary>
    /// Uses a full snapshot with nothing removed, so every pin, label and other wire counts.
    /// </summary>
    public static bool IsAnchored(Schematic sheet, Vector2L point, SchWire wire)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        var view = new SheetView(sheet, new HashSet<SchematicItem>(ReferenceEqualityComparer.Instance));
        return view.Anchored(point, wire);
    }
}
