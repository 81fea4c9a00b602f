/*
 * Lays out a block of parts around its first part with three or more pin-net entries (the hub),
 * drawing everything into a scratch plan and copying it into the caller's plan and feed list only
 * when every step succeeds and the final crossing and fragment checks pass, so a failed attempt
 * leaves them as they were. The steps share the nodeByNet and pinByNet maps and must run in a
 * fixed order: hub placement, signal-pin stubs and labels, pullup stub extension, power-pin
 * symbols, pullup planning, support passives, pullup drawing, then feed publication. Build tries
 * the anchored-shunt strategy first and the by-name shunt bank second.
 */
using System.Globalization;
using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.Core;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.AI.Ir.Layout;

// Compact layout for a block built around one multi-pin part (the hub). The hub
// is placed on the grid, its signal pins get stubbed labels, its power pins get
// rail symbols, and the block's pullup, series, shunt and decoupling parts are
// arranged around it. A topology that cannot be placed cleanly builds nothing,
// so the caller can fall back to its generic layout.
internal static class DenseIcLayout
{
    /// <summary>
    /// One grid cell; most pitches below are whole multiples of it.
    /// </summary>
    private const long Grid = 25400L;
    private const long SignalLabelStubLen = 76200L; // three grid cells.
    /// <summary>
    /// Two grid cells: the base power stub, and the step used for supply taps and ground drops.
    /// </summary>
    internal const long PowerStubLen = 50800L;
    /// <summary>
    /// Four grid cells between neighbouring part columns.
    /// </summary>
    private const long ColPitch = 101600L;
    private const long SeriesRowGap = 101600L;
    /// <summary>
    /// Six grid cells: the step by which a series part moves down when its slot is already taken.
    /// </summary>
    private const long SeriesRowPitch = 152400L;
    private const long SeriesLabelStubLen = 50800L;
    /// <summary>
    /// Three grid cells between candidate shunt columns for nodes on the top or bottom side.
    /// </summary>
    private const long TopBottomShuntPitch = 76200L;
    /// <summary>
    /// Two grid cells added per retry when a vertical signal label must be staggered.
    /// </summary>
    private const long AdjacentStubStagger = 50800L;
    /// <summary>
    /// Gap kept between label and value-text boxes, and added to ink margins when a bank column
    /// must clear a label.
    /// </summary>
    private const long StubLabelClearanceIu = 3_810L;
    /// <summary>
    /// Upper bound on candidate columns tried per direction in FindCleanShuntColumn.
    /// </summary>
    private const int MaxShuntColumnSearchSteps = 32;
    private const long PullupRise = ColPitch;
    /// <summary>
    /// Eight grid cells from the hub top up to the row where pullup supply symbols sit.
    /// </summary>
    internal const long PullupRailGap = 203_200L;
    internal const long DenseAboveHeadroom = 254_000L;

    /// <summary>
    /// Which face of the hub box a point lies beyond, as decided by SideOf.
    /// </summary>
    private enum HubSide
    {
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    /// Per hub side, the outermost pullup column x and the outward x sign, recorded by
    /// TryPlanPullups so shunts and decoupling caps can stay clear of the pullups.
    /// </summary>
    private readonly record struct PullupSideReservation(long OutermostColumn, long Sign);

    /// <summary>
    /// A vertical segment at X from YMin to YMax, inclusive, that a horizontal shunt jog must not
    /// pass strictly across.
    /// </summary>
    private readonly record struct ShuntObstruction(long X, long YMin, long YMax);

    /// <summary>
    /// Tries the anchored-shunt layout first and the by-name shunt bank only if that returns false;
    /// because TryBuild touches plan and feeds only on success, the failed first attempt leaves
    /// nothing behind. Exceptions are not caught here.
    /// </summary>
    public static bool Build(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        IReadOnlyList<DesignPart> block,
        long originX,
        long laneY,
        IReadOnlyList<string> feedNets,
        List<FeedPoint> feeds,
        IReadOnlyList<(Vector2L Position, string Net)> foreignPins,
        bool reserveHierarchyFeedInk = false) =>
        TryBuild(plan, geom, block, originX, laneY, feedNets, feeds, foreignPins, false, reserveHierarchyFeedInk)
        || TryBuild(plan, geom, block, originX, laneY, feedNets, feeds, foreignPins, true, reserveHierarchyFeedInk);

    /// <summary>
    /// Returns false when no hub exists, a pullup cannot be resolved or planned, a support passive
    /// cannot be placed, or the finished scratch plan has an uncovered crossing or fails
    /// FragmentPreflight against foreignPins; plan and feeds are then untouched. The order matters:
    /// pullup planning reads nodes moved by ExtendPullupLabelStubs, passives read the pullup
    /// reservations, and PublishFeeds reads nodes that series parts may have added.
    /// </summary>
    internal static bool TryBuild(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        IReadOnlyList<DesignPart> block,
        long originX,
        long laneY,
        IReadOnlyList<string> feedNets,
        List<FeedPoint> feeds,
        IReadOnlyList<(Vector2L Position, string Net)> foreignPins,
        bool shuntsByName,
        bool reserveHierarchyFeedInk = false)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(feedNets);
        ArgumentNullException.ThrowIfNull(feeds);
        ArgumentNullException.ThrowIfNull(foreignPins);

        // The hub is the first part in block order with at least three pin-net entries; any later
        // part that also qualifies is treated like any other block member.
        var hub = block.FirstOrDefault(p => p.PinNets.Count >= 3);
        if (hub is null)
        {
            return false; // no multi-pin part: not a tube — fall back.
        }

        // nodeByNet maps a net to the stub end where its label sits, pinByNet to the hub pin it
        // leaves from, and railSupplyPinByNet to the first supply symbol placed for each positive
        // rail.
        var scratch = new SchematicLayoutPlan();
        var nodeByNet = new Dictionary<string, Vector2L>(StringComparer.Ordinal);
        var pinByNet = new Dictionary<string, Vector2L>(StringComparer.Ordinal);
        var railSupplyPinByNet = new Dictionary<string, Vector2L>(StringComparer.Ordinal);
        var scratchFeeds = new List<FeedPoint>();
        // Collected once because both ExtendPullupLabelStubs and TryPlanPullups work from the same
        // list.
        var pullups = block
            .Where(p => !ReferenceEquals(p, hub)
                && ComponentRoleClassifier.ClassifyPose(p) == ComponentPoseRole.Pullup)
            .ToList();

        var (origin, box) = PlaceHub(scratch, geom, hub, originX, laneY);
        LabelSignalPins(scratch, geom, hub, block, origin, box, nodeByNet, pinByNet);
        ExtendPullupLabelStubs(scratch, pullups, nodeByNet, pinByNet, box);
        // Feed-label ink only pushes side power buses outward when reserveHierarchyFeedInk is set;
        // otherwise SameSideBusClearance sees no feed nets. PublishFeeds still receives the full
        // feedNets list.
        IReadOnlyList<string> powerFeedNets = reserveHierarchyFeedInk ? feedNets : Array.Empty<string>();
        PlacePowerSymbols(scratch, geom, hub, origin, box, nodeByNet, powerFeedNets, railSupplyPinByNet);

        // Every pullup is planned before the series or shunt parts choose their lanes.
        if (!TryPlanPullups(
                pullups,
                nodeByNet,
                pinByNet,
                box,
                true,
                out var plannedPullups,
                out var reservedBySide))
        {
            return false;
        }

        if (!PlaceSupportPassives(
                scratch,
                geom,
                block,
                hub,
                box,
                nodeByNet,
                pinByNet,
                reservedBySide,
                plannedPullups,
                railSupplyPinByNet,
                shuntsByName))
        {
            return false;
        }

        PlacePullups(scratch, geom, plannedPullups, box);
        // Runs after every series part has labelled its nets, so a feed net first anchored by a
        // series part is published at that label.
        PublishFeeds(feedNets, nodeByNet, scratchFeeds);

        // Final preflight: no wire crossing without a junction, and a clean fragment.
        if (HasUncoveredProperCrossing(scratch) || !FragmentPreflight.IsClean(scratch, geom, foreignPins))
        {
            return false;
        }

        // Only the five lists this layout fills are copied, appended after whatever the caller's
        // plan already holds.
        plan.Symbols.AddRange(scratch.Symbols);
        plan.Wires.AddRange(scratch.Wires);
        plan.Junctions.AddRange(scratch.Junctions);
        plan.PowerSymbols.AddRange(scratch.PowerSymbols);
        plan.Labels.AddRange(scratch.Labels);
        feeds.AddRange(scratchFeeds);
        return true;
    }

    // A proper crossing of two wires is allowed only where a junction sits.
    internal static bool HasUncoveredProperCrossing(SchematicLayoutPlan scratch)
    {
        // Junction positions are the only points where a proper crossing is accepted; the pairwise
        // check is quadratic in wire count and stops at the first crossing not on a junction.
        var legalPoints = new HashSet<Vector2L>(scratch.Junctions.Select(j => j.Position));
        for (int i = 0; i < scratch.Wires.Count; i++)
        {
            for (int j = i + 1; j < scratch.Wires.Count; j++)
            {
                if (CrossingGeometry.TryGetProperCrossing(
                        scratch.Wires[i].Start, scratch.Wires[i].End,
                        scratch.Wires[j].Start, scratch.Wires[j].End,
                        out var point)
                    && !legalPoints.Contains(point))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // The hub rides at its grid-snapped origin. When every pin leaves the body
    // sideways, the text stacks above; otherwise it sits beside the right edge.
    private static (Vector2L Origin, Box2L Box) PlaceHub(
        SchematicLayoutPlan scratch, IPinGeometry geom, DesignPart hub, long originX, long laneY)
    {
        // The hub is drawn unrotated and unmirrored at the snapped origin, and the returned box is
        // the one every later side test uses.
        var origin = LayoutGrid.Snap(new Vector2L(originX, laneY));
        var box = geom.SymbolBox(hub, origin, 0, MirrorDirection.None);
        TextPlacement valuePlacement;
        // Text stacks above only when every pin exits left or right; a single pin exiting up or
        // down selects the side placement instead.
        if (hub.PinNets.Keys.All(pinKey =>
            BlockNetRouter.Classify(box, geom.PinPosition(hub, pinKey, origin, 0, MirrorDirection.None)).Outward.X != 0))
        {
            valuePlacement = SymbolTextPlacer.Place(box, origin, SymbolTextConvention.StackedAbove);
        }
        else
        {
            // box.Right - origin.X turns the body edge into an origin-relative offset, so the text
            // sits one grid cell past the right edge with its two anchors one cell above and below
            // the origin row; e.g. a right edge 127000 past the origin gives 152400.
            var valueX = LayoutGrid.SnapCoord(box.Right - origin.X + Grid);
            valuePlacement = new TextPlacement(new Vector2L(valueX, -Grid), new Vector2L(valueX, Grid));
        }

        scratch.Symbols.Add(new PlacedSymbol(hub, origin, 0, MirrorDirection.None, valuePlacement));
        return (origin, box);
    }

    // Every signal pin gets a stub and label; vertical pins whose labels would
    // collide get a longer, staggered stub.
    private static void LabelSignalPins(
        SchematicLayoutPlan scratch,
        IPinGeometry geom,
        DesignPart hub,
        IReadOnlyList<DesignPart> block,
        Vector2L origin,
        Box2L box,
        Dictionary<string, Vector2L> nodeByNet,
        Dictionary<string, Vector2L> pinByNet)
    {
        // Stagger lengths are computed before any label exists; SignalLabelStubLen is passed as
        // the base length and the callback returns null for every net that was not staggered.
        var staggeredStubs = ComputeStaggeredStubLengths(geom, hub, block, origin, box);
        // nodeByNet and pinByNet are handed to this primitive, the only step before
        // ExtendPullupLabelStubs that can fill them; every later step reads their entries.
        BlockLayoutPrimitives.LabelSignalPinsAtStub(
            scratch, geom, hub, origin, box,
            LayoutNets.IsSignal, SignalLabelStubLen,
            nodeByNet,
            net => staggeredStubs.TryGetValue(net, out var length) ? length : (long?)null,
            pinByNet);
    }

    // A pullup on a left/right pin pushes that pin's stub and label outward past
    // the pullup column, one column per pin in top-to-bottom order.
    private static void ExtendPullupLabelStubs(
        SchematicLayoutPlan scratch,
        IReadOnlyList<DesignPart> pullups,
        Dictionary<string, Vector2L> nodeByNet,
        Dictionary<string, Vector2L> pinByNet,
        Box2L hubBox)
    {
        // Only pullups whose signal net already has both a labelled node and a hub pin take part.
        var requests = new List<(string Net, Vector2L Node, Vector2L Pin, HubSide Side)>();
        foreach (var part in pullups)
        {
            if (ComponentRoleClassifier.TryResolvePullup(part, out var signalNet, out _)
                && nodeByNet.TryGetValue(signalNet, out var node)
                && pinByNet.TryGetValue(signalNet, out var pin))
            {
                requests.Add((signalNet, node, pin, SideOf(node, hubBox)));
            }
        }

        // Top and bottom groups are skipped, so their stubs stay as drawn.
        foreach (var group in requests.GroupBy(r => r.Side))
        {
            if (group.Key is not (HubSide.Left or HubSide.Right))
            {
                continue;
            }

            var sign = group.Key == HubSide.Left ? -1L : 1L;
            var pinIndex = 0;
            // pinIndex counts every request on the side in top-to-bottom order, skipped ones
            // included, keeping the column offsets in step with the slot numbers TryPlanPullups
            // assigns in the same Y order.
            foreach (var request in group.OrderBy(r => r.Node.Y))
            {
                pinIndex++;
                // Only a horizontal stub that runs outward from its pin is moved; any other shape
                // is left alone.
                if (request.Node.Y != request.Pin.Y || Math.Sign(request.Node.X - request.Pin.X) != sign)
                {
                    continue;
                }

                // The label and wire must both be found exactly at the node; if either is missing
                // the stub is not touched and TryPlanPullups later gives that pullup its own
                // column.
                var labelIndex = scratch.Labels.FindLastIndex(label =>
                    string.Equals(label.Net, request.Net, StringComparison.Ordinal) && label.Position == request.Node);
                var wireIndex = scratch.Wires.FindIndex(w =>
                    (w.Start == request.Pin && w.End == request.Node) || (w.Start == request.Node && w.End == request.Pin));
                if (labelIndex < 0 || wireIndex < 0)
                {
                    continue;
                }

                // The node moves out by pinIndex pitches plus one grid cell; e.g. on the right
                // side with a 76200 stub, the first pullup's node goes from pin+76200 to
                // pin+203200, exactly SignalLabelStubLen + ColPitch + Grid, the length
                // TryPlanPullups needs to tap the stub. checked makes an overflowing offset throw
                // instead of wrapping.
                var extended = request.Node + new Vector2L(checked(sign * (pinIndex * ColPitch + Grid)), 0);
                var stub = scratch.Wires[wireIndex];
                // The wire's far end is replaced whichever direction it was stored in, and the
                // label and nodeByNet follow it; pinByNet keeps the hub pin.
                scratch.Wires[wireIndex] = stub.Start == request.Pin
                    ? stub with { End = extended }
                    : stub with { Start = extended };
                scratch.Labels[labelIndex] = scratch.Labels[labelIndex] with { Position = extended };
                nodeByNet[request.Net] = extended;
            }
        }
    }

    // Vertical signal pins on the same side are sorted along the body; a label
    // box that would overlap an earlier one (or a predicted shunt value text)
    // moves outward in stagger steps until it stands clear.
    internal static Dictionary<string, long> ComputeStaggeredStubLengths(
        IPinGeometry geom,
        DesignPart hub,
        IReadOnlyList<DesignPart> block,
        Vector2L origin,
        Box2L box)
    {
        // Keyed by the pin's vertical outward sign, so pins exiting up and pins exiting down are
        // staggered separately; Main is the pin's x along the body and Lateral its y.
        var signalByAxis = new Dictionary<long, List<(string Net, long Main, long Lateral)>>();
        // Pins are visited in ordinal key order and sorted by x below; pins exiting left or right
        // are skipped and keep the default stub.
        foreach (var (pin, net) in hub.PinNets.Where(kv => LayoutNets.IsSignal(kv.Value)).OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var position = geom.PinPosition(hub, pin, origin, 0, MirrorDirection.None);
            var side = BlockNetRouter.Classify(box, position);
            if (side.Outward.X != 0)
            {
                continue;
            }

            if (!signalByAxis.TryGetValue(side.Outward.Y, out var group))
            {
                signalByAxis[side.Outward.Y] = group = [];
            }

            group.Add((net, position.X, position.Y));
        }

        // When two shunts claim the same signal net, the later one in block order is the one
        // predicted.
        var shuntsByNet = new Dictionary<string, (DesignPart Part, string GroundNet)>(StringComparer.Ordinal);
        foreach (var part in block)
        {
            if (!ReferenceEquals(part, hub) && ComponentRoleClassifier.TryResolveShunt(part, out var signalNet, out var groundNet))
            {
                shuntsByNet[signalNet] = (part, groundNet);
            }
        }

        var stubLengths = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (axis, signals) in signalByAxis)
        {
            // Sorting by x means each label is tested against the lower-x labels and predicted
            // shunt texts already in positions for that side.
            signals.Sort((a, b) => a.Main.CompareTo(b.Main));
            var positions = new List<(long Left, long Right, long Bottom, long Top)>();
            foreach (var (net, main, lateral) in signals)
            {
                // The label is modelled as a box starting at the pin's x, as wide as its stroke
                // text at 12700 size, and 6350 above and below the stub end.
                var labelWidth = SchematicItemOperations.MeasureStrokeTextWidth(net, 12_700L);
                var index = 0;
                (long Left, long Right, long Bottom, long Top) labelBox;
                // Each retry adds one AdjacentStubStagger; e.g. two bottom pins 25400 apart with
                // 100000-wide labels overlap at the default 76200 stub, so the second moves to
                // 127000, whose box is 50800 lower and clears the 12700-high first box plus the
                // 3810 gap.
                while (true)
                {
                    var candidateLength = SignalLabelStubLen + index * AdjacentStubStagger;
                    var candidateLateral = lateral + axis * candidateLength;
                    labelBox = (
                        Left: main,
                        Right: main + labelWidth,
                        Bottom: candidateLateral - 6_350L,
                        Top: candidateLateral + 6_350L);
                    if (!positions.Exists(o => LayoutBoxGeometry.BoxesOverlapWithGap(labelBox, o, StubLabelClearanceIu)))
                    {
                        break;
                    }

                    index++;
                }

                positions.Add(labelBox);
                // Only stubs longer than the default are recorded; the box joins positions either
                // way so later pins avoid it.
                if (index > 0)
                {
                    stubLengths[net] = SignalLabelStubLen + index * AdjacentStubStagger;
                }

                // A shunt on this net puts its value text near this row, so that predicted box
                // becomes an obstacle for the following labels.
                if (shuntsByNet.TryGetValue(net, out var shunt))
                {
                    positions.Add(PredictShuntValueTextBox(geom, shunt.Part, shunt.GroundNet, main, box, labelBox));
                }
            }
        }

        return stubLengths;
    }

    // Places the shunt on a throwaway plan beside the pin, on the side away from
    // the body centre, and returns where its value text would land.
    private static (long Left, long Right, long Bottom, long Top) PredictShuntValueTextBox(
        IPinGeometry geom,
        DesignPart shunt,
        string groundNet,
        long pinX,
        Box2L hubBox,
        (long Left, long Right, long Bottom, long Top) rowBox)
    {
        // The trial column sits one SignalLabelStubLen outward from the pin, left of it when the
        // pin is left of the body centre, and the part is centred on the label row's midpoint.
        var bodyX = (hubBox.Position.X + hubBox.Right) / 2;
        var ownerX = pinX + (pinX < bodyX ? -SignalLabelStubLen : SignalLabelStubLen);
        var rowY = (rowBox.Bottom + rowBox.Top) / 2;
        var temporary = new SchematicLayoutPlan();
        BlockLayoutPrimitives.PlaceVerticalTwoPin(
            temporary, geom, shunt,
            ownerX, BlockLayoutPrimitives.OtherKey(shunt, groundNet),
            BlockLayoutPrimitives.TopKey(shunt, groundNet), rowY);
        // The temporary plan holds only this shunt, so Symbols[0] is it; position plus value
        // offset gives the text anchor, and the box spans the measured value width to its right,
        // 6350 above and below.
        var placed = temporary.Symbols[0];
        var anchor = placed.Position + placed.Text.ValueOffset;
        var width = SchematicItemOperations.MeasureStrokeTextWidth(shunt.Value, 12_700L);
        return (anchor.X, anchor.X + width, anchor.Y - 6_350L, anchor.Y + 6_350L);
    }

    // Power and ground pins are grouped by net and exit direction. A lone pin
    // gets a direct stub; a north/south bank shares a trunk row; an east/west
    // bank shares a bus column placed clear of the side's labels.
    private static void PlacePowerSymbols(
        SchematicLayoutPlan scratch,
        IPinGeometry geom,
        DesignPart hub,
        Vector2L origin,
        Box2L box,
        Dictionary<string, Vector2L> nodeByNet,
        IReadOnlyList<string> feedNets,
        Dictionary<string, Vector2L> railSupplyPinByNet)
    {
        // Keyed by net and outward direction, so one net exiting on two sides forms two groups; a
        // repeated pin position within a group is kept once.
        var power = new Dictionary<(string Net, Vector2L Direction), List<Vector2L>>();
        foreach (var (pin, net) in hub.PinNets.Where(
                     kv => LayoutNets.IsPositiveRail(kv.Value) || LayoutNets.IsGround(kv.Value))
                 .OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var position = geom.PinPosition(hub, pin, origin, 0, MirrorDirection.None);
            var side = BlockNetRouter.Classify(box, position);
            var key = (net, side.Outward);
            if (!power.TryGetValue(key, out var pins))
            {
                power[key] = pins = [];
            }

            if (!pins.Contains(position))
            {
                pins.Add(position);
            }
        }

        var collisionCountByDirection = new Dictionary<Vector2L, int>();
        var railBusColumns = new Dictionary<int, List<long>>();
        // Sorting by net then direction fixes the order in which groups claim stub lengths,
        // independent of dictionary order.
        foreach (var entry in power.OrderBy(g => g.Key.Net, StringComparer.Ordinal)
                     .ThenBy(g => g.Key.Direction.X)
                     .ThenBy(g => g.Key.Direction.Y))
        {
            var net = entry.Key.Net;
            var direction = entry.Key.Direction;
            var pins = entry.Value;
            // Counts groups already placed in this direction; with the stride below, the second
            // group exiting left gets 50800 + 76200 = 127000.
            var index = collisionCountByDirection.GetValueOrDefault(direction);
            collisionCountByDirection[direction] = index + 1;
            // Each further group on the same side gets three more grid cells.
            var stubLength = PowerStubLen + index * 3 * Grid;

            // A lone pin gets a straight stub in its exit direction and a symbol at its end facing
            // the same way.
            if (pins.Count == 1)
            {
                var pin = pins[0];
                var symbolAt = pin + new Vector2L(direction.X * stubLength, direction.Y * stubLength);
                if (direction.X != 0)
                {
                    AddH(scratch, pin.X, symbolAt.X, pin.Y);
                }
                else
                {
                    AddV(scratch, pin.X, pin.Y, symbolAt.Y);
                }

                scratch.PowerSymbols.Add(new PlannedPowerSymbol(net, symbolAt, direction));
                if (LayoutNets.IsPositiveRail(net))
                {
                    // TryAdd keeps the first symbol placed for a rail; decoupling caps tap that
                    // point.
                    railSupplyPinByNet.TryAdd(net, symbolAt);
                }
                continue;
            }

            if (direction.X == 0) // north/south exposure: same-direction pins share a row.
            {
                // The trunk row is measured from the first pin's y and runs from one PowerStubLen
                // left of the leftmost pin, snapped, to the rightmost pin.
                var trunkY = pins[0].Y + direction.Y * stubLength;
                var minX = pins.Min(p => p.X);
                var maxX = pins.Max(p => p.X);
                var leftX = LayoutGrid.SnapCoord(minX - PowerStubLen);
                AddH(scratch, leftX, maxX, trunkY);
                foreach (var pin in pins)
                {
                    AddV(scratch, pin.X, pin.Y, trunkY);
                    // Each pin meets the trunk in a T that needs a junction, except the rightmost,
                    // where the trunk ends in a corner.
                    if (pin.X != maxX)
                    {
                        scratch.Junctions.Add(new PlannedJunction(new Vector2L(pin.X, trunkY)));
                    }
                }

                // The symbol hangs from the trunk's left end, one more PowerStubLen outward.
                var rail = new Vector2L(leftX, trunkY + direction.Y * PowerStubLen);
                AddV(scratch, leftX, trunkY, rail.Y);
                scratch.PowerSymbols.Add(new PlannedPowerSymbol(net, rail, direction));
                if (LayoutNets.IsPositiveRail(net))
                {
                    railSupplyPinByNet.TryAdd(net, rail);
                }
            }
            else // east/west exposure: the pins tie into one bus column.
            {
                // The bus stands out at least far enough to clear the side's signal nodes, and
                // feed-label ink when enabled, whichever demands more than the stub length.
                stubLength = Math.Max(stubLength, SameSideBusClearance(nodeByNet, scratch.Labels, feedNets, box, direction.X, pins[0].X));
                var busX = pins[0].X + direction.X * stubLength;
                // Used bus columns are tracked per exit direction; a new bus within three grid
                // cells of one already on that side steps out three cells at a time until clear.
                var busBucket = (int)direction.X;
                if (!railBusColumns.TryGetValue(busBucket, out var usedBusX))
                {
                    railBusColumns[busBucket] = usedBusX = [];
                }

                while (usedBusX.Any(x => Math.Abs(x - busX) < 3 * Grid))
                {
                    stubLength += 3 * Grid;
                    busX = pins[0].X + direction.X * stubLength;
                }
                usedBusX.Add(busX);
                var minY = pins.Min(p => p.Y);
                var maxY = pins.Max(p => p.Y);
                // Ground taps at the lowest pin; a supply rises above the highest one.
                var isGround = LayoutNets.IsGround(net);
                // y grows downward here: a ground bus runs from the highest pin (minY) to the
                // lowest (maxY) and leaves at the lowest, while a supply bus extends one
                // PowerStubLen above the highest pin and leaves there.
                var tapY = isGround ? maxY : LayoutGrid.SnapCoord(minY - PowerStubLen);
                var railY = isGround ? minY : maxY;
                var rail = new Vector2L(busX + direction.X * PowerStubLen, tapY);
                // For ground the bus spans minY to maxY; for a supply it spans tapY to maxY.
                AddV(scratch, busX, isGround ? minY : tapY, maxY);
                foreach (var pin in pins)
                {
                    // The lowest ground pin's wire runs straight across the bus to the symbol,
                    // forming a T; e.g. ground pins at y 0 and 50800 leaving right: the 50800
                    // pin's wire continues to busX + 50800 with a junction at the bus, and the 0
                    // pin ends at the bus corner without one.
                    if (isGround && pin.Y == maxY)
                    {
                        AddH(scratch, pin.X, rail.X, pin.Y);
                        scratch.Junctions.Add(new PlannedJunction(new Vector2L(busX, pin.Y)));
                    }
                    else
                    {
                        AddH(scratch, pin.X, busX, pin.Y);
                        // railY is the bus end with no continuation (top for ground, bottom for a
                        // supply), so that pin forms a corner and takes no junction.
                        if (pin.Y != railY)
                        {
                            scratch.Junctions.Add(new PlannedJunction(new Vector2L(busX, pin.Y)));
                        }
                    }
                }

                if (!isGround)
                {
                    AddH(scratch, busX, rail.X, tapY); // the raised supply continues to its own rail row.
                }

                scratch.PowerSymbols.Add(new PlannedPowerSymbol(net, rail, direction));
                if (LayoutNets.IsPositiveRail(net))
                {
                    railSupplyPinByNet.TryAdd(net, rail);
                }
            }
        }
    }

    // How far a side power bus must stand out so it clears the signal nodes on
    // the same side and, when feed labels sit there, their measured ink.
    private static long SameSideBusClearance(
        Dictionary<string, Vector2L> nodeByNet,
        IReadOnlyList<PlannedLabel> labels,
        IReadOnlyList<string> feedNets,
        Box2L hubBox,
        long outwardX,
        long pins0X)
    {
        // Nodes count as on this side by SideOf, the same test pullups and shunts use.
        var mySide = outwardX < 0 ? HubSide.Left : HubSide.Right;
        var mine = nodeByNet.Values.Where(n => SideOf(n, hubBox) == mySide).Select(n => n.X).ToList();
        // With no signal node on the side the bus needs no extra reach.
        if (mine.Count == 0)
        {
            return 0;
        }

        // The clearance column is one grid cell beyond the outermost node, turned into a distance
        // from the first power pin and clamped at zero; e.g. a right-side node at pin+76200 asks
        // for a stub of at least 101600.
        var columnClearance = LayoutGrid.SnapCoord((outwardX < 0 ? mine.Min() : mine.Max()) + outwardX * Grid);
        var tapClearance = Math.Max(outwardX * (columnClearance - pins0X), 0);

        if (feedNets.Count == 0)
        {
            return tapClearance;
        }

        var feedSet = new HashSet<string>(feedNets, StringComparer.Ordinal);
        var feedLabels = labels.Where(label => feedSet.Contains(label.Net) && SideOf(label.Position, hubBox) == mySide).ToList();
        if (feedLabels.Count == 0)
        {
            return tapClearance;
        }

        // Feed-label ink gets a further 762 of margin plus the usual label clearance, rounded
        // outward to the grid, and the larger of the node and label demands wins.
        const long inkClearance = 762L;
        const long adjacentValueClearance = StubLabelClearanceIu;
        long labelClearance;
        if (outwardX < 0)
        {
            var minEdge = feedLabels.Min(label => FeedLabelInkXBounds(label).Left);
            labelClearance = LayoutGrid.SnapCoordDown(minEdge - inkClearance - adjacentValueClearance);
        }
        else
        {
            var maxEdge = feedLabels.Max(label => FeedLabelInkXBounds(label).Right);
            labelClearance = LayoutGrid.SnapCoordUp(maxEdge + inkClearance + adjacentValueClearance);
        }

        var labelTap = Math.Max(outwardX * (labelClearance - pins0X), 0);
        return Math.Max(tapClearance, labelTap);
    }

    private static (long Left, long Right) FeedLabelInkXBounds(PlannedLabel label)
    {
        // The feed label is measured as a bidirectional hierarchical label at 12700 text size,
        // centred vertically, through the rendering geometry's resolver.
        var hierarchyPose = TorlaVo.Core.Rendering.SchematicHierarchyTextGeometry.ResolveHierarchicalLabel(new TorlaVo.Core.Model.Schematic.SchHierarchicalLabel
        {
            Name = label.Net,
            Shape = TorlaVo.Core.Model.Schematic.LabelShape.Bidirectional,
            Position = label.Position,
            Orientation = label.Orientation,
            TextHeight = 12_700L,
            TextWidth = 12_700L,
            JustifyH = label.JustifyH,
            JustifyV = TextJustifyV.Center
        });
        // Three tiers: the rendered primitive's ink bounds; without a primitive, the producer's
        // text box widened by half the stroke width rounded up; without any pose, the plain label
        // box widened by two grid cells each side.
        if (hierarchyPose?.Primitive is { } hierarchyText)
        {
            return (hierarchyText.InkBounds.Position.X, hierarchyText.InkBounds.Right);
        }

        if (hierarchyPose is not null)
        {
            var producerBox = ConnectorAnchoredLayoutPlanner.LabelTextBox(
                hierarchyPose.Request.Anchor, label.Net, hierarchyPose.Request.JustifyH);
            var halfWidth = (hierarchyPose.EffectiveStrokeWidthIu + 1) / 2;
            return (producerBox.LeftX - halfWidth, producerBox.RightX + halfWidth);
        }

        var bbox = ConnectorAnchoredLayoutPlanner.LabelTextBox(label.Position, label.Net, label.JustifyH);
        return (bbox.LeftX - 2 * Grid, bbox.RightX + 2 * Grid);
    }

    private static (long Left, long Right) LocalLabelInkXBounds(PlannedLabel label)
    {
        // Builds the label's stroke text at 12700 size and uses its ink bounds; if that fails, the
        // plain text box padded by 762 on each side is used instead.
        if (SchematicStrokeTextGeometry.TryBuild(
                new SchematicStrokeTextRequest(
                    label.Net, label.Position, label.Orientation,
                    label.JustifyH, TextJustifyV.Center,
                    12_700L, 12_700L, 0,
                    false, false, false),
                out var text,
                out _))
        {
            return (text.InkBounds.Position.X, text.InkBounds.Right);
        }

        var box = ConnectorAnchoredLayoutPlanner.LabelTextBox(label.Position, label.Net, label.JustifyH);
        var halfWidth = 762L;
        return (box.LeftX - halfWidth, box.RightX + halfWidth);
    }

    // Bridge series resistors go first (they anchor nets other parts need),
    // then shunts, decoupling caps and the remaining series parts in block order.
    private static bool PlaceSupportPassives(
        SchematicLayoutPlan scratch,
        IPinGeometry geom,
        IReadOnlyList<DesignPart> block,
        DesignPart hub,
        Box2L hubBox,
        Dictionary<string, Vector2L> nodeByNet,
        Dictionary<string, Vector2L> pinByNet,
        IReadOnlyDictionary<HubSide, PullupSideReservation> reservedBySide,
        IReadOnlyList<PullupPlacement> pullups,
        IReadOnlyDictionary<string, Vector2L> railSupplyPinByNet,
        bool shuntsByName)
    {
        // The cap bank starts past the hub's right label stubs plus one pitch, and at least one
        // pitch past the outermost right-side pullup column.
        var decoupleX = LayoutGrid.SnapCoord(hubBox.Right + SignalLabelStubLen + ColPitch);
        var rightReserved = reservedBySide.TryGetValue(HubSide.Right, out var r);
        if (rightReserved)
        {
            decoupleX = Math.Max(decoupleX, LayoutGrid.SnapCoord(r.OutermostColumn + ColPitch));
        }

        // rowY is the hub's vertical centre, unsnapped, shared by caps and by-name shunts;
        // fallback series rows start one pitch below the hub.
        var rowY = (hubBox.Position.Y + hubBox.Bottom) / 2;
        var seriesRowY = LayoutGrid.SnapCoord(hubBox.Bottom + ColPitch);
        var decouplingCount = block.Count(p => !ReferenceEquals(p, hub) && ComponentRoleClassifier.ClassifyPose(p) == ComponentPoseRole.Decoupling);
        // The shunt bank reserves one column per cap plus one; e.g. with two caps it starts 3 ×
        // 101600 = 304800 past decoupleX.
        var shuntBankStartX = LayoutGrid.SnapCoord(decoupleX + (1 + decouplingCount) * ColPitch);
        var shuntX = shuntBankStartX;

        var usedShuntColumns = new HashSet<long>();
        var usedSeriesSlots = new HashSet<(long Row, long X)>();
        var usedShuntNodes = new List<(Vector2L Node, string Net)>();
        // Bridge series parts are placed in passes: each placement anchors its internal net, which
        // can turn the next part in a chain into a bridge. E.g. R1 (hub net to X) and R2 (X to Y):
        // R1 goes first, and R2 follows in the same pass if later in block order, else in the
        // next; passes stop when one places nothing.
        var internalNets = BlockInternalNets(block, hub);
        var placedSeries = new HashSet<string>(StringComparer.Ordinal);
        var anchoredSeries = internalNets.Count > 0;
        while (anchoredSeries)
        {
            anchoredSeries = false;
            foreach (var p in block)
            {
                if (ReferenceEquals(p, hub) || placedSeries.Contains(p.RefDes))
                {
                    continue;
                }

                if (ComponentRoleClassifier.ClassifyPose(p) == ComponentPoseRole.Series
                    && IsBridgeSeries(p, nodeByNet, internalNets))
                {
                    // A bridge that cannot be placed fails the whole layout.
                    if (!PlaceSeriesIfAnchored(scratch, geom, p, nodeByNet, hubBox, ref seriesRowY, usedSeriesSlots, internalNets))
                    {
                        return false;
                    }

                    // RefDes is the key for skipping parts already placed, here and in the main
                    // loop.
                    placedSeries.Add(p.RefDes);
                    anchoredSeries = true;
                }
            }
        }

        // By-name shunts share a row with the decoupling bank, so both banks start
        // clear of the ink of every left-justified label right of the hub.
        if (shuntsByName)
        {
            const long valueGap = 762;
            // Each left-justified label right of the hub pushes the bank start past its ink plus
            // 762 and the label clearance; the shunt reservation is then recomputed from the moved
            // start and never shrinks.
            foreach (var label in scratch.Labels.Where(l => l.JustifyH == TextJustifyH.Left && l.Position.X >= hubBox.Right))
            {
                var resistorX = LayoutGrid.SnapCoordUp(LocalLabelInkXBounds(label).Right + valueGap + StubLabelClearanceIu);
                decoupleX = Math.Max(decoupleX, resistorX);
            }

            shuntBankStartX = Math.Max(shuntBankStartX, LayoutGrid.SnapCoord(decoupleX + (1 + decouplingCount) * ColPitch));
            shuntX = shuntBankStartX;
        }

        foreach (var p in block)
        {
            if (ReferenceEquals(p, hub) || placedSeries.Contains(p.RefDes))
            {
                continue;
            }

            // Parts with other roles, pullups included, fall through here; pullups are drawn later
            // by PlacePullups.
            switch (ComponentRoleClassifier.ClassifyPose(p))
            {
                case ComponentPoseRole.Shunt:
                    // By-name mode stands shunts in the shared bank row, connected only by label;
                    // anchored mode jogs from the net's node. Either failure fails the layout.
                    if (shuntsByName
                        ? !PlaceShuntByName(scratch, geom, p, rowY, ref shuntX, nodeByNet, internalNets)
                        : !PlaceShuntIfAnchored(scratch, geom, p, nodeByNet, pinByNet, hubBox, usedShuntColumns, usedShuntNodes, reservedBySide, pullups))
                    {
                        return false;
                    }
                    break;
                case ComponentPoseRole.Decoupling:
                    // Caps tap the hub's rail symbol only when no right-side pullup is reserved,
                    // since such a pullup column could stand across the tap wire.
                    if (!PlaceDecoupling(scratch, geom, p, rowY, ref decoupleX, railSupplyPinByNet, !rightReserved))
                    {
                        return false;
                    }
                    break;
                case ComponentPoseRole.Series:
                    // Outside the bridge passes, a series part needs both nets already anchored.
                    if (!PlaceSeriesIfAnchored(scratch, geom, p, nodeByNet, hubBox, ref seriesRowY, usedSeriesSlots, null))
                    {
                        return false;
                    }

                    break;
            }
        }

        // Checked after every cap has advanced decoupleX, which then holds the next free cap
        // column.
        EnsureBanksDisjoint(shuntsByName, decoupleX, shuntBankStartX);
        return true;
    }

    // The decoupling bank and the by-name shunt bank share a row; if the caps ever
    // run into the shunt reservation the two banks would overlap and merge nets.
    private static void EnsureBanksDisjoint(bool shuntsByName, long decoupleX, long shuntBankStartX)
    {
        // Only by-name mode shares the row; decoupleX may equal the bank start because it names
        // the next unused column, not a used one.
        if (!shuntsByName || decoupleX <= shuntBankStartX)
        {
            return;
        }

        // Thrown rather than returned as false, so Build does not fall back and the condition
        // surfaces as an exception to the caller.
        throw new SchematicCompilerContractException(string.Create(CultureInfo.InvariantCulture,
            $"The decoupling bank advanced to column {decoupleX} IU, past the by-name shunt bank " +
            $"reserved from {shuntBankStartX} IU: the two banks share a row, so they would collide " +
            $"body-on-body and merge their nets. PlaceDecoupling's per-cap stride no longer matches the " +
            $"reservation computed from the block's Decoupling count — widen the reservation, do not ship the overlap."));
    }

    // Signal nets that the hub does not carry but at least two other parts share.
    private static HashSet<string> BlockInternalNets(IReadOnlyList<DesignPart> block, DesignPart hub)
    {
        // Each part counts a net once via Distinct; e.g. R1 and R2 both on net X, which the hub
        // lacks, make X internal, while a net seen on one part only is not.
        var hubNets = new HashSet<string>(hub.PinNets.Values, StringComparer.Ordinal);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var net in block.Where(p => !ReferenceEquals(p, hub)).SelectMany(p => p.PinNets.Values.Distinct(StringComparer.Ordinal))
                     .Where(n => LayoutNets.IsSignal(n) && !hubNets.Contains(n)))
        {
            counts[net] = counts.GetValueOrDefault(net) + 1;
        }
        return new HashSet<string>(counts.Where(kv => kv.Value >= 2).Select(kv => kv.Key), StringComparer.Ordinal);
    }

    // A two-net series part with exactly one anchored net whose other net is
    // block-internal: it bridges the hub to other block parts.
    private static bool IsBridgeSeries(
        DesignPart p,
        Dictionary<string, Vector2L> nodeByNet,
        HashSet<string> internalNets)
    {
        // A part whose pins all share one net, or that spans three or more nets, is never a
        // bridge.
        var nets = p.PinNets.Values.Distinct(StringComparer.Ordinal).ToList();
        if (nets.Count != 2)
        {
            return false;
        }

        var aAnchored = nodeByNet.ContainsKey(nets[0]);
        var bAnchored = nodeByNet.ContainsKey(nets[1]);
        // Exactly one net must already have a node, and the other must be internal.
        return aAnchored != bAnchored && internalNets.Contains(aAnchored ? nets[1] : nets[0]);
    }

    // A by-name shunt stands in the shared bank row: labelled signal on top,
    // ground below, and the next column steps past this label's ink.
    private static bool PlaceShuntByName(
        SchematicLayoutPlan scratch,
        IPinGeometry geom,
        DesignPart p,
        long rowY,
        ref long bankX,
        Dictionary<string, Vector2L> nodeByNet,
        HashSet<string> internalNets)
    {
        // The signal net must be anchored at a node or be block-internal; the shunt itself
        // connects only through its label.
        if (!ComponentRoleClassifier.TryResolveShunt(p, out var signalNet, out var groundNet)
            || (!nodeByNet.ContainsKey(signalNet) && !internalNets.Contains(signalNet)))
        {
            return false;
        }

        var (signalPin, groundPin) = BlockLayoutPrimitives.PlaceVerticalTwoPin(
            scratch, geom, p, bankX,
            BlockLayoutPrimitives.OtherKey(p, groundNet),
            BlockLayoutPrimitives.TopKey(p, groundNet), rowY);
        // The signal pin gets a right-going label, the ground pin a drop to a ground symbol, and
        // the next column is derived from this label's ink.
        var label = LabelSeriesPin(scratch, signalPin, signalNet, 1);
        DropToGround(scratch, bankX, groundPin.Y, groundNet);
        bankX = NextByNameShuntColumn(bankX, label, 1);
        return true;
    }

    private static long NextByNameShuntColumn(long currentColumn, PlannedLabel label, long outwardX)
    {
        // Only -1 and +1 are accepted; PlaceShuntByName passes +1.
        if (outwardX != -1 && outwardX != 1)
        {
            throw new ArgumentOutOfRangeException(nameof(outwardX), "Bank direction must be -1 or +1.");
        }

        // The next column is the farther of one pitch over and the label's ink edge plus 762 and
        // the label clearance, rounded outward, so a long net name spaces the bank wider than
        // ColPitch.
        var next = LayoutGrid.SnapCoord(currentColumn + outwardX * ColPitch);
        const long valueGap = 762L;
        var (left, right) = LocalLabelInkXBounds(label);
        if (outwardX > 0)
        {
            return Math.Max(next, LayoutGrid.SnapCoordUp(right + valueGap + StubLabelClearanceIu));
        }

        return Math.Min(next, LayoutGrid.SnapCoordDown(left - valueGap - StubLabelClearanceIu));
    }

    // A shunt on an anchored net jogs sideways from the net's node to the first
    // free column whose jog crosses no other stub, pullup column or shunt.
    private static bool PlaceShuntIfAnchored(
        SchematicLayoutPlan scratch,
        IPinGeometry geom,
        DesignPart p,
        Dictionary<string, Vector2L> nodeByNet,
        Dictionary<string, Vector2L> pinByNet,
        Box2L hubBox,
        HashSet<long> usedShuntColumns,
        List<(Vector2L Node, string Net)> usedShuntNodes,
        IReadOnlyDictionary<HubSide, PullupSideReservation> reservedBySide,
        IReadOnlyList<PullupPlacement> pullups)
    {
        // Fails when the part does not resolve as a shunt or its live net has no node.
        if (!ComponentRoleClassifier.TryResolveShunt(p, out var live, out var groundNet))
        {
            return false;
        }

        if (!nodeByNet.TryGetValue(live, out var node))
        {
            return false;
        }

        var centerX = (hubBox.Position.X + hubBox.Right) / 2;
        var side = SideOf(node, hubBox);
        // Side nodes search in single grid steps, top/bottom nodes in three-cell steps, each
        // starting away from the hub's centre x.
        var pitch = side is HubSide.Top or HubSide.Bottom ? TopBottomShuntPitch : Grid;
        var step = node.X < centerX ? -pitch : pitch;
        // No shunt may stand on the column of any recorded node.
        var labelColumns = new HashSet<long>(nodeByNet.Values.Select(v => v.X));
        // Obstacles are other nets' stubs, earlier shunts' jog ends on other nets, and same-side
        // pullup columns from the rail row to their node, all excluding the live net itself.
        var obstructions = nodeByNet
            .Where(kv => !string.Equals(kv.Key, live, StringComparison.Ordinal))
            .Select(kv => BuildShuntObstruction(kv.Key, kv.Value, pinByNet, hubBox))
            .Concat(usedShuntNodes
                .Where(n => !string.Equals(n.Net, live, StringComparison.Ordinal))
                .Select(n => new ShuntObstruction(n.Node.X, n.Node.Y, n.Node.Y)))
            .ToList();
        var railRow = PullupRailRow(hubBox);
        var pullupObstructions = pullups
            .Where(pl => SideOf(pl.Node, hubBox) == side && !string.Equals(pl.SignalNet, live, StringComparison.Ordinal))
            .Select(pl => new ShuntObstruction(pl.Column, Math.Min(railRow, pl.Node.Y), Math.Max(railRow, pl.Node.Y)))
            .ToList();
        obstructions.AddRange(pullupObstructions);
        // When no same-side pullup column spans the node's row, the search may start past the
        // whole pullup reservation; TrueForAll is true when the side has no pullups.
        var jumpPastReservation = pullupObstructions.TrueForAll(o => node.Y < o.YMin || node.Y > o.YMax);

        // If nothing is clear within the step limit one way, the opposite direction is tried; null
        // from both fails the layout.
        var column = FindCleanShuntColumn(node, step, labelColumns, usedShuntColumns, obstructions, side, reservedBySide, jumpPastReservation)
            ?? FindCleanShuntColumn(node, -step, labelColumns, usedShuntColumns, obstructions, side, reservedBySide, jumpPastReservation);
        if (column is null)
        {
            return false;
        }

        // The column and the jog end are recorded so later shunts avoid both.
        usedShuntColumns.Add(column.Value);
        usedShuntNodes.Add((new Vector2L(column.Value, node.Y), live));
        AddH(scratch, node.X, column.Value, node.Y);
        var (_, groundPin) = BlockLayoutPrimitives.PlaceVerticalTwoPin(
            scratch, geom, p, column.Value,
            BlockLayoutPrimitives.OtherKey(p, groundNet),
            BlockLayoutPrimitives.TopKey(p, groundNet), node.Y);
        DropToGround(scratch, column.Value, groundPin.Y, groundNet);
        return true;
    }

    private static long? FindCleanShuntColumn(
        Vector2L node,
        long step,
        HashSet<long> labelColumns,
        HashSet<long> usedShuntColumns,
        IReadOnlyList<ShuntObstruction> obstructions,
        HubSide side,
        IReadOnlyDictionary<HubSide, PullupSideReservation> reservedBySide,
        bool jumpPastReservation)
    {
        // The first candidate is one step from the node; when jumping is allowed and the side's
        // reservation points the same way, the start moves to one step past the outermost pullup
        // column.
        var column = LayoutGrid.SnapCoord(node.X + step);
        if (jumpPastReservation
            && reservedBySide.TryGetValue(side, out var reservation)
            && reservation.Sign == Math.Sign(step))
        {
            var past = LayoutGrid.SnapCoord(reservation.OutermostColumn + step);
            column = step > 0 ? Math.Max(column, past) : Math.Min(column, past);
        }

        // A candidate is accepted when no node uses its column, no shunt has taken it, and the jog
        // crosses no obstacle; at most MaxShuntColumnSearchSteps candidates are tried.
        for (var i = 0; i < MaxShuntColumnSearchSteps; i++)
        {
            if (!labelColumns.Contains(column)
                && !usedShuntColumns.Contains(column)
                && JogPathIsClear(obstructions, node.X, column, node.Y))
            {
                return column;
            }

            column = LayoutGrid.SnapCoord(column + step);
        }

        return null;
    }

    // A top/bottom node blocks its whole stub from pin to node; others block a point.
    private static ShuntObstruction BuildShuntObstruction(
        string net,
        Vector2L node,
        Dictionary<string, Vector2L> pinByNet,
        Box2L hubBox)
    {
        // Top/bottom stubs are vertical, so their whole pin-to-node span blocks a horizontal jog;
        // a side node blocks only its own row.
        if ((SideOf(node, hubBox) is HubSide.Top or HubSide.Bottom) && pinByNet.TryGetValue(net, out var pin))
        {
            return new ShuntObstruction(node.X, Math.Min(pin.Y, node.Y), Math.Max(pin.Y, node.Y));
        }

        return new ShuntObstruction(node.X, node.Y, node.Y);
    }

    private static bool JogPathIsClear(IReadOnlyList<ShuntObstruction> obstructions, long fromX, long toX, long y)
    {
        var minX = Math.Min(fromX, toX);
        var maxX = Math.Max(fromX, toX);
        foreach (var obstruction in obstructions)
        {
            // X is tested strictly between the jog's ends and y inclusively; e.g. a jog at y 0
            // from x 0 to 76200 is blocked by an obstruction at x 25400 spanning -50800 to 0, but
            // not by one at x 76200.
            if (obstruction.X > minX && obstruction.X < maxX && y >= obstruction.YMin && y <= obstruction.YMax)
            {
                return false;
            }
        }

        return true;
    }

    // Each cap takes the next bank column; its supply taps the hub's rail symbol
    // when that path is clear of pullups, otherwise it gets its own rail symbol.
    private static bool PlaceDecoupling(
        SchematicLayoutPlan scratch,
        IPinGeometry geom,
        DesignPart p,
        long rowY,
        ref long decoupleX,
        IReadOnlyDictionary<string, Vector2L> railSupplyPinByNet,
        bool tapClearOfPullups)
    {
        if (!ComponentRoleClassifier.TryResolveDecoupling(p, out var rail, out var groundNet))
        {
            return false;
        }

        // The cap takes the current column and decoupleX advances one pitch, so the caller sees
        // the next free column.
        var x = decoupleX;
        decoupleX = LayoutGrid.SnapCoord(decoupleX + ColPitch);
        // Supply pin on top, ground pin below, centred on the shared row.
        var (supplyPin, groundPin) = BlockLayoutPrimitives.PlaceVerticalTwoPin(
            scratch, geom, p, x,
            BlockLayoutPrimitives.TopKey(p, rail),
            BlockLayoutPrimitives.OtherKey(p, rail), rowY);
        // With a recorded rail symbol the supply runs along the symbol's row to the cap column and
        // down to the pin, with a junction at the symbol where the new wire branches off.
        if (tapClearOfPullups && railSupplyPinByNet.TryGetValue(rail, out var tap))
        {
            AddH(scratch, tap.X, x, tap.Y);
            AddV(scratch, x, tap.Y, supplyPin.Y);
            scratch.Junctions.Add(new PlannedJunction(tap));
        }
        else
        {
            // Otherwise the cap gets its own supply symbol one PowerStubLen above its pin.
            RiseToRail(scratch, x, supplyPin.Y, rail);
        }

        DropToGround(scratch, x, groundPin.Y, groundNet);
        return true;
    }

    // A series part needs both nets anchored, or one anchored net plus a
    // bridgeable other net, which then shares the anchored node's placement.
    // A taken slot pushes the part down by whole series rows.
    private static bool PlaceSeriesIfAnchored(
        SchematicLayoutPlan scratch,
        IPinGeometry geom,
        DesignPart p,
        Dictionary<string, Vector2L> nodeByNet,
        Box2L hubBox,
        ref long rowY,
        HashSet<(long Row, long X)> usedSeriesSlots,
        HashSet<string>? bridgeableNets = null)
    {
        // The part needs at least one pin net; a single-net part uses that net for both ends.
        var nets = p.PinNets.Values.Distinct(StringComparer.Ordinal).ToList();
        var aNet = nets[0];
        var bNet = nets.Count > 1 ? nets[1] : nets[0];
        var aAnchored = nodeByNet.TryGetValue(aNet, out var aNode);
        var bAnchored = nodeByNet.TryGetValue(bNet, out var bNode);

        if (!aAnchored || !bAnchored)
        {
            // With bridgeableNets null, neither net anchored, or the unanchored net not
            // bridgeable, the part is not placed.
            if (bridgeableNets is null || aAnchored == bAnchored
                || !bridgeableNets.Contains(aAnchored ? bNet : aNet))
            {
                return false;
            }

            // The unanchored end borrows the anchored node, so placement is decided by that node
            // alone.
            if (aAnchored)
            {
                bNode = aNode;
            }
            else
            {
                aNode = bNode;
            }
        }

        // The end whose node has the smaller x goes left; equal x keeps a on the left.
        var aIsLowLeft = aNode.X <= bNode.X;
        var leftNet = aIsLowLeft ? aNet : bNet;
        var rightNet = aIsLowLeft ? bNet : aNet;
        var (anchorY, anchorX) = ResolveSeriesAnchorPlacement(aNode, bNode, hubBox, scratch, geom, p, leftNet, rightNet, ref rowY);

        // A taken (row, x) slot pushes the part down one SeriesRowPitch at a time until the pair
        // is new; the slot is recorded before placement.
        while (!usedSeriesSlots.Add((anchorY, anchorX)))
        {
            anchorY = LayoutGrid.SnapCoord(anchorY + SeriesRowPitch);
        }

        // anchorX is passed by ref and may be changed by the primitive before the labels are
        // drawn.
        var (leftPull, rightPull) = BlockLayoutPrimitives.PlaceHorizontalSeries(scratch, geom, p, ref anchorX, anchorY, leftNet);
        var aLabeled = LabelSeriesPin(scratch, leftPull, leftNet, -1).Position;
        var bLabeled = LabelSeriesPin(scratch, rightPull, rightNet, 1).Position;
        // A net that had no node now gets the label position at its own end, so later parts and
        // PublishFeeds can find it.
        if (!aAnchored)
        {
            nodeByNet[aNet] = string.Equals(leftNet, aNet, StringComparison.Ordinal)
                ? aLabeled : bLabeled;
        }

        if (!bAnchored)
        {
            nodeByNet[bNet] = string.Equals(leftNet, bNet, StringComparison.Ordinal)
                ? aLabeled : bLabeled;
        }

        return true;
    }

    // A short grid-snapped stub outward from the pin, ending in the net's label.
    private static PlannedLabel LabelSeriesPin(
        SchematicLayoutPlan scratch,
        Vector2L pin,
        string net,
        long outwardX)
    {
        // The label end is snapped after stepping SeriesLabelStubLen outward; right-going labels
        // are left-justified and left-going ones right-justified so the text runs away from the
        // part.
        var at = LayoutGrid.Snap(new Vector2L(pin.X + outwardX * SeriesLabelStubLen, pin.Y));
        AddH(scratch, pin.X, at.X, pin.Y);
        var justify = outwardX > 0 ? TextJustifyH.Left : TextJustifyH.Right;
        var planned = new PlannedLabel(net, at, 0, justify);
        scratch.Labels.Add(planned);
        return planned;
    }

    // A node on the left/right side offers a side placement, one on the top/bottom
    // a row placement. With both, the row placement wins when it is clean and the
    // side one is not, or when it is closer to the hub. With neither, the part
    // takes the next fallback row.
    private static (long Row, long X) ResolveSeriesAnchorPlacement(
        Vector2L nodeA,
        Vector2L nodeB,
        Box2L hubBox,
        SchematicLayoutPlan scratch,
        IPinGeometry geom,
        DesignPart part,
        string leftNet,
        string rightNet,
        ref long rowY)
    {
        var sideA = SideOf(nodeA, hubBox);
        var sideB = SideOf(nodeB, hubBox);

        // nodeA is preferred for either role; when both nodes lie on left/right sides only a side
        // placement exists, and when both lie on top/bottom only a row placement.
        Vector2L? sideNode = sideA is HubSide.Left or HubSide.Right
            ? nodeA
            : sideB is HubSide.Left or HubSide.Right ? nodeB : null;
        Vector2L? rowNode = sideA is HubSide.Top or HubSide.Bottom
            ? nodeA
            : sideB is HubSide.Top or HubSide.Bottom ? nodeB : null;

        if (sideNode is { } onlySide && rowNode is null)
        {
            return LeftRightSeriesAnchorPlacement(onlySide, hubBox, scratch);
        }

        if (rowNode is { } onlyRow && sideNode is null)
        {
            return TopBottomSeriesAnchorPlacement(onlyRow, SideOf(onlyRow, hubBox), hubBox, scratch);
        }

        if (sideNode is null && rowNode is null)
        {
            var fallbackRow = rowY;
            rowY = LayoutGrid.SnapCoord(rowY + SeriesRowPitch);
            return (fallbackRow, LayoutGrid.SnapCoord(hubBox.Position.X));
        }

        // Each candidate is trial-placed on a copy; the row candidate wins when it is clean and
        // either the side one is not or it is strictly nearer the hub centre, otherwise the side
        // candidate is returned whether clean or not.
        var sideCandidate = LeftRightSeriesAnchorPlacement(sideNode!.Value, hubBox, scratch);
        var rowCandidate = TopBottomSeriesAnchorPlacement(rowNode!.Value, SideOf(rowNode.Value, hubBox), hubBox, scratch);
        var sideClean = CandidateIsClean(scratch, geom, part, leftNet, rightNet, sideCandidate);
        if (CandidateIsClean(scratch, geom, part, leftNet, rightNet, rowCandidate)
            && (!sideClean || DistanceToHub(rowCandidate, hubBox) < DistanceToHub(sideCandidate, hubBox)))
        {
            return rowCandidate;
        }

        return sideCandidate;
    }

    private static bool CandidateIsClean(
        SchematicLayoutPlan scratch,
        IPinGeometry geom,
        DesignPart part,
        string leftNet,
        string rightNet,
        (long Row, long X) candidate)
    {
        // The trial draws the part and both labels on a copy, then runs the same checks TryBuild
        // ends with, but with no foreign pins.
        var clone = CloneShallow(scratch);
        var rightX = candidate.X;
        var (leftPin, rightPin) = BlockLayoutPrimitives.PlaceHorizontalSeries(
            clone, geom, part, ref rightX, candidate.Row, leftNet);
        LabelSeriesPin(clone, leftPin, leftNet, -1);
        LabelSeriesPin(clone, rightPin, rightNet, 1);

        return !HasUncoveredProperCrossing(clone)
            && FragmentPreflight.IsClean(clone, geom, Array.Empty<(Vector2L, string)>());
    }

    // Trial placements mutate the copy only; the original lists stay untouched.
    private static SchematicLayoutPlan CloneShallow(SchematicLayoutPlan source)
    {
        var clone = new SchematicLayoutPlan();
        clone.Symbols.AddRange(source.Symbols);
        clone.Wires.AddRange(source.Wires);
        clone.Junctions.AddRange(source.Junctions);
        clone.PowerSymbols.AddRange(source.PowerSymbols);
        clone.BoundaryLabels.AddRange(source.BoundaryLabels);
        clone.FlagAnchors.AddRange(source.FlagAnchors);
        clone.Labels.AddRange(source.Labels);
        clone.NoConnects.AddRange(source.NoConnects);
        return clone;
    }

    private static double DistanceToHub((long Row, long X) candidate, Box2L hubBox)
    {
        // Euclidean distance, in doubles, from the candidate (x, row) to the hub box centre.
        var centerX = (hubBox.Position.X + hubBox.Right) / 2;
        var centerY = (hubBox.Position.Y + hubBox.Bottom) / 2;
        var dx = (double)candidate.X - centerX;
        var dy = (double)candidate.Row - centerY;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // The part stands on the node's row, beside the hub on the node's side, and
    // moves further out when power symbols already reach past the body edge.
    private static (long Row, long X) LeftRightSeriesAnchorPlacement(
        Vector2L anchorNode,
        Box2L hubBox,
        SchematicLayoutPlan scratch)
    {
        var side = SideOf(anchorNode, hubBox);
        var outwardX = side == HubSide.Left ? -1L : 1L;
        // Base reach is nine grid cells past the body edge; power symbols beyond that edge extend
        // it so the part clears the outermost one by a grid cell, measured from the label-stub
        // line. E.g. right edge 0, outermost symbol at 152400: edge 76200, clear 177800, reach
        // 228600 + 101600 = 330200.
        var reach = 228_600L;
        var symbolXs = outwardX < 0
            ? scratch.PowerSymbols.Select(p => p.At.X).Where(x => x < hubBox.Position.X)
            : scratch.PowerSymbols.Select(p => p.At.X).Where(x => x > hubBox.Right);
        if (symbolXs.Any())
        {
            var outermost = outwardX < 0 ? symbolXs.Min() : symbolXs.Max();
            var edge = outwardX < 0 ? hubBox.Position.X - SignalLabelStubLen : hubBox.Right + SignalLabelStubLen;
            var clear = outwardX < 0 ? outermost - Grid : outermost + Grid;
            reach += outwardX < 0 ? Math.Max(0, edge - clear) : Math.Max(0, clear - edge);
        }

        var x = side == HubSide.Left
            ? LayoutGrid.SnapCoord(hubBox.Position.X - reach)
            : LayoutGrid.SnapCoord(hubBox.Right + reach);
        return (anchorNode.Y, x);
    }

    // The part stands one row outward of the node, moved further out when power
    // symbols already sit beyond the body on that side.
    private static (long Row, long X) TopBottomSeriesAnchorPlacement(
        Vector2L anchorNode,
        HubSide anchorSide,
        Box2L hubBox,
        SchematicLayoutPlan scratch)
    {
        // Base reach is three grid cells outward of the node's row; e.g. a bottom node at y 304800
        // with symbols reaching y 406400 gives row 381000 and clearance 431800, so reach grows by
        // 50800 and the row becomes 431800.
        var outwardY = anchorSide == HubSide.Top ? -1L : 1L;
        var reach = 76_200L;
        var symbolYs = outwardY < 0
            ? scratch.PowerSymbols.Select(p => p.At.Y).Where(y => y < hubBox.Position.Y)
            : scratch.PowerSymbols.Select(p => p.At.Y).Where(y => y > hubBox.Bottom);
        if (symbolYs.Any())
        {
            var outermost = outwardY < 0 ? symbolYs.Min() : symbolYs.Max();
            var row = anchorNode.Y + outwardY * reach;
            var clear = outwardY < 0 ? outermost - Grid : outermost + Grid;
            reach += outwardY < 0 ? Math.Max(0, row - clear) : Math.Max(0, clear - row);
        }

        var rowY = LayoutGrid.SnapCoord(anchorNode.Y + outwardY * reach);
        // x starts one grid cell left of the node's x.
        var x = LayoutGrid.SnapCoord(anchorNode.X - Grid);
        return (rowY, x);
    }

    // Left/right of the body's x-span first; inside it, below or above by y.
    private static HubSide SideOf(Vector2L node, Box2L hubBox)
    {
        // Box edges count as inside: a node exactly on Position.X or Right falls to the vertical
        // test, and a node at or below Position.Y counts as Bottom, so only points above the box
        // top are Top.
        if (node.X < hubBox.Position.X)
        {
            return HubSide.Left;
        }

        if (node.X > hubBox.Right)
        {
            return HubSide.Right;
        }

        return node.Y >= hubBox.Position.Y ? HubSide.Bottom : HubSide.Top;
    }

    /// <summary>
    /// Node is where the pullup's horizontal wire starts and Column the x of its body; for a tap,
    /// Column equals Node.X, so no horizontal wire is drawn and AddJunction puts a junction at the
    /// tap.
    /// </summary>
    private readonly record struct PullupPlacement(
        DesignPart Part,
        string SignalNet,
        string Rail,
        Vector2L Node,
        long Column,
        bool AddJunction = false);

    private static bool TryPlanPullups(
        IReadOnlyList<DesignPart> pullups,
        Dictionary<string, Vector2L> nodeByNet,
        Dictionary<string, Vector2L> pinByNet,
        Box2L hubBox,
        bool tapExtendedStubs,
        out List<PullupPlacement> placements,
        out Dictionary<HubSide, PullupSideReservation> reservedBySide)
    {
        placements = [];
        reservedBySide = [];
        // Any pullup that does not resolve or whose signal net has no node fails the whole layout;
        // a missing pin entry falls back to the node.
        var valid = new List<(DesignPart Part, string SignalNet, string Rail, Vector2L Node, Vector2L Pin)>();

        long column;
        foreach (var part in pullups)
        {
            if (!ComponentRoleClassifier.TryResolvePullup(part, out var signalNet, out var rail)
                || !nodeByNet.TryGetValue(signalNet, out var node))
            {
                return false;
            }

            var pin = pinByNet.TryGetValue(signalNet, out var tracked) ? tracked : node;
            valid.Add((part, signalNet, rail!, node, pin));
        }

        // The hub's centre column decides the direction for top/bottom pullups.
        column = (hubBox.Position.X + hubBox.Right) / 2;

        foreach (var group in valid.GroupBy(t => SideOf(t.Node, hubBox)))
        {
            // A top or bottom side holds at most one pullup.
            if ((group.Key is HubSide.Top or HubSide.Bottom) && group.Count() >= 2)
            {
                return false;
            }

            // Left is -1 and right +1; a lone top/bottom pullup goes away from the centre x, to
            // the right when exactly on it.
            var sign = group.Key switch
            {
                HubSide.Left => -1,
                HubSide.Right => 1,
                _ => group.First().Node.X < column ? -1 : 1
            };

            // outer starts at the innermost pin x on the side (smallest for right, largest for
            // left) and is pushed out to each placed column.
            var outer = group.Min(t => sign * t.Pin.X) * sign;
            var slot = 0;
            foreach (var pull in group.OrderBy(t => t.Node.Y))
            {
                slot++;
                // A horizontal outward stub at least SignalLabelStubLen + slot × ColPitch + Grid
                // long, as ExtendPullupLabelStubs produces, is tapped instead of getting its own
                // column.
                if (tapExtendedStubs
                    && (group.Key is HubSide.Left or HubSide.Right)
                    && pull.Node.Y == pull.Pin.Y && sign * (pull.Node.X - pull.Pin.X) >= SignalLabelStubLen + slot * ColPitch + Grid)
                {
                    // A long enough side stub is tapped one grid cell inside its node.
                    var tappedNode = pull.Node - new Vector2L(sign * Grid, 0);
                    placements.Add(new PullupPlacement(pull.Part, pull.SignalNet, pull.Rail, tappedNode, tappedNode.X, true));
                    outer = sign * Math.Max(sign * outer, sign * tappedNode.X);
                    continue;
                }

                // Otherwise the column is slot pitches outward of the node; e.g. right side, node
                // at x 0: slots 1 and 2 get 101600 and 203200.
                var columnX = LayoutGrid.SnapCoord(pull.Node.X + sign * slot * ColPitch);
                placements.Add(new PullupPlacement(pull.Part, pull.SignalNet, pull.Rail, pull.Node, columnX));
                outer = sign * Math.Max(sign * outer, sign * columnX);
            }
            // Recorded per side, top and bottom included, for shunt column searches;
            // PlaceSupportPassives also reads the Right entry to place the cap bank.
            reservedBySide[group.Key] = new PullupSideReservation(outer, sign);
        }

        return true;
    }

    /// <summary>
    /// Eight grid cells above the hub top, snapped; pullup supply symbols and the pullup
    /// obstruction spans both use this row.
    /// </summary>
    private static long PullupRailRow(Box2L hubBox) =>
        LayoutGrid.SnapCoord(hubBox.Position.Y - PullupRailGap);

    private static void PlacePullups(
        SchematicLayoutPlan scratch,
        IPinGeometry geom,
        IReadOnlyList<PullupPlacement> placements,
        Box2L hubBox)
    {
        var railY = PullupRailRow(hubBox);
        // Pullups on one side share a body row set by the uppermost node on that side.
        var bodyRowBySide = SharedBodyRowsBySide(placements, hubBox, railY);

        foreach (var placement in placements)
        {
            // A tap onto an existing stub needs a junction; an own-column pullup joins the stub
            // end to end at the node.
            if (placement.AddJunction)
            {
                scratch.Junctions.Add(new PlannedJunction(placement.Node));
            }

            AddH(scratch, placement.Node.X, placement.Column, placement.Node.Y, placement.SignalNet);
            var bodyY = bodyRowBySide[SideOf(placement.Node, hubBox)];
            // The rail pin is on top at the side's shared body row; the pin returned second
            // carries the signal and is wired down to the node's row, while the rail pin is wired
            // up to the rail row, where an upward supply symbol sits.
            var (supplyPin, groundPin) = BlockLayoutPrimitives.PlaceVerticalTwoPin(
                scratch, geom, placement.Part, placement.Column,
                BlockLayoutPrimitives.TopKey(placement.Part, placement.Rail),
                BlockLayoutPrimitives.OtherKey(placement.Part, placement.Rail),
                bodyY);
            AddV(scratch, placement.Column, groundPin.Y, placement.Node.Y, placement.SignalNet);
            AddV(scratch, placement.Column, railY, supplyPin.Y, placement.Rail);
            scratch.PowerSymbols.Add(new PlannedPowerSymbol(
                placement.Rail, new Vector2L(placement.Column, railY), new Vector2L(0, -1)));
        }
    }

    private static Dictionary<HubSide, long> SharedBodyRowsBySide(
        IReadOnlyList<PullupPlacement> placements,
        Box2L hubBox,
        long railY)
    {
        // The body row is one pitch above the uppermost node on the side, but never closer than
        // one pitch below the rail row; e.g. hub top 0: rail -203200, so a node at 50800 gives
        // max(-101600, -50800) = -50800.
        var railDerivedRow = railY + ColPitch;
        return placements
            .GroupBy(p => SideOf(p.Node, hubBox))
            .ToDictionary(g => g.Key, g => Math.Max(railDerivedRow, g.Min(p => p.Node.Y) - ColPitch));
    }

    // Every feed net that has a node in this block is published at that node.
    private static void PublishFeeds(
        IReadOnlyList<string> feedNets,
        Dictionary<string, Vector2L> nodeByNet,
        List<FeedPoint> scratchFeeds)
    {
        // Feeds are published from the full feedNets list, in its order, at each net's final node;
        // nets with no node in this block are skipped.
        foreach (var net in feedNets)
        {
            if (nodeByNet.TryGetValue(net, out var node))
            {
                scratchFeeds.Add(new FeedPoint(net, node));
            }
        }
    }

    // A short wire down from the pin to a downward-pointing ground symbol.
    private static void DropToGround(SchematicLayoutPlan scratch, long x, long fromY, string gndNet)
    {
        // The ground symbol sits one PowerStubLen below the pin, snapped by SnapCoordUp, and faces
        // down.
        var groundY = LayoutGrid.SnapCoordUp(fromY + PowerStubLen);
        AddV(scratch, x, fromY, groundY);
        scratch.PowerSymbols.Add(new PlannedPowerSymbol(
            gndNet, new Vector2L(x, groundY), new Vector2L(0, 1)));
    }

    // A short wire up from the pin to an upward-pointing supply symbol.
    private static void RiseToRail(SchematicLayoutPlan scratch, long x, long fromY, string railNet)
    {
        // The supply symbol sits one PowerStubLen above the pin, snapped, and faces up.
        var symbolY = LayoutGrid.SnapCoord(fromY - PowerStubLen);
        AddV(scratch, x, symbolY, fromY);
        scratch.PowerSymbols.Add(new PlannedPowerSymbol(
            railNet, new Vector2L(x, symbolY), new Vector2L(0, -1)));
    }

    private static void AddH(SchematicLayoutPlan scratch, long x1, long x2, long y)
    {
        // Zero-length wires are dropped, so callers may pass equal ends, e.g. a pullup tapped at
        // its own column.
        if (x1 != x2)
        {
            scratch.Wires.Add(new PlannedWire(new Vector2L(x1, y), new Vector2L(x2, y)));
        }
    }

    // These overloads tag the wire with its net.
    private static void AddH(SchematicLayoutPlan scratch, long x1, long x2, long y, string net)
    {
        if (x1 != x2)
        {
            scratch.Wires.Add(new PlannedWire(new Vector2L(x1, y), new Vector2L(x2, y), net));
        }
    }

    private static void AddV(SchematicLayoutPlan scratch, long x, long y1, long y2)
    {
        // Vertical wires follow the same zero-length rule.
        if (y1 != y2)
        {
            scratch.Wires.Add(new PlannedWire(new Vector2L(x, y1), new Vector2L(x, y2)));
        }
    }

    private static void AddV(SchematicLayoutPlan scratch, long x, long y1, long y2, string net)
    {
        if (y1 != y2)
        {
            scratch.Wires.Add(new PlannedWire(new Vector2L(x, y1), new Vector2L(x, y2), net));
        }
    }
}
