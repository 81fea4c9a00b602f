/*
 * Lays out a block with one regulator and one inductor as a switching converter. It produces a
 * schematic plan of placed symbols, wires, junctions and power symbols. Matches decides whether
 * the block fits: distinct input and output rails from ClassifyRails, an inductor on one of them,
 * and every other part in an allowed shunt, catch-diode or feedback-divider role. Build repeats
 * those lookups, places the regulator, and places the input shunts to its left. It then runs the
 * buck side when the inductor touches the output rail and the boost side otherwise; each side
 * appends to shared tap lists for the ground, input and output rails. The rails are wired last
 * from those lists, so every placement step must finish before WireGroundRail, WireInputRail and
 * WireOutputRail run.
 */
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Composite topology layout for a switching converter.
/// </summary>
public static class SwitchingConverterLayout
{
    /// <summary>
    /// Base step for every offset in this class; the other lengths are multiples of it except
    /// RailSymbolStub, which is half a step, so anchors built from that one are passed through
    /// LayoutGrid.Snap.
    /// </summary>
    private const long Grid = 25400;
    /// <summary>
    /// Two steps (50800), used for several offsets: the boost coil row above the regulator box, the
    /// boost switch column, the gap between the two divider resistors, and the ground symbol's drop
    /// below its rail.
    /// </summary>
    private const long PowerStubLen = Grid * 2;
    private const long RailSymbolStub = Grid / 2;
    /// <summary>
    /// Horizontal distance between neighbouring vertical shunt columns, six steps (152400); each
    /// PlaceVerticalShunt call returns the column this far to the right.
    /// </summary>
    private const long ShuntPitch = Grid * 6;
    /// <summary>
    /// Clearance between the outermost rail tap and a rail's power symbol; Build also reserves it
    /// left of the input shunts, and reserves it a second time on the boost path.
    /// </summary>
    private const long RailSymbolGap = Grid * 4;
    /// <summary>
    /// Minimum distance from the output rail to the ground rail; Build uses the larger of this and
    /// one step past the largest ground-point Y.
    /// </summary>
    private const long GndDrop = Grid * 6;

    /// <summary>Maximum pre-assigned X reach above a comp block (input/gnd verticals).</summary>
    public const long AboveReach = Grid * 10;

    /// <summary>Maximum pre-assigned X reach below a comp block (buck/boost sink side).</summary>
    public const long BelowReach = Grid * 18;

    /// <summary>True when the block matches buck, boost, or inverting converter topology.</summary>
    public static bool Matches(IReadOnlyList<DesignPart> block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // IsRegulator accepts any part with three or more pins, so a block holding two such parts
        // fails here.
        var regs = block.Where(IsRegulator).ToList();
        if (regs.Count != 1)
        {
            return false;
        }

        var reg = regs[0];
        // Both checks must pass before ClassifyRails runs, because its fallback calls First on the
        // regulator's positive rails.
        if (!reg.PinNets.Values.Any(LayoutNets.IsPositiveRail) ||
            !reg.PinNets.Values.Any(LayoutNets.IsGround))
        {
            return false;
        }

        var (inRail, outRail) = ClassifyRails(block, reg);
        // ClassifyRails returns one rail for both roles when no distinct output can be chosen, and
        // such a block is rejected.
        if (outRail.Equals(inRail, StringComparison.Ordinal))
        {
            return false;
        }

        // Build repeats this exact inductor lookup, so the two predicates must stay identical.
        var inductor = block.FirstOrDefault(p =>
            IsInductor(p) && (TwoPinTouches(p, outRail) || TwoPinTouches(p, inRail)));
        if (inductor is null)
        {
            return false;
        }

        var gnd = reg.PinNets.Values.First(LayoutNets.IsGround);
        // The switch node is a regulator net that is neither a rail nor ground and also sits on
        // the inductor; it is empty when there is none, and an empty value disables the
        // catch-diode role below.
        var swNet = reg.PinNets.Values.FirstOrDefault(n =>
            !LayoutNets.IsPositiveRail(n) &&
            !LayoutNets.IsGround(n) &&
            inductor.PinNets.Values.Contains(n, StringComparer.Ordinal)) ?? string.Empty;
        // Computed after swNet so the switch node is excluded; an empty result admits no divider
        // parts.
        var fbNet = FeedbackNet(reg, swNet);

        // Each part must fill one role: regulator, inductor, input shunt, output shunt, the first
        // diode from switch node to ground (buck only), the first part from output rail to
        // feedback, or any part from feedback to ground. Example: a second resistor from the
        // output rail to feedback is not the first such part, so it fails every test and the match
        // fails.
        return block.All(p =>
            p == reg ||
            p == inductor ||
            TwoPinTouches(p, inRail) && TwoPinTouches(p, gnd) ||
            TwoPinTouches(p, outRail) && TwoPinTouches(p, gnd) ||
            swNet.Length > 0 && TwoPinTouches(inductor, outRail) && p == block.FirstOrDefault(q =>
                q != reg && q != inductor && IsDiode(q) && TwoPinTouches(q, swNet) && TwoPinTouches(q, gnd)) ||
            fbNet.Length > 0 && p == block.FirstOrDefault(q =>
                q != reg && q != inductor && TwoPinTouches(q, outRail) && TwoPinTouches(q, fbNet)) ||
            fbNet.Length > 0 && TwoPinTouches(p, fbNet) && TwoPinTouches(p, gnd));
    }

    /// <inheritdoc cref="CompositeTopologyLayout.TryBuild"/>
    public static bool Build(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        IReadOnlyList<DesignPart> block,
        long originX,
        long laneY)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(block);

        // The lookups below repeat those in Matches instead of receiving their results, so any
        // change to one must be mirrored in the other.
        if (!Matches(block))
        {
            return false;
        }

        var reg = block.First(IsRegulator);
        var (inRail, outRail) = ClassifyRails(block, reg);
        var gnd = reg.PinNets.Values.First(LayoutNets.IsGround);
        var inductor = block.First(p =>
            IsInductor(p) && (TwoPinTouches(p, outRail) || TwoPinTouches(p, inRail)));
        // An inductor that reaches the output rail selects the buck layout; otherwise it sits on
        // the input rail and BuildBoostSides is used.
        var isBuck = TwoPinTouches(inductor, outRail);

        var swNet = reg.PinNets.Values.FirstOrDefault(n =>
            !LayoutNets.IsPositiveRail(n) &&
            !LayoutNets.IsGround(n) &&
            inductor.PinNets.Values.Contains(n, StringComparer.Ordinal)) ?? string.Empty;
        var others = block.Where(p => p != reg && p != inductor).ToList();
        // Counted before anything is placed so that the regulator can be pushed right far enough
        // to leave room for every input shunt column.
        var inputShuntCount = others.Count(p =>
            TwoPinTouches(p, inRail) && TwoPinTouches(p, gnd));

        // Measured at the origin to learn where the body's left edge lies relative to the symbol
        // anchor.
        var regBox = geom.SymbolBox(reg, new Vector2L(0, 0), 0, MirrorDirection.None);
        // Space left of the body: one symbol gap, one pitch per input shunt plus one more, and an
        // extra gap on the boost path. Example: two input shunts give 4 + 3×6 = 22 steps (558800)
        // for buck and 26 steps for boost.
        var gndGap = RailSymbolGap + (inputShuntCount + 1) * ShuntPitch + (isBuck ? 0 : RailSymbolGap);
        // Subtracting regBox.Position.X places the body's left edge, not the anchor, at originX +
        // gndGap.
        var regPos = LayoutGrid.Snap(new Vector2L(
            LayoutGrid.SnapCoord(originX + gndGap - regBox.Position.X),
            laneY));
        var regDrawn = geom.SymbolBox(reg, regPos, 0, MirrorDirection.None);
        var regText = isBuck
            ? SymbolTextPlacer.Place(regDrawn, regPos, SymbolTextConvention.Stacked)
            : SymbolTextPlacer.Place(regDrawn, regPos, SymbolTextConvention.ValueRightOfBody);
        plan.Symbols.Add(new PlacedSymbol(reg, regPos, 0, MirrorDirection.None, regText));

        var voutPin = (Vector2L?)null;
        var swRegPin = (Vector2L?)null;
        var fbRegPin = (Vector2L?)null;
        var inRailPins = new List<Vector2L>();
        var gndRegPins = new List<Vector2L>();
        var fbNet = FeedbackNet(reg, swNet);

        // Pins are visited in ordinal key order so equal input gives the same plan. Each pin takes
        // the first role it matches, checked in the order ground, input rail, output rail, switch,
        // feedback. A later output, switch or feedback pin overwrites an earlier one, while ground
        // and input pins are all kept.
        foreach (var (pin, net) in reg.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var pos = geom.PinPosition(reg, pin, regPos, 0, MirrorDirection.None);
            if (LayoutNets.IsGround(net))
            {
                gndRegPins.Add(pos);
                continue;
            }

            if (net.Equals(inRail, StringComparison.Ordinal))
            {
                inRailPins.Add(pos);
                continue;
            }

            if (net.Equals(outRail, StringComparison.Ordinal))
            {
                voutPin = pos;
                continue;
            }

            if (net.Equals(swNet, StringComparison.Ordinal))
            {
                swRegPin = pos;
                continue;
            }

            // The length check stops an empty fbNet from matching a pin whose net name is also
            // empty.
            if (fbNet.Length > 0 && net.Equals(fbNet, StringComparison.Ordinal))
            {
                fbRegPin = pos;
            }
        }

        // The input pin with the smallest Y becomes the bus's right end; the other input pins get
        // stubs in WireInputRail, and when there is no input pin the input bus is not drawn.
        var vinPin = inRailPins.Count > 0
            ? inRailPins.OrderBy(p => p.Y).First()
            : (Vector2L?)null;
        var enPins = inRailPins.Where(p => vinPin is { } v && p != v).ToList();
        var inRailY = vinPin?.Y ?? laneY;
        var gndTaps = new List<Vector2L>();
        var inRailTaps = new List<Vector2L>();
        var outRailTaps = new List<Vector2L>();
        // Input shunt columns start three steps left of the body for buck and five for boost, then
        // move one pitch further left for each shunt.
        var inShuntX = LayoutGrid.SnapCoord(regDrawn.Position.X - (isBuck ? 3 : 5) * Grid);
        foreach (var p in others.Where(p => TwoPinTouches(p, inRail) && TwoPinTouches(p, gnd)))
        {
            // The returned next column is discarded because it lies to the right, while input
            // shunts step left at the end of this loop.
            _ = PlaceVerticalShunt(plan, geom, p, inShuntX, gnd, inRailY, out var tapPin, gndTaps);
            // The label override edits the last entry of plan.Symbols, so it depends on the
            // placement call leaving this shunt's symbol there; fixed offsets replace the text
            // position that placement chose.
            var last = plan.Symbols.Count - 1;
            plan.Symbols[last] = plan.Symbols[last] with
            {
                Text = new TextPlacement(new Vector2L(-50800, -25400), new Vector2L(-50800, Grid))
            };

            inRailTaps.Add(tapPin);
            inShuntX = LayoutGrid.SnapCoord(inShuntX - ShuntPitch);
        }

        // Both branches return the output rail Y and the output symbol X and append to gndTaps and
        // outRailTaps; the boost branch also adds the coil's junction to inRailTaps, which is why
        // the input rail is wired afterwards.
        long outRailY;
        long symX;
        if (isBuck)
        {
            (outRailY, symX) = BuildBuckOutputSide(
                plan, geom, others, inductor, regDrawn, swRegPin, voutPin, outRail, swNet, fbNet, fbRegPin, gnd,
                laneY, gndTaps, outRailTaps);
        }
        else
        {
            (outRailY, symX) = BuildBoostSides(
                plan, geom, others, inductor, regDrawn, swRegPin, voutPin, outRail, inRail, fbNet, fbRegPin, gnd,
                inRailY, gndTaps, outRailTaps, inRailTaps);
        }

        // Example: ground points reaching Y 300000 with an output rail at 100000 give max(325400,
        // 252400) = 325400 before SnapCoordUp.
        var gndRailY = LayoutGrid.SnapCoordUp(
            Math.Max(
                gndTaps.Select(p => p.Y).Concat(gndRegPins.Select(p => p.Y)).DefaultIfEmpty(laneY).Max() + Grid,
                outRailY + GndDrop));
        WireGroundRail(plan, gnd, gndTaps, gndRegPins, gndRailY);
        // Without an input pin, the input shunt tops collected in inRailTaps stay unwired.
        if (vinPin is { } vin)
        {
            WireInputRail(plan, inRail, vin, inRailTaps, enPins, inRailY, originX);
        }

        WireOutputRail(plan, outRail, outRailTaps, outRailY, symX);

        return true;
    }

    /// <summary>
    /// Builds the buck side rightward from three steps past the body: catch diode, inductor, output
    /// shunts, then the divider. All of these hang from the switch pin's row, which also serves as
    /// the output rail, and cursorX carries the next free column from one placement to the next.
    /// </summary>
    private static (long OutRailY, long SymX) BuildBuckOutputSide(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        List<DesignPart> others,
        DesignPart inductor,
        Box2L regBox,
        Vector2L? swRegPin,
        Vector2L? voutPin,
        string outRail,
        string swNet,
        string fbNet,
        Vector2L? fbRegPin,
        string gnd,
        long laneY,
        List<Vector2L> gndTaps,
        List<Vector2L> outRailTaps)
    {
        // Falls back to the output pin's Y, then laneY, when the regulator has no switch pin.
        var swY = swRegPin?.Y ?? voutPin?.Y ?? laneY;
        var cursorX = LayoutGrid.SnapCoord(regBox.Right + Grid * 3);
        var catchDiode = others.FirstOrDefault(p =>
            IsDiode(p) && TwoPinTouches(p, swNet) && TwoPinTouches(p, gnd));
        Vector2L? diodeTop = null;
        if (catchDiode is not null)
        {
            // The diode's top lands on the switch row, so the switch pin, diode top and coil input
            // form one chain, with a junction at the diode.
            cursorX = PlaceVerticalShunt(plan, geom, catchDiode, cursorX, gnd, swY, out var top, gndTaps);
            diodeTop = top;
        }

        // cursorX is passed by ref and read again afterwards to place the output shunts; indA is
        // the coil's switch-side end and indB its output end.
        var (indA, indB) = PlaceHorizontalSeries(plan, geom, inductor, ref cursorX, swY, swNet);
        if (swRegPin is { } swp)
        {
            if (diodeTop is { } dt)
            {
                AddOrtho(plan, swp, dt);
                AddOrtho(plan, dt, indA);
                plan.Junctions.Add(new PlannedJunction(dt));
            }
            else
            {
                AddOrtho(plan, swp, indA);
            }
        }

        var outRailY = swY;
        outRailTaps.Add(indB);
        // The output pin drops straight onto the row only when no switch wire occupies it.
        if (voutPin is { } vo && swRegPin is null)
        {
            AddOrtho(plan, vo, new Vector2L(vo.X, outRailY));
            outRailTaps.Add(new Vector2L(vo.X, outRailY));
        }
        else if (voutPin is { } vr)
        {
            // The switch wire owns the switch row left of the coil, so the output pin is joined
            // at the coil's output end instead.
            AddOrtho(plan, vr, indB);
            plan.Junctions.Add(new PlannedJunction(indB));
        }

        // Each output shunt's top becomes an output-rail tap and its bottom a ground tap, and the
        // cursor moves one pitch right.
        foreach (var p in others.Where(p => TwoPinTouches(p, outRail) && TwoPinTouches(p, gnd)))
        {
            cursorX = PlaceVerticalShunt(plan, geom, p, cursorX, gnd, outRailY, out var tapPin, gndTaps);
            outRailTaps.Add(tapPin);
        }

        var (divTop, divBot) = FindDividerChain(others, outRail, fbNet, gnd);
        long symX;
        // The divider is laid out only when both resistors and a regulator feedback pin exist;
        // otherwise the symbol follows the last free column.
        if (divTop is not null && divBot is not null && fbRegPin is { } fbp)
        {
            var (railPin, fbPin) = PlaceVerticalDividerStack(
                plan, geom, divTop, divBot, cursorX, outRail, fbNet, outRailY, gndTaps);
            outRailTaps.Add(railPin);

            // The feedback route uses a column one gap right of the symbol: across from the pin,
            // vertically to the divider midpoint, then back left. Example: a rail pin at X 1000000
            // gives symX 1101600 and a column at 1203200, before snapping.
            symX = LayoutGrid.SnapCoord(railPin.X + RailSymbolGap);
            var col = LayoutGrid.SnapCoord(symX + RailSymbolGap);
            AddH(plan, fbp.X, col, fbp.Y);
            AddV(plan, col, fbp.Y, fbPin.Y);
            AddH(plan, col, fbPin.X, fbPin.Y);
            plan.Junctions.Add(new PlannedJunction(fbPin));
        }
        else
        {
            // cursorX is already the next free column after the coil or the last shunt.
            symX = LayoutGrid.SnapCoord(cursorX + RailSymbolGap);
        }

        return (outRailY, symX);
    }

    /// <summary>
    /// Builds the non-buck case. The coil sits on a row PowerStubLen before the box's Position.Y;
    /// its input end drops to the input rail and its output end reaches the switch pin through a
    /// column right of the body. The divider and output shunts then fill columns further right at
    /// the output pin's height.
    /// </summary>
    private static (long OutRailY, long SymX) BuildBoostSides(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        List<DesignPart> others,
        DesignPart inductor,
        Box2L regBox,
        Vector2L? swRegPin,
        Vector2L? voutPin,
        string outRail,
        string inRail,
        string fbNet,
        Vector2L? fbRegPin,
        string gnd,
        long inRailY,
        List<Vector2L> gndTaps,
        List<Vector2L> outRailTaps,
        List<Vector2L> inRailTaps)
    {
        var coilY = LayoutGrid.SnapCoordDown(regBox.Position.Y) - PowerStubLen;
        var cursorX = LayoutGrid.SnapCoordDown(regBox.Position.X) - PowerStubLen;
        var (indA, indB) = PlaceHorizontalSeries(plan, geom, inductor, ref cursorX, coilY, inRail);
        // The vertical run joins the coil input to the input rail row, and that point becomes both
        // an input-bus tap and a junction.
        AddV(plan, indA.X, inRailY, indA.Y);
        var inJunction = new Vector2L(indA.X, inRailY);
        inRailTaps.Add(inJunction);
        plan.Junctions.Add(new PlannedJunction(inJunction));

        if (swRegPin is { } swp)
        {
            // The switch column is two steps right of the body; the route runs along the coil row,
            // along that column to the pin's Y, then across into the switch pin.
            var swCol = LayoutGrid.SnapCoord(regBox.Right + PowerStubLen);
            AddH(plan, indB.X, swCol, coilY);
            AddV(plan, swCol, coilY, swp.Y);
            AddH(plan, swCol, swp.X, swp.Y);
        }

        // Without an output pin, the output parts hang from the input rail row.
        var outRailY = voutPin?.Y ?? inRailY;
        var colX = LayoutGrid.SnapCoord(regBox.Right + ShuntPitch);
        if (voutPin is { } vo)
        {
            outRailTaps.Add(vo);
        }

        var (divTop, divBot) = FindDividerChain(others, outRail, fbNet, gnd);
        Vector2L? fbTap = null;
        // Here the divider is placed even without a regulator feedback pin; only the wire to the
        // regulator depends on that pin. When placed, the divider takes the first column and
        // pushes the shunts one pitch right.
        if (divTop is not null && divBot is not null)
        {
            var (railPin, fbPin) = PlaceVerticalDividerStack(
                plan, geom, divTop, divBot, colX, outRail, fbNet, outRailY, gndTaps);
            outRailTaps.Add(railPin);
            fbTap = fbPin;
            colX = LayoutGrid.SnapCoord(colX + ShuntPitch);
        }

        foreach (var p in others.Where(p => TwoPinTouches(p, outRail) && TwoPinTouches(p, gnd)))
        {
            colX = PlaceVerticalShunt(plan, geom, p, colX, gnd, outRailY, out var tapPin, gndTaps);
            outRailTaps.Add(tapPin);
        }

        if (fbRegPin is { } fbp && fbTap is { } ft)
        {
            // One step right of the switch column, so the feedback and switch vertical runs sit on
            // separate columns.
            var fbCol = LayoutGrid.SnapCoord(regBox.Right + PowerStubLen + Grid);
            AddH(plan, fbp.X, fbCol, fbp.Y);
            AddV(plan, fbCol, fbp.Y, ft.Y);
            AddH(plan, fbCol, ft.X, ft.Y);
            plan.Junctions.Add(new PlannedJunction(ft));
        }

        // colX is one pitch past the last used column; stepping back and adding a gap puts the
        // symbol just beyond that column. Example: starting column C with one output capacitor
        // leaves colX at C + 6 steps, so the symbol lands at C + 4 steps.
        return (outRailY, LayoutGrid.SnapCoord(colX - ShuntPitch + RailSymbolGap));
    }

    /// <summary>
    /// Returns the first part from the output rail to feedback and the first part from feedback to
    /// ground. Either may be null, and callers place the divider only when both exist; an empty
    /// feedback net yields neither.
    /// </summary>
    private static (DesignPart? Top, DesignPart? Bot) FindDividerChain(
        List<DesignPart> parts, string outRail, string fbNet, string gnd)
    {
        if (fbNet.Length == 0)
        {
            return (null, null);
        }

        var top = parts.FirstOrDefault(p => TwoPinTouches(p, outRail) && TwoPinTouches(p, fbNet));
        var bot = parts.FirstOrDefault(p => TwoPinTouches(p, fbNet) && TwoPinTouches(p, gnd));
        return (top, bot);
    }

    private static string TopKey(DesignPart part, string net) =>
        BlockLayoutPrimitives.TopKey(part, net);

    private static string OtherKey(DesignPart part, string net) =>
        BlockLayoutPrimitives.OtherKey(part, net);

    /// <summary>
    /// Stacks both resistors in colX: the upper one hangs from railY by its output-rail pin, and
    /// the lower one starts PowerStubLen past the upper one's far end with its feedback pin first.
    /// A wire closes that gap, and the lower ground end goes to gndTaps.
    /// </summary>
    private static (Vector2L RailPin, Vector2L FbPin) PlaceVerticalDividerStack(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        DesignPart rTop,
        DesignPart rBot,
        long colX,
        string outRail,
        string fbNet,
        long railY,
        List<Vector2L> gndTaps)
    {
        var topKey = TopKey(rTop, outRail);
        var (railEnd, divTop) = PlaceVerticalTwoPin(plan, geom, rTop, colX, topKey, OtherKey(rTop, outRail), railY);
        var divTopY = divTop.Y + PowerStubLen;
        var botKey = TopKey(rBot, fbNet);
        var (fbPin, gndEnd) = PlaceVerticalTwoPin(plan, geom, rBot, colX, botKey, OtherKey(rBot, fbNet), divTopY);
        AddV(plan, colX, divTop.Y, fbPin.Y);
        gndTaps.Add(gndEnd);
        return (railEnd, fbPin);
    }

    /// <summary>
    /// Places a two-pin part upright in colX with its non-ground pin at railY, records its ground
    /// end in gndTaps, passes the upper pin out through topPin and returns the column one pitch
    /// right.
    /// </summary>
    private static long PlaceVerticalShunt(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        DesignPart part,
        long colX,
        string gnd,
        long railY,
        out Vector2L topPin,
        List<Vector2L> gndTaps)
    {
        // First throws when no pin is on gnd; every caller passes parts already filtered with
        // TwoPinTouches against gnd.
        var gndKey = part.PinNets.First(kv => kv.Value.Equals(gnd, StringComparison.Ordinal)).Key;
        var nonGndKey = part.PinNets.First(kv => kv.Key != gndKey).Key;
        var (railEnd, gndEnd) = PlaceVerticalTwoPin(plan, geom, part, colX, nonGndKey, gndKey, railY);
        topPin = railEnd;
        gndTaps.Add(gndEnd);
        return LayoutGrid.SnapCoord(colX + ShuntPitch);
    }

    private static (Vector2L TopPin, Vector2L BottomPin) PlaceVerticalTwoPin(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        DesignPart part,
        long colX,
        string topKey,
        string botKey,
        long topY) =>
        BlockLayoutPrimitives.PlaceVerticalTwoPin(plan, geom, part, colX, topKey, botKey, topY);

    private static (Vector2L InputPin, Vector2L OutputPin) PlaceHorizontalSeries(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        DesignPart part,
        ref long cursorX,
        long lineY,
        string leftNet) =>
        BlockLayoutPrimitives.PlaceHorizontalSeries(plan, geom, part, ref cursorX, lineY, leftNet);

    /// <summary>
    /// Draws the input bus from the power symbol to the input pin, splitting it at each tap so that
    /// every tap is a wire end. It adds junctions at inner taps, stubs the extra input pins onto
    /// the bus, and places the upward power symbol at the left end.
    /// </summary>
    private static void WireInputRail(
        SchematicLayoutPlan plan,
        string inRail,
        Vector2L vin,
        List<Vector2L> railTaps,
        List<Vector2L> enPins,
        long railY,
        long originX)
    {
        var railLeft = railTaps.Select(p => p.X).Append(vin.X).Min();
        // Takes the smaller of originX and one gap left of the leftmost tap, so the symbol stays
        // left of every input shunt.
        var symX = LayoutGrid.SnapCoord(Math.Min(originX, railLeft - RailSymbolGap));
        var busLeft = symX;
        var busRight = vin.X;
        AddSplitH(plan, railY, new[] { busLeft }.Concat(railTaps.Select(p => p.X)).Concat(new[] { busRight }));
        foreach (var p in railTaps)
        {
            AddJunctionIfMid(plan, new Vector2L(p.X, railY), busLeft, busRight);
        }

        foreach (var pin in enPins)
        {
            // A pin outside the bus span gets its stub at the clamped X plus a horizontal run.
            // Example: a bus from 100000 to 500000 and a pin at X 600000 give a stub at 500000 and
            // a run to 600000.
            var stubX = Math.Clamp(pin.X, busLeft, busRight);
            AddV(plan, stubX, railY, pin.Y);
            if (stubX != pin.X)
            {
                AddH(plan, stubX, pin.X, pin.Y);
            }

            AddJunctionIfMid(plan, new Vector2L(stubX, railY), busLeft, busRight);
        }

        // The anchor is half a step off the rail, so it is re-snapped and joined to the rail with
        // a short vertical wire.
        var symAnchor = LayoutGrid.Snap(new Vector2L(symX, railY - RailSymbolStub));
        AddV(plan, symX, railY, symAnchor.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(
            inRail,
            symAnchor,
            new Vector2L(0, -1),
            0));
    }

    private static void WireOutputRail(
        SchematicLayoutPlan plan,
        string outRail,
        List<Vector2L> taps,
        long railY,
        long symX)
    {
        // With no taps nothing is drawn, not even the power symbol.
        if (taps.Count == 0)
        {
            return;
        }

        var busLeft = taps.Select(p => p.X).Min();
        var busRight = symX;
        // The bus runs from the leftmost tap to symX, split at every tap, with the power symbol
        // placed at its right end.
        AddSplitH(plan, railY, taps.Select(p => p.X).Concat(new[] { busRight }));
        foreach (var p in taps)
        {
            AddJunctionIfMid(plan, new Vector2L(p.X, railY), busLeft, busRight);
        }

        var symAnchor = LayoutGrid.Snap(new Vector2L(symX, railY - RailSymbolStub));
        AddV(plan, symX, railY, symAnchor.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(
            outRail,
            symAnchor,
            new Vector2L(0, -1),
            0));
    }

    private static void WireGroundRail(
        SchematicLayoutPlan plan,
        string gnd,
        List<Vector2L> gndTaps,
        List<Vector2L> regGndPins,
        long gndRailY)
    {
        // Ground bus is drawn as one unsplit span from the leftmost to the rightmost ground point;
        // each point drops vertically onto it, and the symbol hangs PowerStubLen past the left
        // end.
        var xs = gndTaps.Concat(regGndPins).Select(p => p.X).ToList();
        if (xs.Count == 0)
        {
            return;
        }

        var busLeft = xs.Min();
        var busRight = xs.Max();
        AddH(plan, busLeft, busRight, gndRailY);
        foreach (var p in gndTaps.Concat(regGndPins))
        {
            AddV(plan, p.X, p.Y, gndRailY);
            AddJunctionIfMid(plan, new Vector2L(p.X, gndRailY), busLeft, busRight);
        }

        var gndSym = LayoutGrid.Snap(new Vector2L(busLeft, gndRailY + PowerStubLen));
        AddV(plan, busLeft, gndRailY, gndSym.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(
            gnd,
            gndSym,
            new Vector2L(0, 1),
            0));
    }

    /// <summary>
    /// The output rail is the first positive rail, in ordinal order, feeding a two-pin part whose
    /// other net reaches the regulator and continues to ground through another part. The input rail
    /// is another rail, preferring rails on regulator pins. Example: with rails A and B, a resistor
    /// from B to a regulator net plus a part from that net to ground give (A, B).
    /// </summary>
    private static (string InRail, string OutRail) ClassifyRails(IReadOnlyList<DesignPart> block, DesignPart reg)
    {
        var inRails = block
            .SelectMany(p => p.PinNets.Values)
            .Where(LayoutNets.IsPositiveRail)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(r => r, StringComparer.Ordinal)
            .ToList();
        // The literal default applies only when the regulator has no ground net, which Matches
        // rules out.
        var gnd = reg.PinNets.Values.FirstOrDefault(LayoutNets.IsGround) ?? "GND";

        foreach (var rail in inRails)
        {
            foreach (var rTop in block.Where(p => TwoPinTouches(p, rail)))
            {
                var mid = rTop.PinNets.Values.FirstOrDefault(n =>
                    !LayoutNets.IsPositiveRail(n) && !LayoutNets.IsGround(n) &&
                    reg.PinNets.Values.Contains(n, StringComparer.Ordinal));
                if (mid is null || !block.Any(p => p != rTop && TwoPinTouches(p, mid) && TwoPinTouches(p, gnd)))
                {
                    continue;
                }

                // With a single positive rail this falls back to the same rail, which Matches
                // rejects.
                var otherRail = inRails
                    .Where(n => !n.Equals(rail, StringComparison.Ordinal))
                    .OrderByDescending(r => reg.PinNets.Values.Contains(r, StringComparer.Ordinal))
                    .ThenBy(r => r, StringComparer.Ordinal)
                    .FirstOrDefault() ?? rail;
                return (otherRail, rail);
            }
        }

        // Without a divider, the input is a regulator pin named VIN, VI or IN (any case) on a
        // positive rail. Otherwise it is the regulator rail with the highest RailVoltage, where
        // unknown voltages sort last and ties go by ordinal name.
        var deviceIn = reg.PinNets
            .Where(kv => IsInputPinName(kv.Key) && LayoutNets.IsPositiveRail(kv.Value))
            .Select(kv => kv.Value)
            .FirstOrDefault();
        var fallbackIn = deviceIn ?? reg.PinNets.Values
            .Where(LayoutNets.IsPositiveRail)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(r => LayoutNets.RailVoltage(r) ?? double.NegativeInfinity)
            .ThenBy(r => r, StringComparer.Ordinal)
            .First();

        // The output is the first other rail in ordinal order, or the input itself when there is
        // none.
        var outRail = inRails.FirstOrDefault(r => !r.Equals(fallbackIn, StringComparison.Ordinal)) ?? fallbackIn;
        return (fallbackIn, outRail);
    }

    /// <summary>
    /// Returns the first qualifying net in PinNets enumeration order, so with several candidates
    /// that order decides the result.
    /// </summary>
    private static string FeedbackNet(DesignPart reg, string swNet) =>
        reg.PinNets.Values.FirstOrDefault(n =>
            !LayoutNets.IsPositiveRail(n) && !LayoutNets.IsGround(n) && !n.Equals(swNet, StringComparison.Ordinal))
        ?? string.Empty;

    private static bool TwoPinTouches(DesignPart part, string net) =>
        BlockLayoutPrimitives.TwoPinTouches(part, net);

    /// <summary>
    /// Any part with three or more pins counts, whatever its library id.
    /// </summary>
    private static bool IsRegulator(DesignPart part) =>
        part.SemanticSymbolLibId.StartsWith("Regulator", StringComparison.Ordinal) ||
        part.PinNets.Count >= 3;

    private static bool IsInductor(DesignPart part) =>
        part.PinNets.Count == 2 &&
        (part.SemanticSymbolLibId.Equals("Device:L", StringComparison.Ordinal) ||
         part.RefDes.StartsWith('L'));

    private static bool IsDiode(DesignPart part) =>
        BlockLayoutPrimitives.IsDiode(part);

    private static bool IsInputPinName(string pin) =>
        pin.Equals("VIN", StringComparison.OrdinalIgnoreCase) ||
        pin.Equals("VI", StringComparison.OrdinalIgnoreCase) ||
        pin.Equals("IN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Zero-length runs are dropped, and endpoints are stored left to right.
    /// </summary>
    private static void AddH(SchematicLayoutPlan plan, long x1, long x2, long y)
    {
        if (x1 == x2)
        {
            return;
        }

        plan.Wires.Add(new PlannedWire(
            new Vector2L(Math.Min(x1, x2), y),
            new Vector2L(Math.Max(x1, x2), y)));
    }

    private static void AddSplitH(SchematicLayoutPlan plan, long y, IEnumerable<long> stops)
    {
        // Stops are deduplicated, sorted and joined pairwise, and fewer than two distinct stops
        // draw nothing. Example: stops 300, 100, 300, 200 give the runs 100–200 and 200–300.
        var xs = stops.Distinct().OrderBy(x => x).ToList();
        for (var i = 1; i < xs.Count; i++)
        {
            AddH(plan, xs[i - 1], xs[i], y);
        }
    }

    private static void AddV(SchematicLayoutPlan plan, long x, long y1, long y2)
    {
        if (y1 == y2)
        {
            return;
        }

        plan.Wires.Add(new PlannedWire(new Vector2L(x, Math.Min(y1, y2)), new Vector2L(x, Math.Max(y1, y2))));
    }

    private static void AddOrtho(SchematicLayoutPlan plan, Vector2L a, Vector2L b)
    {
        if (a == b)
        {
            return;
        }

        if (a.X == b.X || a.Y == b.Y)
        {
            plan.Wires.Add(new PlannedWire(a, b));
            return;
        }

        // A diagonal pair becomes an L: horizontal along a's row to b's column, then vertical to
        // b.
        var mid = new Vector2L(b.X, a.Y);
        plan.Wires.Add(new PlannedWire(a, mid));
        plan.Wires.Add(new PlannedWire(mid, b));
    }

    private static void AddJunctionIfMid(SchematicLayoutPlan plan, Vector2L at, long leftX, long rightX)
    {
        // Strict comparisons leave both bus ends without a junction dot.
        if (at.X > leftX && at.X < rightX)
        {
            plan.Junctions.Add(new PlannedJunction(at));
        }
    }
}
