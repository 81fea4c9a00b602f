using System.Collections.Immutable;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Measures how much wire a block's feed connectors spend to reach their network from outside.
/// For every boundary net of a region that an anchor connector carries, each connector pin on
/// that net is paired with each of the region's own pins on the same net, in order. The first
/// pair the drawn wires actually join is the feed. Its measure is the drawn wire length, the
/// Manhattan distance between the two pins and the excess of one over the other. It also
/// gives the corners the drawn path takes and the fewest corners that could serve it.
///
/// Every element is relative. Lengths are Manhattan distances between pin points, reported in
/// millimetres; the corner count is counted from the schematic's own wires. A net whose
/// connector reaches none of the region's pins is reported with no block pin and no shape.
/// </summary>
internal static class FeedRouteExcessMeasure
{
    /// <summary>
    /// Internal units per millimetre. A drawn length of 25000 units reports as 2.5 mm.
    /// </summary>
    private const double IuPerMm = 10000d;

    internal static ImmutableArray<FeedRouteExcess> Measure(Schematic sheet, BoardDesign design,
        ImmutableArray<RegionReadingPlan> plans)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(design);

        // ToDictionary throws on a duplicate reference designator, so each RefDes must appear once
        // in the design.
        Dictionary<string, DesignPart> parts = design.Parts.ToDictionary(
            p => p.RefDes, StringComparer.Ordinal);
        // The geometry and the wire graph are built once here and shared by every region and every
        // net below.
        SchematicGeometry geometry = SchematicGeometry.Build(sheet);
        var graph = TorlaVo.Core.DesignQuality.Rules.WirePathGraph.Build(
            TorlaVo.Core.DesignQuality.Rules.WirePathGraph.SplitAtJunctions(sheet));
        // Symbols with no reference are skipped. Where several symbols share a reference, only the
        // first one's pins are used.
        Dictionary<string, SchSymbol> symbols = sheet.Symbols
            .Where(s => !string.IsNullOrEmpty(s.Reference))
            .GroupBy(s => s.Reference, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Every anchor connector's pins, keyed by the net each carries. The pin's own net, not
        // its part's, decides which nets a connector feeds, so one part may serve several nets.
        Dictionary<string, List<(string Qualified, QualityPin Pin)>> connectorPins =
            HeaderPins(design, symbols, geometry);

        var builder = ImmutableArray.CreateBuilder<FeedRouteExcess>();
        foreach (RegionReadingPlan plan in plans)
        {
            // Boundary nets that no anchor connector carries are skipped without any entry. Only
            // nets that have a connector are reported.
            foreach (string net in plan.BoundaryNets.Where(connectorPins.ContainsKey))
            {
                // Only movable parts that have a symbol count. Pins are ordered by pin number, so
                // the choice of feed does not depend on dictionary order.
                List<(string Qualified, QualityPin Pin)> blockPins = plan.MovableParts
                    .Where(symbols.ContainsKey)
                    .SelectMany(r => parts[r].PinNets.Where(kv => kv.Value.Equals(net, StringComparison.Ordinal))
                        .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                        .Select(kv => (Qualified: r + "." + kv.Key,
                            Pin: ChannelPresentationConsistency.ResolvePin(geometry.Pins(symbols[r]), kv.Key))))
                    .Where(x => x.Pin != null)
                    .Select(x => (x.Qualified, Pin: x.Pin!.Value))
                    .ToList();

                // Pairs are tried connector-major: every block pin of the first connector pin
                // comes before any of the second. FirstOrDefault stops at the first joined pair,
                // so later pairs are never routed.
                FeedRouteExcess? pick = connectorPins[net]
                    .SelectMany(header => blockPins.Select(block => (Header: header, Block: block)))
                    .Select(pair => (pair.Header, pair.Block, Shape: MeasurePair(graph,
                        pair.Header.Pin.World, pair.Header.Pin.OutwardDir,
                        pair.Block.Pin.World, pair.Block.Pin.OutwardDir)))
                    .Where(x => x.Shape is not null)
                    .Select(x => new FeedRouteExcess(plan.RegionId, net,
                        x.Header.Qualified, x.Block.Qualified, x.Shape!))
                    .FirstOrDefault();

                // connectorPins only holds nets that have at least one resolved pin, so index 0
                // exists. The empty block pin and null shape mark a net that no drawn wire joins.
                builder.Add(pick ?? new FeedRouteExcess(plan.RegionId, net,
                    connectorPins[net][0].Qualified, string.Empty, null));
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Measures the drawn wire path between two pin points of the sheet: its length, the
    /// Manhattan distance between the points, the excess of the one over the other, the
    /// corners the path takes and the fewest corners the two pins' outward directions allow.
    /// Reads only the sheet, so it is independent of region placement. null when the wires
    /// do not join the two points.
    /// </summary>
    internal static RouteShape? MeasurePair(Schematic sheet,
        TorlaVo.Core.Geometry.Vector2L a, TorlaVo.Core.Geometry.Vector2L outwardA,
        TorlaVo.Core.Geometry.Vector2L b, TorlaVo.Core.Geometry.Vector2L outwardB)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        // This builds a fresh wire graph on every call. Measure reuses a single graph through the
        // private overload.
        return MeasurePair(TorlaVo.Core.DesignQuality.Rules.WirePathGraph.Build(
                TorlaVo.Core.DesignQuality.Rules.WirePathGraph.SplitAtJunctions(sheet)),
            a, outwardA, b, outwardB);
    }

    private static RouteShape? MeasurePair(
        TorlaVo.Core.DesignQuality.Rules.WirePathGraph graph,
        TorlaVo.Core.Geometry.Vector2L a, TorlaVo.Core.Geometry.Vector2L outwardA,
        TorlaVo.Core.Geometry.Vector2L b, TorlaVo.Core.Geometry.Vector2L outwardB)
    {
        List<TorlaVo.Core.Geometry.Vector2L>? path = graph.FindPath(a, b);
        // A path of one point, or no path at all, is treated as unjoined.
        if (path is null || path.Count < 2) return null;
        long drawn = 0;
        for (int i = 0; i < path.Count - 1; i++)
            drawn += Math.Abs(path[i + 1].X - path[i].X) + Math.Abs(path[i + 1].Y - path[i].Y);
        // The direct length is the lower bound for an orthogonal route. Pins 30000 units apart in
        // X and 10000 in Y give 4 mm.
        long direct = Math.Abs(b.X - a.X) + Math.Abs(b.Y - a.Y);
        // The excess can go negative only if the path's end points lie off the given pins.
        return new RouteShape(drawn / IuPerMm, direct / IuPerMm, (drawn - direct) / IuPerMm,
            TorlaVo.Core.DesignQuality.Rules.WirePathGraph.Corners(path),
            TorlaVo.Core.DesignQuality.Rules.NetCornerBudgetRule.MinCorners(
                a, outwardA, b, outwardB));
    }

    /// <summary>
    /// Each anchor connector's pins, grouped by the net each pin carries. Pins that cannot be
    /// resolved on the connector's symbol are left out.
    /// </summary>
    private static Dictionary<string, List<(string Qualified, QualityPin Pin)>> HeaderPins(
        BoardDesign design, Dictionary<string, SchSymbol> symbols, SchematicGeometry geometry)
    {
        var byNet = new Dictionary<string, List<(string, QualityPin)>>(StringComparer.Ordinal);
        foreach (DesignPart part in design.Parts.Where(p => p.IsAnchorConnector
            && symbols.ContainsKey(p.RefDes)))
        {
            IReadOnlyList<QualityPin> pins = geometry.Pins(symbols[part.RefDes]);
            // Pin numbers are sorted ordinally, so "10" comes before "2". This order sets which
            // connector pin is tried first and which is used as the fallback.
            foreach ((string pinNumber, string net) in part.PinNets.OrderBy(kv => kv.Key,
                StringComparer.Ordinal))
            {
                // Pins the symbol cannot resolve are dropped. A net with none left never enters
                // the dictionary.
                if (ChannelPresentationConsistency.ResolvePin(pins, pinNumber) is not { } pin) continue;
                if (!byNet.TryGetValue(net, out List<(string, QualityPin)>? list))
                    byNet[net] = list = [];
                list.Add((part.RefDes + "." + pinNumber, pin));
            }
        }
        return byNet;
    }
}
