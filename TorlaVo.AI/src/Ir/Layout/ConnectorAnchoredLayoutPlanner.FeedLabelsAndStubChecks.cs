using System.Globalization;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using Serilog;

namespace TorlaVo.AI.Ir.Layout;

public sealed partial class ConnectorAnchoredLayoutPlanner
{
    /// <summary>
    /// The header adapter already owns a label there. Route the block's semantic ports to that exact
    /// point; never create the old nearby "rail label" for the same net.
    /// </summary>
    private static bool TryRouteSuppressedFeedFromOwnedHeaderLabel(
        SchematicLayoutPlan plan,
        PlannedLabel headerLabel,
        Vector2L headerPin,
        Vector2L target,
        string net,
        IPinGeometry geom,
        bool labelMoves = false)
    {
        // This route applies only when the owned label is on the same net, shares the pin's row at
        // a different X, reads horizontally (orientation a multiple of 180 within 0.1), and the
        // target differs from the label point.
        if (!headerLabel.Net.Equals(net, StringComparison.Ordinal) ||
            headerLabel.Position.Y != headerPin.Y ||
            headerLabel.Position.X == headerPin.X ||
            Math.Abs(headerLabel.Orientation % 180.0) > 0.1 ||
            target == headerLabel.Position)
            return false;

        // A label right of the pin must be left-justified and one left of it right-justified, so
        // its text extends away from the pin; any other justification declines this route.
        TextJustifyH ownedJustify = headerLabel.Position.X > headerPin.X
            ? TextJustifyH.Left
            : TextJustifyH.Right;
        if (headerLabel.JustifyH != ownedJustify)
            return false;

        PlannedWire[] headerWires = plan.Wires
            .Where(wire => HasExactEndpoints(wire, headerPin, headerLabel.Position))
            .ToArray();
        // Exactly one wire must join the pin to the label; zero or several means the header feed
        // is not in the expected shape.
        if (headerWires.Length != 1)
            return false;
        string? headerWireNet = headerWires[0].Net;
        // A header wire with no net is accepted; only an explicitly different net declines.
        if (headerWireNet is not null &&
            !headerWireNet.Equals(net, StringComparison.Ordinal))
            return false;

        (long LeftX, long RightX, long BottomY, long TopY) headerTextBox =
            LabelTextBox(headerLabel.Position, headerLabel.Net, headerLabel.JustifyH);
        // If the header label's own text already crowds another label, rerouting to it is declined
        // instead of making the crowding worse.
        foreach (PlannedLabel other in plan.Labels)
        {
            if (ReferenceEquals(other, headerLabel))
                continue;
            (long OtherLeft, long OtherRight, long OtherBottom, long OtherTop) otherBox =
                LabelTextBox(other.Position, other.Net, other.JustifyH);
            if (LayoutBoxGeometry.BoxesOverlapWithGap(
                    headerTextBox,
                    otherBox,
                    LabelReadableGapIu))
                return false;
        }

        HashSet<string> existingIssues = LayoutPlanIntegrity.Check(plan, geom)
            .ToHashSet(StringComparer.Ordinal);
        // The lane search prefers the side of the label row that the target sits on; a target on
        // the label's own row counts as upward.
        long preferredDirection = target.Y >= headerLabel.Position.Y ? 1L : -1L;
        foreach ((var lanes, bool speculative) in HeaderNetLaneCandidates(
                     headerLabel, headerPin, target, preferredDirection, labelMoves))
        {
            bool rejected = false;
            for (int index = 0; index < lanes.Length; index++)
            {
                (var start, var end) = lanes[index];
                if (start == end)
                    continue;
                if (WireCoversSegment(plan, start, end) ||
                    WirePartiallyOverlapsSegment(plan, start, end) ||
                    StubCrossesAnyBody(plan, start, end, geom) ||
                    StubCrossesAnyForeignPin(plan, start, end, geom, net) ||
                    SegmentCrowdsForeignLabel(plan, start, end, headerLabel) ||
                    (index > 0 && !speculative && SegmentCrowdsLabel(start, end, headerLabel)))
                {
                    rejected = true;
                    break;
                }
            }
            if (rejected)
                continue;

            // Bank the candidate and keep it only if it introduces no new integrity issue.
            int laneCount = plan.Wires.Count;
            for (int index = 0; index < lanes.Length; index++)
            {
                (Vector2L start, Vector2L end) = lanes[index];
                if (start == end)
                    continue;
                plan.Wires.Add(new PlannedWire(start, end, net));
            }
            // The candidate is kept only when every issue the integrity check reports was already
            // present before these wires were added; any new issue rolls the added wires back.
            if (LayoutPlanIntegrity.Check(plan, geom).All(existingIssues.Contains))
                return true;
            // This removes exactly the wires appended for this candidate, because they sit after
            // the count recorded before the append.
            plan.Wires.RemoveRange(laneCount, plan.Wires.Count - laneCount);
        }
        return false;
    }

    private static bool HasExactEndpoints(PlannedWire wire, Vector2L first, Vector2L second) =>
        wire.Start == first && wire.End == second ||
        wire.Start == second && wire.End == first;

    /// <summary>
    /// Whether a candidate wire lane would run through any label's text box other than the header
    /// label being rerouted.
    /// </summary>
    private static bool SegmentCrowdsForeignLabel(
        SchematicLayoutPlan plan,
        Vector2L start,
        Vector2L end,
        PlannedLabel owner) =>
        plan.Labels.Any(label =>
            !ReferenceEquals(label, owner) && SegmentCrowdsLabel(start, end, label));

    private static bool SegmentCrowdsLabel(Vector2L start, Vector2L end, PlannedLabel label)
    {
        var lane = (
            Math.Min(start.X, end.X), Math.Max(start.X, end.X),
            Math.Min(start.Y, end.Y), Math.Max(start.Y, end.Y));
        (long leftX, long rightX, long bottomY, long topY) =
            LabelTextBox(label.Position, label.Net, label.JustifyH);
        return LayoutBoxGeometry.BoxesOverlapWithGap(
            lane,
            (leftX, rightX, bottomY, topY),
            LabelReadableGapIu);
    }

    /// <summary>
    /// Connect-by-name feed + label for a semantic port: short grid stub from the pin, staggered
    /// further out (up to <see cref="MaxFeedLabelStagger"/> grid steps) while the label's text box
    /// would crowd another item. If the label still crowds, the stub crosses a body or a foreign
    /// pin, or it partially overlaps an existing wire, a vertical-jog escape is tried first. A
    /// remaining foreign-pin crossing or partial overlap is declined with an exception.
    /// </summary>
    private static void LabelBlockFeed(SchematicLayoutPlan plan, Vector2L attach, string net, IPinGeometry geom)
    {
        const long staggerUnits = 12700; // 1.27 mm grid step

        long stubX = 50800; // 5.08 mm
        // The label target lies 5.08 mm left of the attach point on the pin's own row, snapped to
        // the grid, with the label right-justified so its text runs leftward away from the stub.
        Vector2L target = LayoutGrid.Snap(new Vector2L(attach.X - stubX, attach.Y));
        // Stagger the stub further along its own wire until the target's text box clears every
        // other item, up to MaxFeedLabelStagger grid steps.
        bool stillOverlaps = LabelBoxOverlapsExisting(plan, target, net, TextJustifyH.Right, geom);
        for (int attempt = 0; stillOverlaps && attempt < MaxFeedLabelStagger; attempt++)
        {
            // Each retry pushes the target one 1.27 mm grid step further left; with 5.08 mm as the
            // start, attempt n ends at 5.08 + 1.27n mm.
            stubX += staggerUnits;
            target = LayoutGrid.Snap(new Vector2L(attach.X - stubX, attach.Y));
            stillOverlaps = LabelBoxOverlapsExisting(plan, target, net, TextJustifyH.Right, geom);
        }

        // A feed stub that grazes a foreign pin's connection point is a silent pin-on-segment net
        // merge; a partially collinear overlap stacks metal. Both are escaped by a vertical jog
        // off the crossing row when one is available.
        bool crossesForeignPin = TryFindForeignPinOnSegment(plan, attach, target, geom, net, out ForeignPinHit grazedPin);
        bool partiallyOverlaps = WirePartiallyOverlapsSegment(plan, attach, target);
        // A jog escape is tried for any problem, including a crowded label that would otherwise
        // only be logged; the later checks run only when no jog row cleared.
        if ((stillOverlaps || StubCrossesAnyBody(plan, attach, target, geom) || crossesForeignPin || partiallyOverlaps) &&
            TryVerticalJogEscape(plan, attach, net, geom, out Vector2L jogCorner, out Vector2L jogEnd))
        {
            plan.Wires.Add(new PlannedWire(attach, jogCorner));
            plan.Wires.Add(new PlannedWire(jogCorner, jogEnd));
            plan.Labels.Add(new PlannedLabel(net, jogEnd, 0, TextJustifyH.Right));
            return;
        }

        // A crowded label alone is not fatal: it is logged and the feed is still emitted.
        if (stillOverlaps)
        {
            s_log.Warning(
                "LabelBlockFeed: net {Net} still overlaps an existing label after {Attempts} grid-step stub extensions (giving up at {Position}); emitting a best-effort label anyway",
                net,
                MaxFeedLabelStagger,
                target);
        }

        if (crossesForeignPin)
        {
            throw new SchematicCompilerContractException(string.Format(
                CultureInfo.InvariantCulture,
                "ConnectorAnchoredLayoutPlanner.LabelBlockFeed: the connect-by-name feed stub for net '{0}' from ({1}, {2}) to ({3}, {4}) would pass within {5} IU of pin {6}/{7} at ({8}, {9}) on net '{10}' — a silent pin-on-segment net merge that would join '{0}' and '{10}' — and no vertical-jog escape row cleared it. A planner wire must never cross a foreign pin's connection point; this block's feed is declined rather than emitted crossing.",
                net,
                attach.X,
                attach.Y,
                target.X,
                target.Y,
                ForeignPinCrossTolerance,
                grazedPin.RefDes,
                grazedPin.PinKey,
                grazedPin.Position.X,
                grazedPin.Position.Y,
                grazedPin.Net));
        }
        if (partiallyOverlaps)
        {
            throw new SchematicCompilerContractException(string.Format(
                CultureInfo.InvariantCulture,
                "ConnectorAnchoredLayoutPlanner.LabelBlockFeed: the connect-by-name feed stub for net '{0}' from ({1}, {2}) to ({3}, {4}) would partially overlap an existing wire, and no vertical-jog escape row cleared it. A planner wire must never stack positive-length collinear geometry; this block's feed is declined rather than emitted overlapping.",
                net,
                attach.X,
                attach.Y,
                target.X,
                target.Y));
        }
        // When an existing wire already spans the whole stub, only the label is added, so no
        // duplicate wire is drawn.
        if (!WireCoversSegment(plan, attach, target))
            plan.Wires.Add(new PlannedWire(attach, target));
        plan.Labels.Add(new PlannedLabel(net, target, 0, TextJustifyH.Right));
    }

    internal static bool StubCrossesAnyForeignPin(SchematicLayoutPlan plan, Vector2L a, Vector2L b, IPinGeometry geom, string net) =>
        TryFindForeignPinOnSegment(plan, a, b, geom, net, out _);

    /// <summary>
    /// Whether segment a→b passes through (or within <see cref="ForeignPinCrossTolerance"/> of)
    /// any pin's connection point on a DIFFERENT net than <paramref name="net"/> — i.e. a planner
    /// wire crossing a pin it has no business touching, an undetected net merge
    /// (see <see cref="LabelBlockFeed"/> rationale).
    /// </summary>
    private static bool TryFindForeignPinOnSegment(
        SchematicLayoutPlan plan, Vector2L a, Vector2L b, IPinGeometry geom, string net, out ForeignPinHit hit)
    {
        foreach (PlacedSymbol placed in plan.Symbols)
            foreach ((string pinKey, string pinNet) in placed.Part.PinNets)
            {
                // A pin on the feed's own net is not a foreign pin.
                if (pinNet.Equals(net, StringComparison.Ordinal))
                    continue;
                Vector2L pinPos = geom.PinPosition(placed.Part, pinKey, placed.Position, placed.Orientation, placed.Mirror);
                if (IsOnSegmentInterior(pinPos, a, b, ForeignPinCrossTolerance))
                {
                    hit = new ForeignPinHit(placed.Part.RefDes, pinKey, pinNet, pinPos);
                    return true;
                }
            }
        hit = default;
        return false;
    }

    /// <summary>
    /// Whether <paramref name="p"/> lies on segment a→b's INTERIOR (not within
    /// <paramref name="tolerance"/> of either endpoint — a pin AT an endpoint is the pin this
    /// very segment serves, not a third party it crosses).
    /// </summary>
    internal static bool IsOnSegmentInterior(Vector2L p, Vector2L a, Vector2L b, long tolerance)
    {
        // The tolerance is squared once so every distance test compares squared lengths and never
        // needs a square root.
        long tolSq = tolerance * tolerance;
        if (p.SquaredDistanceTo(a) <= tolSq || p.SquaredDistanceTo(b) <= tolSq)
            return false;

        long abx = b.X - a.X, aby = b.Y - a.Y;
        long abLenSq = abx * abx + aby * aby;
        // A zero-length segment has no interior, so this falls back to a plain distance check
        // against the single point.
        if (abLenSq == 0)
            return p.SquaredDistanceTo(a) <= tolSq;

        long apx = p.X - a.X, apy = p.Y - a.Y;
        // The projection parameter is clamped to [0, 1] so the nearest point stays on the segment
        // itself; a pin beyond either end is then measured against that end, which the endpoint
        // test above has already excluded.
        double t = Math.Clamp((double)(apx * abx + apy * aby) / abLenSq, 0, 1);
        // Exact for an orthogonal grid-aligned segment; the diagonal case introduces rounding
        // slack, absorbed by the tolerance.
        long cx = a.X + (long)(t * abx);
        long cy = a.Y + (long)(t * aby);
        long dx = p.X - cx, dy = p.Y - cy;
        return dx * dx + dy * dy <= tolSq;
    }

    /// <summary>
    /// Escape a crossing feed stub by jogging it to a grid row that, across its WHOLE feed
    /// (pin→corner vertical, then corner→label-end horizontal), clears every already-placed
    /// symbol body, every foreign pin, every committed wire, and the row's own label box.
    /// Tries rows progressively farther from the crossed row on both sides; returns false if
    /// none clears.
    /// </summary>
    private static bool TryVerticalJogEscape(
        SchematicLayoutPlan plan, Vector2L attach, string net, IPinGeometry geom,
        out Vector2L corner, out Vector2L labelEnd)
    {
        const long rowStep = 12700; // 1.27 mm grid step

        // Rows are tried at growing distance, each distance above then below the pin row, so the
        // nearest clear row wins and ties go to the positive Y side.
        for (int step = 1; step <= MaxFeedLabelStagger; step++)
        {
            long offset = step * rowStep;
            if (TryJogRow(plan, attach, net, geom, attach.Y + offset, out corner, out labelEnd) ||
                TryJogRow(plan, attach, net, geom, attach.Y - offset, out corner, out labelEnd))
                return true;
        }

        corner = default;
        labelEnd = default;
        return false;
    }

    internal static bool TryJogRow(SchematicLayoutPlan plan, Vector2L attach, string net, IPinGeometry geom,
        long rowY, out Vector2L corner, out Vector2L labelEnd)
    {
        long stubX = 50800; // 5.08 mm
        corner = LayoutGrid.Snap(new Vector2L(attach.X, rowY));
        labelEnd = LayoutGrid.Snap(new Vector2L(attach.X - stubX, rowY));
        // The snap can pull a small offset back onto the pin's row, which would leave no vertical
        // leg and nothing escaped.
        if (corner == attach)
            return false; // row snapped back onto the pin's own row — not an escape

        // The label end must not land inside an existing label's own text box (the exact reason
        // the stub was staggered in the first place).
        if (LabelBoxOverlapsExisting(plan, labelEnd, net, TextJustifyH.Right, geom))
            return false;
        // Neither jog leg may re-cross any other foreign pin or already-placed body on ITS own path.
        if (StubCrossesAnyBody(plan, attach, corner, geom) ||
            StubCrossesAnyBody(plan, corner, labelEnd, geom) ||
            StubCrossesAnyForeignPin(plan, attach, corner, geom, net) ||
            StubCrossesAnyForeignPin(plan, corner, labelEnd, geom, net) ||
            JogLegMakesContact(plan, attach, corner, net) ||
            JogLegMakesContact(plan, corner, labelEnd, net))
            return false;

        return true;
    }

    /// <summary>
    /// Whether a prospective feed/jog leg a→b would make accidental electrical contact: its far end
    /// landing on any committed wire, a committed wire end lying strictly inside the leg, or a
    /// junction or another net's label anchor lying on the leg.
    /// </summary>
    internal static bool JogLegMakesContact(SchematicLayoutPlan plan, Vector2L start, Vector2L end, string net)
    {
        if (start == end)
            return false;
        // The far end may not land anywhere on a wire, but the near end is exempt because it is
        // the attach point or the corner shared with the previous leg.
        return
            plan.Wires.Any(wire =>
                PointOnClosedSegment(end, wire.Start, wire.End) ||
                PointOnOpenSegment(wire.Start, start, end) ||
                PointOnOpenSegment(wire.End, start, end)) ||
            plan.Junctions.Any(j => j.Position != start && PointOnClosedSegment(j.Position, start, end)) ||
            plan.Labels.Any(l => !l.Net.Equals(net, StringComparison.Ordinal)
                                && l.Position != start
                                && PointOnClosedSegment(l.Position, start, end));
    }

    /// <summary>Point on the closed rectilinear segment including both endpoints.</summary>
    private static bool PointOnClosedSegment(Vector2L p, Vector2L a, Vector2L b)
    {
        // Only horizontal or vertical segments can match; a diagonal segment never contains any
        // point here.
        if (a.X == b.X)
            return p.X == a.X && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
        return a.Y == b.Y && p.Y == a.Y && p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X);
    }

    /// <summary>Point on the segment STRICTLY inside it (both endpoints excluded).</summary>
    private static bool PointOnOpenSegment(Vector2L p, Vector2L a, Vector2L b) =>
        PointOnClosedSegment(p, a, b) && p != a && p != b;

    /// <summary>
    /// Whether segment a→b passes through the INTERIOR of any already-placed symbol's own body
    /// box, or of any power symbol's body box inflated by <see cref="PowerBodyGrazeMarginIu"/>.
    /// Exact axis-aligned box↔segment intersection since every feed/jog leg is strictly
    /// orthogonal by construction.
    /// </summary>
    internal static bool StubCrossesAnyBody(SchematicLayoutPlan plan, Vector2L a, Vector2L b, IPinGeometry geom)
    {
        foreach (PlacedSymbol placed in plan.Symbols)
        {
            Box2L box = geom.SymbolBox(placed.Part, placed.Position, placed.Orientation, placed.Mirror);
            if (SegmentCrossesBoxInterior(a, b, box))
                return true;
        }

        foreach (PlannedPowerSymbol power in plan.PowerSymbols)
        {
            // Power symbols are widened by a margin so a leg that only grazes their edge is still
            // treated as crossing; other symbols use their exact box.
            if (LayoutBoxGeometry.TryGetPowerSymbolBox(geom, power, out Box2L box) &&
                SegmentCrossesBoxInterior(a, b, box.Inflate(PowerBodyGrazeMarginIu)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Exact open-box/segment intersection for an axis-aligned segment — strictly interior-only, so a
    /// stub that merely TOUCHES a box edge still passes.
    /// </summary>
    internal static bool SegmentCrossesBoxInterior(Vector2L a, Vector2L b, Box2L box)
    {
        // A box with zero or negative width or height has no interior and so is never crossed.
        if (box.Size.X <= 0 || box.Size.Y <= 0)
            return false;
        if (a.Y == b.Y)
        {
            // A horizontal leg on the top or bottom edge only touches the box and is allowed; it
            // crosses only when it overlaps the open X range.
            if (a.Y <= box.Position.Y || a.Y >= box.Bottom)
                return false;
            long x0 = Math.Max(Math.Min(a.X, b.X), box.Position.X);
            long x1 = Math.Min(Math.Max(a.X, b.X), box.Right);
            return x0 < x1;
        }

        if (a.X == b.X)
        {
            if (a.X <= box.Position.X || a.X >= box.Right)
                return false;
            long y0 = Math.Max(Math.Min(a.Y, b.Y), box.Position.Y);
            long y1 = Math.Min(Math.Max(a.Y, b.Y), box.Bottom);
            return y0 < y1;
        }

        return false; // not axis-aligned — conservatively not a crossing
    }

    /// <summary>Whether a candidate LOCAL label's text box would sit closer than
    /// <see cref="LabelReadableGapIu"/> to any existing label, symbol body, or power-symbol body.</summary>
    private static bool LabelBoxOverlapsExisting(SchematicLayoutPlan plan, Vector2L position, string net,
        TextJustifyH justifyH, IPinGeometry geom)
    {
        (long leftX, long rightX, long bottomY, long topY) lane = LabelTextBox(position, net, justifyH);

        foreach (PlannedLabel existing in plan.Labels)
        {
            (long OtherLeft, long OtherRight, long OtherBottom, long OtherTop) otherBox =
                LabelTextBox(existing.Position, existing.Net, existing.JustifyH);
            if (LayoutBoxGeometry.BoxesOverlapWithGap(lane, otherBox, LabelReadableGapIu))
                return true;
        }

        foreach (PlacedSymbol placed in plan.Symbols)
        {
            Box2L box = geom.SymbolBox(placed.Part, placed.Position, placed.Orientation, placed.Mirror);
            (long OtherLeft, long OtherRight, long OtherBottom, long OtherTop) symbolBox =
                new(box.Position.X, box.Right, box.Position.Y, box.Bottom);
            if (LayoutBoxGeometry.BoxesOverlapWithGap(lane, symbolBox, LabelReadableGapIu))
                return true;
        }

        foreach (PlannedPowerSymbol power in plan.PowerSymbols)
        {
            if (!LayoutBoxGeometry.TryGetPowerSymbolBox(geom, power, out Box2L box))
                continue;
            (long OtherLeft, long OtherRight, long OtherBottom, long OtherTop) powerBox =
                new(box.Position.X, box.Right, box.Position.Y, box.Bottom);
            if (LayoutBoxGeometry.BoxesOverlapWithGap(lane, powerBox, LabelReadableGapIu))
                return true;
        }

        return false;
    }

    /// <summary>Conservative estimate of a local label's text box from its measured stroke-text
    /// width at 1.27 mm text size — used BEFORE any label is emitted, so an overlap can be predicted
    /// and avoided rather than only discovered after the fact.</summary>
    internal static (long LeftX, long RightX, long BottomY, long TopY) LabelTextBox(
        Vector2L position, string net, TextJustifyH justifyH)
    {
        // The width is measured at 1.27 mm text, and the height is fixed at 0.635 mm each side of
        // the anchor, matching that text size.
        long widthEstimate = SchematicItemOperations.MeasureStrokeTextWidth(net, 12700);
        long leftX = justifyH switch
        {
            TextJustifyH.Center => position.X - widthEstimate / 2,
            TextJustifyH.Right => position.X - widthEstimate,
            _ => position.X,
        };
        return (leftX, leftX + widthEstimate,
            position.Y - 6350, position.Y + 6350);
    }

    /// <summary>Whether an already-committed wire fully covers the horizontal/vertical span
    /// between two points (i.e. a new feed stub there would be a pure re-draw, not a crossing).</summary>
    private static bool WireCoversSegment(SchematicLayoutPlan plan, Vector2L a, Vector2L b) =>
        plan.Wires.Any(w =>
            w.Start.Y == w.End.Y && a.Y == w.Start.Y && b.Y == w.Start.Y &&
            Math.Min(w.Start.X, w.End.X) <= Math.Min(a.X, b.X) &&
            Math.Max(w.Start.X, w.End.X) >= Math.Max(a.X, b.X) ||
            w.Start.X == w.End.X && a.X == w.Start.X && b.X == w.Start.X &&
            Math.Min(w.Start.Y, w.End.Y) <= Math.Min(a.Y, b.Y) &&
            Math.Max(w.Start.Y, w.End.Y) >= Math.Max(a.Y, b.Y));

    /// <summary>
    /// Whether a→b overlaps an already-committed collinear wire over a non-degenerate interval.
    /// A shared endpoint is the only legitimate collinear contact for ordered feed/jog geometry.
    /// </summary>
    internal static bool WirePartiallyOverlapsSegment(SchematicLayoutPlan plan, Vector2L a, Vector2L b)
    {
        // A zero-length segment or one fully covered by a wire is not a partial overlap; full
        // coverage is handled as a redraw.
        if (a == b || WireCoversSegment(plan, a, b))
            return false;
        foreach (PlannedWire wire in plan.Wires)
        {
            if (a.Y == b.Y && wire.Start.Y == wire.End.Y && a.Y == wire.Start.Y)
            {
                long left = Math.Max(Math.Min(a.X, b.X), Math.Min(wire.Start.X, wire.End.X));
                long right = Math.Min(Math.Max(a.X, b.X), Math.Max(wire.Start.X, wire.End.X));
                // The overlap must have positive length; collinear wires that meet at a single
                // shared end point are allowed.
                if (left < right)
                    return true;
            }

            if (a.X == b.X && wire.Start.X == wire.End.X && a.X == wire.Start.X)
            {
                long bottom = Math.Max(Math.Min(a.Y, b.Y), Math.Min(wire.Start.Y, wire.End.Y));
                long top = Math.Min(Math.Max(a.Y, b.Y), Math.Max(wire.Start.Y, wire.End.Y));
                if (bottom < top)
                    return true;
            }
        }
        return false;
    }

    /// <summary>Whether a committed wire ending at <paramref name="point"/> leads somewhere other
    /// than the part's own pin points, or no wire ends there at all.</summary>
    private static bool WireEndpointReachesOutsidePart(
        SchematicLayoutPlan plan, Vector2L point, HashSet<Vector2L> ownPinPoints)
    {
        bool touchedByWire = false;
        foreach (PlannedWire wire in plan.Wires)
        {
            Vector2L other;
            if (wire.Start == point)
                other = wire.End;
            else if (wire.End == point)
                other = wire.Start;
            else
                continue;

            touchedByWire = true;
            // An endpoint shared with this same part's OWN internal pin-to-pin wiring
            // is non-load-bearing.
            if (!ownPinPoints.Contains(other))
                return true;
        }

        // A point that no wire reaches also counts as reaching outside, so an unwired pin is
        // reported the same way as one wired beyond the part.
        return !touchedByWire;
    }

    /// <summary>
    /// Classifies what the final plan actually does at a candidate attach point.
    /// <c>connected</c> is any wire endpoint exactly there; <c>midSpan</c> is a point STRICTLY
    /// inside someone else's wire segment, which renders as a visible/electrical wire crossing
    /// yet is invisible to <see cref="WireEndpointReachesOutsidePart"/>'s endpoint-only test.
    /// </summary>
    private static (bool Connected, bool MidSpan) ClassifyWireTouch(SchematicLayoutPlan plan, Vector2L point)
    {
        bool connected = false;
        bool midSpan = false;
        foreach (PlannedWire wire in plan.Wires)
        {
            if (wire.Start == point || wire.End == point)
            {
                connected = true;
                continue;
            }

            bool vertical = wire.Start.X == wire.End.X && point.X == wire.Start.X &&
                            point.Y > Math.Min(wire.Start.Y, wire.End.Y) &&
                            point.Y < Math.Max(wire.Start.Y, wire.End.Y);
            bool horizontal = wire.Start.Y == wire.End.Y && point.Y == wire.Start.Y &&
                              point.X > Math.Min(wire.Start.X, wire.End.X) &&
                              point.X < Math.Max(wire.Start.X, wire.End.X);
            // A wire that ends at the point is never counted as mid-span, even if another wire
            // passes through it.
            midSpan |= vertical || horizontal;
        }
        return (connected, midSpan);
    }

    /// <summary>
    /// Whether a part is the committed header-style anchor. Layout derives this from the part's own
    /// anchor role or its semantic Connector family, never from the project/design name.
    /// </summary>
    internal static bool IsHeaderConnector(DesignPart part) =>
        part.IsAnchorConnector ||
        part.SemanticSymbolLibId.StartsWith("Connector", StringComparison.Ordinal);

    /// <summary>KiCad power-flag symbols are ERC annotations, not power symbols.</summary>
    private static bool IsPowerFlag(DesignPart part) =>
        part.SemanticSymbolLibId.Equals("power:PWR_FLAG", StringComparison.Ordinal);

    /// <summary>
    /// Rightmost edge (IU) of every symbol body that is not header-anchored, scanned plan-wide.
    /// Falls back to <see cref="HeaderColumnX"/> when nothing else sits right of it.
    /// </summary>
    private long AnchoredContentRightX(SchematicLayoutPlan plan, Dictionary<string, Vector2L> headerOrigin)
    {
        long rightX = HeaderColumnX;
        foreach (PlacedSymbol placed in plan.Symbols)
        {
            // Header-anchored parts are skipped, so the result measures only the content placed
            // around the header.
            if (headerOrigin.ContainsKey(placed.Part.RefDes))
                continue;
            Box2L box = _geom.SymbolBox(placed.Part, placed.Position, placed.Orientation, placed.Mirror);
            rightX = Math.Max(rightX, box.Right);
        }
        return rightX;
    }

    // Power-symbol placement: each power block is laid out by the block engine at the snapped
    // column, merged into the plan, and the blocks are stacked one after another separated by
    // PowerRowGap.
    private void PlacePowerSection(
        SchematicLayoutPlan plan,
        IReadOnlyList<IReadOnlyList<DesignPart>> blocks,
        long columnX,
        long topY,
        BlockLayoutEngine engine)
    {
        long nextY = LayoutGrid.SnapCoord(topY);
        long snappedColumnX = LayoutGrid.SnapCoord(columnX);
        foreach (IReadOnlyList<DesignPart> block in blocks)
        {
            var context = new BlockLayoutContext(
                block, _geom, snappedColumnX, 0, string.Empty,
                Array.Empty<string>(), false,
                s_noScopes, Array.Empty<(Vector2L, string)>());
            LayoutFragment fragment = engine.LayBlock(context);
            (long reachX, long reachY) = FragmentReach(fragment, block);
            // The returned Y is passed to Merge as its offset, derived from the running Y plus the
            // fragment's X reach; nextY then advances by that offset plus the Y reach and
            // PowerRowGap, each step snapped to the grid.
            long rowX = LayoutGrid.SnapCoord(nextY + reachX);
            engine.Merge(plan, fragment, rowX);
            nextY = LayoutGrid.SnapCoord(rowX + reachY + PowerRowGap);
        }
    }
}
