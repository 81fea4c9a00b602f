using System.Globalization;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout.CostShaped;

/// <summary>
/// Wires connector feeds through the cost-shaped router, cheapest-label aware. Per net the
/// winning connector pin and its power partner are found exactly as
/// <see cref="LocalClusterWirer.TryFindTightestConnectorFeedPair"/> would; the cost-shaped router
/// routes that pair under one <c>StepCost</c> field; and each wire whose cost is no higher than
/// its net's plain net-label price is laid while the long ones are left to the caller's
/// labelling pass.
///
/// <para><b>The group is a decision unit.</b> Nets that feed one receptacle at one end of a
/// region form a channel group (<see cref="LocalClusterWirer.ChannelGroupFeedNets"/>). The
/// presentation a receptacle shows follows the group's <i>summed</i> routed cost against the
/// nets' summed label prices: a group that cannot fit takes every member's label, so the
/// connector shows an all-label signature instead of a mixed one.</para>
/// </summary>
public static class CostShapedConnectorFeedWirer
{
    /// <summary>The territory name a sheet-level wire reports, in the ledger and on a fallback.</summary>
    public const string SheetRegion = "SHEET";

    /// <summary>
    /// Caps the wires laid for one net, so a net whose finder keeps yielding fresh pairs still ends
    /// after eight passes.
    /// </summary>
    private const int MaxWiresPerNet = 8;

    /// <summary>
    /// Returns the ledger of every wire, label decision and fallback recorded. The plan's wires and
    /// junctions are appended in place.
    /// </summary>
    public static WirePriceLedger Apply(SchematicLayoutPlan plan, IPinGeometry geom, WireCostTerms terms)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(terms);

        // Built once from the symbols as placed on entry. Wires added later do not move any region
        // box.
        var regionOf = RegionMap(plan, geom);
        var ledger = new WirePriceLedger(regionOf);

        // The grouped presentation decision. Nets that feed one receptacle at one end of a
        // region are routed as a group, compared against the grouped label signature (all
        // labels) using the nets' SUMMED label prices, and committed WHOLE or not at all.
        var groupNets = DecideChannelGroups(plan, geom, terms, ledger, regionOf);

        // Built after the group pass, so the group wires already in the plan shape this field.
        var field = WireCostField.Build(plan, geom, [], terms, null, null, true);
        var router = new CostShapedNetRouter(field, terms);

        // Grouped nets were settled whole by the group pass and are skipped here, so no member is
        // wired or labelled twice.
        foreach (var net in LocalClusterWirer.CandidateNets(plan).Where(n => !groupNets.Contains(n)))
        {
            // The feed pairs this net has already routed; a repeat ends the loop.
            var counted = new HashSet<(Vector2L A, Vector2L B)>();

            // One wire per pass; the loop ends when no feed pair is left, on a repeat, on a
            // fallback or a label decision, or at the cap.
            for (var step = 0; step < MaxWiresPerNet; step++)
            {
                // Pins are collected again on every pass because the previous pass appended a
                // wire, which can change the pair the finder picks next.
                var feed = LocalClusterWirer.CollectPins(plan, geom, net, connectors: false);
                var partners = LocalClusterWirer.WithoutSecondHeaderPins(
                    plan,
                    LocalClusterWirer.CollectPins(plan, geom, net, connectors: true),
                    feed);
                // Either side empty means there is nothing left to pair, which ends the net
                // normally with no ledger entry.
                if (partners.Count == 0 || feed.Count == 0) break;
                if (!LocalClusterWirer.TryFindTightestConnectorFeedPair(
                        plan, partners, feed, out var power, out var connector))
                {
                    break;
                }

                var region = regionOf(connector.World);
                if (!counted.Add((power.World, connector.World)))
                {
                    // A repeat means the finder rejected a network the census believes counted:
                    // the field no longer agrees with the plan, and another iteration would route
                    // the same wire. The pair is left for the caller's label pass to count.
                    ledger.RecordFallback(region, net,
                        $"census did not register the wire {connector.World} -> {power.World}");
                    break;
                }

                // The label price grows by LabelPerMm for each whole millimetre of Manhattan span,
                // taking 10,000 units to the millimetre and truncating. For example, a 25,400-unit
                // span gives LabelJump + 2 * LabelPerMm.
                var labelPrice = terms.LabelJump + terms.LabelPerMm
                    * (int)((Math.Abs(power.World.X - connector.World.X) + Math.Abs(power.World.Y - connector.World.Y)) / 10_000L);

                // The connector is passed first, so the route starts at the connector pin.
                var route = router.Route(net, [connector.World, power.World]);
                if (route.Unreachable.Count > 0)
                {
                    ledger.RecordFallback(region, net, $"unreachable {route.Unreachable[0]}");
                    // An unreachable pair is recorded with int.MaxValue as its cost, so it can
                    // never beat the label price.
                    ledger.RecordLabelDecision(region, net, int.MaxValue, labelPrice, wired: false);
                    break;
                }

                // A route that detours well past its Manhattan span, or bends more than the
                // pair's fewest bends allow, falls back: the caller labels the net and the
                // field is rebuilt from the plan.
                var span = Math.Abs(power.World.X - connector.World.X)
                    + Math.Abs(power.World.Y - connector.World.Y);
                var length = route.Segments.Sum(
                    w => Math.Abs(w.End.X - w.Start.X) + Math.Abs(w.End.Y - w.Start.Y));
                // 254,000 units is 25.4 mm of extra length over the Manhattan span. The bend
                // allowance is two more than the pair's fewest possible bends.
                if (length - span > 254_000L
                    || route.Bends > MinBends(plan, geom, power, connector) + 2)
                {
                    ledger.RecordFallback(region, net, string.Create(CultureInfo.InvariantCulture,
                        $"detour: {route.Bends} bends, {(length - span) / 10_000.0:F2} mm over Manhattan"));
                    ledger.RecordLabelDecision(region, net, route.Cost, labelPrice, wired: false);
                    // The field is rebuilt after each rejected route and each label decision. The
                    // router is built again with it so the two stay paired.
                    field = WireCostField.Build(plan, geom, [], terms, null, null, true);
                    router = new CostShapedNetRouter(field, terms);
                    break;
                }

                // The too-long rule: a wire costlier than its label stays unlaid.
                if (route.Cost > labelPrice)
                {
                    ledger.RecordLabelDecision(region, net, route.Cost, labelPrice, wired: false);
                    field = WireCostField.Build(plan, geom, [], terms, null, null, true);
                    router = new CostShapedNetRouter(field, terms);
                    break;
                }

                // The tidy pass reads the same field the route was planned on. That is why the
                // field is only replaced after the wire has been laid.
                var tidy = WireTidyPass.Run(route.Segments, route.Junctions, field);
                plan.Wires.AddRange(tidy.Wires);
                // Only junctions not already in the plan are added, so a point shared with an
                // earlier wire is not stamped twice.
                plan.Junctions.AddRange(tidy.Junctions.Where(j => !plan.Junctions.Contains(j)));

                ledger.Record(route);
                ledger.RecordLabelDecision(region, net, route.Cost, labelPrice, wired: true);
                field = WireCostField.Build(plan, geom, [], terms, null, null, true);
                router = new CostShapedNetRouter(field, terms);
            }
        }

        return ledger;
    }

    /// <summary>
    /// Decides every territory's channel groups through
    /// <see cref="FeedGroupPresentationDecision"/>. Nets of a group taken whole are routed
    /// here, on a shared field, and appended to the plan; nets of a group not taken are
    /// recorded as labelled. Every grouped net is returned so the caller's per-net pass skips it.
    /// </summary>
    private static HashSet<string> DecideChannelGroups(
        SchematicLayoutPlan plan, IPinGeometry geom, WireCostTerms terms,
        WirePriceLedger ledger, Func<Vector2L, string> regionOf)
    {
        // Ordinal comparison makes net names that differ only in case count as different nets.
        var groupNets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in LocalClusterWirer.ChannelGroupFeedNets(plan, geom))
        {
            // Every member is added before routing, so a member with no feed pair is still kept
            // out of the per-net pass even though it gets no ledger entry here.
            groupNets.UnionWith(group);

            // One field per group, built before any member is laid. Members are therefore priced
            // against each other's pre-group state, not against wires the group itself adds.
            var field = WireCostField.Build(plan, geom, [], terms, null, null, true);
            var router = new CostShapedNetRouter(field, terms);

            // Route every member with a feed pair on the shared field and price it.
            var candidates = new List<(FeedCandidate Candidate, NetRoute Route, string Region)>();
            foreach (var net in group)
            {
                var feed = LocalClusterWirer.CollectPins(plan, geom, net, connectors: false);
                var partners = LocalClusterWirer.WithoutSecondHeaderPins(
                    plan,
                    LocalClusterWirer.CollectPins(plan, geom, net, connectors: true),
                    feed);
                if (partners.Count == 0 || feed.Count == 0
                    || !LocalClusterWirer.TryFindTightestConnectorFeedPair(
                        plan, partners, feed, out var power, out var connector))
                {
                    continue;
                }

                var span = Math.Abs(power.World.X - connector.World.X)
                    + Math.Abs(power.World.Y - connector.World.Y);
                // Same truncated whole-millimetre pricing as the per-net pass.
                var labelPrice = terms.LabelJump + terms.LabelPerMm * (int)(span / 10_000L);
                var route = router.Route(net, [connector.World, power.World]);
                var length = route.Segments.Sum(
                    w => Math.Abs(w.End.X - w.Start.X) + Math.Abs(w.End.Y - w.Start.Y));

                // Unreachable routes are still handed to the decision. Their detour, bends and
                // cost are taken from whatever partial route the router returned.
                var candidate = new FeedCandidate(
                    net, route.Unreachable.Count == 0, route.Cost, labelPrice,
                    span, length - span, route.Bends, MinBends(plan, geom, power, connector));
                candidates.Add((candidate, route, regionOf(connector.World)));
            }

            var decision = FeedGroupPresentationDecision.Decide(
                [.. candidates.Select(t => t.Candidate)]);

            ledger.RecordGroupDecision(string.Create(CultureInfo.InvariantCulture,
                $"{string.Join(",", group)}: {(decision.Wired ? "wired" : "labelled")} ({decision.Reason}; {decision.SummedRouteCost}/{decision.SummedLabelPrice})"));

            foreach (var (c, route, region) in candidates)
            {
                if (!decision.Wired)
                {
                    // An unreachable member is logged with int.MaxValue as its cost, the same
                    // sentinel the per-net pass uses.
                    ledger.RecordLabelDecision(region, c.Net,
                        c.Reachable ? c.RouteCost : int.MaxValue, c.LabelPrice, wired: false);
                    continue;
                }

                var tidy = WireTidyPass.Run(route.Segments, route.Junctions, field);
                plan.Wires.AddRange(tidy.Wires);
                plan.Junctions.AddRange(tidy.Junctions.Where(j => !plan.Junctions.Contains(j)));
                ledger.Record(route);
                ledger.RecordLabelDecision(region, c.Net, c.RouteCost, c.LabelPrice, wired: true);
            }
        }

        return groupNets;
    }

    /// <summary>
    /// The fewest bends an orthogonal wire between the two pins can have, computed by
    /// <see cref="NetCornerBudgetRule.MinCorners"/> from the pins' OWN outward normals read
    /// back from their symbols.
    /// </summary>
    private static int MinBends(SchematicLayoutPlan plan, IPinGeometry geom,
        LocalClusterWirer.ClusterPin a, LocalClusterWirer.ClusterPin b)
    {
        Vector2L OutwardOf(LocalClusterWirer.ClusterPin pin)
        {
            // Pins are matched to symbols by RefDes, and the first symbol with that RefDes wins.
            var placed = plan.Symbols.FirstOrDefault(s => s.Part.RefDes == pin.RefDes);
            var found = placed is null
                ? (QualityPin?)null
                : geom.Pins(placed.Part, placed.Position, placed.Orientation, placed.Mirror)
                    .Cast<QualityPin?>()
                    .FirstOrDefault(p => p!.Value.World == pin.World);
            // If no pin is found at that world point, a zero normal goes to MinCorners instead of
            // failing.
            return found.HasValue ? found.GetValueOrDefault().OutwardDir : Vector2L.Zero;
        }

        return NetCornerBudgetRule.MinCorners(a.World, OutwardOf(a), b.World, OutwardOf(b));
    }

    /// <summary>
    /// Maps a point to the block instance of the first symbol whose box holds it, so a feed
    /// routed into a region reports under that region's name. A point inside no symbol box
    /// reports <see cref="SheetRegion"/>.
    /// </summary>
    private static Func<Vector2L, string> RegionMap(SchematicLayoutPlan plan, IPinGeometry geom)
    {
        // Boxes are taken in the plan's symbol order. Where boxes overlap, the earliest symbol's
        // block instance names the point.
        var boxes = plan.Symbols
            .Select(s => (Box: geom.SymbolBox(s.Part, s.Position, s.Orientation, s.Mirror), s.Part.BlockInstance))
            .ToList();
        return p =>
        {
            foreach (var (box, instance) in boxes)
            {
                if (box.Contains(p))
                {
                    return instance;
                }
            }

            return SheetRegion;
        };
    }
}
