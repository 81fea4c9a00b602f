using System.Diagnostics.CodeAnalysis;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Emits the intra-block wiring for one module block deterministically, on
/// the schematic grid: signal pins get short collision-aware stubs or an
/// L-jog straight onto the direct partner, and shared supply/ground nets get
/// horizontal bus rails above/below the block with a power symbol dropping
/// off each rail.
/// </summary>
public sealed class BlockNetRouter
{
    // Coordinate grid step; lanes, rows and columns march in half-grid steps.
    private const long Grid = 25400L;
    private const long HalfGrid = Grid / 2;
    private const long PowerStubLen = 50800L;      // wire from the rail to the symbol

    private readonly SchematicLayoutPlan _plan;
    private readonly IReadOnlyList<Box2L> _boxes;
    private readonly List<Vector2L> _pinPoints;
    private readonly long _railY;
    private readonly long _underRailY;

    // Consecutive positive rail lanes are spaced RailRowGap apart.
    internal const long RailRowGap = 6 * Grid;

    // Positive rails accumulate above the block.
    private int _positiveRailsRouted;

    // Last committed side column on each side; the next one steps outward from it.
    private long _nextLeftColumn;
    private long _nextRightColumn;

    // Last allocated horizontal row below the block for signal nets.
    private long _nextUnderRow;

    // Side-column reservations: left columns are clamped to at most, right
    // columns to at least, the reserved boundary.
    private long? _maximumReservedLeftColumnX;
    private long? _minimumReservedRightColumnX;

    // Block top, snapped down: the band between it and the first positive rail
    // is the overrail lanes' exclusive resource.
    private readonly long _blockTopSnapped;

    // Over-lanes step from the first positive rail toward the block top;
    // under-lanes step down from the under-lane floor.
    private long _nextOverLane;
    private long _nextUnderLane;

    private const int MaxJogCandidates = 64;

    // Depth of the private under-lane band below its floor.
    private const long UnderLaneBandDepth = 812800L;

    private readonly List<Box2L> _textInkKeepOuts = new List<Box2L>();
    private readonly List<Box2L> _hardObstacles = new List<Box2L>();

    public BlockNetRouter(SchematicLayoutPlan plan,
        IReadOnlyList<Box2L> boxes, IReadOnlyList<Vector2L> pinPoints,
        long blockTop, long blockBottom)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        _boxes = boxes ?? throw new ArgumentNullException(nameof(boxes));
        // The pin list is copied because power-symbol reservations append stub endpoints to it.
        _pinPoints = new List<Vector2L>(pinPoints ?? throw new ArgumentNullException(nameof(pinPoints)));

        // An empty box list puts both body edges at X 0, so the first side columns start around
        // the origin.
        var bodyLeft = boxes.Count == 0 ? 0L : boxes.Min(b => b.Position.X);
        var bodyRight = boxes.Count == 0 ? 0L : boxes.Max(b => b.Right);
        // Y grows downward. The first positive rail is one stub length above the snapped top, and
        // the under rail is one stub length below the snapped bottom.
        _railY = LayoutGrid.SnapCoordDown(blockTop) - PowerStubLen;
        _underRailY = LayoutGrid.SnapCoordUp(blockBottom) + PowerStubLen;

        _nextLeftColumn = LayoutGrid.SnapCoordDown(bodyLeft);
        _nextRightColumn = LayoutGrid.SnapCoordUp(bodyRight);
        _nextUnderRow = LayoutGrid.SnapCoordUp(blockBottom);
        _blockTopSnapped = LayoutGrid.SnapCoordDown(blockTop);
        // Both lane cursors start on their rail. The first allocation adds a half step, so no lane
        // coincides with a rail.
        _nextOverLane = _railY;
        _nextUnderLane = _underRailY;
    }

    /// <summary>
    /// Registers a text keep-out (such as a reference-designator label). Side
    /// columns and own-column risers that would cross it are rejected.
    /// </summary>
    internal void ReserveTextInk(Box2L keepOut) => _textInkKeepOuts.Add(keepOut);

    private bool CrossesTextInk(Vector2L a, Vector2L b)
        => _textInkKeepOuts.Any(box => ConnectorAnchoredLayoutPlanner.SegmentCrossesBoxInterior(a, b, box));

    /// <summary>
    /// Registers one block-local power symbol's footprint: the stub
    /// endpoint becomes a pin point the whole router treats as committed
    /// (no other stub may land on it), and the symbol's keep-out box
    /// becomes a hard routing obstacle no wire segment may enter.
    /// </summary>
    internal void ReserveLocalPowerSymbolSite(Vector2L stubEnd, Box2L glyphKeepOut)
    {
        _pinPoints.Add(stubEnd);
        _hardObstacles.Add(glyphKeepOut);
    }

    /// <summary>
    /// Folds a net-label band into the hard obstacle set, so any wire segment
    /// that would enter it is rejected.
    /// </summary>
    internal void ReserveLabelBand(Box2L keepOut) => _hardObstacles.Add(keepOut);

    /// <summary>
    /// Reserves the side-facing wiring columns beyond a side-column boundary:
    /// later side columns on that side are clamped to lie at or beyond the
    /// snapped boundary.
    /// </summary>
    internal void ReserveSideColumnOutboardOf(long outwardSign, long boundaryX)
    {
        // Only the sign matters, because any negative value means the left side.
        if (outwardSign == 0)
            throw new ArgumentOutOfRangeException(
                nameof(outwardSign), "Side-column direction must be non-zero.");

        if (outwardSign < 0)
        {
            var column = LayoutGrid.SnapCoordDown(boundaryX);
            // Min keeps the outermost left bound across calls. Reserving at 100000 and then 50000
            // clamps left columns to at most the snapped 50000.
            _maximumReservedLeftColumnX = _maximumReservedLeftColumnX is { } current
                ? Math.Min(current, column)
                : column;
            return;
        }

        var reservedColumn = LayoutGrid.SnapCoordUp(boundaryX);
        // Max keeps the outermost right bound across calls, mirroring the left side.
        _minimumReservedRightColumnX = _minimumReservedRightColumnX is { } currentReserved
            ? Math.Max(currentReserved, reservedColumn)
            : reservedColumn;
    }

    /// <summary>
    /// Classifies a pin by the nearest face of its body box: outward is that
    /// face's direction (left, right, top, then bottom on ties).
    /// </summary>
    public static ExitPin Classify(Box2L box, Vector2L pin)
    {
        var dLeft = Math.Abs(pin.X - box.Position.X);
        var dRight = Math.Abs(box.Right - pin.X);
        var dTop = Math.Abs(pin.Y - box.Position.Y);
        var dBottom = Math.Abs(box.Bottom - pin.Y);
        // Ties resolve left, right, top, bottom in that order. A pin on a corner is classified as
        // left- or right-facing.
        var min = Math.Min(Math.Min(dLeft, dRight), Math.Min(dTop, dBottom));
        var outward = min == dLeft ? new Vector2L(-1, 0)
            : min == dRight ? new Vector2L(1, 0)
            : min == dTop ? new Vector2L(0, -1)
            : new Vector2L(0, 1);
        return new ExitPin(pin, outward);
    }

    /// <summary>Routes supply pins onto the block's next positive rail.</summary>
    public void RouteRailAbove(string net, IReadOnlyList<ExitPin> pins)
    {
        // Rails stack upward, since a smaller Y is higher. With _railY at 203200, the first rail
        // is at 203200 and the second at 203200 - 152400 = 50800. The over-lane band below the
        // first rail is unaffected.
        var railY = _railY - _positiveRailsRouted * RailRowGap;
        _positiveRailsRouted++;
        RouteSharedRail(net, pins, railY, above: true);
    }

    /// <summary>Routes a ground pin onto the below rail.</summary>
    public void RouteGroundBelow(string net, IReadOnlyList<ExitPin> pins)
        => RouteSharedRail(net, pins, GroundRailY(), above: false);

    /// <summary>
    /// Ground's own below-rail lane: the under rail, or half a grid step past
    /// the deepest under-row when that lies deeper.
    /// </summary>
    private long GroundRailY() => Math.Max(_underRailY, _nextUnderRow + HalfGrid);

    /// <summary>
    /// Routes an ordinary signal net locally. A two-pin signal with a clean
    /// L-bend routes as two wires meeting at the bend; any other signal
    /// gathers onto its own below-block row. Returns the bend, or the
    /// leftmost point where the net meets its row.
    /// </summary>
    public Vector2L RouteSignal(IReadOnlyList<ExitPin> pins)
    {
        // Only two-pin nets try the direct L-bend. Nets with more pins always share a below-block
        // row.
        if (pins.Count == 2 && TryCleanOrthogonal(pins[0], pins[1], out var bend))
            return bend;
        var row = AllocateUnderRow();
        var clampColumns = new List<long>();
        // Pins of this net are not foreign. A far-column jog passing over them does not force a
        // lane escape.
        var ownNetPins = new HashSet<Vector2L>(
            pins.Select(pin => pin.At));
        foreach (var pin in pins)
        {
            // Y grows downward, so a positive Outward.Y faces the row below the block.
            if (pin.Outward.Y > 0)
            {
                // Down-facing pins drop straight to the row.
                AddWire(new Vector2L(pin.At.X, pin.At.Y), new Vector2L(pin.At.X, row));
                clampColumns.Add(pin.At.X);
                continue;
            }
            clampColumns.Add(RouteSideOrUpFacingToRow(pin, row, ownNetPins));
        }
        EmitRail(row, clampColumns);
        // Whenever any pin was routed, clampColumns has an entry, so the row point below is
        // defined.
        if (clampColumns.Count == 0)
            return pins.OrderBy(p => p.At.X).ThenBy(p => p.At.Y).First().At;
        return new Vector2L(clampColumns.Min(), row);
    }

    /// <summary>
    /// Routes a single-pin power tap: a riser when the pin already faces its
    /// rail, otherwise a side jog to the rail height, with a local power
    /// symbol at the end of the wire.
    /// </summary>
    public void RoutePowerStub(string net, ExitPin pin, bool positiveRail)
        => RoutePowerStub(net, pin, positiveRail,
            positiveRail ? _railY - _positiveRailsRouted++ * RailRowGap : GroundRailY());

    private void RoutePowerStub(string net, ExitPin pin, bool positiveRail, long symbolY)
    {
        var symbolOrientation = positiveRail ? new Vector2L(0, -1) : new Vector2L(0, 1);
        // A pin already facing its rail gets an ordinary riser.
        if (positiveRail ? pin.Outward.Y < 0 : pin.Outward.Y > 0)
        {
            var pinPower = new Vector2L(pin.At.X, symbolY);
            AddWire(pin.At, pinPower);
            _plan.PowerSymbols.Add(new PlannedPowerSymbol(net, pinPower, symbolOrientation, 0.0));
            return;
        }

        // Any other pin jogs out to a collision-checked side column and
        // descends to the symbol height.
        var target = RouteSideFacingToTarget(
            pin, symbolY, positiveRail, new HashSet<Vector2L> { pin.At });
        var symbol = new Vector2L(target, symbolY);
        _plan.PowerSymbols.Add(new PlannedPowerSymbol(net, symbol, symbolOrientation, 0.0));
    }

    private void RouteSharedRail(string net, IReadOnlyList<ExitPin> pins, long railY, bool above)
    {
        // A single pin gets a stub with its own symbol instead of a one-point rail. Note that the
        // symbol then sits at railY itself.
        if (pins.Count == 1)
        {
            RoutePowerStub(net, pins[0], above, railY);
            return;
        }
        // Every pin becomes a riser or a short jog onto the rail; the rail is
        // emitted between the risers, and a power symbol on its left end ties
        // the net.
        var riserXs = new List<long>();
        var ownsNet = new HashSet<Vector2L>(pins.Select(p => p.At));
        foreach (var pin in pins)
        {
            // Y grows downward, so above needs an up-facing pin and below needs a down-facing one.
            bool alreadyInPlace = above ? pin.Outward.Y < 0 : pin.Outward.Y > 0;
            // A side-facing pin whose own column runs clean to the rail
            // rises straight onto it as well.
            bool ownColumnRunClean =
                pin.Outward.Y == 0 && OwnColumnRunClean(pin.At, railY);
            if (alreadyInPlace || ownColumnRunClean)
            {
                AddWire(pin.At, new Vector2L(pin.At.X, railY));
                riserXs.Add(pin.At.X);
                continue;
            }
            riserXs.Add(RouteSideFacingToTarget(pin, railY, above, ownsNet));
        }
        EmitRail(railY, riserXs);
        var symbolX = riserXs.Min();
        var symbolY = above ? railY - PowerStubLen : railY + PowerStubLen;
        var railAt = new Vector2L(symbolX, railY);
        var symbolAt = new Vector2L(symbolX, symbolY);
        var cleanTap = true;
        // The tap is tried first at the leftmost riser. The rail is extended only when a pin, a
        // junction or a wire is already at or on that stub.
        if (!PowerStubClean(railAt, symbolAt))
        {
            // The tap stub at the leftmost riser collides: extend the rail
            // left to the nearest clean column.
            symbolX = ExtendRailLeftToCleanPowerTap(symbolX, railY, symbolY);
            symbolAt = new Vector2L(symbolX, symbolY);
            railAt = new Vector2L(symbolX, railY);
            cleanTap = false;
        }
        AddWire(railAt, symbolAt);
        _plan.PowerSymbols.Add(new PlannedPowerSymbol(
            net, new Vector2L(symbolX, symbolY),
            above ? new Vector2L(0, -1) : new Vector2L(0, 1), 0.0));
        // Taps at the leftmost riser carry an explicit junction dot.
        if (cleanTap)
            EnsureJunction(railAt);
    }

    private bool PowerStubClean(Vector2L railAt, Vector2L symbolAt)
    {
        // The stub endpoint must not coincide with a pin, a junction or a
        // wire, and the stub itself must be collision-clean.
        return !_pinPoints.Contains(symbolAt)
            && !_plan.Junctions.Any(j => j.Position == symbolAt)
            && SegmentClean(railAt, symbolAt, railAt, symbolAt)
            && !SwallowsWireEndpoint(railAt, symbolAt)
            && !_plan.Wires.Any(w => w.Start == symbolAt || w.End == symbolAt
                || OnSegment(w.Start, w.End, symbolAt));
    }

    /// <summary>
    /// True when a committed wire's endpoint lies strictly inside the segment.
    /// </summary>
    private bool SwallowsWireEndpoint(Vector2L s, Vector2L e)
        => _plan.Wires.Any(w => OnSegment(s, e, w.Start) || OnSegment(s, e, w.End));

    /// <summary>
    /// Slides a shared rail's tap point left, one half-grid step at a time,
    /// until the rail extension, the tap stub and its endpoints are
    /// collision-clean. Throws when no clean column exists within the search
    /// bound.
    /// </summary>
    private long ExtendRailLeftToCleanPowerTap(long leftmostX, long railY, long symbolY)
    {
        var railAtOld = new Vector2L(leftmostX, railY);
        // The scan starts left of both the leftmost riser and the last committed left column, so
        // the rail extension clears existing side columns.
        var candidateBase = Math.Min(_nextLeftColumn, leftmostX);
        for (var step = 1; step <= MaxJogCandidates; step++)
        {
            var candidateX = candidateBase - step * HalfGrid;
            var candidateRailAt = new Vector2L(candidateX, railY);
            var candidateSymbolAt = new Vector2L(candidateX, symbolY);
            if (_pinPoints.Contains(candidateRailAt)
                || _plan.Junctions.Any(j => j.Position == candidateRailAt)
                || !SegmentClean(railAtOld, candidateRailAt, railAtOld, candidateRailAt)
                || SwallowsWireEndpoint(railAtOld, candidateRailAt)
                || _plan.Wires.Any(w => w.Start == candidateRailAt || w.End == candidateRailAt
                    || OnSegment(w.Start, w.End, candidateRailAt))
                || !PowerStubClean(candidateRailAt, candidateSymbolAt))
                continue;
            AddWire(railAtOld, candidateRailAt);
            // The old tap point becomes an interior T on the extended rail and needs a dot. The
            // new end is the rail's own end.
            EnsureJunction(railAtOld);
            // Committing the column makes later left columns step outward past this extension.
            CommitSideColumn(-1, candidateX);
            return candidateX;
        }
        throw new SchematicCompilerContractException(
            $"BlockNetRouter.RouteSharedRail: no clean left-edge power-symbol tap exists within " +
            $"{MaxJogCandidates} grid steps of ({leftmostX}, {railY}). Widen the block's support margin " +
            "rather than emitting a duplicate or colliding rail stub.");
    }

    /// <summary>
    /// Adds a junction dot at the point unless one is already there.
    /// </summary>
    private void EnsureJunction(Vector2L at)
    {
        // This prevents stacking two dots at one point when a junction was already placed, for
        // example by EmitRail.
        if (_plan.Junctions.Any(j => j.Position == at)) return;
        _plan.Junctions.Add(new PlannedJunction(at));
    }

    private void EmitRail(long railY, List<long> riserXs)
    {
        // One wire per gap between consecutive risers; junction dots mark the
        // interior risers, the endpoints are the rail's own ends.
        var sorted = new SortedSet<long>(riserXs);
        if (sorted.Count < 2) return;
        long? prev = null;
        foreach (var x in sorted)
        {
            if (prev is { } p)
                AddWire(new Vector2L(p, railY), new Vector2L(x, railY));
            prev = x;
        }
        // Interior risers are T-junctions. The two ends meet just one riser each, so they carry no
        // dot.
        foreach (var x in sorted.Where(x => x != sorted.Min && x != sorted.Max))
            _plan.Junctions.Add(new PlannedJunction(new Vector2L(x, railY)));
    }

    private bool TryCleanOrthogonal(ExitPin a, ExitPin b, out Vector2L bend)
    {
        var bends = new[] { new Vector2L(b.At.X, a.At.Y), new Vector2L(a.At.X, b.At.Y) };
        // A bend may not sit on a foreign pin and both legs must be clean;
        // of the clean bends, the one with the smaller X wins.
        var clean = bends.Where(c => !IsForeignPin(c, a.At, b.At)
            && SegmentClean(a.At, c, a.At, b.At) && SegmentClean(c, b.At, a.At, b.At))
            .OrderBy(c => c.X).Cast<Vector2L?>().FirstOrDefault();
        if (clean is not { } c) { bend = default; return false; }
        AddWire(a.At, c);
        AddWire(c, b.At);
        bend = c;
        return true;
    }

    private bool IsForeignPin(Vector2L p, Vector2L ownA, Vector2L ownB)
        => _pinPoints.Any(pin => pin != ownA && pin != ownB && pin == p);

    private bool SegmentClean(Vector2L s, Vector2L e, Vector2L ownA, Vector2L ownB)
    {
        // A zero-length segment is always clean. Such wires are never emitted, because AddWire
        // drops them.
        if (s == e)
            return true;

        // Own pins are ignored so legs can start and end on them. Box entry, wire overlap and
        // obstacle entry apply regardless of ownership.
        return !_boxes.Any(box => SegmentEntersBox(s, e, box))
            && !_pinPoints.Any(pin => pin != ownA && pin != ownB && OnSegment(s, e, pin))
            && !_plan.Wires.Any(w => CollinearOverlap(s, e, w.Start, w.End))
            && !_hardObstacles.Any(box => SegmentEntersBox(s, e, box));
    }

    /// <summary>
    /// First clean walk for a side-facing pin's <c>pin → column → targetY</c>
    /// jog: the next outward side column first, then the columns between the
    /// pin and the body edge (skipping those crossing text keep-outs), then
    /// columns marching outward from the clamped start. Returns false when
    /// every candidate fails.
    /// </summary>
    private bool TryCleanSideColumn(ExitPin pin, long targetY, out long col)
    {
        var sign = pin.Outward.X > 0 ? 1 : -1;
        var candidate = PeekSideColumn(sign);
        if (JogClean(pin.At, candidate, targetY))
        {
            CommitSideColumn(sign, candidate);
            col = candidate;
            return true;
        }
        // The offsets of -1 and +1 force a column strictly beyond the pin. This matters even when
        // the pin X already lies on the grid.
        var near = sign < 0 ? LayoutGrid.SnapCoordDown(pin.At.X - 1) : LayoutGrid.SnapCoordUp(pin.At.X + 1);
        var bodyEdge = pin.At.X;
        if (_boxes.Count != 0)
            bodyEdge = sign < 0 ? _boxes.Min(b => b.Position.X) : _boxes.Max(b => b.Right);
        var steps = 0;
        // The scan only runs while x lies between the pin and the outermost body edge. For a pin
        // already on that edge it does not run at all.
        for (var x = near; steps < MaxJogCandidates && sign * (x - bodyEdge) < 0; x += sign * HalfGrid, steps++)
        {
            var wide = new Vector2L(x, pin.At.Y);
            if (CrossesTextInk(pin.At, wide)
                || CrossesTextInk(wide, new Vector2L(x, targetY)))
            {
                continue;
            }
            if (JogClean(pin.At, x, targetY))
            {
                col = x;
                return true;
            }
        }
        // Last resort: march outward from the clamped start column. The
        // column is taken as-is, without committing it.
        var clamp = ClampToSideColumnReservation(sign, near);
        for (var k = 0; k < MaxJogCandidates; k++)
        {
            var x = clamp + sign * k * HalfGrid;
            if (JogClean(pin.At, x, targetY))
            {
                col = x;
                return true;
            }
        }
        col = candidate;
        return false;
    }

    /// <summary>
    /// Routes one pin onto the below-block row: up-facing pins try a clean
    /// side jog, else the over-lane escape; side-facing pins take the
    /// side-facing route.
    /// </summary>
    private long RouteSideOrUpFacingToRow(
        ExitPin pin,
        long row,
        IReadOnlySet<Vector2L> ownNetPins)
    {
        if (pin.Outward.Y < 0)
        {
            if (TryCleanSideColumn(pin, row, out var col))
            {
                var jog = new Vector2L(col, pin.At.Y);
                AddWire(pin.At, jog);
                AddWire(jog, new Vector2L(col, row));
                return col;
            }
            return RouteUpFacingOverLane(pin, row);
        }
        return RouteSideFacingToTarget(pin, row, false, ownNetPins);
    }

    /// <summary>
    /// An up-facing pin with no clean side jog rides a private over-lane:
    /// up, over to a drop column, down to the row (three wires). Throws when
    /// any leg is not collision-clean.
    /// </summary>
    private long RouteUpFacingOverLane(ExitPin pin, long row)
    {
        // The lane is claimed before validation. If the legs fail, the method throws anyway, so
        // the counter never needs rolling back.
        var lane = AllocateOverLane();
        // A pin right of the last committed left column escapes leftward; otherwise it escapes
        // rightward.
        var sign = pin.At.X > _nextLeftColumn ? -1 : 1;
        var far = PeekSideColumn(sign);
        // Take the first outward column whose lane run and drop are clean.
        var select = InkClearDropColumn(pin.At, lane, row, sign, far);
        // Only the peeked column is committed. A column found further out is used but not
        // recorded, so the next net peeks the same start again.
        if (select == far) CommitSideColumn(sign, far);
        var at = new Vector2L(pin.At.X, lane);
        var dropAt = new Vector2L(select, lane);
        var dropBase = new Vector2L(select, row);
        if (IsForeignPin(at, pin.At, dropBase) || IsForeignPin(dropAt, pin.At, dropBase)
            || !SegmentClean(pin.At, at, pin.At, at)
            || !SegmentClean(at, dropAt, at, dropAt)
            || !SegmentClean(dropAt, dropBase, dropAt, dropBase))
        {
            throw new SchematicCompilerContractException(
                $"BlockNetRouter.RouteUpFacingOverLane: the over-lane escape for the up-facing pin at " +
                $"({pin.At.X}, {pin.At.Y}) via lane Y={lane} and drop column X={select} could not be routed " +
                "collision-free (a leg crosses a body, passes over a foreign pin, a vertex lands exactly on a " +
                "foreign pin, or collinearly overlaps an existing wire). The router has no proven-clean route " +
                "for this pin; widen the block or reduce its up-facing pin density rather than shipping an " +
                "unvalidated route that may silently short.");
        }
        AddWire(pin.At, at);
        AddWire(at, dropAt);
        AddWire(dropAt, dropBase);
        return select;
    }

    /// <summary>
    /// Routes a side-facing pin to <paramref name="targetY"/>: a clean side
    /// jog, else a private-lane escape, else the far outboard column.
    /// </summary>
    private long RouteSideFacingToTarget(
        ExitPin pin,
        long targetY,
        bool above,
        IReadOnlySet<Vector2L> ownNetPins)
    {
        if (TryCleanSideColumn(pin, targetY, out var jogX))
        {
            var jog = new Vector2L(jogX, pin.At.Y);
            AddWire(pin.At, jog);
            AddWire(jog, new Vector2L(jogX, targetY));
            return jogX;
        }
        if (TryRouteSideFacingOverLane(
            pin, targetY, above, ownNetPins, out var riserX))
        {
            return riserX;
        }
        return RouteSideFacingFarColumn(pin, targetY);
    }

    /// <summary>
    /// Side-facing pin whose far-column jog passes over a foreign net pin:
    /// escape along a private lane (over-lane above, under-lane below), then
    /// descend a drop column to the target. Returns false when the jog is
    /// not blocked by a foreign pin, no lane is free, or a leg is not clean.
    /// </summary>
    [SuppressMessage(
        "Maintainability",
        "MA0051:Method is too long",
        Justification =
            "Side-facing overlane routing is a clean algorithm. Its phases share geometry and must not be split apart.")]
    private bool TryRouteSideFacingOverLane(
        ExitPin pin, long targetY, bool above,
        IReadOnlySet<Vector2L> ownNetPins,
        out long riserX)
    {
        riserX = 0;
        if (!FarColumnJogCrossesForeignPin(pin, targetY, ownNetPins))
            return false;
        // Capacity is only peeked here and the lane is claimed after every leg proves clean. A
        // rejected escape therefore leaves the lane counters untouched.
        if (above ? !HasOverLaneCapacity() : !HasUnderLaneCapacity())
            return false;
        var lane = above ? PeekOverLane() : PeekUnderLane();
        var sign = pin.Outward.X > 0 ? 1 : -1;
        var far = PeekSideColumn(sign);
        var selected = InkClearDropColumn(pin.At, lane, targetY, sign, far);
        var at = new Vector2L(pin.At.X, lane);
        var dropAt = new Vector2L(selected, lane);
        var dropBase = new Vector2L(selected, targetY);
        if (!SegmentClean(pin.At, at, pin.At, at)
            || !SegmentClean(at, dropAt, at, dropAt)
            || !SegmentClean(dropAt, dropBase, dropAt, dropBase))
            return false; // unproven escape -> outbound corridor instead
        // The lane is consumed only once the route is committed. Wires follow, so no later net can
        // reuse this Y.
        if (!above) AllocateUnderLane(); else AllocateOverLane();
        // Same rule as in the over-lane escape: only the peeked column advances the side cursor.
        if (selected == far) CommitSideColumn(sign, far);
        AddWire(pin.At, at);
        AddWire(at, dropAt);
        AddWire(dropAt, dropBase);
        riserX = selected;
        return true;
    }

    private long InkClearDropColumn(Vector2L pinAt, long laneY, long targetY, long sign, long far)
    {
        // Without hard obstacles the far column is taken as-is; otherwise
        // the first outward column whose lane run and drop are clean.
        if (_hardObstacles.Count == 0) return far;
        var onLane = new Vector2L(pinAt.X, laneY);
        for (var k = 0; k < MaxJogCandidates; k++)
        {
            var sel = far + sign * k * HalfGrid;
            var atLane = new Vector2L(sel, laneY);
            var base2 = new Vector2L(sel, targetY);
            if (IsForeignPin(atLane, pinAt, base2)
                || !SegmentClean(onLane, atLane, onLane, atLane)
                || !SegmentClean(atLane, base2, atLane, base2))
                continue;
            return sel;
        }
        // Falling back to far does not guarantee a clean drop. Callers re-check every leg with
        // SegmentClean before emitting anything.
        return far;
    }

    /// <summary>
    /// Routes a pin over the next outboard side column (stepping further out
    /// past hard obstacles), commits that column when it is the peeked one,
    /// and emits the stub + column wires.
    /// </summary>
    private long RouteSideFacingFarColumn(ExitPin pin, long targetY)
    {
        var sign = pin.Outward.X > 0 ? 1 : -1;
        var far = PeekSideColumn(sign);
        var col = far;
        if (_hardObstacles.Count != 0)
            col = HardObstacleClearFarColumn(pin, targetY, sign, far);
        // A column stepped past an obstacle is not committed. _nextLeftColumn and _nextRightColumn
        // only ever take the peeked value here.
        if (col == far)
            CommitSideColumn(sign, far);
        AddWire(pin.At, new Vector2L(col, pin.At.Y));
        AddWire(new Vector2L(col, pin.At.Y), new Vector2L(col, targetY));
        return col;
    }

    private long HardObstacleClearFarColumn(ExitPin pin, long targetY, long sign, long far)
    {
        for (var k = 0; k < MaxJogCandidates; k++)
        {
            var c = far + sign * k * HalfGrid;
            var top = new Vector2L(c, pin.At.Y);
            var bottom = new Vector2L(c, targetY);
            if (SegmentClean(top, bottom, top, bottom))
                return c;
        }
        return far;
    }

    /// <summary>
    /// True when a side pin's L-jog over the next outboard column passes over
    /// a pin of another net.
    /// </summary>
    private bool FarColumnJogCrossesForeignPin(
        ExitPin pin, long targetY, IReadOnlySet<Vector2L> ownNetPins)
    {
        var sign = pin.Outward.X > 0 ? 1 : -1;
        var far = PeekSideColumn(sign);
        var corner = new Vector2L(far, pin.At.Y);
        var target = new Vector2L(far, targetY);
        return PassesOverForeignPin(pin.At, corner, ownNetPins)
            || PassesOverForeignPin(corner, target, ownNetPins);
    }

    /// <summary>
    /// The segment's own endpoints are excluded, as are pins of this net.
    /// </summary>
    private bool PassesOverForeignPin(Vector2L s, Vector2L e, IReadOnlySet<Vector2L> ownNetPins)
        => _pinPoints.Any(p => p != s && p != e && !ownNetPins.Contains(p)
            && OnSegment(s, e, p));

    private long AllocateOverLane()
    {
        _nextOverLane += HalfGrid;
        // Lanes step downward from the first positive rail toward the block top. With the top
        // snapped at 254000, the rail is at 203200 and lanes land at 215900, 228600 and 241300. A
        // fourth lane would reach 254000 and throws, so this band holds three lanes.
        if (_nextOverLane >= _blockTopSnapped)
        {
            // Clamping lanes onto one another would short two nets.
            throw new SchematicCompilerContractException(
                $"BlockNetRouter.AllocateOverLane: the over-lane band [{_railY}, {_blockTopSnapped}] between the " +
                "block's top pin row and the first positive rail is exhausted — too many up-facing signal pins " +
                "need a private horizontal escape lane. Widen the band (raise the first rail) or reduce the " +
                "block's up-facing pin density; clamping lanes onto one another would collinearly overlap two " +
                "nets and silently short them.");
        }
        return _nextOverLane;
    }

    /// <summary>
    /// Peek mirrors AllocateOverLane without advancing it, so capacity can be checked before
    /// committing.
    /// </summary>
    private long PeekOverLane() => _nextOverLane + HalfGrid;

    private bool HasOverLaneCapacity()
        => PeekOverLane() < _blockTopSnapped;

    // Under-lane floor = max(below-rail, half a grid step past the deepest
    // under-row); lanes then march down from that floor within a fixed band.
    private long UnderLaneFloor()
        => Math.Max(_underRailY, _nextUnderRow + HalfGrid);

    /// <summary>
    /// The lane is measured from whichever is deeper, the last under-lane or the current floor.
    /// This way a row allocated after earlier lanes still pushes new lanes below it.
    /// </summary>
    private long PeekUnderLane()
        => Math.Max(_nextUnderLane, UnderLaneFloor()) + HalfGrid;

    /// <summary>
    /// UnderLaneBandDepth is 64 half-grid steps, so at most 64 under-lanes fit below the floor. The
    /// floor itself moves down whenever an under-row or the under rail lies deeper.
    /// </summary>
    private bool HasUnderLaneCapacity()
        => PeekUnderLane() - UnderLaneFloor() <= UnderLaneBandDepth;

    private long AllocateUnderLane()
    {
        var lane = PeekUnderLane();
        if (lane - UnderLaneFloor() > UnderLaneBandDepth)
        {
            throw new SchematicCompilerContractException(
                $"BlockNetRouter.AllocateUnderLane: the under-lane band below the deepest under-row " +
                $"(floor Y={UnderLaneFloor()}) is exhausted — too many side-facing pins below the block need a " +
                "private horizontal escape lane. Widen the band or reduce the block's side-facing pin density; clamping lanes onto one another would collinearly overlap two nets and silently short them.");
        }
        _nextUnderLane = lane;
        return lane;
    }

    // Side columns step outward, half a grid step at a time, from the last
    // committed column on each side; CommitSideColumn claims a column so a
    // later net steps past it.
    private long PeekSideColumn(int sign)
        => ClampToSideColumnReservation(sign, sign < 0
            ? _nextLeftColumn - HalfGrid
            : _nextRightColumn + HalfGrid);

    private long ClampToSideColumnReservation(int sign, long candidate)
    {
        if (sign < 0 && _maximumReservedLeftColumnX is { } maximum)
            return Math.Min(candidate, maximum);
        if (sign > 0 && _minimumReservedRightColumnX is { } minimum)
            return Math.Max(candidate, minimum);
        return candidate;
    }

    private void CommitSideColumn(int sign, long col)
    {
        if (sign < 0)
        {
            _nextLeftColumn = col;
        }
        else
        {
            _nextRightColumn = col;
        }
    }

    private bool JogClean(Vector2L pinAt, long col, long targetY)
    {
        var corner = new Vector2L(col, pinAt.Y);
        var target = new Vector2L(col, targetY);
        // Degenerate jogs are rejected. If the column equals the pin X the stub has zero length,
        // and if the pin already sits at targetY the drop has zero length. Either case would emit
        // a single wire that other checks never examined as a jog.
        if (corner == pinAt || corner == target) return false;
        return !IsForeignPin(corner, pinAt, target)
            && SegmentClean(pinAt, corner, pinAt, corner)
            && SegmentClean(corner, target, corner, target)
            && !SwallowsWireEndpoint(pinAt, corner)
            && !SwallowsWireEndpoint(corner, target)
            && !_plan.Wires.Any(w => w.Start == corner || w.End == corner
                || OnSegment(w.Start, w.End, corner));
    }

    /// <summary>
    /// True when a pin can rise straight along its own column to the target
    /// row: the run is clean, swallows no wire endpoint and crosses no text.
    /// </summary>
    private bool OwnColumnRunClean(Vector2L pinAt, long targetY)
    {
        var junction = new Vector2L(pinAt.X, targetY);
        // A pin already at the target height has no run to make.
        if (junction == pinAt) return false;
        return SegmentClean(pinAt, junction, pinAt, junction)
            && !SwallowsWireEndpoint(pinAt, junction)
            && !CrossesTextInk(pinAt, junction);
    }

    private long AllocateUnderRow()
    {
        // Each signal net gets its own row, half a step deeper than the last. This also deepens
        // the ground rail and the under-lane floor.
        _nextUnderRow += HalfGrid;
        return _nextUnderRow;
    }

    private void AddWire(Vector2L a, Vector2L b)
    {
        // Zero-length wires are dropped, so callers may pass coincident points.
        if (a != b)
            _plan.Wires.Add(new PlannedWire(a, b, null));
    }

    /// <summary>
    /// Endpoints never count as "on" the segment, so wires that only meet end to end do not
    /// collide. The test assumes axis-aligned segments: any segment that is not vertical is treated
    /// as horizontal at s.Y.
    /// </summary>
    private static bool OnSegment(Vector2L s, Vector2L e, Vector2L p)
    {
        if (s.X == e.X)
            return p.X == s.X && p.Y >= Math.Min(s.Y, e.Y) && p.Y <= Math.Max(s.Y, e.Y) && p != s && p != e;
        return p.Y == s.Y && p.X >= Math.Min(s.X, e.X) && p.X <= Math.Max(s.X, e.X) && p != s && p != e;
    }

    /// <summary>
    /// Overlap is strict: two collinear runs that only touch at one end point do not overlap, which
    /// lets a rail continue from a riser's end. Segments of different orientation never overlap
    /// here.
    /// </summary>
    private static bool CollinearOverlap(Vector2L s, Vector2L e, Vector2L ws, Vector2L we)
    {
        var a = s.X == e.X;
        var b = ws.X == we.X;
        if (a && b && s.X == ws.X)
            return Math.Min(Math.Max(s.Y, e.Y), Math.Max(ws.Y, we.Y))
                   > Math.Max(Math.Min(s.Y, e.Y), Math.Min(ws.Y, we.Y));
        return !a && !b && s.Y == ws.Y
               && Math.Min(Math.Max(s.X, e.X), Math.Max(ws.X, we.X))
               > Math.Max(Math.Min(s.X, e.X), Math.Min(ws.X, we.X));
    }

    /// <summary>
    /// A segment running exactly along a box edge does not enter it, because the comparisons at the
    /// edge are non-strict. Only the open interior counts, so pins on the body outline can be
    /// reached.
    /// </summary>
    private static bool SegmentEntersBox(Vector2L s, Vector2L e, Box2L box)
    {
        if (s.X == e.X)
        {
            if (s.X <= box.Position.X || s.X >= box.Right) return false;
            return Math.Min(s.Y, e.Y) < box.Bottom && Math.Max(s.Y, e.Y) > box.Position.Y;
        }
        if (s.Y <= box.Position.Y || s.Y >= box.Bottom) return false;
        return Math.Min(s.X, e.X) < box.Right && Math.Max(s.X, e.X) > box.Position.X;
    }

    public readonly record struct ExitPin(Vector2L At, Vector2L Outward);
}
