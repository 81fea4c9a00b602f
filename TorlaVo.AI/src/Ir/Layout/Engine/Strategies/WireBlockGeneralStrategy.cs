using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// The terminal fallback: any block no structure strategy takes is laid as one row of its parts
/// along the build lane, left to right in natural reference order, and wired by
/// <see cref="BlockNetRouter"/> (positive rails on bus rails above the row, ground below, every
/// other net shared by two or more pins on an L-jog or its own row under the block). Each feed net
/// the block carries is published at its leftmost left-facing pin, or labelled
/// (<see cref="PassiveHubLayout.PublishFeeds"/>).
/// </summary>
public sealed class WireBlockGeneralStrategy : IBlockLayoutStrategy
{
    /// <summary>Clear gap between neighbouring part bodies in the row (four grid steps).</summary>
    private const long PartGapIu = 101_600L;

    /// <inheritdoc />
    public string Id => "WireBlockGeneral";

    /// <inheritdoc />
    public bool CanHandle(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        return ctx.Block.Count > 0;
    }

    /// <inheritdoc />
    public BlockLayoutCandidate Build(BlockLayoutContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        if (!CanHandle(ctx)) {
            return BlockLayoutCandidate.Declined(FragmentFallbackReason.EmptyPlacement);
        }

        var laneY = LayoutGrid.SnapCoord(ctx.BuildLaneY);
        var cursorX = LayoutGrid.SnapCoordUp(ctx.OriginX);
        var symbols = new List<PlacedSymbol>();
        foreach (var part in ctx.Block.OrderBy(p => p.RefDes, NaturalRefDes)) {
            // The body box at a zero origin gives the offset from the origin to the box's left
            // edge, so the body starts at the cursor whatever the symbol's origin is.
            var local = ctx.Geom.SymbolBox(part, new Vector2L(0, 0), 0, MirrorDirection.None);
            var origin = LayoutGrid.Snap(new Vector2L(cursorX - local.Position.X, laneY));
            var box = ctx.Geom.SymbolBox(part, origin, 0, MirrorDirection.None);
            symbols.Add(new PlacedSymbol(part, origin, 0, MirrorDirection.None,
                SymbolTextPlacer.Place(box, origin, SymbolTextConvention.ValueRightOfBody)));
            // The fields stand right of the body, clear of the risers to the rails; the next part
            // starts past the wider of the body and its text.
            var textRight = LocalClusterWirer.ExplicitFieldTextBoxes(symbols[^1]).Select(t => t.Right).DefaultIfEmpty(box.Right).Max();
            cursorX = LayoutGrid.SnapCoordUp(Math.Max(box.Right, textRight) + PartGapIu);
        }

        var plan = new SchematicLayoutPlan();
        WirePlaced(plan, ctx.Geom, symbols, laneY);

        var feeds = PassiveHubLayout.PublishFeeds(plan, ctx.Geom, ctx.FeedNets.Prepend(ctx.ConnectorNet));

        return BlockLayoutCandidate.Ok(new LayoutFragment(
            plan,
            Array.Empty<BlockBoundaryPort>(),
            feeds,
            FragmentExtent.Measure(plan, ctx.Geom),
            Id,
            ctx.BuildLaneY));
    }

    /// <summary>
    /// Adds the already placed <paramref name="symbols"/> to <paramref name="plan"/> and wires
    /// the nets they share: each positive rail on its own rail above the parts, ground on the rail
    /// below, and every other net met on two or more pins by an L-jog or a row under the block.
    /// The block's vertical span includes <paramref name="laneY"/>, so the rails stay clear of the
    /// lane the block is built along. Nets met on a single pin are left for the caller's feeds
    /// and labels.
    /// </summary>
    public static void WirePlaced(SchematicLayoutPlan plan, IPinGeometry geom, IReadOnlyList<PlacedSymbol> symbols, long laneY) {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(symbols);
        if (symbols.Count == 0) return;

        plan.Symbols.AddRange(symbols);
        var boxes = symbols
            .Select(s => geom.SymbolBox(s.Part, s.Position, s.Orientation, s.Mirror))
            .ToList();
        var pinsByNet = new Dictionary<string, List<BlockNetRouter.ExitPin>>(StringComparer.Ordinal);
        var pinPoints = new List<Vector2L>();
        for (var i = 0; i < symbols.Count; i++) {
            var symbol = symbols[i];
            foreach (var (pinKey, net) in symbol.Part.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal)) {
                var at = geom.PinPosition(symbol.Part, pinKey, symbol.Position, symbol.Orientation, symbol.Mirror);
                pinPoints.Add(at);
                if (string.IsNullOrWhiteSpace(net) || LayoutNets.IsNoConnect(net)) continue;
                if (!pinsByNet.TryGetValue(net, out var pins)) pinsByNet[net] = pins = [];
                pins.Add(BlockNetRouter.Classify(boxes[i], at));
            }
        }

        var top = Math.Min(boxes.Min(b => b.Position.Y), laneY);
        var bottom = Math.Max(boxes.Max(b => b.Bottom), laneY);
        var router = new BlockNetRouter(plan, boxes, pinPoints, top, bottom);
        foreach (var symbol in symbols) {
            foreach (var textBox in LocalClusterWirer.ExplicitFieldTextBoxes(symbol)) {
                router.ReserveTextInk(textBox);
            }
        }

        // Rails first, so signal rows are allocated under the block after the ground rail's lane
        // is known; nets in ordinal order keep the wiring repeatable.
        foreach (var (net, pins) in pinsByNet.OrderBy(kv => kv.Key, StringComparer.Ordinal)) {
            if (LayoutNets.IsPositiveRail(net)) router.RouteRailAbove(net, pins);
        }
        foreach (var (net, pins) in pinsByNet.OrderBy(kv => kv.Key, StringComparer.Ordinal)) {
            if (!LayoutNets.IsPositiveRail(net) && !LayoutNets.IsGround(net) && pins.Count >= 2) {
                router.RouteSignal(pins);
            }
        }
        foreach (var (net, pins) in pinsByNet.OrderBy(kv => kv.Key, StringComparer.Ordinal)) {
            if (LayoutNets.IsGround(net)) router.RouteGroundBelow(net, pins);
        }
    }

    /// <summary>Reference prefix ordinally, then the trailing number numerically: R2 before R10.</summary>
    private static readonly Comparer<string> NaturalRefDes = Comparer<string>.Create((a, b) => {
        var (pa, na) = Split(a);
        var (pb, nb) = Split(b);
        var c = string.CompareOrdinal(pa, pb);
        if (c != 0) return c;
        c = na.CompareTo(nb);
        return c != 0 ? c : string.CompareOrdinal(a, b);
    });

    private static (string Prefix, long Number) Split(string refDes) {
        var i = refDes.Length;
        while (i > 0 && char.IsDigit(refDes[i - 1])) i--;
        return i == refDes.Length || refDes.Length - i > 18
            ? (refDes, -1)
            : (refDes[..i], long.Parse(refDes[i..], System.Globalization.CultureInfo.InvariantCulture));
    }
}
