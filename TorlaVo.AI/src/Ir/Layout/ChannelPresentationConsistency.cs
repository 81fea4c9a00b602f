using System.Collections.Immutable;
using System.Globalization;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Rendering consistency across sibling channels.
///
/// <see cref="CommonInstanceUnifier"/> proves two siblings play the SAME ROLE in the same position.
/// That proof says nothing about how the role is SHOWN: one channel may wire a feed while its sibling
/// leaves the same feed on a label.
///
/// This class MEASURES per signature member how its header-fed nets are realized, without amending
/// and without emitting.
/// </summary>
internal static class ChannelPresentationConsistency
{
    /// <summary>The fact for a feed net that no wire path reaches: shown by label.</summary>
    internal const string Labelled = "labelled";

    internal static ImmutableArray<ChannelConsistencyReport> Measure(
        Core.Model.Schematic.Schematic sheet,
        BoardDesign design,
        ImmutableArray<RegionReadingPlan> plans,
        ImmutableArray<ReadingChannelGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(design);

        var geometry = SchematicGeometry.Build(sheet);
        var graph = WirePathGraph.Build(WirePathGraph.SplitAtJunctions(sheet));
        // Symbols without a reference are dropped, and for a duplicated reference only the first
        // symbol is kept, so later duplicates never supply pin positions.
        var symbols = sheet.Symbols
            .Where(s => !string.IsNullOrEmpty(s.Reference))
            .GroupBy(s => s.Reference, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Header connector pin world coordinates per net — the anchor a feed is wired TOWARD.
        var headerPinsByNet = HeaderPins(design, symbols, geometry);

        // ToDictionary throws on a duplicate region id or part RefDes, and the planById lookup
        // below throws if a group names a region no plan has.
        var planById = plans.ToDictionary(p => p.RegionId, StringComparer.Ordinal);
        var parts = design.Parts.ToDictionary(p => p.RefDes, StringComparer.Ordinal);

        return groups.Select(group =>
        {
            // Realize each member of the group and count the distinct arrangements.
            var members = group.RegionIds
                .Select(id => Realize(planById[id], headerPinsByNet, parts, symbols, geometry, graph))
                .ToImmutableArray();

            // The count compares whole arrangements, not single feeds: two members with tuples
            // ["wired/2","labelled"] and ["labelled","wired/2"] are two arrangements. A count of 1
            // means every member shows its feeds alike.
            var uniqueTuples = members.Select(m => string.Join(";", m.FeedTuples)).Distinct(StringComparer.Ordinal).Count();
            return new ChannelConsistencyReport(group.Signature, members, uniqueTuples);
        }).ToImmutableArray();
    }

    /// <summary>
    /// Per net an anchor connector drives: the connector pin world coordinates, keyed by net name.
    /// </summary>
    private static Dictionary<string, List<Vector2L>> HeaderPins(
        BoardDesign design,
        IReadOnlyDictionary<string, SchSymbol> symbols,
        SchematicGeometry geometry)
    {
        var byNet = new Dictionary<string, List<Vector2L>>(StringComparer.Ordinal);
        foreach (var part in design.Parts.Where(p => p.IsAnchorConnector && symbols.ContainsKey(p.RefDes)))
        {
            var pins = geometry.Pins(symbols[part.RefDes]);
            // Pins are taken in ordinal key order so each net's anchor list, and so the first path
            // found, is repeatable run to run.
            foreach (var (pinKey, net) in part.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                var pin = ResolvePin(pins, pinKey);
                // A pin key that matches neither a pin name nor a pin number adds no anchor for
                // its net.
                if (pin is null) continue;
                if (!byNet.TryGetValue(net, out var list)) { list = []; byNet[net] = list; }
                list.Add(pin.Value.World);
            }
        }
        return byNet;
    }

    /// <summary>
    /// Realize one region's feed arrangement: for each boundary net a header drives, in the plan's
    /// boundary-net order, how that net is shown.
    /// </summary>
    private static ChannelRealization Realize(
        RegionReadingPlan plan,
        Dictionary<string, List<Vector2L>> headerPinsByNet,
        Dictionary<string, DesignPart> parts,
        IReadOnlyDictionary<string, SchSymbol> symbols,
        SchematicGeometry geometry,
        WirePathGraph graph)
    {
        // Nets with no anchor-connector pin are skipped, so a tuple's length can differ between
        // members whose plans list different boundary nets. Order follows the plan's boundary-net
        // order.
        var tuples = plan.BoundaryNets.Where(headerPinsByNet.ContainsKey).Select(net =>
        {
            // A feed that a wire path reaches is wired; otherwise it is labelled.
            var walked = headerPinsByNet[net]
                .SelectMany(headerPin => plan.MovableParts.Where(symbols.ContainsKey)
                    .SelectMany(r => parts[r].PinNets
                        .Where(kv => kv.Value.Equals(net, StringComparison.Ordinal))
                        .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                        .Select(kv => ResolvePin(geometry.Pins(symbols[r]), kv.Key)))
                    .OfType<QualityPin>()
                    .Select(pin => graph.FindPath(headerPin, pin.World)))
                .FirstOrDefault(found => found is not null);
            // The corner count is part of the arrangement, so two wired feeds with 1 and 3 corners
            // count as different. Invariant culture keeps the number's text stable across locales.
            return walked is not null
                ? string.Create(CultureInfo.InvariantCulture, $"wired/{WirePathGraph.Corners(walked)}")
                : Labelled;
        }).ToImmutableArray();

        return new ChannelRealization(plan.RegionId, tuples);
    }

    /// <summary>
    /// A match on pin name wins over a match on pin number; the Cast to nullable lets
    /// FirstOrDefault return null instead of a default struct when nothing matches.
    /// </summary>
    internal static QualityPin? ResolvePin(IReadOnlyList<QualityPin> pins, string key)
        => pins.Where(p => p.PinName.Equals(key, StringComparison.Ordinal))
            .Concat(pins.Where(p => p.PinNumber.Equals(key, StringComparison.Ordinal)))
            .Cast<QualityPin?>().FirstOrDefault();
}
