using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Bespoke layout for the classic load-switch idiom. An N-MOSFET (or BJT) has its source on
/// GND and its gate driven through a series resistor from a signal. A switched load, such as a
/// resistor or an LED, runs from the rail to the drain. The load, the FET and the gate
/// resistor are placed in a row and wired together, with supply symbols on the rail and GND.
/// </summary>
public static class TransistorDriverLayout
{
    /// <summary>
    /// One schematic grid step. Used to nudge text and the rail symbol off neighbouring geometry.
    /// </summary>
    private const long Grid = 25_400;

    /// <summary>Horizontal gap between the three parts.</summary>
    private const long PartGap = 127_000;

    /// <summary>Length of the power stubs.</summary>
    private const long PowerStubLen = 50_800;

    /// <summary>Rise of the GND run above the FET and the load.</summary>
    private const long GndRise = 76_200;

    /// <summary>Reach of the driver above its row.</summary>
    public const long AboveReach = 254_000;

    /// <summary>Reach of the driver below its row.</summary>
    public const long BelowReach = 203_200;

    /// <summary>
    /// True when <paramref name="block"/> is exactly the driver: one 3-pin FET/BJT with a pin on
    /// GND, one 2-pin resistor on one of its signal nets, and one 2-pin load off a +rail on
    /// another of its signal nets.
    /// </summary>
    public static bool Matches(IReadOnlyList<DesignPart> block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // Matching and building share one classifier, so a block accepted here classifies the same
        // way in Build.
        return TryClassify(block, out _, out _, out _, out _, out _);
    }

    /// <summary>
    /// Places <paramref name="block"/> (a validated <see cref="Matches"/> group) in a left-to-right
    /// row at <paramref name="laneY"/>. The load comes first, then the FET (rotated 180°), then
    /// the gate resistor, aligned with the FET's gate pin. The drain reaches the load's output
    /// pin through a run below the parts and a shared column right of the load. The source
    /// escapes to GND through a run a fixed rise above the row. The rail gets a stub on the same
    /// column. The signal feed is the resistor's free pin. Returns false on mismatch.
    /// </summary>
    public static bool Build(
        SchematicLayoutPlan plan, IPinGeometry geom, IReadOnlyList<DesignPart> block,
        long originX, long laneY, out FeedPoint signalFeed)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(block);
        // The out value must be assigned on every path. On false it carries no usable feed.
        signalFeed = default!;
        // The null checks repeat what a true result already implies, so the compiler's nullability
        // is satisfied.
        if (!TryClassify(block, out DesignPart? fet, out DesignPart? res, out DesignPart? load,
                out string gateNet, out string drainNet) || fet is null || res is null || load is null)
            return false;
        // The load matched only because one of its nets is a positive rail, so First cannot throw
        // here.
        string railNet = load.PinNets.Values.First(LayoutNets.IsPositiveRail);
        // The classifier required a GND pin on the transistor, so First cannot throw here.
        string gndNet = fet.PinNets.Values.First(LayoutNets.IsGround);
        // Pin keys are found by net. If the transistor has two pins on the same net, the first one
        // wins.
        var (gateP, drainP, srcP) = FetPins(fet, gateNet, drainNet, gndNet);
        var (railP, outP) = LoadPins(load, railNet);
        Vector2L a = LayoutGrid.Snap(new Vector2L(originX, laneY));
        // The load is mirrored when its output pin would otherwise face away to the left; its
        // refdes hangs below-left.
        MirrorDirection loadRotation = PinsFaceRight(geom, load, outP, a)
            ? MirrorDirection.None : MirrorDirection.Y;
        Box2L loadBox = geom.SymbolBox(load, a, 0, loadRotation);
        plan.Symbols.Add(new PlacedSymbol(load, a, 0, loadRotation, TextBelowLeft(loadBox, a)));
        Vector2L railPos = geom.PinPosition(load, railP, a, 0, loadRotation);
        Vector2L outPos = geom.PinPosition(load, outP, a, 0, loadRotation);

        Vector2L b = LayoutGrid.Snap(new Vector2L(
            LayoutGrid.SnapCoord(loadBox.Right + PartGap - FetLeftDx(geom, fet, 180)), laneY));
        Box2L fetBox = geom.SymbolBox(fet, b, 180, MirrorDirection.None);
        plan.Symbols.Add(new PlacedSymbol(fet, b, 180, MirrorDirection.None, TextRightOfBox(fetBox, b)));
        Vector2L gateP2 = geom.PinPosition(fet, gateP, b, 180, MirrorDirection.None);
        Vector2L drainP2 = geom.PinPosition(fet, drainP, b, 180, MirrorDirection.None);
        Vector2L srcP2 = geom.PinPosition(fet, srcP, b, 180, MirrorDirection.None);

        var (resGateP, resSigP) = ResPins(res, gateNet);
        long c1x = LayoutGrid.SnapCoord(fetBox.Right + PartGap);
        Vector2L c1s = LayoutGrid.Snap(new Vector2L(c1x, laneY));
        // The resistor is flipped vertically unless its gate-side pin already sits at the bottom,
        // then moved so that pin lines up with the FET's gate pin.
        MirrorDirection resFlip = GatePinAtBottom(geom, res, resGateP, resSigP, c1s)
            ? MirrorDirection.None : MirrorDirection.X;
        // This is the gate pin's Y relative to the resistor origin for the chosen flip.
        // Subtracting it from the gate Y below makes the two pins share a row.
        long c1PinY = geom.PinPosition(res, resGateP, c1s, 0, resFlip).Y - c1s.Y;
        Vector2L c1 = LayoutGrid.Snap(new Vector2L(c1x, gateP2.Y - c1PinY));
        Box2L resBox = geom.SymbolBox(res, c1, 0, resFlip);
        plan.Symbols.Add(new PlacedSymbol(res, c1, 0, resFlip, TextRightOfBox(resBox, c1)));
        Vector2L resGateP2 = geom.PinPosition(res, resGateP, c1, 0, resFlip);
        Vector2L resSigP2 = geom.PinPosition(res, resSigP, c1, 0, resFlip);

        // Shared column just right of the load; the drain run goes below both the FET and the load.
        long midY = LayoutGrid.SnapCoordUp(loadBox.Right + Grid / 2);
        // The lower run sits one stub below the lower of the two boxes, so the drain wire clears
        // both symbols.
        long srcRailY = LayoutGrid.SnapCoord(Math.Max(fetBox.Bottom, loadBox.Bottom) + PowerStubLen);
        // The drain path uses four segments: down from the drain, across at srcRailY, up the
        // shared column, then across to the load's output pin.
        AddV(plan, drainP2.X, drainP2.Y, srcRailY);        // drain pin → lower run
        AddH(plan, midY, drainP2.X, srcRailY);
        AddV(plan, midY, outPos.Y, srcRailY);
        AddH(plan, outPos.X, midY, outPos.Y);
        // The resistor was aligned to the gate Y, so this vertical is normally zero-length and
        // skipped. It only bridges snap rounding.
        AddV(plan, resGateP2.X, resGateP2.Y, gateP2.Y);    // gate resistor → FET gate
        AddH(plan, gateP2.X, resGateP2.X, gateP2.Y);
        // GND run a fixed rise above the FET and the load, rising off the source pin's column.
        long railYfar = LayoutGrid.SnapCoord(Math.Min(fetBox.Position.Y, loadBox.Position.Y) - GndRise);
        // The GND symbol sits one stub right of the source column, at the end of the horizontal
        // run.
        Vector2L sym = LayoutGrid.Snap(new Vector2L(srcP2.X + PowerStubLen, railYfar));
        AddV(plan, srcP2.X, railYfar, srcP2.Y);
        AddH(plan, srcP2.X, sym.X, railYfar);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(gndNet, sym,
            new Vector2L(0, 1), 0));
        // Rail symbol on the shared column above the load's rail pin.
        long railsy = LayoutGrid.SnapCoord(railPos.Y - PowerStubLen);
        // The rail symbol moves up one grid if it would share a row with the resistor's signal
        // pin. This keeps the feed clear of the symbol.
        if (railsy == resSigP2.Y) railsy -= Grid;
        Vector2L rail = new(midY, railsy);
        AddH(plan, railPos.X, midY, railPos.Y);
        AddV(plan, midY, rail.Y, railPos.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(railNet, rail,
            new Vector2L(0, -1), 0));
        // The feed's net is the resistor's signal-side net, placed at that pin's final position.
        signalFeed = new FeedPoint(res.PinNets[resSigP], resSigP2);
        return true;
    }

    /// <summary>
    /// The driver shapes: one transistor with a pin on GND, a 2-pin resistor on one of its
    /// signal nets, and a 2-pin load off a +rail on another.
    /// </summary>
    private static bool TryClassify(
        IReadOnlyList<DesignPart> block, out DesignPart? fet, out DesignPart? res,
        out DesignPart? load, out string gateNet, out string drainNet)
    {
        fet = res = load = null;
        gateNet = drainNet = string.Empty;
        // Exactly three parts: the transistor, the resistor and the load. Anything else is
        // rejected before role lookup.
        if (block.Count != 3) return false;
        DesignPart? theFet = block.FirstOrDefault(IsFet);
        if (theFet is null || !theFet.PinNets.Values.Any(LayoutNets.IsGround)) return false;
        // Removal is by reference, so a second transistor stays in the rest and can be picked as
        // the load.
        List<DesignPart> rest = [.. block.Where(p => p != theFet)];
        DesignPart? theRes = rest.FirstOrDefault(p =>
            p.SemanticSymbolLibId.Equals("Device:R", StringComparison.Ordinal) && p.PinNets.Count == 2
            && !p.PinNets.Values.Any(LayoutNets.IsPositiveRail))
            ?? rest.FirstOrDefault(p =>
            p.SemanticSymbolLibId.Equals("Device:R", StringComparison.Ordinal) && p.PinNets.Count == 2);
        // A 2-pin resistor on a rail could match both roles. Excluding theRes makes the load a
        // different part.
        DesignPart? theLoad = rest.FirstOrDefault(p =>
            p.PinNets.Count == 2 && p.PinNets.Values.Any(LayoutNets.IsPositiveRail) && p != theRes);
        if (theRes is null || theLoad is null || theRes == theLoad) return false;
        // Signal nets are the transistor's nets that are not ground, rail or no-connect. The gate
        // and drain are chosen only from these.
        HashSet<string> fetSignals = theFet.PinNets.Values
            .Where(n => !LayoutNets.IsGround(n) && !LayoutNets.IsPositiveRail(n) && !LayoutNets.IsNoConnect(n))
            .ToHashSet(StringComparer.Ordinal);
        string gate = theRes.PinNets.Values.FirstOrDefault(fetSignals.Contains) ?? string.Empty;
        // The drain must differ from the gate net. If the resistor and load share one transistor
        // net, the match fails.
        string drain = theLoad.PinNets.Values.FirstOrDefault(
            n => fetSignals.Contains(n) && !n.Equals(gate, StringComparison.Ordinal)) ?? string.Empty;
        if (gate.Length == 0 || drain.Length == 0) return false;
        fet = theFet; res = theRes; load = theLoad; gateNet = gate; drainNet = drain;
        return true;
    }

    private static bool IsFet(DesignPart part) =>
        part.PinNets.Count == 3
        && (part.SemanticSymbolLibId.StartsWith("Transistor_FET", StringComparison.Ordinal)
            || part.SemanticSymbolLibId.StartsWith("Transistor_BJT", StringComparison.Ordinal));

    private static (string Gate, string Drain, string Source) FetPins(
        DesignPart fet, string gateNet, string drainNet, string gndNet)
    {
        string gate = fet.PinNets.First(kv => kv.Value.Equals(gateNet, StringComparison.Ordinal)).Key;
        string source = fet.PinNets.First(kv => kv.Value.Equals(gndNet, StringComparison.Ordinal)).Key;
        // If no pin is on the drain net, the first pin that is neither gate nor source is used
        // instead.
        string drain = fet.PinNets.First(kv => kv.Value.Equals(drainNet, StringComparison.Ordinal)
            || (kv.Key != gate && kv.Key != source)).Key;
        return (gate, drain, source);
    }

    private static (string Supply, string Out) LoadPins(DesignPart load, string rail)
    {
        string supply = load.PinNets.First(kv => kv.Value.Equals(rail, StringComparison.Ordinal)).Key;
        // The load has exactly two pins, so this is its one non-supply pin.
        string other = load.PinNets.First(kv => kv.Key != supply).Key;
        return (supply, other);
    }

    private static (string GatePin, string SignalPin) ResPins(DesignPart res, string gateNet)
    {
        string gate = res.PinNets.First(kv => kv.Value.Equals(gateNet, StringComparison.Ordinal)).Key;
        // The resistor has exactly two pins, so this is its signal-side pin.
        string other = res.PinNets.First(kv => kv.Key != gate).Key;
        return (gate, other);
    }

    /// <summary>
    /// True when the load's given pin lies at or right of the symbol's reference point in its
    /// native orientation.
    /// </summary>
    private static bool PinsFaceRight(IPinGeometry geom, DesignPart load, string drainKey, Vector2L origin) =>
        geom.PinPosition(load, drainKey, origin, 0, MirrorDirection.None).X >= origin.X;

    /// <summary>
    /// X offset (from the origin) of the FET's symbol box left edge at the given orientation.
    /// </summary>
    private static long FetLeftDx(IPinGeometry geom, DesignPart fet, double orientation) =>
        geom.SymbolBox(fet, new Vector2L(0, 0), orientation, MirrorDirection.None).Position.X;

    /// <summary>True when the resistor's gate-facing pin sits at the symbol's bottom.</summary>
    private static bool GatePinAtBottom(
        IPinGeometry geom, DesignPart res, string gateKey, string sigKey, Vector2L origin) =>
        geom.PinPosition(res, gateKey, origin, 0, MirrorDirection.None).Y
        >= geom.PinPosition(res, sigKey, origin, 0, MirrorDirection.None).Y;

    /// <summary>Refdes just right of the symbol box.</summary>
    private static TextPlacement TextRightOfBox(Box2L box, Vector2L origin)
    {
        // This is relative to the origin: one grid past the box's right edge, snapped.
        long refX = LayoutGrid.SnapCoord(box.Right - origin.X + Grid);
        return new TextPlacement(new Vector2L(refX, -25_400), new Vector2L(refX, Grid));
    }

    /// <summary>Refdes just below the symbol box, at the origin's column.</summary>
    private static TextPlacement TextBelowLeft(Box2L box, Vector2L origin)
    {
        long refY = LayoutGrid.SnapCoord(box.Bottom - origin.Y + Grid);
        // The second text line sits one grid below the first.
        return new TextPlacement(new Vector2L(0, refY), new Vector2L(0, LayoutGrid.SnapCoord(refY + Grid)));
    }

    private static void AddH(SchematicLayoutPlan plan, long x1, long x2, long y)
    {
        // A zero-length run adds no wire.
        if (x1 != x2) plan.Wires.Add(new PlannedWire(
            new Vector2L(Math.Min(x1, x2), y), new Vector2L(Math.Max(x1, x2), y)));
    }

    private static void AddV(SchematicLayoutPlan plan, long x, long y1, long y2)
    {
        if (y1 != y2) plan.Wires.Add(new PlannedWire(
            new Vector2L(x, Math.Min(y1, y2)), new Vector2L(x, Math.Max(y1, y2))));
    }
}
