using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Lays out an RS485 transceiver block: the transceiver sits on the lane, the
/// bias pull-up, the A–B termination and the bias pull-down form a vertical
/// chain on a stub column to its right, the three-way screw terminal sits past
/// that chain on the A row, and the bypass cap straddles the supply above it.
///
/// Fires only on the exact signature of an RS485 block: a transceiver carrying
/// RO ~RE DE DI GND A B VCC, a three-way screw terminal, a capacitor across the
/// supply and the three bus resistors. Any other block returns <c>false</c>
/// without touching the plan or the feed list, so the generic layout places it.
/// </summary>
public static class Rs485Layout
{
    /// <summary>
    /// Spacing unit for every offset in this layout; all placements are multiples of it before
    /// snapping.
    /// </summary>
    private const long Grid = 25400;

    // Length of the drop from a pin down or up to its power symbol.
    private const long PowerStubLen = 50800;

    public const long AboveReach = 304800;

    public const long BelowReach = 279400;

    // Pin names the transceiver symbol must carry.
    private static readonly string[] TransceiverPins =
        ["RO", "~{RE}", "DE", "DI", "GND", "A", "B", "VCC"];

    /// <summary>
    /// True exactly when <paramref name="block"/> is the RS485 signature module:
    /// a transceiver (RO, ~RE, DE, DI, GND, A, B, VCC), a three-way screw
    /// terminal on A, B and ground, a cap across the rail and the bias and
    /// termination resistors.
    /// </summary>
    public static bool Matches(IReadOnlyList<DesignPart> block)
    {
        // Runs the same classification as Build, so both accept exactly the same blocks.
        ArgumentNullException.ThrowIfNull(block);
        return TryClassify(block, out _);
    }

    internal sealed record Parts(DesignPart Transceiver, DesignPart Terminal, DesignPart Cap,
        DesignPart BiasUp, DesignPart Termination, DesignPart BiasDown, string BusA, string BusB, string Rail, string Gnd);

    /// <summary>
    /// Sorts the six parts of the block into their roles. The bus, rail and
    /// ground nets are read from the transceiver's pins; the resistors are
    /// told apart by the nets they join.
    /// </summary>
    internal static bool TryClassify(IReadOnlyList<DesignPart> block, out Parts? parts)
    {
        parts = null;
        // Exactly six parts: transceiver, terminal, cap and three resistors. Any extra or missing
        // part rejects the block.
        if (block.Count != 6)
            return false;

        // FirstOrDefault takes the first part whose pin map holds all eight names, so a second
        // candidate in the block is never considered.
        var transceiver = block.FirstOrDefault(p => TransceiverPins.All(p.PinNets.ContainsKey));
        var terminal = block.FirstOrDefault(p =>
            p.SemanticSymbolLibId.StartsWith("Connector:Screw_Terminal", StringComparison.Ordinal) && p.PinNets.Count == 3);
        var cap = block.FirstOrDefault(p =>
            p.SemanticSymbolLibId.Equals("Device:C", StringComparison.Ordinal) && p.PinNets.Count == 2
            && p.PinNets.Values.Any(LayoutNets.IsPositiveRail) && p.PinNets.Values.Any(LayoutNets.IsGround));

        if (transceiver is null || terminal is null || cap is null)
            return false;

        string busA = transceiver.PinNets["A"];
        string busB = transceiver.PinNets["B"];
        string rail = transceiver.PinNets["VCC"];
        string gnd = transceiver.PinNets["GND"];

        var bus = block.Where(p => p.SemanticSymbolLibId.Equals("Device:R", StringComparison.Ordinal) && p.PinNets.Count == 2).ToList();
        if (bus.Count != 3)
            return false;
        // Each role takes the first resistor joining its pair of nets; the three lookups are
        // independent of one another.
        var biasUp = bus.FirstOrDefault(r => HasNets(r, rail, busA));
        var termination = bus.FirstOrDefault(r => HasNets(r, busA, busB));
        var biasDown = bus.FirstOrDefault(r => HasNets(r, busB, gnd));
        if (biasUp is null || termination is null || biasDown is null)
            return false;

        // The terminal needs A, B and some ground net, which is not required to be the
        // transceiver's GND net.
        var cited = terminal.PinNets.Values.ToHashSet(StringComparer.Ordinal);
        if (!cited.Contains(busA) || !cited.Contains(busB) || !cited.Any(LayoutNets.IsGround))
            return false;

        parts = new Parts(transceiver, terminal, cap, biasUp, termination, biasDown, busA, busB, rail, gnd);
        return true;
    }

    private static bool HasNets(DesignPart r, string a, string b) =>
        r.PinNets.Values.Contains(a, StringComparer.Ordinal) && r.PinNets.Values.Contains(b, StringComparer.Ordinal);

    // -- module composition ------------------------------------------------

    /// <summary>
    /// Returns <c>false</c> without touching the plan unless the block is the
    /// RS485 signature module; the caller then falls back to generic placement.
    /// </summary>
    public static bool Build(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        IReadOnlyList<DesignPart> block,
        long originX,
        long laneY,
        List<FeedPoint> feeds)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(feeds);

        if (!TryClassify(block, out var p) || p is null)
            return false;
        var (xcvr, term, cap, biasUp, termination, biasDown, busA, busB, rail, gnd) = p;

        // The box is measured at the origin first to find the left-edge offset; for a box whose
        // Position.X is -76200, the transceiver origin goes to originX + 76200, so its left edge
        // lands on originX.
        var xcvrBox = geom.SymbolBox(xcvr, new Vector2L(0, 0), 0, MirrorDirection.None);
        var xcvrPos = LayoutGrid.Snap(new Vector2L(originX - xcvrBox.Position.X, laneY));
        var x = geom.SymbolBox(xcvr, xcvrPos, 0, MirrorDirection.None);
        plan.Symbols.Add(new PlacedSymbol(xcvr, xcvrPos, 0, MirrorDirection.None,
            new TextPlacement(new Vector2L(-127000, -203200), new Vector2L(PowerStubLen, 203200))));

        Vector2L pin = Pin(geom, xcvr, "RO", xcvrPos, MirrorDirection.None);
        Vector2L re = Pin(geom, xcvr, "~{RE}", xcvrPos, MirrorDirection.None);
        Vector2L de = Pin(geom, xcvr, "DE", xcvrPos, MirrorDirection.None);
        Vector2L di = Pin(geom, xcvr, "DI", xcvrPos, MirrorDirection.None);
        Vector2L gndPin = Pin(geom, xcvr, "GND", xcvrPos, MirrorDirection.None);
        Vector2L busAPin = Pin(geom, xcvr, "A", xcvrPos, MirrorDirection.None);
        Vector2L busBPin = Pin(geom, xcvr, "B", xcvrPos, MirrorDirection.None);
        Vector2L vccPin = Pin(geom, xcvr, "VCC", xcvrPos, MirrorDirection.None);

        // Seven grid steps clear of the transceiver's right edge; a right edge at 500000 gives
        // 677800 before snapping.
        long stubX = LayoutGrid.SnapCoord(x.Right + 7 * Grid);
        long busY = busAPin.Y;
        var stubPos = new Vector2L(stubX, busY);
        // The chain hangs on the stub column: pull-up above the A row,
        // termination below it, pull-down below the B node.
        PlaceChainResistor(plan, geom, biasUp, busA, stubX, busY - Grid, bottomEnd: true);
        PlaceChainResistor(plan, geom, termination, busA, stubX, busY + Grid, bottomEnd: false);
        Vector2L busBNub = PinOnNet(geom, plan, termination, busB);
        // The B node sits one grid step past the termination's B pad, and the pull-down hangs one
        // further step past that node.
        var busBNodePos = new Vector2L(stubX, busBNub.Y + Grid);
        PlaceChainResistor(plan, geom, biasDown, busB, stubX, busBNodePos.Y + Grid, bottomEnd: false);
        Vector2L railNub = PinOnNet(geom, plan, biasUp, rail);
        Vector2L gndNub = PinOnNet(geom, plan, biasDown, gnd);

        // Wire the stub to the three mid-node rows it was placed against.
        AddV(plan, stubX, busY - Grid, busY);
        AddV(plan, stubX, busY, busY + Grid);
        AddV(plan, stubX, busBNub.Y, busBNodePos.Y);
        AddV(plan, stubX, busBNodePos.Y, busBNodePos.Y + Grid);

        // These lookups cannot throw: classification already ensured the terminal carries A, B and
        // a ground net.
        string tB1Bus = term.PinNets.First(kv => kv.Value == busA).Key;
        string tB1Bus2 = term.PinNets.First(kv => kv.Value == busB).Key;
        string tB1Gnd = term.PinNets.First(kv => LayoutNets.IsGround(kv.Value)).Key;
        Vector2L tB1BusPin = Pin(geom, term, tB1Bus, new Vector2L(0, 0), MirrorDirection.None);
        // The terminal's A pad lands on the A row, five grid steps right of the stub column.
        var tB1Pos = LayoutGrid.Snap(new Vector2L(stubX + 5 * Grid - tB1BusPin.X, busY - tB1BusPin.Y));
        plan.Symbols.Add(new PlacedSymbol(term, tB1Pos, 0, MirrorDirection.None,
            new TextPlacement(new Vector2L(0, -76200), new Vector2L(0, 76200))));
        // This is the terminal's A-net pad at its placed position; the B-net pad is on the next
        // line.
        Vector2L tB1Bus2Pin = Pin(geom, term, tB1Bus, tB1Pos, MirrorDirection.None);
        Vector2L tB1Bus2PinB = Pin(geom, term, tB1Bus2, tB1Pos, MirrorDirection.None);
        Vector2L tB1GndPin = Pin(geom, term, tB1Gnd, tB1Pos, MirrorDirection.None);
        // The supply row runs above the pull-up's rail pad, and high enough that the cap hung from
        // it (three steps), its ground drop, ground symbol and that symbol's text (a step each)
        // clear the higher bus row, which runs under the cap's column: a transceiver whose B pin
        // sits above A (MAX485E) would otherwise get the cap's ground pin on the B wire.
        long railY = LayoutGrid.SnapCoord(Math.Min(railNub.Y - PowerStubLen - Grid, Math.Min(busY, busBPin.Y) - 6 * Grid));
        long capX = LayoutGrid.SnapCoord(x.Right + Grid);

        string capPos = cap.PinNets.First(kv => LayoutNets.IsPositiveRail(kv.Value)).Key;
        string capNeg = cap.PinNets.First(kv => LayoutNets.IsGround(kv.Value)).Key;
        // The cap is mirrored when its positive pad has the larger Y in the unmirrored symbol, so
        // the positive pad ends up on the supply side.
        MirrorDirection capMirror = Pin(geom, cap, capPos, new Vector2L(0, 0), MirrorDirection.None).Y
                                    > Pin(geom, cap, capNeg, new Vector2L(0, 0), MirrorDirection.None).Y
            ? MirrorDirection.Y
            : MirrorDirection.None;
        // The cap's positive pad lands on the supply row, just right of the transceiver.
        Vector2L capOrigin = Pin(geom, cap, capPos, new Vector2L(0, 0), capMirror);
        // Offsets the instance so the positive pad sits exactly at (capX, railY).
        var capInstance = new Vector2L(capX - capOrigin.X, railY - capOrigin.Y);
        plan.Symbols.Add(new PlacedSymbol(cap, capInstance, 0, capMirror,
            new TextPlacement(new Vector2L(PowerStubLen, -12700), new Vector2L(PowerStubLen, Grid))));

        Vector2L capPosPin = Pin(geom, cap, capPos, capInstance, capMirror);
        Vector2L capNegPin = Pin(geom, cap, capNeg, capInstance, capMirror);

        // A runs straight along its row from the transceiver to the terminal.
        AddH(plan, busAPin.X, stubPos.X, busY);
        AddH(plan, stubPos.X, tB1Bus2Pin.X, busY);
        plan.Junctions.Add(new PlannedJunction(stubPos));

        // B drops left of the stub to the B node, then climbs right of it to the terminal.
        long bFootColumn = stubX - PowerStubLen;
        AddH(plan, busBPin.X, bFootColumn, busBPin.Y);
        AddV(plan, bFootColumn, busBPin.Y, busBNodePos.Y);
        AddH(plan, bFootColumn, busBNodePos.X, busBNodePos.Y);
        long bFootRight = stubX + PowerStubLen;
        AddH(plan, busBNodePos.X, bFootRight, busBNodePos.Y);
        AddV(plan, bFootRight, busBNodePos.Y, tB1Bus2PinB.Y);
        AddH(plan, bFootRight, tB1Bus2PinB.X, tB1Bus2PinB.Y);
        plan.Junctions.Add(new PlannedJunction(busBNodePos));

        // When both share a net, the pull-down's ground joins the terminal's ground pad.
        string tB1GndNet = term.PinNets[tB1Gnd];
        if (tB1GndNet == gnd)
        {
            AddH(plan, gndNub.X, tB1GndPin.X, gndNub.Y);
            AddV(plan, tB1GndPin.X, tB1GndPin.Y, gndNub.Y);
            plan.Junctions.Add(new PlannedJunction(new Vector2L(tB1GndPin.X, gndNub.Y)));

            var gndStubEnd = LayoutGrid.Snap(new Vector2L(tB1GndPin.X, gndNub.Y + PowerStubLen));
            AddV(plan, tB1GndPin.X, gndNub.Y, gndStubEnd.Y);
            plan.PowerSymbols.Add(new PlannedPowerSymbol(gnd, gndStubEnd, new Vector2L(0, +1)));
        }
        else
        {
            var pullDownGndEnd = LayoutGrid.Snap(new Vector2L(gndNub.X, gndNub.Y + PowerStubLen));
            AddV(plan, gndNub.X, gndNub.Y, pullDownGndEnd.Y);
            plan.PowerSymbols.Add(new PlannedPowerSymbol(gnd, pullDownGndEnd, new Vector2L(0, +1)));

            var termGndEnd = LayoutGrid.Snap(new Vector2L(tB1GndPin.X, tB1GndPin.Y + PowerStubLen));
            AddV(plan, tB1GndPin.X, tB1GndPin.Y, termGndEnd.Y);
            plan.PowerSymbols.Add(new PlannedPowerSymbol(tB1GndNet, termGndEnd, new Vector2L(0, +1)));
        }

        // Supply row: transceiver VCC, cap and pull-up share one rail symbol.
        AddV(plan, vccPin.X, railY, vccPin.Y);
        AddH(plan, vccPin.X, capPosPin.X, railY);
        AddH(plan, capPosPin.X, railNub.X, railY);
        plan.Junctions.Add(new PlannedJunction(capPosPin));
        AddV(plan, railNub.X, railY, railNub.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(rail, new Vector2L(railNub.X, railY), new Vector2L(0, -1)));

        var xcvrGndEnd = LayoutGrid.Snap(new Vector2L(gndPin.X, gndPin.Y + PowerStubLen));
        AddV(plan, gndPin.X, gndPin.Y, xcvrGndEnd.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(gnd, xcvrGndEnd, new Vector2L(0, +1)));

        var capGndEnd = LayoutGrid.Snap(new Vector2L(capNegPin.X, capNegPin.Y + Grid));
        AddV(plan, capNegPin.X, capNegPin.Y, capGndEnd.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(gnd, capGndEnd, new Vector2L(0, +1)));

        // ~RE is tied to DE.
        AddV(plan, de.X, re.Y, de.Y);
        plan.Junctions.Add(new PlannedJunction(de));

        // Only RO, DI and DE are handed back for the caller to wire; ~RE needs no feed because it
        // is tied to DE.
        feeds.Add(new FeedPoint(xcvr.PinNets["RO"], pin));
        feeds.Add(new FeedPoint(xcvr.PinNets["DI"], di));
        feeds.Add(new FeedPoint(xcvr.PinNets["DE"], de));
        return true;
    }

    // -- helpers ------------------------------------------------------------

    /// <summary>
    /// Places a two-pin chain resistor so its pad touching <paramref name="sharedNet"/>
    /// sits at (<paramref name="xc"/>, <paramref name="nodeY"/>), mirrored as
    /// needed so the other pad points the way <paramref name="bottomEnd"/> asks.
    /// No rotation is used.
    /// </summary>
    private static void PlaceChainResistor(
        SchematicLayoutPlan plan, IPinGeometry geom, DesignPart res,
        string sharedNet, long xc, long nodeY, bool bottomEnd)
    {
        string sharedKey = res.PinNets.First(kv => kv.Value == sharedNet).Key;
        string otherKey = res.PinNets.First(kv => kv.Key != sharedKey).Key;
        Vector2L sharedAtBase = geom.PinPosition(res, sharedKey, new Vector2L(0, 0), 0, MirrorDirection.None);
        Vector2L otherAtBase = geom.PinPosition(res, otherKey, new Vector2L(0, 0), 0, MirrorDirection.None);
        // Which end is "up" in the resistor's own picture, independent of net.
        bool sharedIsUp = sharedAtBase.Y > otherAtBase.Y;
        // The mirrored form is chosen only when the pad order drawn in the symbol disagrees with
        // bottomEnd, so a resistor drawn either way round ends with its other pad on the requested
        // side.
        var mirror = bottomEnd == sharedIsUp ? MirrorDirection.None : MirrorDirection.Y;
        // Mirroring moves the shared pad, so its offset is measured again before the instance is
        // anchored to the node.
        sharedAtBase = geom.PinPosition(res, sharedKey, new Vector2L(0, 0), 0, mirror);
        var sharedInst = LayoutGrid.Snap(new Vector2L(xc - sharedAtBase.X, nodeY - sharedAtBase.Y));
        plan.Symbols.Add(new PlacedSymbol(res, sharedInst, 0, mirror,
            new TextPlacement(new Vector2L(50800, -12700), new Vector2L(50800, 12700))));
    }

    private static Vector2L PinOnNet(IPinGeometry geom, SchematicLayoutPlan plan, DesignPart part, string net)
    {
        // Last throws when the part has not been placed yet, so each PinOnNet call must follow
        // that part's PlaceChainResistor; if a part was added twice, the later placement wins.
        var placed = plan.Symbols.Last(s => ReferenceEquals(s.Part, part));
        string key = part.PinNets.First(kv => kv.Value == net).Key;
        return geom.PinPosition(part, key, placed.Position, placed.Orientation, placed.Mirror);
    }

    /// <summary>
    /// Zero-length wires are skipped, and endpoints are ordered min to max, so the argument order
    /// does not matter.
    /// </summary>
    private static void AddH(SchematicLayoutPlan plan, long x1, long x2, long y)
    {
        if (x1 != x2)
            plan.Wires.Add(new PlannedWire(new Vector2L(Math.Min(x1, x2), y), new Vector2L(Math.Max(x1, x2), y)));
    }

    private static void AddV(SchematicLayoutPlan plan, long x, long y1, long y2)
    {
        if (y1 != y2)
            plan.Wires.Add(new PlannedWire(new Vector2L(x, Math.Min(y1, y2)), new Vector2L(x, Math.Max(y1, y2))));
    }

    private static Vector2L Pin(IPinGeometry geom, DesignPart part, string key, Vector2L origin,
        MirrorDirection mirror = MirrorDirection.None)
    {
        return geom.PinPosition(part, key, origin, 0, mirror);
    }
}
