/*
 * Moves a block's support parts next to a chosen pin of the block's owner part, then draws the
 * template's internal wires, all on a scratch layout plan. TryApply picks the owner, checks that
 * every template reference resolves, places each support and then realizes each internal wire,
 * stopping at the first failure. Moving a support detaches the wires, power symbols and labels at
 * its old pins and prunes stubs and junctions left dangling. It then reconnects the support's
 * other pins and records feed points. Both scratch and retainedFeeds are changed in place, so
 * moves made before a later failure remain.
 */
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Intent;

internal static class BlockTemplateRealizer
{
    /// <summary>
    /// Used as the clearance between the owner pin and the moved support's box, and as the
    /// inflation of the new box when checking overlap with other symbols.
    /// </summary>
    private const long PlacementGapIu = 12700L;
    /// <summary>
    /// Items within this distance of an old pin count as touching it; DetachAt squares it (100 *
    /// 100 = 10000) to compare against squared distances.
    /// </summary>
    private const long TouchToleranceIu = 100L;

    internal static readonly AsyncLocal<Action<string>?> RealizeObserverForTests = new();

    /// <summary>
    /// The owner is the part with the most PinNets entries, with ties broken by the lowest ordinal
    /// RefDes: with U2 and U1 both at 8 nets, U1 wins. First throws on an empty list.
    /// </summary>
    internal static DesignPart OwnerPart(IReadOnlyList<DesignPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        return parts.OrderByDescending(p => p.PinNets.Count).ThenBy(p => p.RefDes, StringComparer.Ordinal).First();
    }

    internal static bool TryApply(SchematicLayoutPlan scratch, IReadOnlyList<DesignPart> blockParts,
        BlockLayoutTemplate template, IPinGeometry geom, List<FeedPoint> retainedFeeds)
    {
        ArgumentNullException.ThrowIfNull(scratch);
        ArgumentNullException.ThrowIfNull(blockParts);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(retainedFeeds);

        var blockRefs = new HashSet<string>(blockParts.Select(p => p.RefDes), StringComparer.Ordinal);
        var owner = OwnerPart(blockParts);
        // This validation runs before anything in scratch is touched, so an unresolved template
        // returns false with scratch unchanged.
        if (!ReferencesResolve(template, blockRefs, owner, blockParts, scratch))
        {
            return false;
        }

        // Pins named by template wires are skipped when a moved support is reconnected, because
        // TryRealizeWire wires them afterwards.
        var wiredPins = new HashSet<(string Ref, string Pin)>(
            template.InternalWires.SelectMany(w => new (string, string)[] { (w.FromRef, w.FromPin), (w.ToRef, w.ToPin) }));
        // Supports are placed before wires are routed so that wires use the final pin positions;
        // All short-circuits, so later placements and all wires are skipped after a failure.
        return template.SupportPlacements.All(placement =>
                   TryPlaceSupport(scratch, owner, placement, geom, wiredPins, retainedFeeds))
               && template.InternalWires.All(wire => TryRealizeWire(scratch, wire, geom, retainedFeeds));
    }

    /// <summary>
    /// Every later lookup by RefDes and pin relies on these checks, so the index and dictionary
    /// accesses in the placement and wiring steps do not miss.
    /// </summary>
    private static bool ReferencesResolve(BlockLayoutTemplate template, HashSet<string> blockRefs,
        DesignPart owner, IReadOnlyList<DesignPart> blockParts, SchematicLayoutPlan scratch)
    {
        // ToDictionary throws if blockParts holds two parts with the same RefDes.
        var byRef = blockParts.ToDictionary(p => p.RefDes, StringComparer.Ordinal);
        var placedRefs = new HashSet<string>(scratch.Symbols.Select(s => s.Part.RefDes), StringComparer.Ordinal);
        // Each support must name a placed block part other than the owner, the owner must itself
        // be placed, and OwnerPin must be one of the owner's pins.
        var supports = template.SupportPlacements.All(p =>
            p.SupportRef is not null && p.OwnerPin is not null && p.Side is not null &&
            blockRefs.Contains(p.SupportRef) && placedRefs.Contains(p.SupportRef) &&
            !p.SupportRef.Equals(owner.RefDes, StringComparison.Ordinal) && placedRefs.Contains(owner.RefDes) &&
            owner.PinNets.ContainsKey(p.OwnerPin));
        // Each wire must join two placed block pins on the same net and must not run from a pin to
        // itself; the byRef lookups are reached only after blockRefs has confirmed both refs.
        var wires = template.InternalWires.All(w => w.FromRef is not null && w.FromPin is not null
            && w.ToRef is not null && w.ToPin is not null
            && blockRefs.Contains(w.FromRef) && blockRefs.Contains(w.ToRef)
            && placedRefs.Contains(w.FromRef) && placedRefs.Contains(w.ToRef)
            && byRef[w.FromRef].PinNets.TryGetValue(w.FromPin, out var fn)
            && byRef[w.ToRef].PinNets.TryGetValue(w.ToPin, out var tn)
            && fn.Equals(tn, StringComparison.Ordinal)
            && (!w.FromRef.Equals(w.ToRef, StringComparison.Ordinal) || !w.FromPin.Equals(w.ToPin, StringComparison.Ordinal)));
        return supports && wires;
    }

    private static bool TryPlaceSupport(SchematicLayoutPlan scratch, DesignPart owner,
        SupportPlacement placement, IPinGeometry geom, HashSet<(string Ref, string Pin)> wiredPins, List<FeedPoint> retainedFeeds)
    {
        var ownerIndex = IndexOfSymbol(scratch, owner.RefDes);
        var supportIndex = IndexOfSymbol(scratch, placement.SupportRef);
        var ownerPlaced = scratch.Symbols[ownerIndex];
        var supportPlaced = scratch.Symbols[supportIndex];
        var ownerPin = geom.PinPosition(ownerPlaced.Part, placement.OwnerPin!, ownerPlaced.Position, ownerPlaced.Orientation, ownerPlaced.Mirror);
        var oldBox = geom.SymbolBox(supportPlaced.Part, supportPlaced.Position, supportPlaced.Orientation, supportPlaced.Mirror);
        // The target is snapped to the layout grid, so delta can be zero even when TargetOrigin
        // differs slightly from the current position.
        var desired = LayoutGrid.Snap(TargetOrigin(supportPlaced.Position, oldBox, ownerPin, placement.Side!));
        var delta = new Vector2L(desired.X - supportPlaced.Position.X, desired.Y - supportPlaced.Position.Y);
        // A support already in place keeps its existing wiring, with no detach or reconnect.
        if (delta.X == 0 && delta.Y == 0)
        {
            return true;
        }

        var newBox = new Box2L(new Vector2L(oldBox.Position.X + delta.X, oldBox.Position.Y + delta.Y), oldBox.Size);
        // The overlap check covers every other symbol, the owner included, and rejects the move
        // before any state changes.
        for (var i = 0; i < scratch.Symbols.Count; i++)
        {
            if (i == supportIndex) continue;
            var other = scratch.Symbols[i];
            var box = geom.SymbolBox(other.Part, other.Position, other.Orientation, other.Mirror);
            if (newBox.Inflate(PlacementGapIu).IntersectsWith(box))
            {
                return false;
            }
        }

        // Old pin positions must be taken before the symbol is replaced, because DetachAt clears
        // whatever touches them.
        var oldPins = PinPositions(supportPlaced, geom);
        DetachAt(scratch, geom, oldPins, out var detachedLabelNets);
        scratch.Symbols[supportIndex] = supportPlaced with { Position = desired };
        var moved = scratch.Symbols[supportIndex];
        // Pins are visited in ordinal name order so that routing, which changes scratch as it
        // goes, gives the same result every time.
        foreach (var (pinName, net) in moved.Part.PinNets.Where(kv => !wiredPins.Contains((moved.Part.RefDes, kv.Key)))
                     .OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var pin = geom.PinPosition(moved.Part, pinName, moved.Position, moved.Orientation, moved.Mirror);
            ReconnectPin(scratch, geom, moved, ownerPlaced, pin, net, retainedFeeds);
        }
        // A net that lost a label in the detach and has no retained feed gets a feed at the moved
        // symbol's lowest-named pin on that net, if it has one.
        foreach (var net in detachedLabelNets.Distinct(StringComparer.Ordinal)
                     .Where(n => !retainedFeeds.Any(f => f.Net.Equals(n, StringComparison.Ordinal))))
        {
            var feed = PinOfNet(moved, net, geom);
            if (feed is not null)
            {
                retainedFeeds.Add(new FeedPoint(net, feed.Value));
            }
        }
        return true;
    }

    /// <summary>
    /// Tries, in order, a wire to the owner's pin on the same net, a power symbol for rail or
    /// ground nets, then up to four nearest same-net targets; the pin is recorded as a feed
    /// whichever way it ends.
    /// </summary>
    private static void ReconnectPin(SchematicLayoutPlan scratch, IPinGeometry geom,
        PlacedSymbol moved, PlacedSymbol ownerPlaced, Vector2L pin, string net, List<FeedPoint> retainedFeeds)
    {
        var ownerPin = PinOfNet(ownerPlaced, net, geom);
        if (ownerPin is not null && LocalClusterWirer.TryWirePair(scratch, geom, net, pin, ownerPin.Value,
                LocalClusterWirer.FeedRouteSearch.FewestCrossings, ownLabelsMove: false))
        {
            retainedFeeds.Add(new FeedPoint(net, pin));
            return;
        }
        if (LayoutNets.IsPositiveRail(net) || LayoutNets.IsGround(net))
        {
            // The power symbol points along the axis from the support's box center toward the pin.
            scratch.PowerSymbols.Add(new PlannedPowerSymbol(net, pin, OutwardDirection(moved, pin, geom), 0));
            return;
        }
        foreach (var target in SameNetTargets(scratch, geom, moved.Part.RefDes, net, pin))
        {
            if (LocalClusterWirer.TryWirePair(scratch, geom, net, pin, target,
                    LocalClusterWirer.FeedRouteSearch.FewestCrossings, ownLabelsMove: false))
            {
                retainedFeeds.Add(new FeedPoint(net, pin));
                return;
            }
        }
        retainedFeeds.Add(new FeedPoint(net, pin));
    }

    private static bool TryRealizeWire(SchematicLayoutPlan scratch, TemplateWire wire, IPinGeometry geom,
        List<FeedPoint> retainedFeeds)
    {
        var fromIndex = IndexOfSymbol(scratch, wire.FromRef);
        var toIndex = IndexOfSymbol(scratch, wire.ToRef);
        var from = scratch.Symbols[fromIndex];
        var to = scratch.Symbols[toIndex];
        var fromPin = geom.PinPosition(from.Part, wire.FromPin, from.Position, from.Orientation, from.Mirror);
        var toPin = geom.PinPosition(to.Part, wire.ToPin, to.Position, to.Orientation, to.Mirror);
        // The net is read from the From pin; ReferencesResolve already required the To pin to be
        // on the same net.
        var net = from.Part.PinNets[wire.FromPin];
        if (!LocalClusterWirer.TryWirePair(scratch, geom, net, fromPin, toPin,
                LocalClusterWirer.FeedRouteSearch.FewestCrossings, ownLabelsMove: false))
        {
            return false;
        }
        retainedFeeds.Add(new FeedPoint(net, fromPin));
        return true;
    }

    /// <summary>
    /// Shifts the origin so the box sits PlacementGapIu beyond the owner pin on the given side and
    /// is centered on it along the other axis. For example, with the pin at (50000, 20000), the box
    /// at (10000, 0) with size (4000, 6000) and origin (12000, 3000), "Left" gives (35300, 20000).
    /// The box's right edge moves to 37300, which is 50000 - 12700. Any side string other than the
    /// three named ones puts the box's top edge the gap past the pin at larger Y.
    /// </summary>
    private static Vector2L TargetOrigin(Vector2L origin, Box2L box, Vector2L ownerPin, string side)
    {
        var boxCenterX = box.Position.X + box.Size.X / 2;
        var boxCenterY = box.Position.Y + box.Size.Y / 2;
        return side switch
        {
            "Left" => new Vector2L(origin.X + ownerPin.X - PlacementGapIu - box.Right, origin.Y + ownerPin.Y - boxCenterY),
            "Right" => new Vector2L(origin.X + ownerPin.X + PlacementGapIu - box.Position.X, origin.Y + ownerPin.Y - boxCenterY),
            "Above" => new Vector2L(origin.X + ownerPin.X - boxCenterX, origin.Y + ownerPin.Y - PlacementGapIu - box.Bottom),
            _ => new Vector2L(origin.X + ownerPin.X - boxCenterX, origin.Y + ownerPin.Y + PlacementGapIu - box.Position.Y),
        };
    }

    private static void DetachAt(SchematicLayoutPlan scratch, IPinGeometry geom, List<Vector2L> oldPins,
        out List<string> detachedLabelNets)
    {
        const long endpointTolerance2 = TouchToleranceIu * TouchToleranceIu;
        bool Near(Vector2L p) => oldPins.Any(pin => pin.SquaredDistanceTo(p) <= endpointTolerance2);
        scratch.Wires.RemoveAll(w => Near(w.Start) || Near(w.End));
        scratch.PowerSymbols.RemoveAll(p => Near(p.At));
        // Label nets are collected before the labels are removed, so the caller can restore feeds
        // for them.
        var detachedLabelNets0 = scratch.Labels.Where(l => Near(l.Position)).Select(l => l.Net).ToList();
        scratch.Labels.RemoveAll(l => Near(l.Position));
        // Pruning runs before junction cleanup so that junctions on wires removed by pruning are
        // dropped as well.
        PruneOrphanedWireStubs(scratch, geom);
        scratch.Junctions.RemoveAll(j => !scratch.Wires.Any(w =>
            j.Position == w.Start || j.Position == w.End
            || ConnectorAnchoredLayoutPlanner.IsOnSegmentInterior(j.Position, w.Start, w.End, TouchToleranceIu)));
        detachedLabelNets = detachedLabelNets0;
    }

    private static void PruneOrphanedWireStubs(SchematicLayoutPlan scratch, IPinGeometry geom)
    {
        var pinAnchors = new HashSet<Vector2L>(scratch.Symbols.SelectMany(s =>
            s.Part.PinNets.Keys.Select(k => geom.PinPosition(s.Part, k, s.Position, s.Orientation, s.Mirror))));
        // An endpoint is supported if it is a pin, is shared by two or more wire ends, holds a
        // power symbol or label, or lies inside another wire's segment within tolerance.
        bool Supported(Vector2L p, Dictionary<Vector2L, int> endpointCounts) =>
            pinAnchors.Contains(p)
                || endpointCounts.GetValueOrDefault(p) >= 2
                || scratch.PowerSymbols.Any(ps => ps.At == p)
                || scratch.Labels.Any(l => l.Position == p)
                || scratch.Wires.Any(w => ConnectorAnchoredLayoutPlanner.IsOnSegmentInterior(p, w.Start, w.End, TouchToleranceIu));

        // The loop repeats until nothing is removed, because dropping one wire can leave a
        // neighbour's endpoint count below two.
        var changed = true;
        while (changed)
        {
            var endpointCounts = new Dictionary<Vector2L, int>();
            foreach (var wire in scratch.Wires)
            {
                endpointCounts[wire.Start] = endpointCounts.GetValueOrDefault(wire.Start) + 1;
                endpointCounts[wire.End] = endpointCounts.GetValueOrDefault(wire.End) + 1;
            }
            changed = scratch.Wires.RemoveAll(w => !Supported(w.Start, endpointCounts) || !Supported(w.End, endpointCounts)) > 0;
        }
    }

    /// <summary>
    /// Returns -1 when no placed symbol has that RefDes.
    /// </summary>
    private static int IndexOfSymbol(SchematicLayoutPlan scratch, string refDes) =>
        scratch.Symbols.FindIndex(s => s.Part.RefDes.Equals(refDes, StringComparison.Ordinal));

    private static List<Vector2L> PinPositions(PlacedSymbol placed, IPinGeometry geom) =>
        placed.Part.PinNets.Keys.OrderBy(k => k, StringComparer.Ordinal)
            .Select(k => geom.PinPosition(placed.Part, k, placed.Position, placed.Orientation, placed.Mirror)).ToList();

    /// <summary>
    /// Picks the lowest ordinal pin name on the net; FirstOrDefault yields null when the symbol has
    /// no such pin, and the method then returns null.
    /// </summary>
    private static Vector2L? PinOfNet(PlacedSymbol placed, string net, IPinGeometry geom)
    {
        var pin = placed.Part.PinNets.Where(kv => kv.Value.Equals(net, StringComparison.Ordinal)).OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key).FirstOrDefault();
        return pin is null ? null : geom.PinPosition(placed.Part, pin, placed.Position, placed.Orientation, placed.Mirror);
    }

    /// <summary>
    /// Candidates are pins of other symbols on the net plus the endpoints of wires already carrying
    /// that net.
    /// </summary>
    private static List<Vector2L> SameNetTargets(SchematicLayoutPlan scratch, IPinGeometry geom, string ownRefDes, string net, Vector2L from)
    {
        var targets = new List<Vector2L>();
        foreach (var placed in scratch.Symbols.Where(s => !s.Part.RefDes.Equals(ownRefDes, StringComparison.Ordinal)))
        {
            targets.AddRange(placed.Part.PinNets.Where(kv => kv.Value.Equals(net, StringComparison.Ordinal)).OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => geom.PinPosition(placed.Part, kv.Key, placed.Position, placed.Orientation, placed.Mirror)));
        }
        targets.AddRange(scratch.Wires.Where(w => net.Equals(w.Net, StringComparison.Ordinal)).SelectMany(w => new[] { w.Start, w.End }));
        // The list is deduplicated and ordered by Manhattan distance from the pin, with ties
        // broken by X and then Y, and at most four are kept. For a pin at (0, 0), the targets
        // (300, 0), (-100, 100) and (0, 200) come out as (-100, 100), (0, 200), (300, 0).
        return targets.Distinct().OrderBy(t => Math.Abs(t.X - from.X) + Math.Abs(t.Y - from.Y)).ThenBy(t => t.X).ThenBy(t => t.Y).Take(4).ToList();
    }

    private static Vector2L OutwardDirection(PlacedSymbol placed, Vector2L pin, IPinGeometry geom)
    {
        var box = geom.SymbolBox(placed.Part, placed.Position, placed.Orientation, placed.Mirror);
        var dx = pin.X - (box.Position.X + box.Size.X / 2);
        var dy = pin.Y - (box.Position.Y + box.Size.Y / 2);
        // The larger axis wins and ties favour horizontal; a zero offset counts as positive. For
        // example, dx = -3000 and dy = 1000 gives (-1, 0).
        return Math.Abs(dx) >= Math.Abs(dy) ? new Vector2L(dx >= 0 ? 1 : -1, 0) : new Vector2L(0, dy >= 0 ? 1 : -1);
    }
}
