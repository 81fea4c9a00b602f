using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Pull-up (or pull-down) resistors of a bus that runs between connectors: every part ties one
/// rail to one net fed from outside the block. The parts stand in a row, each vertical with its
/// bus pin on the build lane (the header pin's row, so the planner can wire the feed straight
/// across) and its rail pin away from the lane; the rail pins share one rail per rail net and each
/// bus net is fed at its pull-up's bus pin.
/// </summary>
public sealed class BusPullUpBetweenConnectorsStrategy : IBlockLayoutStrategy
{
    /// <summary>Column pitch of the pull-up row (four grid steps).</summary>
    private const long ColumnPitchIu = 101_600L;

    /// <inheritdoc />
    public string Id => "BusPullUpBetweenConnectors";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        var fed = new HashSet<string>(ctx.FeedNets.Prepend(ctx.ConnectorNet), StringComparer.Ordinal);
        return ctx.Block.Count > 0 && ctx.Block.All(p => BusNetOf(p) is { } bus && fed.Contains(bus));
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        if (!CanHandle(ctx)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.NoMatch);
        }

        var laneY = LayoutGrid.SnapCoord(ctx.BuildLaneY);
        var columnX = LayoutGrid.SnapCoordUp(ctx.OriginX);
        var plan = new SchematicLayoutPlan();
        var busPins = new List<(string Net, Vector2L At)>();
        var railPins = new List<(string Net, Vector2L At)>();
        foreach (var part in ctx.Block.OrderBy(p => BusNetOf(p), StringComparer.Ordinal).ThenBy(p => p.RefDes, StringComparer.Ordinal)) {
            var bus = BusNetOf(part)!;
            var busKey = part.PinNets.First(kv => kv.Value.Equals(bus, StringComparison.Ordinal)).Key;
            var railKey = part.PinNets.First(kv => !kv.Key.Equals(busKey, StringComparison.Ordinal)).Key;
            var pullUp = LayoutNets.IsPositiveRail(part.PinNets[railKey]);
            var (topKey, bottomKey) = pullUp ? (railKey, busKey) : (busKey, railKey);
            // A trial placement gives the pin span, so a pull-up's bus pin (its bottom pin) can
            // land on the lane.
            var (trialTop, trialBottom) = BlockLayoutPrimitives.PlaceVerticalTwoPin(
                new SchematicLayoutPlan(), ctx.Geom, part, columnX, topKey, bottomKey, 0);
            var topY = pullUp ? laneY - (trialBottom.Y - trialTop.Y) : laneY;
            var (top, bottom) = BlockLayoutPrimitives.PlaceVerticalTwoPin(
                plan, ctx.Geom, part, columnX, topKey, bottomKey, topY);
            busPins.Add((bus, pullUp ? bottom : top));
            railPins.Add((part.PinNets[railKey], pullUp ? top : bottom));
            columnX += ColumnPitchIu;
        }

        var boxes = plan.Symbols
            .Select(s => ctx.Geom.SymbolBox(s.Part, s.Position, s.Orientation, s.Mirror))
            .ToList();
        var router = new BlockNetRouter(
            plan,
            boxes,
            busPins.Concat(railPins).Select(p => p.At).ToList(),
            Math.Min(boxes.Min(b => b.Position.Y), laneY),
            Math.Max(boxes.Max(b => b.Bottom), laneY));
        foreach (var rail in railPins.GroupBy(p => p.Net, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)) {
            // Each rail pin leaves by the face of its own body it sits on.
            var pins = rail.Select(p => BlockNetRouter.Classify(
                boxes.First(b => b.Contains(p.At)), p.At)).ToList();
            if (LayoutNets.IsPositiveRail(rail.Key)) router.RouteRailAbove(rail.Key, pins);
            else router.RouteGroundBelow(rail.Key, pins);
        }

        // Two pull-ups on one bus net are tied along the lane; each bus net is fed at its
        // leftmost bus pin.
        var feeds = new List<FeedPoint>();
        foreach (var bus in busPins.GroupBy(p => p.Net, StringComparer.Ordinal)) {
            var points = bus.Select(p => p.At).OrderBy(p => p.X).ToList();
            for (var i = 1; i < points.Count; i++) {
                plan.Wires.Add(new PlannedWire(points[i - 1], points[i], bus.Key));
            }
            feeds.Add(new FeedPoint(bus.Key, points[0]));
        }

        if (!FragmentPreflight.IsClean(plan, ctx.Geom, ctx.ForeignPins)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.ForeignPinCrossing);
        }
        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan,
            Array.Empty<BlockBoundaryPort>(),
            feeds,
            FragmentExtent.Measure(plan, ctx.Geom),
            Id,
            ctx.BuildLaneY));
    }

    /// <summary>
    /// The crossings a region laid by this strategy is allowed: its feed wires come from header
    /// pins on other rows than the lane its pull-ups stand on, so every pull-up after the first
    /// may cross one feed. Blocks that are not pull-ups only, and the anchor connector and power
    /// symbols, count nothing.
    /// </summary>
    public static int CrossingAllowance(IReadOnlyList<DesignPart> parts) {
        ArgumentNullException.ThrowIfNull(parts);
        var members = parts
            .Where(p => !p.IsAnchorConnector
                && !p.RefDes.StartsWith('#')
                && !p.SymbolLibId.StartsWith("power:", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (members.Count == 0 || !members.All(p => BusNetOf(p) is not null)) return 0;
        return members.Count - 1;
    }

    /// <summary>
    /// The signal net of a two-pin part whose other pin is on a positive rail or ground; null for
    /// any other part.
    /// </summary>
    private static string? BusNetOf(DesignPart part) {
        if (part.PinNets.Count != 2) return null;
        var nets = part.PinNets.Values.ToList();
        var railAt = nets.FindIndex(n => LayoutNets.IsPositiveRail(n) || LayoutNets.IsGround(n));
        if (railAt < 0) return null;
        var other = nets[1 - railAt];
        return LayoutNets.IsSignal(other) ? other : null;
    }
}
