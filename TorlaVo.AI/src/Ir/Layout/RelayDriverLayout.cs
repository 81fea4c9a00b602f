using TorlaVo.AI.Ir.Layout.CostShaped;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// The relay driver motif v1: a low-side transistor switch driving a coil relay, whose contacts
/// are brought out to a screw terminal.
///
/// The coil's negative side is the transistor collector, its positive side reaches the rail over
/// a drop beside the flyback diode. The base resistor sits on the signal column ahead of the
/// transistor base. The flyback diode clamps across the coil, its cathode to the rail and its
/// anode to the collector.
///
/// The three contacts are routed through the cost-shaped wirer when the terminal rows cannot be
/// ordered to match the contact arrivals; otherwise they run along three fixed tracks.
/// </summary>
public static class RelayDriverLayout
{
    /// <summary>Schematic pin-grid pitch, nm.</summary>
    private const long Grid = 25400;

    /// <summary>Power stubs out of the rail and return terminals, one body-free grid step.</summary>
    private const long PowerStubLen = 2 * Grid;

    /// <summary>Vertical reach above the lane, nm.</summary>
    public const long AboveReach = 14 * Grid;
    /// <summary>Horizontal reach from the signal column to the output column, and from the landing column to the first contact track.</summary>
    public const long BelowReach = 6 * Grid;

    /// <summary>
    /// True when <paramref name="block"/> is the complete relay-driver cluster: Relay, its
    /// transistor, base resistor, flyback and a screw terminal, wired under the acceptance
    /// conditions of the motif ladder.
    /// </summary>
    public static bool Matches(IReadOnlyList<DesignPart> block)
    {
        ArgumentNullException.ThrowIfNull(block);
        return TryClassify(block, out _);
    }

    /// <summary>The five required parts of a classified block, under the motif's acceptance conditions.</summary>
    internal sealed record Parts(
        DesignPart Relay, DesignPart Bjt, DesignPart BaseRes, DesignPart Flyback, DesignPart Terminal,
        string SigNet, string BaseNet, string CoilNet, string Rail, string Gnd,
        string BjtBaseKey, string BjtCollectorKey, string BjtEmitterKey);

    /// <summary>Relay contact pin keys, in arrival-ordering input order.</summary>
    private static readonly string[] ContactKeys = { "1", "3", "4" };

    /// <summary>
    /// Terminal orientations the builder may mirror between, in preference order: identity, then
    /// the x-mirror.
    /// </summary>
    private static readonly MirrorDirection[] TerminalMirrors = { MirrorDirection.None, MirrorDirection.X };

    /// <summary>
    /// On false, parts is always null.
    /// </summary>
    internal static bool TryClassify(IReadOnlyList<DesignPart> block, out Parts? parts)
    {
        parts = null;
        // Exactly five parts are accepted, so any extra part in the block rejects the motif.
        if (block.Count != 5) return false;
        var relay = block.FirstOrDefault(p => p.SemanticSymbolLibId.StartsWith("Relay:", StringComparison.Ordinal) && p.PinNets.Count == 5);
        var bjt = block.FirstOrDefault(p => p.SemanticSymbolLibId.StartsWith("Transistor_", StringComparison.Ordinal) && p.PinNets.Count == 3);
        var flyback = block.FirstOrDefault(p => p.SemanticSymbolLibId.Equals("Device:D", StringComparison.Ordinal) && p.PinNets.Count == 2);
        var terminal = block.FirstOrDefault(p => p.SemanticSymbolLibId.StartsWith("Connector:Screw_Terminal", StringComparison.Ordinal) && p.PinNets.Count == 3);
        if (relay is null || bjt is null || flyback is null || terminal is null) return false;

        // Condition 2: relay pin 5 (coil+) on a positive rail, pin 2 (coil−) present; pins 1, 3, 4 are the contacts.
        if (!relay.PinNets.TryGetValue("5", out var rail) || !LayoutNets.IsPositiveRail(rail)) return false;
        if (!relay.PinNets.TryGetValue("2", out var coilNet)) return false;

        // Condition 3: the BJT's two other pins are emitter on a ground net and collector on the
        // coil's negative side.
        var emitterKey = bjt.PinNets.FirstOrDefault(kv => LayoutNets.IsGround(kv.Value)).Key;
        var collectorKey = bjt.PinNets.FirstOrDefault(kv => kv.Value.Equals(coilNet, StringComparison.Ordinal)).Key;
        var baseKey = bjt.PinNets.FirstOrDefault(kv => kv.Key != emitterKey && kv.Key != collectorKey).Key;
        // A key that is not found comes back as the default pair's null Key.
        if (emitterKey is null || collectorKey is null || baseKey is null) return false;

        // Condition 4: a two-pin resistor on the base net.
        var baseNet = bjt.PinNets[baseKey];
        var emitterNet = bjt.PinNets[emitterKey];
        var baseRes = block.FirstOrDefault(p => p.SemanticSymbolLibId.Equals("Device:R", StringComparison.Ordinal) && p.PinNets.Count == 2 && p.PinNets.Values.Contains(baseNet, StringComparer.Ordinal));
        if (baseRes is null) return false;
        // A resistor with both pins on the base net has no signal side and is rejected.
        var sigNet = baseRes.PinNets.Values.FirstOrDefault(n => !n.Equals(baseNet, StringComparison.Ordinal));
        if (sigNet is null) return false;

        // Condition 5+: the flyback straddles the coil — cathode on the rail, anode on the coil.
        if (!flyback.PinNets.TryGetValue("K", out var kNet) || !kNet.Equals(rail, StringComparison.Ordinal)) return false;
        if (!flyback.PinNets.TryGetValue("A", out var aNet) || !aNet.Equals(coilNet, StringComparison.Ordinal)) return false;

        // Condition 9: every terminal pin carries one of the relay's contact nets.
        if (!relay.PinNets.TryGetValue("1", out var c1) || !relay.PinNets.TryGetValue("3", out var c3) || !relay.PinNets.TryGetValue("4", out var c4)) return false;
        HashSet<string> nets = new(new[] { c1, c3, c4 }, StringComparer.Ordinal);
        // Each terminal pin must be on a contact net. Two pins sharing one contact net still pass
        // this check.
        if (!terminal.PinNets.Values.All(nets.Contains)) return false;
        if (!nets.All(n => terminal.PinNets.Values.Contains(n, StringComparer.Ordinal))) return false;

        parts = new Parts(relay, bjt, baseRes, flyback, terminal, sigNet, baseNet, coilNet, rail, emitterNet, baseKey, collectorKey, emitterKey);
        return true;
    }

    /// <summary>
    /// Emits the motif onto <paramref name="plan"/> with its columns measured from
    /// <paramref name="originX"/> and its lane at <paramref name="laneY"/>, and reports the drive
    /// input for the label. Returns false without mutating state when <paramref name="block"/> is
    /// not this topology.
    /// </summary>
    public static bool Build(
        SchematicLayoutPlan plan, IPinGeometry geom, IReadOnlyList<DesignPart> block,
        long originX, long laneY, out FeedPoint signalFeed)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(block);
        signalFeed = default;
        if (!TryClassify(block, out var p) || p is null) return false;

        // Column frame: signal column, output column and landing column; the relay row sits seven
        // grid steps from the lane.
        long signalColumnX = LayoutGrid.SnapCoord(originX + 4 * Grid);
        long outputColumnX = LayoutGrid.SnapCoord(signalColumnX + BelowReach);
        long landingX = LayoutGrid.SnapCoord(outputColumnX + 3 * Grid);
        long laneYRel = laneY;
        // With y growing downward, the relay row is seven grid steps (177800 nm) above the lane.
        long coilRowRel = LayoutGrid.SnapCoord(laneYRel - 7 * Grid);   // relay and terminal row

        // ---- base resistor on the signal column, rotated 90 and mirrored so the signal pin
        //      faces left ----
        string sigPin = p.BaseRes.PinNets.First(kv => kv.Value == p.SigNet).Key;
        string basePin = p.BaseRes.PinNets.First(kv => kv.Value == p.BaseNet).Key;
        var resOrigin = new Vector2L(signalColumnX, laneYRel);
        // If the signal pin falls right of the base pin at 90 degrees unmirrored, the resistor is
        // mirrored about the y axis. A tie keeps it unmirrored.
        MirrorDirection resMirror = geom.PinPosition(p.BaseRes, sigPin, resOrigin, 90, MirrorDirection.None).X <=
                                    geom.PinPosition(p.BaseRes, basePin, resOrigin, 90, MirrorDirection.None).X
            ? MirrorDirection.None : MirrorDirection.Y;
        plan.Symbols.Add(new PlacedSymbol(p.BaseRes, resOrigin, 90, resMirror, new TextPlacement(new Vector2L(0, -2 * Grid), new Vector2L(0, PowerStubLen)), false));

        Vector2L resSigPin = geom.PinPosition(p.BaseRes, sigPin, resOrigin, 90, resMirror);
        Vector2L resBasePin = geom.PinPosition(p.BaseRes, basePin, resOrigin, 90, resMirror);

        // ---- BJT on the output column at the lane ----
        var bjtOrigin = new Vector2L(outputColumnX, laneYRel);
        plan.Symbols.Add(new PlacedSymbol(p.Bjt, bjtOrigin, 0, MirrorDirection.None, new TextPlacement(new Vector2L(3 * Grid, 0), new Vector2L(3 * Grid, PowerStubLen)), false));
        Vector2L bjtBase = geom.PinPosition(p.Bjt, p.BjtBaseKey, bjtOrigin, 0, MirrorDirection.None);
        Vector2L bjtCol = geom.PinPosition(p.Bjt, p.BjtCollectorKey, bjtOrigin, 0, MirrorDirection.None);
        Vector2L bjtEmit = geom.PinPosition(p.Bjt, p.BjtEmitterKey, bjtOrigin, 0, MirrorDirection.None);

        // ---- relay: pin 2 aligned with the BJT collector ----
        Vector2L pin2 = geom.PinPosition(p.Relay, "2", new Vector2L(0, 0), 0, MirrorDirection.None);
        // The origin is shifted by pin 2's local x, so the coil's negative pin lines up with the
        // collector's x. The wire between them can then be a single vertical run.
        var relayOrigin = LayoutGrid.Snap(new Vector2L(bjtCol.X - pin2.X, coilRowRel));
        plan.Symbols.Add(new PlacedSymbol(p.Relay, relayOrigin, 0, MirrorDirection.None, new TextPlacement(new Vector2L(-2 * Grid, -8 * Grid), new Vector2L(3 * Grid, -8 * Grid)), false));
        Vector2L relPin2 = geom.PinPosition(p.Relay, "2", relayOrigin, 0, MirrorDirection.None);
        Vector2L relPin5 = geom.PinPosition(p.Relay, "5", relayOrigin, 0, MirrorDirection.None);
        Vector2L relPin1 = geom.PinPosition(p.Relay, "1", relayOrigin, 0, MirrorDirection.None);
        Vector2L relPin3 = geom.PinPosition(p.Relay, "3", relayOrigin, 0, MirrorDirection.None);
        Vector2L relPin4 = geom.PinPosition(p.Relay, "4", relayOrigin, 0, MirrorDirection.None);

        // ---- flyback left of the relay: cathode to the rail drop, anode on the collector row ----
        long flybackX = LayoutGrid.SnapCoord(relayOrigin.X - 8 * Grid);
        // The angle is picked so the cathode sits above the anode (smaller y is up here), toward
        // the rail drop. The anode then faces the lower row that meets the collector.
        double angle = geom.PinPosition(p.Flyback, "K", new Vector2L(0, 0), 90, MirrorDirection.None).Y <
                       geom.PinPosition(p.Flyback, "A", new Vector2L(0, 0), 90, MirrorDirection.None).Y ? 90 : 270;
        Vector2L flyA0 = geom.PinPosition(p.Flyback, "A", new Vector2L(0, 0), angle, MirrorDirection.None);
        long gndY = LayoutGrid.SnapCoord(laneYRel - 3 * Grid);
        // The origin is offset by the anode's rotated offset, so the anode lands exactly on the
        // gndY row three grid steps above the lane.
        var flybackOrigin = LayoutGrid.Snap(new Vector2L(flybackX, gndY - flyA0.Y));
        plan.Symbols.Add(new PlacedSymbol(p.Flyback, flybackOrigin, angle, MirrorDirection.None, new TextPlacement(new Vector2L(-3 * Grid, -Grid), new Vector2L(-3 * Grid, Grid)), false));
        Vector2L flyK = geom.PinPosition(p.Flyback, "K", flybackOrigin, angle, MirrorDirection.None);
        Vector2L flyA = geom.PinPosition(p.Flyback, "A", flybackOrigin, angle, MirrorDirection.None);

        // ---- terminal right of the landing column on the relay row, mirrored so its rows follow
        //      the relay's contact arrival order where possible ----
        Vector2L termOrigin = LayoutGrid.Snap(new Vector2L(landingX + 9 * Grid, coilRowRel));
        MirrorDirection termMirror = ContactOrderMirror(geom, p, relayOrigin, termOrigin, out bool inOrder);
        plan.Symbols.Add(new PlacedSymbol(p.Terminal, termOrigin, 0, termMirror, new TextPlacement(new Vector2L(0, -3 * Grid), new Vector2L(0, 3 * Grid)), false));
        Vector2L tCom = TerminalPin(geom, p.Terminal, p.Relay.PinNets["1"], termOrigin, termMirror);
        Vector2L tNo = TerminalPin(geom, p.Terminal, p.Relay.PinNets["3"], termOrigin, termMirror);
        Vector2L tNc = TerminalPin(geom, p.Terminal, p.Relay.PinNets["4"], termOrigin, termMirror);

        // ---- resistor to transistor base along the lane ----
        AddH(plan, resBasePin.X, bjtBase.X, laneYRel);

        // ---- relay pin 2 to the collector; flyback anode across to the collector ----
        AddV(plan, bjtCol.X, relPin2.Y, bjtCol.Y);
        AddH(plan, flyA.X, bjtCol.X, gndY);
        // The anode run ends on the collector column partway along the pin 2 to collector wire,
        // forming a tee that needs an explicit junction dot.
        plan.Junctions.Add(new PlannedJunction(new Vector2L(bjtCol.X, gndY)));

        // ---- rail drop: flyback cathode and relay pin 5 joined to the rail ----
        long railDropY = LayoutGrid.SnapCoord(coilRowRel - 4 * Grid);
        AddV(plan, flyK.X, railDropY, flyK.Y);
        AddH(plan, flyK.X, relPin5.X, railDropY);
        AddV(plan, relPin5.X, railDropY, relPin5.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(p.Rail, new Vector2L(flyK.X, railDropY), new Vector2L(0, -1), 0));

        // ---- ground stub from the transistor emitter ----
        Vector2L gndStub = LayoutGrid.Snap(new Vector2L(bjtEmit.X, bjtEmit.Y + PowerStubLen));
        AddV(plan, bjtEmit.X, bjtEmit.Y, gndStub.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(p.Gnd, gndStub, new Vector2L(0, 1), 0));

        // ---- contacts: price-shaped routes, else three fixed tracks ----
        if (inOrder || SchematicWiringModeContext.Current != SchematicWiringMode.CostShaped
            || !TryRouteContactsByPrice(plan, geom, p, relPin1, relPin3, relPin4, tCom, tNo, tNc))
        {
            long uTrack = LayoutGrid.SnapCoord(landingX + BelowReach);
            AddH(plan, relPin1.X, uTrack, relPin1.Y);
            AddV(plan, uTrack, relPin1.Y, tCom.Y);
            AddH(plan, uTrack, tCom.X, tCom.Y);
            long vTrack = LayoutGrid.SnapCoord(landingX + 5 * Grid);
            AddH(plan, relPin3.X, vTrack, relPin3.Y);
            AddV(plan, vTrack, tNo.Y, relPin3.Y);
            AddH(plan, vTrack, tNo.X, tNo.Y);
            long wTrack = LayoutGrid.SnapCoord(landingX + 13 * Grid / 2);
            // The normally-closed run climbs five grid steps above the relay row. This keeps it
            // one row clear of the rail drop at four steps.
            long wDrop = LayoutGrid.SnapCoord(coilRowRel - 5 * Grid);
            AddV(plan, relPin4.X, wDrop, relPin4.Y);
            AddH(plan, relPin4.X, wTrack, wDrop);
            AddV(plan, wTrack, wDrop, tNc.Y);
            AddH(plan, wTrack, tNc.X, tNc.Y);
        }

        // The base resistor's signal pin is the drive input.
        signalFeed = new FeedPoint(p.SigNet, resSigPin);
        return true;
    }

    /// <summary>
    /// Routes the three contact nets through the cost-shaped wirer inside a corridor between the
    /// relay pins and the terminal, on a copy of the plan. The copy's new wires and junctions are
    /// kept only when all three nets route.
    /// </summary>
    private static bool TryRouteContactsByPrice(
        SchematicLayoutPlan plan, IPinGeometry geom, Parts p,
        Vector2L com, Vector2L no, Vector2L nc,
        Vector2L jCom, Vector2L jNo, Vector2L jNc)
    {
        string blockInstance = p.Relay.BlockInstance;
        long maxX = Math.Max(com.X, Math.Max(no.X, nc.X));
        long minTargetX = Math.Min(jCom.X, Math.Min(jNo.X, jNc.X));
        long minY = Math.Min(no.Y, Math.Min(nc.Y, jNc.Y)) - 4 * Grid;
        long maxY = Math.Max(com.Y, Math.Max(jCom.Y, jNo.Y)) + 4 * Grid;
        // The corridor spans from the rightmost relay contact to the leftmost terminal pin,
        // widened by four grid steps above and below. Its width never drops below one grid step.
        // If the terminal pins sit at or left of the contacts, the width is Grid (25400 nm) rather
        // than zero or negative.
        var corridor = new ReservedCorridor(new Box2L(
            new Vector2L(maxX, minY), new Vector2L(Math.Max(Grid, minTargetX - maxX), maxY - minY)), blockInstance);
        WireCostTerms terms = WireCostTerms.Default with { CorridorDiscount = 1 };
        // All three nets route on this copy, so a failure on the second or third net returns false
        // with the plan unchanged. Each later net is routed onto a copy that already holds the
        // earlier nets' wires.
        var aborted = new SchematicLayoutPlan();
        aborted.Symbols.AddRange(plan.Symbols);
        aborted.Wires.AddRange(plan.Wires);
        aborted.Junctions.AddRange(plan.Junctions);
        aborted.PowerSymbols.AddRange(plan.PowerSymbols);
        aborted.Labels.AddRange(plan.Labels);
        var contacts = new[]
        {
            (Net: p.Relay.PinNets["1"], Arrival: com, Target: jCom),
            (Net: p.Relay.PinNets["3"], Arrival: no, Target: jNo),
            (Net: p.Relay.PinNets["4"], Arrival: nc, Target: jNc)
        };
        foreach (var (net, arrival, target) in contacts)
        {
            if (CostShapedFragmentWirer.RouteSignalNet(aborted, geom, blockInstance,
                    net, [arrival, target], [corridor], terms, null) is null)
                return false;
        }
        // Only wires and junctions the wirer appended to the copy are taken back, found by
        // skipping as many as the plan already held. Symbols, power symbols or labels the wirer
        // may have added to the copy are dropped.
        plan.Wires.AddRange(aborted.Wires.Skip(plan.Wires.Count));
        plan.Junctions.AddRange(aborted.Junctions.Skip(plan.Junctions.Count));
        return true;
    }

    /// <summary>
    /// Among the allowed terminal mirrors, the first under which the terminal rows ascend in the
    /// relay's contact arrival order.
    /// </summary>
    private static MirrorDirection ContactOrderMirror(
        IPinGeometry geom, Parts p, Vector2L relayOrigin, Vector2L terminalOrigin, out bool inOrder)
    {
        Box2L body = geom.SymbolBox(p.Relay, relayOrigin, 0, MirrorDirection.None);
        // Serpentine arrival order: pins on the top edge reading left to right, the side run by
        // y, then the bottom edge reading right to left.
        string[] arrival = ContactKeys
            .Select(key => (Net: p.Relay.PinNets[key], Pin: geom.PinPosition(p.Relay, key, relayOrigin, 0, MirrorDirection.None)))
            .OrderBy(c => ArrivalKey(c.Pin, body)).Select(c => c.Net).ToArray();
        // A mirror qualifies only if each consecutive pair of arrival nets lands on strictly
        // increasing terminal y. Equal y fails the check. The first qualifying mirror in
        // TerminalMirrors order wins.
        var ordered = TerminalMirrors.Where(mirror =>
            arrival.Select(net => TerminalPin(geom, p.Terminal, net, terminalOrigin, mirror).Y)
                .Zip(arrival.Skip(1).Select(net => TerminalPin(geom, p.Terminal, net, terminalOrigin, mirror).Y))
                .All(pair => pair.First < pair.Second)).ToArray();
        inOrder = ordered.Length > 0;
        // With no qualifying mirror, the terminal stays unmirrored and inOrder is false, which
        // makes the contacts eligible for cost-shaped routing.
        return inOrder ? ordered[0] : MirrorDirection.None;
    }

    private static (int Side, long Key) ArrivalKey(Vector2L pin, Box2L body)
    {
        // Tuples sort by Side first, so every top-edge pin precedes the side pins, which precede
        // the bottom edge. The negated x reverses the bottom edge, so a pin at x=5 gives (2,-5)
        // and sorts before one at x=3, which gives (2,-3).
        if (pin.Y <= body.Position.Y) return (0, pin.X);
        if (pin.Y < body.Bottom) return (1, pin.Y);
        return (2, -pin.X);
    }

    private static Vector2L TerminalPin(IPinGeometry geom, DesignPart terminal, string net, Vector2L origin, MirrorDirection mirror)
    {
        // This throws when no terminal pin carries the net. When several pins carry it, the first
        // enumerated pin is used.
        string pin = terminal.PinNets.First(kv => kv.Value.Equals(net, StringComparison.Ordinal)).Key;
        return geom.PinPosition(terminal, pin, origin, 0, mirror);
    }

    private static void AddH(SchematicLayoutPlan plan, long x1, long x2, long y)
    {
        // Zero-length runs are skipped, and endpoints are stored left to right, so callers may
        // pass x1 and x2 in either order.
        if (x1 != x2) plan.Wires.Add(new PlannedWire(new Vector2L(Math.Min(x1, x2), y), new Vector2L(Math.Max(x1, x2), y), null));
    }

    private static void AddV(SchematicLayoutPlan plan, long x, long y1, long y2)
    {
        // Zero-length runs are skipped, and endpoints are stored top to bottom regardless of
        // argument order.
        if (y1 != y2) plan.Wires.Add(new PlannedWire(new Vector2L(x, Math.Min(y1, y2)), new Vector2L(x, Math.Max(y1, y2)), null));
    }
}
