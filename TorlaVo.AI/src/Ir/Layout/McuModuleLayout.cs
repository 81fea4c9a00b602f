/*
 * Decides whether a block of parts forms a microcontroller module and, if so, draws it around the
 * single IC. Matches checks the block's shape. Build places the IC at the snapped origin, then
 * runs the feature placers in a fixed order: power stubs, oscillator and reset, BOOT0 pull-down,
 * debug header and signal labels. It then searches for a clear spot for the decoupling bank. All
 * output goes into a fresh local plan that is appended to the caller's plan only when the bank
 * search succeeds, so a failed search leaves the caller's plan as it was. Pins throughout are
 * located by the suffix of their net name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Design;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Local schematic geometry for MCU modules: IC power stubs, crystal and load caps, NRST cap,
/// BOOT0 pulldown, SWD header and a mirrored decoupling bank.
/// </summary>
public static class McuModuleLayout
{
    /// <summary>
    /// Minimum number of pin-net entries the IC needs before the block is treated as a module.
    /// </summary>
    private const int MinIcPins = 10;
    /// <summary>
    /// Base step for the layout distances below; most of them are whole multiples of it.
    /// </summary>
    private const long Grid = 25400;

    /// <summary>
    /// Length of a stub from a pin to its power symbol, equal to two Grid steps;
    /// PlaceIcPowerSymbols adds three more steps for each further group on the same side.
    /// </summary>
    private const long PowerStubLen = 50800;

    /// <summary>
    /// Gap between the IC's edge and the first or last cap of the bank; it is also the per-cap
    /// width used to compute bankSpan.
    /// </summary>
    private const long CapColGap = 5 * Grid;

    /// <summary>
    /// Distance between neighbouring cap origins in the bank; it equals CapColGap, so the bankSpan
    /// computed from CapColGap matches where the caps actually land.
    /// </summary>
    private const long BankCapPitch = 5 * Grid;

    /// <summary>Row step used when scanning for a clear decoupling bank row.</summary>
    private const long CapRowPitch = 5 * Grid;

    /// <summary>Functional column spacing beside the IC.</summary>
    private const long FnColPitch = 2 * Grid;

    /// <summary>
    /// Stub length beside labelled signal pins; it also pushes the IC's reference and value text
    /// past the right edge of its box.
    /// </summary>
    private const long SignalLabelStubLen = 3 * Grid;

    public const long AboveReach = 18 * Grid;

    public const long BelowReach = 22 * Grid;

    /// <summary>
    /// Compared squared in WithinRadius: a bank is rejected unless at least one cap origin lies
    /// within this distance of the IC origin.
    /// </summary>
    private const long AdjacencyRadius = 480000;

    private const long BankRailRise = 2 * Grid;
    /// <summary>
    /// Keep-out padding above the bank's rail taps and below its GND taps; it is also the gap
    /// between the lowest functional pin and the GND band.
    /// </summary>
    private const long BankRailMargin = 6 * Grid;

    /// <summary>
    /// Nets ending in these suffixes are wired explicitly by the placers, so
    /// LabelExternalSignalPins leaves them unlabelled.
    /// </summary>
    private static readonly string[] WiredFunctionalSuffixes =
        ["_OSC_IN", "_OSC_OUT", "_NRST", "_BOOT0", "_SWDIO", "_SWCLK"];

    /// <summary>
    /// Returns the letter prefix of a reference designator, meaning the characters before its first
    /// ASCII digit: "U12" gives "U" and "C3" gives "C", while a designator with no digit is
    /// returned whole.
    /// </summary>
    private static string Prefix(DesignPart p)
    {
        int i = 0;
        while (i < p.RefDes.Length && !char.IsAsciiDigit(p.RefDes[i])) i++;
        return p.RefDes[..i];
    }

    /// <summary>STM32-like block: one MCU, ≥2 supply rails, ≥2 local GND returns, peripherals
    /// limited to crystal/decoupling/pulldown/header parts.</summary>
    public static bool Matches(IReadOnlyList<DesignPart> block)
    {
        // Throws on a null block; any other failure of the checks returns false.
        ArgumentNullException.ThrowIfNull(block);
        // Exactly one "U" part is taken as the IC, so a block with zero or several of them is
        // rejected.
        List<DesignPart> ics = block.Where(p => Prefix(p) == "U").ToList();
        if (ics.Count != 1)
        {
            return false;
        }

        DesignPart ic = ics[0];
        if (ic.PinNets.Count < MinIcPins)
        {
            return false;
        }

        // This counts pins rather than distinct nets, so two pins on the same rail net satisfy it;
        // the ground test below works the same way.
        if (ic.PinNets.Values.Count(LayoutNets.IsPositiveRail) < 2)
        {
            return false;
        }

        if (ic.PinNets.Values.Count(LayoutNets.IsGround) < 2)
        {
            return false;
        }

        // Every part other than the IC must have the prefix C, Y, R or J; a "D" part, for example,
        // rejects the block.
        foreach (DesignPart ch in block.Where(p => !ReferenceEquals(p, ic)))
        {
            string ct = Prefix(ch);
            if (ct is not ("C" or "Y" or "R" or "J"))
            {
                return false;
            }
        }

        ICollection<string> nets = ic.PinNets.Values;
        // Does an ordinal suffix match against every IC net; the later key lookups (NrstKey and
        // the rest) use First and rely on these checks having found a match.
        static bool Has(ICollection<string> ns, string suffix) => ns.Any(n => n.EndsWith(suffix, StringComparison.Ordinal));

        if (!Has(nets, "_NRST") || !Has(nets, "_BOOT0") || !Has(nets, "_OSC_IN") || !Has(nets, "_OSC_OUT"))
        {
            return false;
        }

        // The SWD nets are required only when a header exists, because PlaceSwdHeader looks up
        // those pins only in that case.
        if (block.Any(p => Prefix(p) == "J"))
        {
            if (!Has(nets, "_SWDIO") || !Has(nets, "_SWCLK"))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Places MCU-module features into <paramref name="plan"/>. Mutates in place on success.</summary>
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
        // Rechecks the block so that every net-key lookup made by the placers below is sure to
        // find its net.
        if (!Matches(block))
        {
            return false;
        }

        // Build into a local plan and append it to the caller's plan only on success.
        SchematicLayoutPlan outerPlan = plan;
        // From here on, plan refers to the local plan; outerPlan is written only by AppendPlan at
        // the end.
        plan = new SchematicLayoutPlan();

        // First cannot fail here, because Matches proved that exactly one "U" part exists.
        DesignPart ic = block.First(p => Prefix(p) == "U");
        Vector2L icOrigin = LayoutGrid.Snap(new Vector2L(originX, laneY));
        // The IC box is measured at orientation 0 with no mirror, matching its placement; every
        // placer uses it to decide which side a pin sits on.
        Box2L icBox = geom.SymbolBox(ic, icOrigin, 0, MirrorDirection.None);

        // Text offsets are relative to the IC origin: both texts sit SignalLabelStubLen past the
        // box's right edge, two and four Grid steps from the box's Position.Y.
        long labelDx = icBox.Right - icOrigin.X + SignalLabelStubLen;
        long labelDy1 = icBox.Position.Y - icOrigin.Y + 2 * Grid;
        long labelDy2 = icBox.Position.Y - icOrigin.Y + 4 * Grid;
        plan.Symbols.Add(new PlacedSymbol(
            ic,
            icOrigin,
            0,
            MirrorDirection.None,
            Text: new TextPlacement(
                new Vector2L(labelDx, labelDy1),
                new Vector2L(labelDx, labelDy2)),
            HideValue: false));

        // The placers run in this order; the decoupling bank goes last because it treats every
        // symbol and wire already in the local plan as an obstacle.
        PlaceIcPowerSymbols(plan, geom, ic, icOrigin, icBox);
        PlaceOscAndReset(plan, geom, ic, icOrigin, icBox, block);
        PlaceBoot0(plan, geom, ic, icOrigin, icBox, block);
        PlaceSwdHeader(plan, geom, ic, icOrigin, icBox, block);
        LabelExternalSignalPins(plan, geom, ic, icOrigin, icBox);

        // Returning here discards the local plan, so none of the work above reaches the caller.
        if (!PlaceDecouplingCaps(plan, geom, ic, icOrigin, icBox, block))
        {
            return false;
        }

        AppendPlan(outerPlan, plan);
        return true;
    }

    /// <summary>
    /// Copies each list of source onto the end of the matching list in target, keeping target's
    /// existing entries in front.
    /// </summary>
    private static void AppendPlan(SchematicLayoutPlan target, SchematicLayoutPlan source)
    {
        target.Symbols.AddRange(source.Symbols);
        target.Wires.AddRange(source.Wires);
        target.Junctions.AddRange(source.Junctions);
        target.PowerSymbols.AddRange(source.PowerSymbols);
        target.BoundaryLabels.AddRange(source.BoundaryLabels);
        target.FlagAnchors.AddRange(source.FlagAnchors);
        target.Labels.AddRange(source.Labels);
        target.NoConnects.AddRange(source.NoConnects);
    }

    private static void LabelExternalSignalPins(
        SchematicLayoutPlan plan, IPinGeometry geom, DesignPart ic,
        Vector2L icOrigin, Box2L icBox)
    {
        // Labels with a stub the IC pins whose net is neither a rail, a ground nor a wired
        // functional net, so those nets connect by name instead of by wire.
        BlockLayoutPrimitives.LabelSignalPinsAtStub(
            plan, geom, ic, icOrigin, icBox,
            net => !LayoutNets.IsPositiveRail(net)
                && !LayoutNets.IsGround(net)
                && !WiredFunctionalSuffixes.Any(s => net.EndsWith(s, StringComparison.Ordinal)),
            SignalLabelStubLen);
    }

    /// <summary>Stub wires from rail/GND pins to power symbols, grouped per net and outward side.</summary>
    private static void PlaceIcPowerSymbols(
        SchematicLayoutPlan plan, IPinGeometry geom, DesignPart ic,
        Vector2L icOrigin, Box2L icBox)
    {
        // The key is the net plus the outward direction, so pins of one net on different sides of
        // the IC form separate groups with separate symbols.
        var groups = new Dictionary<(string Net, Vector2L Dir), List<Vector2L>>();
        // Ordering by pin key makes the contents of each group and the wire order deterministic.
        foreach (var (pinKey, net) in ic.PinNets.Where(kv =>
                     LayoutNets.IsPositiveRail(kv.Value) || LayoutNets.IsGround(kv.Value))
                     .OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            Vector2L p = geom.PinPosition(ic, pinKey, icOrigin);
            // Gets the outward direction of the side of the IC box the pin lies on.
            Vector2L outward = BlockNetRouter.Classify(icBox, p).Outward;
            var k = (net, outward);
            if (!groups.TryGetValue(k, out List<Vector2L>? pins))
            {
                pins = [];
                groups[k] = pins;
            }

            // A position already in the group is not added again, so several pin keys at one point
            // produce a single stub.
            if (!pins.Contains(p))
            {
                pins.Add(p);
            }
        }

        // Counts the groups already drawn in each direction so that each later group on the same
        // side sits farther out.
        var siblingsPerDir = new Dictionary<Vector2L, int>();
        // The fixed ordering by net and then direction makes each group's sibling index stable
        // from run to run.
        foreach (var ((net, dir), pins) in groups.OrderBy(g => g.Key.Net, StringComparer.Ordinal)
                     .ThenBy(g => g.Key.Dir.X)
                     .ThenBy(g => g.Key.Dir.Y))
        {
            int sib = siblingsPerDir.TryGetValue(dir, out int n) ? n : 0;
            siblingsPerDir[dir] = sib + 1;
            // For example, the first group on a side gets 50800, the second 50800 + 3·25400 =
            // 127000 and the third 203200, so parallel stubs do not overlap.
            long capStub = PowerStubLen + sib * 3 * Grid;

            // A single pin gets a straight stub ending at its power symbol.
            if (pins.Count == 1)
            {
                Vector2L p = pins[0];
                Vector2L capSig = new(p.X + dir.X * capStub, p.Y + dir.Y * capStub);
                if (dir.X != 0)
                {
                    AddH(plan, p.X, capSig.X, p.Y);
                }
                else
                {
                    AddV(plan, p.X, p.Y, capSig.Y);
                }

                plan.PowerSymbols.Add(new PlannedPowerSymbol(net, capSig, dir));
                continue;
            }

            // Pins above or below the IC: a horizontal rail runs capStub beyond the first pin,
            // from a trunk column left of the leftmost pin to the rightmost pin, and each pin
            // drops onto it.
            if (dir.X == 0)
            {
                // Vertical outward (above/below the IC).
                long rail = pins[0].Y + dir.Y * capStub;
                long minX = pins.Min(p => p.X);
                long maxX = pins.Max(p => p.X);
                // The trunk column is snapped to the grid PowerStubLen left of the leftmost pin,
                // so the rail extends past every pin.
                long trunkX = LayoutGrid.SnapCoord(minX - PowerStubLen);
                AddH(plan, trunkX, maxX, rail);
                foreach (Vector2L p in pins)
                {
                    AddV(plan, p.X, p.Y, rail);
                    if (p.X != maxX)
                    {
                        // The rail ends at maxX, so that pin forms a corner rather than a tee and
                        // gets no junction; every other pin tees into the rail.
                        plan.Junctions.Add(new PlannedJunction(new Vector2L(p.X, rail)));
                    }
                }

                // The power symbol sits on the trunk column one PowerStubLen beyond the rail.
                Vector2L capSig2 = new(trunkX, rail + dir.Y * PowerStubLen);
                AddV(plan, trunkX, rail, capSig2.Y);
                plan.PowerSymbols.Add(new PlannedPowerSymbol(net, capSig2, dir));
                continue;
            }

            // Horizontal outward (left/right of the IC).
            {
                // Pins left or right of the IC: this mirrors the vertical case, with a trunk
                // column capStub out from the first pin that runs from above the topmost pin down
                // to maxY.
                Vector2L p0 = pins[0];
                long capCol = p0.X + dir.X * capStub;
                long minY = pins.Min(p => p.Y);
                long maxY = pins.Max(p => p.Y);
                long trunkY = LayoutGrid.SnapCoord(minY - PowerStubLen);
                AddV(plan, capCol, trunkY, maxY);
                foreach (Vector2L p in pins)
                {
                    AddH(plan, p.X, capCol, p.Y);
                    if (p.Y != maxY)
                    {
                        plan.Junctions.Add(new PlannedJunction(new Vector2L(capCol, p.Y)));
                    }
                }

                // The symbol ends a horizontal hop from the top of the trunk, one PowerStubLen
                // farther out.
                Vector2L capSig2 = new(capCol + dir.X * PowerStubLen, trunkY);
                AddH(plan, capCol, capSig2.X, trunkY);
                plan.PowerSymbols.Add(new PlannedPowerSymbol(net, capSig2, dir));
            }
        }
    }

    /// <summary>
    /// Horizontal mirrored bank: all caps in one row, rail pins joined on a rail per net above and
    /// GND pins on a common rail below. Scans row offsets and column steps on both sides of the IC
    /// until a clear placement is found.
    /// </summary>
    private static bool PlaceDecouplingCaps(
        SchematicLayoutPlan plan, IPinGeometry geom, DesignPart ic,
        Vector2L icOrigin, Box2L icBox, IReadOnlyList<DesignPart> block)
    {
        // Grouped by rail net so each rail's caps sit side by side, then largest capacitance first,
        // with unparsable values last and RefDes as tie-break, so the order is deterministic.
        List<DesignPart> caps = block
            .Where(IsRailGndCap)
            .OrderBy(c => CapRailGnd(c).Rail, StringComparer.Ordinal)
            .ThenByDescending(c => TorlaVo.Core.DesignQuality.CapacitorValue.TryParseFarads(c.Value, out double f) ? f : double.NegativeInfinity)
            .ThenBy(c => c.RefDes, StringComparer.Ordinal)
            .ToList();

        // With no decoupling caps there is nothing to place, and this counts as success.
        if (caps.Count == 0)
        {
            return true;
        }

        // The obstacles are the IC box inflated by five Grid steps plus the box of every symbol
        // placed so far other than the IC.
        var occupied = new List<Box2L> { icBox.Inflate(5 * Grid) };
        occupied.AddRange(plan.Symbols.Where(s => !ReferenceEquals(s.Part, ic))
            .Select(s => geom.SymbolBox(s.Part, s.Position, s.Orientation, s.Mirror)));

        long icBandY = LayoutGrid.SnapCoord(icOrigin.Y);
        long rightEdge = LayoutGrid.SnapCoordUp(icBox.Right);
        long leftEdge = LayoutGrid.SnapCoordDown(icBox.Position.X);
        // Rows reach about half the IC height each way, plus two: for an IC 1016000 tall,
        // 1016000/2/127000 = 4 + 2 = 6, giving 13 candidate rows.
        int maxRows = (int)(icBox.Size.Y / 2 / CapRowPitch) + 2;

        // The IC's own row is tried first, then rows at +r and −r pitches alternately, so nearer
        // rows win.
        var rowYs = new List<long> { icBandY };
        for (int r = 1; r <= maxRows; r++)
        {
            rowYs.Add(icBandY + r * CapRowPitch);
            rowYs.Add(icBandY - r * CapRowPitch);
        }

        // The distance from the first cap origin to the last; with 4 caps it is 3·127000 = 381000,
        // which lets a left-side bank end CapColGap left of the IC.
        long bankSpan = Math.Max(0, caps.Count - 1) * CapColGap;
        // Each pass pushes both candidate starts one more Grid step away from the IC; within a
        // pass every row is tried on the right first and then on the left.
        for (int upStep = 0; upStep < 12; upStep++)
        {
            foreach (long rowY in rowYs)
            {
                if (TryPlaceCapBank(plan, geom, caps, rightEdge + CapColGap + upStep * Grid, rowY, icOrigin, occupied)
                    || TryPlaceCapBank(plan, geom, caps, leftEdge - CapColGap - bankSpan - upStep * Grid, rowY, icOrigin, occupied))
                {
                    return true;
                }
            }
        }

        // No clear spot after 12 passes, so Build fails and discards the local plan.
        return false;
    }

    /// <summary>
    /// Computes every cap position before committing anything; when the adjacency, symbol or wire
    /// check fails it returns false and leaves the plan unchanged.
    /// </summary>
    private static bool TryPlaceCapBank(
        SchematicLayoutPlan plan, IPinGeometry geom,
        List<DesignPart> caps,
        long startX, long rowY, Vector2L icOrigin,
        List<Box2L> occupied)
    {
        var pos = new List<Vector2L>(caps.Count);
        var mirrors = new List<MirrorDirection>(caps.Count);
        var railTaps = new List<Vector2L>(caps.Count);
        var gndTaps = new List<Vector2L>(caps.Count);
        var railNets = new List<string>(caps.Count);
        var symBoxes = new List<Box2L>(caps.Count);

        for (int i = 0; i < caps.Count; i++)
        {
            DesignPart cap = caps[i];
            (string pin1, string pin2, string railNet) = CapRailGnd(cap);

            // All cap origins lie on one grid-snapped row, BankCapPitch apart.
            Vector2L p = LayoutGrid.Snap(new Vector2L(startX + i * BankCapPitch, rowY));
            Vector2L r1 = geom.PinPosition(cap, pin1, p);
            Vector2L r2 = geom.PinPosition(cap, pin2, p);
            // The cap is mirrored in X when needed so that its rail pin has a smaller Y than its
            // GND pin.
            MirrorDirection mir = r1.Y < r2.Y
                ? MirrorDirection.None
                : MirrorDirection.X;
            pos.Add(p);
            mirrors.Add(mir);
            railTaps.Add(geom.PinPosition(cap, pin1, p, mirror: mir));
            gndTaps.Add(geom.PinPosition(cap, pin2, p, mirror: mir));
            railNets.Add(railNet);
            symBoxes.Add(geom.SymbolBox(cap, p, 0, mir));
        }

        long railX0 = symBoxes.Min(b => b.Position.X);
        long railX1 = symBoxes.Max(b => b.Right);
        // The rail row and the GND row are read from the first cap's taps.
        long railYPos = railTaps[0].Y;
        long railYGnd = gndTaps[0].Y;

        // The keep-out box spans the caps' symbols horizontally, and vertically from
        // BankRailMargin beyond the rail taps to BankRailMargin beyond the GND taps.
        var bankBox = new Box2L(new Vector2L(railX0, railYPos - BankRailMargin),
            new Vector2L(railX1 - railX0, (railYGnd + BankRailMargin) - (railYPos - BankRailMargin)));
        if (!pos.Any(o => WithinRadius(o, icOrigin, AdjacencyRadius)))
        {
            return false;
        }

        // The box grows by one Grid step before the overlap tests, keeping a gap around
        // neighbouring symbols and wires.
        var bankBoxInflated = bankBox.Inflate(Grid);
        if (occupied.Any(o => o.IntersectsWith(bankBoxInflated)))
        {
            return false;
        }
        // Existing wires count as obstacles through their bounding boxes.
        if (plan.Wires.Any(wire => WireBox(wire).IntersectsWith(bankBoxInflated)))
        {
            return false;
        }

        for (int i = 0; i < caps.Count; i++)
        {
            plan.Symbols.Add(new PlacedSymbol(
                caps[i],
                pos[i],
                0,
                mirrors[i],
                Text: new TextPlacement(new Vector2L(Grid, -Grid), new Vector2L(Grid, Grid)),
                HideValue: false));
        }

        // Each rail net gets its own rail and symbol over its own caps, which sit side by side as
        // the caps are grouped by rail net.
        foreach (string railNet in railNets.Distinct(StringComparer.Ordinal))
        {
            // Every rail net is drawn PowerStubLen beyond the rail taps, covering only that net's
            // caps.
            EmitBankRail(plan, railNet, railTaps.Where((_, i) => railNets[i] == railNet).ToList(), railYPos - PowerStubLen, symbolBelow: false);
        }
        // A single GND rail joins every cap's GND tap, and its power symbol is named with the
        // literal "GND".
        EmitBankRail(plan, "GND", gndTaps, railYGnd + PowerStubLen, symbolBelow: true);

        // Records the placed bank in the obstacle list.
        occupied.Add(bankBox);
        return true;
    }

    /// <summary>
    /// Draws a horizontal rail from the leftmost tap to the rightmost one, drops a wire from each
    /// tap, and hangs the power symbol off the leftmost end; a single tap gets no rail wire.
    /// </summary>
    private static void EmitBankRail(
        SchematicLayoutPlan plan, string net, List<Vector2L> taps, long railY, bool symbolBelow)
    {
        long minX = taps.Min(p => p.X);
        long maxX = taps.Max(p => p.X);
        AddH(plan, minX, maxX, railY);
        foreach (Vector2L p in taps)
        {
            AddV(plan, p.X, railY, p.Y);
            // The two end taps form corners of the rail, so only the taps strictly between them
            // get a junction.
            if (p.X > minX && p.X < maxX)
            {
                plan.Junctions.Add(new PlannedJunction(new Vector2L(p.X, railY)));
            }
        }

        // The symbol sits one more PowerStubLen beyond the rail, pointing down for GND and up for
        // a supply rail.
        long symY = symbolBelow ? railY + PowerStubLen : railY - PowerStubLen;
        AddV(plan, minX, railY, symY);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(net, new Vector2L(minX, symY),
            new Vector2L(0, symbolBelow ? 1 : -1)));
    }

    /// <summary>
    /// Compares squared distances to avoid a square root, and the boundary counts as inside: dx =
    /// dy = 300000 gives 1.8e11 ≤ 480000² = 2.304e11, so the point is inside.
    /// </summary>
    private static bool WithinRadius(Vector2L p, Vector2L centre, long radius)
    {
        long dx = p.X - centre.X;
        long dy = p.Y - centre.Y;
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>
    /// Returns the axis-aligned bounding box of a wire, whichever way its endpoints run.
    /// </summary>
    private static Box2L WireBox(PlannedWire wire)
    {
        long x0 = Math.Min(wire.Start.X, wire.End.X);
        long y0 = Math.Min(wire.Start.Y, wire.End.Y);
        return new Box2L(new Vector2L(x0, y0), new Vector2L(Math.Abs(wire.End.X - wire.Start.X), Math.Abs(wire.End.Y - wire.Start.Y)));
    }

    private static void PlaceOscAndReset(
        SchematicLayoutPlan plan, IPinGeometry geom, DesignPart ic,
        Vector2L icOrigin, Box2L icBox, IReadOnlyList<DesignPart> block)
    {
        // Crystal sits beside the OSC pins with a load cap hanging off each of its pins;
        // NRST gets a series cap to GND.
        Vector2L oscInPin = geom.PinPosition(ic, OscInKey(ic), icOrigin);
        Vector2L oscOutPin = geom.PinPosition(ic, OscOutKey(ic), icOrigin);
        Vector2L nrstPin = geom.PinPosition(ic, NrstKey(ic), icOrigin);

        // The OSC_IN pin decides the side; Col(n) then steps n FnColPitch units outward from the
        // snapped IC edge.
        long dir = OutwardSign(icBox, oscInPin);   // both OSC pins share the pad side
        long edgeX = dir < 0
            ? LayoutGrid.SnapCoordDown(icBox.Position.X)
            : LayoutGrid.SnapCoordUp(icBox.Right);
        DesignPart? crystal = block.FirstOrDefault(p => Prefix(p) == "Y");

        long Col(int steps) => edgeX + dir * steps * FnColPitch;

        // Columns in pitches from the edge: jogs at 1 and 2, crystal at 4, load caps at 10 and 12
        // and the NRST cap at 14 (PlaceBoot0 uses 16), so these parts get their own columns.
        long jogColIn = Col(1);
        long jogColOut = Col(2);
        long crystalCol = Col(4);
        long capColOscIn = Col(10);
        long capColOscOut = Col(12);
        long capColNrst = Col(14);

        // When both pins are level, OSC_IN counts as the upper pin.
        bool oscInIsUpper = oscInPin.Y <= oscOutPin.Y;
        long oscInRowY = oscInPin.Y;
        long oscOutRowY = oscOutPin.Y;
        // These stay at their defaults when there is no crystal, in which case the branches below
        // never read them.
        Vector2L crystalInPin = default;
        Vector2L crystalOutPin = default;
        bool hasCrystal = crystal is not null;

        if (crystal is not null)
        {
            // The crystal must carry both OSC nets, or First throws.
            string osc1 = crystal.PinNets.First(kv => kv.Value.EndsWith("_OSC_IN", StringComparison.Ordinal)).Key;
            string osc2 = crystal.PinNets.First(kv => kv.Value.EndsWith("_OSC_OUT", StringComparison.Ordinal)).Key;
            double xtalOrient = CrystalVerticalOrientation(geom, crystal, osc1, osc2);
            MirrorDirection xtalMir = CrystalMirrorMatchingIc(geom, crystal, osc1, osc2, xtalOrient, oscInIsUpper);
            string upperPinKey = oscInIsUpper ? osc1 : osc2;
            // The upper pin's Y relative to the symbol origin, so that pin lands on the upper IC
            // oscillator row.
            long pinYInLocal = geom.PinPosition(crystal, upperPinKey, new Vector2L(0, 0), xtalOrient, xtalMir).Y;

            Vector2L xtalPos = LayoutGrid.Snap(new Vector2L(crystalCol, Math.Min(oscInPin.Y, oscOutPin.Y) - pinYInLocal));
            plan.Symbols.Add(new PlacedSymbol(crystal, xtalPos, xtalOrient, xtalMir, SideText(dir), HideValue: false));

            crystalInPin = geom.PinPosition(crystal, osc1, xtalPos, xtalOrient, xtalMir);
            crystalOutPin = geom.PinPosition(crystal, osc2, xtalPos, xtalOrient, xtalMir);
            // The rows follow the crystal's actual pins after snapping, so the load caps line up
            // with them.
            oscInRowY = crystalInPin.Y;
            oscOutRowY = crystalOutPin.Y;
            // When OSC_IN is the upper pin, the two load-cap columns swap: the OSC_IN cap moves to
            // column 12 and the OSC_OUT cap to column 10.
            if (oscInIsUpper)
            {
                (capColOscIn, capColOscOut) = (capColOscOut, capColOscIn);
            }
        }

        long gndBandY = FunctionalGndBand(geom, ic, icOrigin);
        string netIn = ic.PinNets[OscInKey(ic)];
        string netOut = ic.PinNets[OscOutKey(ic)];

        DesignPart? capOscIn = FindByNetPair(block, "_OSC_IN");
        // With a crystal, the cap hangs off the crystal's pin row and the net is wired from the IC
        // through the crystal; without one, an in-line cap sits on the IC row with a centred
        // label.
        if (capOscIn is not null && hasCrystal)
        {
            Vector2L capSig = PlaceHangingGndCap(plan, geom, capOscIn, capColOscIn, oscInRowY, gndBandY, dir);
            WireOscNet(plan, oscInPin, crystalInPin, capSig, jogColIn);
            plan.Labels.Add(TrunkLabel(netIn, capSig, dir));
        }
        else if (capOscIn is not null)
        {
            Vector2L capSig = PlaceSeriesGndCap(plan, geom, capOscIn, capColOscIn, oscInRowY, gndBandY, dir);
            AddH(plan, oscInPin.X, capSig.X, oscInRowY);
            plan.Labels.Add(new PlannedLabel(netIn,
                new Vector2L((oscInPin.X + capSig.X) / 2, oscInRowY), 0, TextJustifyH.Center, TextJustifyV.Center));
        }

        DesignPart? capOscOut = FindByNetPair(block, "_OSC_OUT");
        if (capOscOut is not null && hasCrystal)
        {
            Vector2L capSig = PlaceHangingGndCap(plan, geom, capOscOut, capColOscOut, oscOutRowY, gndBandY, dir);
            WireOscNet(plan, oscOutPin, crystalOutPin, capSig, jogColOut);
            plan.Labels.Add(TrunkLabel(netOut, capSig, dir));
        }
        else if (capOscOut is not null)
        {
            Vector2L capSig = PlaceSeriesGndCap(plan, geom, capOscOut, capColOscOut, oscOutRowY, gndBandY, dir);
            AddH(plan, oscOutPin.X, capSig.X, oscOutRowY);
            plan.Labels.Add(new PlannedLabel(netOut,
                new Vector2L((oscOutPin.X + capSig.X) / 2, oscOutRowY), 0, TextJustifyH.Center, TextJustifyV.Center));
        }

        DesignPart? capNrst = FindByNetPair(block, "_NRST");
        if (capNrst is not null)
        {
            // The NRST cap lies in line on the NRST row, joined by one straight wire from the pin
            // to the cap's pin 1.
            Vector2L cap = PlaceSeriesGndCap(plan, geom, capNrst, capColNrst, nrstPin.Y, gndBandY, dir);
            AddH(plan, nrstPin.X, cap.X, nrstPin.Y);
        }
    }

    /// <summary>
    /// Places the label one Grid step back toward the IC from the cap pin; the justification makes
    /// the text run toward the IC on either side.
    /// </summary>
    private static PlannedLabel TrunkLabel(string net, Vector2L capSig, long dir)
        => new PlannedLabel(net,
            new Vector2L(capSig.X - dir * Grid, capSig.Y), 0,
            dir < 0 ? TextJustifyH.Left : TextJustifyH.Right, TextJustifyV.Bottom);

    /// <summary>IC pin → jog column → crystal pin (straight when level), then on to the cap signal pin.</summary>
    private static void WireOscNet(SchematicLayoutPlan plan, Vector2L icPin, Vector2L crystalPin, Vector2L capSig, long jogX)
    {
        // Level pins get one straight wire; otherwise the net doglegs through the jog column.
        if (icPin.Y == crystalPin.Y)
        {
            AddH(plan, icPin.X, crystalPin.X, icPin.Y);
        }
        else
        {
            AddH(plan, icPin.X, jogX, icPin.Y);
            AddV(plan, jogX, icPin.Y, crystalPin.Y);
            AddH(plan, jogX, crystalPin.X, crystalPin.Y);
        }
        AddH(plan, crystalPin.X, capSig.X, crystalPin.Y);
        // Several wires meet at the crystal pin (the one from the IC and the one to the cap), so
        // it gets a junction.
        plan.Junctions.Add(new PlannedJunction(crystalPin));
    }

    /// <summary>Horizontal in-line cap: signal net → pin 1, pin 2 drops to the GND band.</summary>
    private static Vector2L PlaceSeriesGndCap(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        DesignPart cap,
        long colX,
        long rowY,
        long gndBandY,
        long dir)
    {
        Vector2L seed = new(colX, rowY);
        // Probes where pins 1 and 2 land at orientation 90 with no mirror, to choose the mirror
        // below.
        long det1x = geom.PinPosition(cap, "1", seed, orientation: 90).X;
        long det2x = geom.PinPosition(cap, "2", seed, orientation: 90).X;
        // The cap is mirrored in X, which swaps its pins once rotated, so pin 1 faces the IC: on
        // the left side pin 1 must have the larger X, on the right the smaller.
        MirrorDirection mir = (dir < 0 ? det1x >= det2x : det1x <= det2x)
            ? MirrorDirection.None
            : MirrorDirection.X;
        // Pin 1's Y offset from the origin, subtracted so that pin 1 lands on the signal row.
        long pin1YInSeed = geom.PinPosition(cap, "1", new Vector2L(0, 0), orientation: 90, mirror: mir).Y;
        Vector2L pos = LayoutGrid.Snap(new Vector2L(colX, rowY - pin1YInSeed));
        plan.Symbols.Add(new PlacedSymbol(
            cap, pos, 90, mir,
            Text: new TextPlacement(new Vector2L(0, -2 * Grid), new Vector2L(0, 2 * Grid)),
            HideValue: false));

        Vector2L gndPin = geom.PinPosition(cap, "2", pos, orientation: 90, mirror: mir);
        // Pin 2 drops straight to the shared GND band, where the GND symbol points down.
        Vector2L gndSym = new(gndPin.X, gndBandY);
        AddV(plan, gndPin.X, gndPin.Y, gndSym.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol("GND", gndSym, new Vector2L(0, 1)));

        // Returns pin 1's position, which the caller wires to the signal.
        return geom.PinPosition(cap, "1", pos, orientation: 90, mirror: mir);
    }

    /// <summary>Vertical load cap hanging off a crystal pin: pin 1 on the signal row, pin 2 down to GND.</summary>
    private static Vector2L PlaceHangingGndCap(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        DesignPart cap,
        long colX,
        long rowY,
        long gndBandY,
        long dir)
    {
        // Picks the first mirror that puts pin 1 above pin 2 (smaller Y).
        MirrorDirection mir = new[] { MirrorDirection.None, MirrorDirection.X }
            .FirstOrDefault(m =>
                geom.PinPosition(cap, "1", new Vector2L(0, 0), mirror: m).Y <
                geom.PinPosition(cap, "2", new Vector2L(0, 0), mirror: m).Y);
        Vector2L pin1InSeed = geom.PinPosition(cap, "1", new Vector2L(0, 0), mirror: mir);
        // The origin is offset so that pin 1 lands at (colX, rowY) before snapping.
        Vector2L pos = LayoutGrid.Snap(new Vector2L(colX - pin1InSeed.X, rowY - pin1InSeed.Y));
        // The text sits two Grid steps on the IC side of the cap.
        long textDx = -dir * 2 * Grid;
        plan.Symbols.Add(new PlacedSymbol(
            cap, pos, 0, mir,
            Text: new TextPlacement(new Vector2L(textDx, -Grid / 2), new Vector2L(textDx, Grid / 2)),
            HideValue: false));

        Vector2L gndPin = geom.PinPosition(cap, "2", pos, mirror: mir);
        // GND goes at the band or one Grid step below pin 2, whichever is lower: with a band at
        // 500000 and pin 2 at 520000 it lands at 545400.
        Vector2L gndSym = new(gndPin.X, Math.Max(gndBandY, gndPin.Y + Grid));
        AddV(plan, gndPin.X, gndPin.Y, gndSym.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol("GND", gndSym, new Vector2L(0, 1)));

        return geom.PinPosition(cap, "1", pos, mirror: mir);
    }

    private static void PlaceBoot0(
        SchematicLayoutPlan plan, IPinGeometry geom, DesignPart ic,
        Vector2L icOrigin, Box2L icBox, IReadOnlyList<DesignPart> block)
    {
        // The first "R" part on the BOOT0 net is taken as the BOOT0 pull-down.
        DesignPart? pull = block.FirstOrDefault(p => Prefix(p) == "R"
            && p.PinNets.Values.Any(n => n.EndsWith("_BOOT0", StringComparison.Ordinal)));
        // Without a pull-down there is nothing to place, and the BOOT0 pin is left unwired.
        if (pull is null)
        {
            return;
        }

        Vector2L ip = geom.PinPosition(ic, Boot0Key(ic), icOrigin);
        long dir = OutwardSign(icBox, ip);

        // The pull-down column is 16 FnColPitch steps outward from the snapped edge on the BOOT0
        // pin's side.
        long pullCol = (dir < 0
            ? LayoutGrid.SnapCoordDown(icBox.Position.X)
            : LayoutGrid.SnapCoordUp(icBox.Right)) + dir * 16 * FnColPitch;
        Vector2L pullCapSig = PlaceVerticalSeriesGndPart(plan, geom, pull, pullCol, ip.Y, dir);

        // A single straight wire joins the BOOT0 pin to the part's pin 1 on the same row.
        AddH(plan, ip.X, pullCapSig.X, ip.Y);
    }

    /// <summary>
    /// Places a two-pin part upright with pin 1 on the signal row and a GND symbol two Grid steps
    /// below pin 2; returns pin 1's position.
    /// </summary>
    private static Vector2L PlaceVerticalSeriesGndPart(
        SchematicLayoutPlan plan, IPinGeometry geom, DesignPart part,
        long colX, long rowY, long dir)
    {
        Vector2L seed = new(colX, 0);
        long det1y = geom.PinPosition(part, "1", seed).Y;
        long det2y = geom.PinPosition(part, "2", seed).Y;
        // Mirrors in X when needed so that pin 1 is above pin 2.
        MirrorDirection mir = det1y < det2y
            ? MirrorDirection.None
            : MirrorDirection.X;
        long pin1YInSeed = geom.PinPosition(part, "1", new Vector2L(0, 0), orientation: 0, mirror: mir).Y;
        Vector2L pos = LayoutGrid.Snap(new Vector2L(colX, rowY - pin1YInSeed));

        plan.Symbols.Add(new PlacedSymbol(
            part, pos, 0, mir,
            Text: SideText(dir),
            HideValue: false));

        Vector2L gndPin = geom.PinPosition(part, "2", pos, orientation: 0, mirror: mir);
        Vector2L gndSym = new(gndPin.X, gndPin.Y + 2 * Grid);
        AddV(plan, gndPin.X, gndPin.Y, gndSym.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol("GND", gndSym, new Vector2L(0, 1)));

        return geom.PinPosition(part, "1", pos, orientation: 0, mirror: mir);
    }

    private static void PlaceSwdHeader(
        SchematicLayoutPlan plan, IPinGeometry geom, DesignPart ic,
        Vector2L icOrigin, Box2L icBox, IReadOnlyList<DesignPart> block)
    {
        DesignPart? header = block.FirstOrDefault(p => Prefix(p) == "J");
        if (header is null)
        {
            return;
        }

        Vector2L swdio = geom.PinPosition(ic, SwdioKey(ic), icOrigin);
        Vector2L swclk = geom.PinPosition(ic, SwclkKey(ic), icOrigin);
        // The SWDIO pin decides which side of the IC the header goes on.
        long dir = OutwardSign(icBox, swdio);

        // Jog columns for SWDIO and SWCLK past the IC edge, header further out.
        long edge = dir >= 0
            ? LayoutGrid.SnapCoordUp(icBox.Right)
            : LayoutGrid.SnapCoordDown(icBox.Position.X);
        // For example, with FnColPitch 50800, SWDIO jogs at edge+101600, SWCLK at edge+203200 and
        // the header column is edge+304800.
        long col1 = edge + dir * 2 * FnColPitch;
        long col2 = edge + dir * 4 * FnColPitch;
        long headerCol = col2 + dir * 2 * FnColPitch;

        // Place the header so pin 2 (SWDIO) lands on the SWDIO row.
        // Power drops mount on pins 1/4 outward at the power stub length.
        Vector2L pin2Base = geom.PinPosition(header, "Pin_2", new Vector2L(0, 0));
        // The header is offset so pin 2 lands on the SWDIO row; pin 3 is then wired to SWCLK and
        // pins 1 and 4 get their supply rail (+3V3 when pin 1 has no net) and GND.
        Vector2L seed = LayoutGrid.Snap(new Vector2L(headerCol - pin2Base.X, swdio.Y - pin2Base.Y));
        // The header's pin names are read as the literal "Pin_1" to "Pin_4".
        plan.Symbols.Add(new PlacedSymbol(
            header, seed, 0, MirrorDirection.None,
            Text: SideText(dir),
            HideValue: false));

        Vector2L pin1 = geom.PinPosition(header, "Pin_1", seed);
        Vector2L pin2 = geom.PinPosition(header, "Pin_2", seed);
        Vector2L pin3 = geom.PinPosition(header, "Pin_3", seed);
        Vector2L pin4 = geom.PinPosition(header, "Pin_4", seed);

        // The header's power stubs point away from its own body on the side where pin 1 sits.
        long powerDir = OutwardSign(geom.SymbolBox(header, seed, 0, MirrorDirection.None), pin1);
        long drop = PowerStubLen;

        // Pin 1 runs outward PowerStubLen and then up PowerStubLen to an upward-pointing supply
        // symbol.
        Vector2L vccSym = new(pin1.X + powerDir * drop, pin1.Y);
        AddH(plan, pin1.X, vccSym.X, pin1.Y);
        Vector2L vccSymPos = new(vccSym.X, vccSym.Y - drop);
        AddV(plan, vccSym.X, vccSym.Y, vccSymPos.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol(header.PinNets.GetValueOrDefault("Pin_1", "+3V3"), vccSymPos, new Vector2L(0, -1)));

        // Pin 4 mirrors this downward to GND.
        Vector2L gndSym = new(pin4.X + powerDir * drop, pin4.Y);
        AddH(plan, pin4.X, gndSym.X, pin4.Y);
        Vector2L gndSymPos = new(gndSym.X, gndSym.Y + drop);
        AddV(plan, gndSym.X, gndSym.Y, gndSymPos.Y);
        plan.PowerSymbols.Add(new PlannedPowerSymbol("GND", gndSymPos, new Vector2L(0, 1)));

        // SWDIO doglegs through col1 to header pin 2, and SWCLK through col2 to pin 3.
        AddH(plan, swdio.X, col1, swdio.Y);
        AddV(plan, col1, swdio.Y, pin2.Y);
        AddH(plan, col1, pin2.X, pin2.Y);

        AddH(plan, swclk.X, col2, swclk.Y);
        AddV(plan, col2, swclk.Y, pin3.Y);
        AddH(plan, col2, pin3.X, pin3.Y);
    }

    /// <summary>
    /// Takes the lowest (largest Y) of the NRST, BOOT0 and OSC pins, snaps it up and adds
    /// BankRailMargin; a snapped value of 304800 gives 457200.
    /// </summary>
    private static long FunctionalGndBand(IPinGeometry geom, DesignPart ic, Vector2L icOrigin)
        => LayoutGrid.SnapCoordUp(new[] { NrstKey(ic), Boot0Key(ic), OscInKey(ic), OscOutKey(ic) }
            .Max(k => geom.PinPosition(ic, k, icOrigin).Y)) + BankRailMargin;

    /// <summary>Horizontal outward sign of a pin; falls back to the side of the box centre.</summary>
    private static long OutwardSign(Box2L box, Vector2L pin)
    {
        // A pin on the top or bottom side has an outward X of 0, so the function falls back to the
        // box centre: a pin at or right of the centre gives 1.
        long dx = BlockNetRouter.Classify(box, pin).Outward.X;
        return dx != 0 ? dx : pin.X >= box.Position.X + box.Size.X / 2 ? 1 : -1;
    }

    /// <summary>
    /// Offsets the text two Grid steps toward dir, one Grid step above and below the origin.
    /// </summary>
    private static TextPlacement SideText(long dir)
    {
        long dx = dir * 2 * Grid;
        return new TextPlacement(new Vector2L(dx, -Grid), new Vector2L(dx, Grid));
    }

    /// <summary>90 when the OSC pins are further apart vertically at orientation 90 than at 0.</summary>
    private static double CrystalVerticalOrientation(IPinGeometry geom, DesignPart crystal, string osc1Key, string osc2Key)
    {
        // Measure at 0 and 90 and pick the orientation that stacks the pins vertically.
        Vector2L o = new(0, 0);
        long dy0 = Math.Abs(geom.PinPosition(crystal, osc1Key, o).Y - geom.PinPosition(crystal, osc2Key, o).Y);
        long dy90 = Math.Abs(geom.PinPosition(crystal, osc1Key, o, orientation: 90).Y -
                             geom.PinPosition(crystal, osc2Key, o, orientation: 90).Y);
        // A tie returns 0.
        return dy90 > dy0 ? 90 : 0;
    }

    /// <summary>
    /// Returns the first mirror among None, X and Y whose vertical order of osc1 and osc2 matches
    /// the IC's OSC_IN and OSC_OUT order.
    /// </summary>
    private static MirrorDirection CrystalMirrorMatchingIc(
        IPinGeometry geom, DesignPart crystal, string osc1Key, string osc2Key, double orientation, bool oscInIsUpper)
    {
        Vector2L probe = new(0, 0);
        return new[] { MirrorDirection.None, MirrorDirection.X, MirrorDirection.Y }
            .FirstOrDefault(m => (geom.PinPosition(crystal, osc1Key, probe, orientation, m).Y <
                                  geom.PinPosition(crystal, osc2Key, probe, orientation, m).Y) == oscInIsUpper);
    }

    /// <summary>
    /// These lookups use First and throw when no net has the suffix; Matches guarantees the IC
    /// nets, and the SWD ones are looked up only when a header exists.
    /// </summary>
    private static string NrstKey(DesignPart ic) => ic.PinNets.First(kv => kv.Value.EndsWith("_NRST", StringComparison.Ordinal)).Key;
    private static string Boot0Key(DesignPart ic) => ic.PinNets.First(kv => kv.Value.EndsWith("_BOOT0", StringComparison.Ordinal)).Key;
    private static string OscInKey(DesignPart ic) => ic.PinNets.First(kv => kv.Value.EndsWith("_OSC_IN", StringComparison.Ordinal)).Key;
    private static string OscOutKey(DesignPart ic) => ic.PinNets.First(kv => kv.Value.EndsWith("_OSC_OUT", StringComparison.Ordinal)).Key;
    private static string SwdioKey(DesignPart ic) => ic.PinNets.First(kv => kv.Value.EndsWith("_SWDIO", StringComparison.Ordinal)).Key;
    private static string SwclkKey(DesignPart ic) => ic.PinNets.First(kv => kv.Value.EndsWith("_SWCLK", StringComparison.Ordinal)).Key;

    /// <summary>
    /// Returns the first capacitor that is not a rail-to-ground cap and touches a net with the
    /// given suffix, such as a load cap between OSC_IN and ground.
    /// </summary>
    private static DesignPart? FindByNetPair(IReadOnlyList<DesignPart> block, string signalNetSuffix)
        => block.FirstOrDefault(p => Prefix(p) == "C"
            && !IsRailGndCap(p)
            && p.PinNets.Values.Any(n => n.EndsWith(signalNetSuffix, StringComparison.Ordinal)));

    /// <summary>
    /// A decoupling cap has exactly two pin nets, one a positive rail and the other a ground.
    /// </summary>
    private static bool IsRailGndCap(DesignPart p)
        => Prefix(p) == "C"
           && p.PinNets.Count == 2
           && p.PinNets.Values.Any(LayoutNets.IsPositiveRail)
           && p.PinNets.Values.Any(LayoutNets.IsGround);

    /// <summary>
    /// Returns the first rail pin key, the first ground pin key and the rail net name.
    /// </summary>
    private static (string Pin1, string Pin2, string Rail) CapRailGnd(DesignPart cap)
    {
        KeyValuePair<string, string> rail = cap.PinNets.First(kv => LayoutNets.IsPositiveRail(kv.Value));
        KeyValuePair<string, string> gnd = cap.PinNets.First(kv => LayoutNets.IsGround(kv.Value));
        return (rail.Key, gnd.Key, rail.Value);
    }

    /// <summary>
    /// Zero-length segments are skipped, so callers can pass coincident points freely.
    /// </summary>
    private static void AddH(SchematicLayoutPlan plan, long x1, long x2, long y)
    {
        if (x1 != x2)
        {
            plan.Wires.Add(new PlannedWire(new Vector2L(x1, y), new Vector2L(x2, y), null));
        }
    }

    private static void AddV(SchematicLayoutPlan plan, long x, long y1, long y2)
    {
        if (y1 != y2)
        {
            plan.Wires.Add(new PlannedWire(new Vector2L(x, y1), new Vector2L(x, y2), null));
        }
    }
}
