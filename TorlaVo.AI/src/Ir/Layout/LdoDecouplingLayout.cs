/*
 * Lays out a regulator block as a schematic clump: input caps on the left, the regulator, output
 * caps on the right, and a ground rail below, all added to a SchematicLayoutPlan. Matches screens
 * the block, and Build runs only when it holds. Build places the regulator first, because the x of
 * every cap and the y of both rails come from its placed box and pin positions. Wiring is emitted
 * only after all parts are placed, since each rail's span depends on the full list of collected
 * pin positions. Every coordinate goes through LayoutGrid snapping.
 */
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Builds LDO regulator clumps (input caps, regulator, output caps) with explicit rail
/// and ground wires.
/// </summary>
public static class LdoDecouplingLayout
{
    /// <summary>
    /// Base pitch; every offset below is a whole multiple of it, or half of it.
    /// </summary>
    private const long Grid = 25400;
    private const long PowerStubLen = 2 * Grid;
    private const long CapPitch = 6 * Grid;
    /// <summary>
    /// Clearance between the last input cap and the regulator's box, and between the box's right
    /// edge and the first output cap.
    /// </summary>
    private const long LdoGap = 8 * Grid;
    private const long GndRailDrop = 5 * Grid;
    /// <summary>
    /// Offset from originX to the first input cap. It is also the margin left of the leftmost input
    /// tap and the x offset of the ground flag anchor.
    /// </summary>
    private const long RailSymbolGap = 4 * Grid;
    private const long OutRailSymbolGap = 6 * Grid;
    /// <summary>
    /// Height of the short vertical stub that lifts a rail power symbol off its rail.
    /// </summary>
    private const long RailSymbolStub = Grid / 2;

    /// <summary>Distance above the bridge line within which the block's external inputs sit
    /// (<see cref="LayoutEngine.ExternalPortNames"/>).</summary>
    public const long AboveReach = 8 * Grid;

    /// <summary>Distance below the bridge line within which the block's external outputs sit
    /// (<see cref="LayoutEngine.ExternalPortNames"/>).</summary>
    public const long BelowReach = 9 * Grid;

    /// <summary>
    /// True when <paramref name="block"/> holds exactly one regulator that touches a positive rail
    /// and ground, and every other part is a two-pin decoupling cap to ground.
    /// </summary>
    public static bool Matches(IReadOnlyList<DesignPart> block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // A single part cannot be both a regulator and a cap.
        if (block.Count < 2) return false;
        // IsRegulator also accepts any part with three or more connected pins, so a block holding
        // two such parts is rejected here.
        var regulators = block.Where(IsRegulator).ToList();
        if (regulators.Count != 1) return false;
        var reg = regulators[0];
        bool hasRail = reg.PinNets.Values.Any(LayoutNets.IsPositiveRail);
        bool hasGnd = reg.PinNets.Values.Any(LayoutNets.IsGround);
        if (!hasRail || !hasGnd) return false;
        return block.Where(p => !ReferenceEquals(p, reg)).All(IsDecouplingCap);
    }

    /// <summary>
    /// Places the regulator + caps and authors rail/ground wires. Returns false when
    /// <see cref="Matches"/> does not hold. When <paramref name="emitBoundaryLabels"/> is true,
    /// external In/Out rail labels and the input rail and ground flag anchors are emitted here;
    /// otherwise they are left to the caller.
    /// </summary>
    public static bool Build(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        IReadOnlyList<DesignPart> block,
        long originX,
        long laneY,
        bool emitBoundaryLabels = false)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(block);
        if (!Matches(block)) return false;

        // Matches guarantees that exactly one regulator exists, so First cannot throw.
        var reg = block.First(IsRegulator);
        var caps = block.Where(p => !ReferenceEquals(p, reg)).ToList();

        var (inRail, outRail, gndNet) = ClassifyRegulatorRails(reg);
        var inCaps = caps.Where(c => CapRail(c).Equals(inRail, StringComparison.Ordinal)).ToList();
        // When both rails are the same net, the regulator is single-rail and every matching cap
        // goes on the input side.
        var outCaps = inRail.Equals(outRail, StringComparison.Ordinal)
            ? new List<DesignPart>()
            : caps.Where(c => CapRail(c).Equals(outRail, StringComparison.Ordinal)).ToList();
        // Caps tied to neither rail are appended to the input side, so no cap is dropped.
        var otherCaps = caps.Where(c => !inCaps.Contains(c) && !outCaps.Contains(c)).ToList();
        inCaps.AddRange(otherCaps);
        var sortedInCaps = SortByCapacitanceDescending(inCaps);
        var sortedOutCaps = SortByCapacitanceDescending(outCaps);

        var regSym = geom.SymbolBox(reg, Vector2L.Zero, 0, MirrorDirection.None);
        long regLeftRel = regSym.Position.X;
        // The target for the regulator's left edge is the x after the last input cap plus LdoGap;
        // subtracting regLeftRel turns that target into a symbol origin. Example: 3 input caps put
        // the left edge at originX + 4G + 2·6G + 8G = originX + 24G, and 0 caps give Max(0, -1) =
        // 0 pitches.
        long regXAbs = originX + RailSymbolGap + Math.Max(0, sortedInCaps.Count - 1) * CapPitch + LdoGap - regLeftRel;
        var regLoc = LayoutGrid.Snap(new Vector2L(LayoutGrid.SnapCoord(regXAbs), laneY));
        var regPlaced = geom.SymbolBox(reg, regLoc, 0, MirrorDirection.None);
        // The two text positions sit one grid right of the placed box, one grid above and one
        // below the origin, relative to the symbol origin.
        long regDesX = LayoutGrid.SnapCoord(regPlaced.Right - regLoc.X + Grid);
        plan.Symbols.Add(new PlacedSymbol(
            reg, regLoc, 0, MirrorDirection.None,
            new TextPlacement(
                new Vector2L(regDesX, -Grid),
                new Vector2L(regDesX, Grid))));

        var pins = ResolveRegulatorPins(reg, geom, regLoc, inRail, outRail, gndNet);
        // The input rail runs at the y of the regulator's input pin, or at laneY when there is
        // none. The output rail falls back to the input rail's y.
        long inRailY = pins.In?.Y ?? laneY;
        long outRailY = pins.Out?.Y ?? inRailY;

        var capInPins = new List<Vector2L>();
        var capGndPins = new List<Vector2L>();
        // This start x matches the offset used for the regulator, so the caps fill exactly the
        // space reserved before LdoGap.
        long capX = LayoutGrid.SnapCoord(originX + RailSymbolGap);
        foreach (var cap in sortedInCaps)
            capX = PlaceCapOnRail(plan, geom, cap, capX, inRailY, capInPins, capGndPins);

        var capOutPins = new List<Vector2L>();
        // The same capX variable is reused: output caps restart LdoGap right of the regulator's
        // placed box.
        capX = LayoutGrid.SnapCoord(regPlaced.Right + LdoGap);
        foreach (var cap in sortedOutCaps)
            capX = PlaceCapOnRail(plan, geom, cap, capX, outRailY, capOutPins, capGndPins);

        // Larger Y is lower on the sheet, so the ground rail goes one grid below the lowest cap
        // ground pin or regulator ground pin.
        long gndRailY = Math.Max(capGndPins.Select(p => p.Y).DefaultIfEmpty(laneY).Max(),
            pins.Ground?.Y ?? laneY) + Grid;
        // The rail is then held at least GndRailDrop below the lane and snapped upward. Example:
        // the lowest pin at laneY + 3G gives laneY + 4G, which is raised to laneY + 5G.
        gndRailY = LayoutGrid.SnapCoordUp(Math.Max(gndRailY, laneY + GndRailDrop));

        WireInputRail(plan, inRail, pins, capInPins, inRailY, emitBoundaryLabels);
        WireOutputRail(plan, outRail, pins, capOutPins, outRailY, emitBoundaryLabels);
        WireGroundRail(plan, gndNet, pins, capGndPins, gndRailY, emitBoundaryLabels);
        return true;
    }

    /// <summary>
    /// Places one cap vertically so that its rail pin lands exactly on railY, records its rail and
    /// ground pin positions, and returns the x for the next cap, one CapPitch on.
    /// </summary>
    private static long PlaceCapOnRail(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        DesignPart cap,
        long capX,
        long railY,
        List<Vector2L> railPins,
        List<Vector2L> gndPins)
    {
        // This probe only compares the two pins' relative heights, so its exact origin does not
        // matter.
        var orientTop = OrientCapRailTop(cap, geom, LayoutGrid.Snap(new Vector2L(capX, railY)));
        string railPin = orientTop.RailPin;
        string gndPin = orientTop.GndPin;
        var mirror = orientTop.Mirror;
        // The pin offset is taken at a zero origin with the chosen mirror, so railY minus its Y is
        // the origin that puts the rail pin on the rail.
        var relRail = geom.PinPosition(cap, railPin, Vector2L.Zero, 0, mirror);
        var capLoc = LayoutGrid.Snap(new Vector2L(capX, railY - relRail.Y));
        var capRail = geom.PinPosition(cap, railPin, capLoc, 0, mirror);
        var capGnd = geom.PinPosition(cap, gndPin, capLoc, 0, mirror);
        plan.Symbols.Add(new PlacedSymbol(
            cap, capLoc, 0, mirror,
            new TextPlacement(
                new Vector2L(PowerStubLen, -Grid),
                new Vector2L(PowerStubLen, Grid))));
        railPins.Add(capRail);
        gndPins.Add(capGnd);
        return LayoutGrid.SnapCoord(capX + CapPitch);
    }

    /// <summary>
    /// Values that fail to parse sort last through NegativeInfinity, and ties fall back to ordinal
    /// RefDes so the order is deterministic. Example: 10u, 100n and an unparsed value come out in
    /// that order.
    /// </summary>
    private static List<DesignPart> SortByCapacitanceDescending(IEnumerable<DesignPart> caps) =>
        caps
            .OrderByDescending(c => TorlaVo.Core.DesignQuality.CapacitorValue.TryParseFarads(c.Value, out double v) ? v : double.NegativeInfinity)
            .ThenBy(c => c.RefDes, StringComparer.Ordinal)
            .ToList();

    private static void WireInputRail(
        SchematicLayoutPlan plan,
        string inRail,
        RegulatorPins regPins,
        List<Vector2L> inCapRailPins,
        long railY,
        bool emitBoundaryLabels)
    {
        // With no input pin, nothing is drawn for the input rail, not even its power symbol.
        if (regPins.In is not { } regIn) return;
        // The rail starts one RailSymbolGap left of the leftmost input tap or regulator input pin,
        // and it ends at the regulator's input pin.
        long railLeft = LayoutGrid.SnapCoord(
            inCapRailPins.Select(p => p.X).Append(regIn.X).Min() - RailSymbolGap);
        long railRight = regIn.X;
        // Splitting the rail at each tap x makes every tap a segment endpoint instead of a point
        // in the middle of a wire.
        AddSplitH(plan, railY, inCapRailPins.Select(p => p.X).Append(railLeft).Append(railRight));
        foreach (var p in inCapRailPins)
            AddJunctionIfMid(plan, new Vector2L(p.X, railY), railLeft, railRight);
        // The enable pin is the regulator's second input-rail pin. It is tied by a vertical drop
        // from the rail, at its own x clamped into the rail span, plus a horizontal jog when
        // clamping moved it.
        if (regPins.Enable is { } en)
        {
            long ex = Math.Clamp(en.X, railLeft, railRight);
            AddV(plan, ex, railY, en.Y);
            if (ex != en.X)
                AddH(plan, ex, en.X, en.Y);
            AddJunctionIfMid(plan, new Vector2L(ex, railY), railLeft, railRight);
        }

        if (emitBoundaryLabels)
        {
            // The label stub extends PowerStubLen left of the rail end, and rotation 180 faces the
            // label outward to the left.
            long inLabelX = LayoutGrid.SnapCoord(railLeft - PowerStubLen);
            AddH(plan, inLabelX, railLeft, railY);
            plan.BoundaryLabels.Add(new PlannedBoundaryLabel(
                inRail, new Vector2L(inLabelX, railY), 180.0, LabelShape.Passive));

            long inVccX = LayoutGrid.SnapCoord(railLeft + PowerStubLen);
            plan.FlagAnchors.Add(new PlannedFlagAnchor(
                inRail, new Vector2L(inVccX, railY - RailSymbolStub), 0,
                new Vector2L(inVccX, railY)));
        }

        // The input power symbol always sits above the rail's left end, pointing up.
        var inVcc = LayoutGrid.Snap(new Vector2L(railLeft, railY - RailSymbolStub));
        AddV(plan, railLeft, railY, inVcc.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(inRail, inVcc, new Vector2L(0, -1), 0));
    }

    private static void WireOutputRail(
        SchematicLayoutPlan plan,
        string outRail,
        RegulatorPins regPins,
        List<Vector2L> outCapRailPins,
        long railY,
        bool emitBoundaryLabels)
    {
        // With no output pin, which includes the single-rail case, the output rail, its label and
        // its symbol are all skipped.
        if (regPins.Out is not { } regOut) return;
        long railLeft = regOut.X;
        // The rail runs from the regulator's output pin to one CapPitch past the rightmost output
        // cap pin, or past the output pin itself when there are no caps.
        long railRight = LayoutGrid.SnapCoord(
            outCapRailPins.Select(p => p.X).Append(regOut.X).Max() + CapPitch);
        AddSplitH(plan, railY, outCapRailPins.Select(p => p.X).Append(railLeft).Append(railRight));
        foreach (var p in outCapRailPins)
            AddJunctionIfMid(plan, new Vector2L(p.X, railY), railLeft, railRight);

        if (emitBoundaryLabels)
        {
            // The outward label stub reuses GndRailDrop as its length, measured right of the rail
            // end.
            long outLabelX = LayoutGrid.SnapCoord(railRight + GndRailDrop);
            AddH(plan, railRight, outLabelX, railY);
            plan.BoundaryLabels.Add(new PlannedBoundaryLabel(
                outRail, new Vector2L(outLabelX, railY), 0, LabelShape.Passive));
        }

        var outVcc = LayoutGrid.Snap(new Vector2L(railRight, railY - RailSymbolStub));
        AddV(plan, railRight, railY, outVcc.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(outRail, outVcc, new Vector2L(0, -1), 0));
    }

    private static void WireGroundRail(
        SchematicLayoutPlan plan,
        string gndNet,
        RegulatorPins regPins,
        List<Vector2L> capGndPins,
        long gndRailY,
        bool emitBoundaryLabels)
    {
        // The ground rail spans every cap ground pin plus the regulator ground pin. With none of
        // them, nothing is drawn.
        var gndPinXs = new List<long>();
        gndPinXs.AddRange(capGndPins.Select(p => p.X));
        if (regPins.Ground is { } g) gndPinXs.Add(g.X);
        if (gndPinXs.Count == 0) return;

        long gndLeft = gndPinXs.Min();
        long gndRight = gndPinXs.Max();
        AddH(plan, gndLeft, gndRight, gndRailY);
        foreach (var p in capGndPins)
        {
            // Each cap ground pin drops vertically to the rail, and it gets a junction only when
            // it lands strictly inside the span.
            AddV(plan, p.X, p.Y, gndRailY);
            AddJunctionIfMid(plan, new Vector2L(p.X, gndRailY), gndLeft, gndRight);
        }

        if (regPins.Ground is { } regGnd)
        {
            AddV(plan, regGnd.X, regGnd.Y, gndRailY);
            AddJunctionIfMid(plan, new Vector2L(regGnd.X, gndRailY), gndLeft, gndRight);
        }

        // The ground symbol hangs PowerStubLen below the rail's left end, pointing down.
        var gndVee = LayoutGrid.Snap(new Vector2L(gndLeft, gndRailY + PowerStubLen));
        AddV(plan, gndLeft, gndRailY, gndVee.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(gndNet, gndVee, new Vector2L(0, 1), 0));

        if (emitBoundaryLabels)
        {
            long gndX = LayoutGrid.SnapCoord(gndLeft + RailSymbolGap);
            plan.FlagAnchors.Add(new PlannedFlagAnchor(
                gndNet, new Vector2L(gndX, gndRailY + PowerStubLen),
                180.0,
                new Vector2L(gndX, gndRailY)));
        }
    }

    /// <summary>
    /// Absolute pin positions; each one is null when the regulator has no pin on that role's net.
    /// </summary>
    private sealed record RegulatorPins(Vector2L? In, Vector2L? Enable, Vector2L? Out, Vector2L? Ground);

    private static RegulatorPins ResolveRegulatorPins(
        DesignPart reg,
        IPinGeometry geom,
        Vector2L origin,
        string inRail,
        string outRail,
        string gndNet)
    {
        Vector2L? inPin = null;
        Vector2L? outPin = null;
        Vector2L? gndPin = null;
        Vector2L? enPin = null;
        // Pins are visited in ordinal key order, so the resolved roles are deterministic.
        foreach (var (pin, net) in reg.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var abs = geom.PinPosition(reg, pin, origin, 0, MirrorDirection.None);
            // Ground is checked first. A pin on the output net counts as Out only when it differs
            // from the input net; otherwise it falls through to the input branch.
            if (net.Equals(gndNet, StringComparison.Ordinal))
                gndPin = abs;
            else if (net.Equals(outRail, StringComparison.Ordinal) && !outRail.Equals(inRail, StringComparison.Ordinal))
                outPin = abs;
            else if (net.Equals(inRail, StringComparison.Ordinal))
            {
                // Among the input-rail pins, the highest one (smallest Y) becomes In and the one
                // it displaces becomes Enable. With three or more such pins, Enable holds
                // whichever lower pin was assigned last.
                if (inPin is not { } first || abs.Y < first.Y)
                {
                    enPin = inPin;
                    inPin = abs;
                }
                else
                    enPin = abs;
            }
        }

        return new RegulatorPins(inPin, enPin, outPin, gndPin);
    }

    private static (string In, string Out, string Gnd) ClassifyRegulatorRails(DesignPart reg)
    {
        // The ground net falls back to the literal "GND" when no pin is on ground.
        string gndNet = reg.PinNets.Values.FirstOrDefault(LayoutNets.IsGround) ?? "GND";

        // Counts how many regulator pins sit on each positive rail.
        var railVotes = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in reg.PinNets.Values.Where(LayoutNets.IsPositiveRail))
            railVotes[r] = railVotes.TryGetValue(r, out int v) ? v + 1 : 1;

        if (railVotes.Count == 0)
            return (gndNet, gndNet, gndNet);
        // A single positive rail means In and Out are the same net, which Build treats as a block
        // with only an input side.
        if (railVotes.Count == 1)
        {
            string only = railVotes.Keys.First();
            return (only, only, gndNet);
        }

        // The first choice is pin names that the classifier recognizes as input or output ports,
        // used only when the two names resolve to different rails.
        string? namedIn = reg.PinNets
            .Where(kv => ComponentRoleClassifier.IsInputPortName(kv.Key) && LayoutNets.IsPositiveRail(kv.Value))
            .Select(kv => kv.Value)
            .FirstOrDefault();
        string? namedOut = reg.PinNets
            .Where(kv => ComponentRoleClassifier.IsOutputPortName(kv.Key) && LayoutNets.IsPositiveRail(kv.Value))
            .Select(kv => kv.Value)
            .FirstOrDefault();
        if (namedIn is not null && namedOut is not null && !namedIn.Equals(namedOut, StringComparison.Ordinal))
            return (namedIn, namedOut, gndNet);

        // Rail names that encode a voltage: when the two highest differ by at least 0.05 V,
        // the highest-voltage rail is taken as the input.
        var encodedVolts = railVotes.Keys
            .Select(r => (Rail: r, Volts: RailVolts(r)))
            .Where(t => t.Volts is not null)
            .OrderByDescending(t => t.Volts!.Value)
            .ThenBy(t => t.Rail, StringComparer.Ordinal)
            .ToList();
        if (encodedVolts.Count >= 2
            && Math.Abs(encodedVolts[0].Volts!.Value - encodedVolts[1].Volts!.Value) >= 0.05)
        {
            string decIn = encodedVolts[0].Rail;
            // The output is the first other rail in the dictionary's enumeration.
            string decOut = railVotes.Keys.First(r => !r.Equals(decIn, StringComparison.Ordinal));
            return (decIn, decOut, gndNet);
        }

        // The last fallback makes the rail with the most pins the input, with ties broken by
        // ordinal name.
        var sorted = railVotes.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
        string inRail = sorted[0].Key;
        string outRail = railVotes.Keys.First(r => !r.Equals(inRail, StringComparison.Ordinal));
        return (inRail, outRail, gndNet);
    }

    private static double? RailVolts(string rail)
    {
        // Parses names like "+3V3" → 3.3, "5V" → 5 and "1V25" → 1.25. A leading '+' is ignored and
        // the V may be any case. There is no result when no V exists or the part before it is not
        // an integer, for example "VCC".
        string s = rail.TrimStart('+');
        int vIdx = s.IndexOf('V', StringComparison.OrdinalIgnoreCase);
        if (vIdx < 0) return null;
        string whole = s[..vIdx];
        string frac = s[(vIdx + 1)..];
        if (!int.TryParse(whole, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int w))
            return null;
        // A fraction that is empty or not a number leaves just the whole volts.
        return frac.Length == 0
            ? w
            : int.TryParse(frac, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int f)
                ? w + f / Math.Pow(10, frac.Length)
                : w;
    }

    private static (string RailPin, string GndPin, MirrorDirection Mirror) OrientCapRailTop(
        DesignPart cap,
        IPinGeometry geom,
        Vector2L origin)
    {
        // The ground pin is the first pin on a ground net, and the rail pin is the first other
        // pin.
        string gndKey = cap.PinNets.First(kv => LayoutNets.IsGround(kv.Value)).Key;
        string railKey = cap.PinNets.First(kv => kv.Key != gndKey).Key;
        var relRail = geom.PinPosition(cap, railKey, origin, 0, MirrorDirection.None);
        var relGnd = geom.PinPosition(cap, gndKey, origin, 0, MirrorDirection.None);
        // The cap is mirrored when its ground pin would sit above its rail pin unmirrored, so the
        // rail pin always faces the rail and the ground pin faces down.
        var mirror = relGnd.Y < relRail.Y ? MirrorDirection.X : MirrorDirection.None;
        return (railKey, gndKey, mirror);
    }

    /// <summary>
    /// Gives an empty string when every pin is on ground.
    /// </summary>
    private static string CapRail(DesignPart cap) =>
        cap.PinNets.Values.FirstOrDefault(n => !LayoutNets.IsGround(n)) ?? string.Empty;

    private static bool IsRegulator(DesignPart part) =>
        part.SemanticSymbolLibId.StartsWith("Regulator", StringComparison.Ordinal)
        || part.PinNets.Count >= 3;

    /// <summary>
    /// Requires exactly two pins, at least one on ground and at least one off it.
    /// </summary>
    private static bool IsDecouplingCap(DesignPart part) =>
        part.PinNets.Count == 2
        && part.PinNets.Values.Any(LayoutNets.IsGround)
        && part.PinNets.Values.Any(n => !LayoutNets.IsGround(n));

    private static void AddH(SchematicLayoutPlan plan, long x1, long x2, long y)
    {
        // Zero-length segments are skipped, and the endpoints are stored left to right.
        if (x1 == x2) return;
        plan.Wires.Add(new PlannedWire(new Vector2L(Math.Min(x1, x2), y), new Vector2L(Math.Max(x1, x2), y)));
    }

    private static void AddSplitH(SchematicLayoutPlan plan, long y, IEnumerable<long> stops)
    {
        // Duplicate stops collapse into one, and fewer than two distinct stops produce no wire.
        var ordered = stops.Distinct().OrderBy(x => x).ToList();
        for (int k = 1; k < ordered.Count; k++)
            AddH(plan, ordered[k - 1], ordered[k], y);
    }

    private static void AddV(SchematicLayoutPlan plan, long x, long y1, long y2)
    {
        // Zero-length segments are skipped, and the endpoints are stored top to bottom.
        if (y1 == y2) return;
        plan.Wires.Add(new PlannedWire(new Vector2L(x, Math.Min(y1, y2)), new Vector2L(x, Math.Max(y1, y2))));
    }

    private static void AddJunctionIfMid(SchematicLayoutPlan plan, Vector2L at, long leftX, long rightX)
    {
        // The bounds are strict: taps at a rail's ends are not marked with a junction, only
        // interior taps are.
        if (at.X > leftX && at.X < rightX)
            plan.Junctions.Add(new PlannedJunction(at));
    }
}
