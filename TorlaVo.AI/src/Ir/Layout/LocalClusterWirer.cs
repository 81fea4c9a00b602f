using TorlaVo.AI.Ir.Intent;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Wires a candidate net's remaining pin components with minimum new channels.
/// </summary>
internal static class LocalClusterWirer
{
    private const long WireTouchToleranceIu = 25_400L / 10;
    private const long InteriorToleranceIu = 100L;
    private const int MaxWiresPerNet = 8;
    private const int MaxBudgetedRouteCrossings = 4;
    private const int MinSheetCrossings = 20;
    private const long GridPitchIu = 12_700L;

    /// <summary>Cap on candidate detour channels per side of the endpoint span; keeps the fallback stage cheap.</summary>
    private const int MaxDetourChannels = 8;

    /// <summary>Interior anchors probed along a pin's stub.</summary>
    private const int MaxStubInteriorAnchors = 6;

    /// <summary>
    /// Length of the lane reserved beyond a power symbol along its host direction.
    /// </summary>
    private const long PowerSlideReserveIu = 19_050L * 4;
    private const int MaxRunAnchors = 12;
    private const long BodyClearancePinToleranceIu = 25_400L / 4;

    /// <summary>How the fabric layer feeds each connector header.</summary>
    internal enum FeedRouteSearch
    {
        /// <summary>Minimum-crossings search — the established behaviour.</summary>
        FewestCrossings,

        /// <summary>Channel groups are wired together and crossings are held to a budget per block region and sheet.</summary>
        RegionBudgeted
    }

    internal static void Apply(SchematicLayoutPlan plan, IPinGeometry geom, bool feedLabelsConsolidated = false)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);

        foreach (string net in CandidateNets(plan))
        {
            // The step cap bounds the wires added per net. Each step recomputes the pins and
            // fragments, because the previous wire changed the wire trees.
            for (int step = 0; step < MaxWiresPerNet; step++)
            {
                List<ClusterPin> pins = CollectRealComponentPins(plan, geom, net);
                if (pins.Count < 2) break;
                // Stops as soon as no fragmented pair remains or a pair cannot be routed; a failed
                // pair would be picked again on the next step.
                if (!TryFindTightestFragmentedPair(plan, pins, out ClusterPin pinA, out ClusterPin pinB)) break;
                if (!TryWirePair(plan, geom, net, pinA.World, pinB.World)) break;
            }
        }

        // Connector feeds run after cluster wiring, so they can anchor on the stubs and runs it
        // just created.
        WireConnectorFeeds(plan, geom, FeedRouteSearch.FewestCrossings, feedLabelsConsolidated);
    }

    /// <summary>
    /// Wires each candidate net as a connector ↔ real-component feed.
    /// </summary>
    /// <remarks>
    /// In <see cref="FeedRouteSearch.RegionBudgeted"/> mode the nets of each channel group
    /// (<see cref="ChannelGroupFeedNets"/>) are wired together; if any member is then left unfed, every wire and
    /// junction the group added is removed again.
    /// </remarks>
    internal static void WireConnectorFeeds(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        FeedRouteSearch search = FeedRouteSearch.FewestCrossings,
        bool ownLabelsMove = false)
    {
        // In region-budgeted mode a channel group owns the wiring of all its nets.
        Dictionary<string, List<string>> aligned = search == FeedRouteSearch.RegionBudgeted
            ? ChannelGroupFeedNets(plan, geom)
                .SelectMany(static g => g.Select(net => (net, g)))
                .GroupBy(static p => p.net, StringComparer.Ordinal)
                .ToDictionary(static p => p.Key, static p => p.First().g, StringComparer.Ordinal)
            : new Dictionary<string, List<string>>(StringComparer.Ordinal);

        HashSet<string> wired = new(StringComparer.Ordinal);
        foreach (string net in CandidateNets(plan))
        {
            // In region-budgeted mode a net may already have been handled as part of an earlier
            // net's group; the set then skips it.
            if (!wired.Add(net)) continue;

            if (!aligned.TryGetValue(net, out List<string>? group))
            {
                WireFeed(plan, geom, net, search, ownLabelsMove);
                continue;
            }

            // All members are marked as wired before any is routed, so later members met in the
            // outer loop are not wired a second time outside their group.
            wired.UnionWith(group);
            int wiresBefore = plan.Wires.Count;
            int junctionsBefore = plan.Junctions.Count;
            foreach (string member in group) WireFeed(plan, geom, member, search, ownLabelsMove);

            // A group whose members cannot all feed is reverted whole.
            if (!group.TrueForAll(member => IsFeedWired(plan, geom, member)))
            {
                // Wires and junctions are only ever appended while the group is wired, so
                // truncating both lists back to the counts taken before the group removes exactly
                // what the group added.
                plan.Wires.RemoveRange(wiresBefore, plan.Wires.Count - wiresBefore);
                plan.Junctions.RemoveRange(junctionsBefore, plan.Junctions.Count - junctionsBefore);
            }
        }
    }

    /// <summary>
    /// Runs the region-budgeted connector-feed wiring over the channel-group nets of <paramref name="plan"/>.
    /// Returns the number of those nets left unfed and the wire crossings added to the plan.
    /// </summary>
    internal static (int unfed, int crossingsAdded) TrialChannelGroupWiring(SchematicLayoutPlan plan, IPinGeometry geom)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);

        int before = CountWireCrossings(plan);
        int unfed = 0;
        foreach (string net in ChannelGroupFeedNets(plan, geom).SelectMany(static g => g))
        {
            WireFeed(plan, geom, net, FeedRouteSearch.RegionBudgeted, ownLabelsMove: false);
            if (!IsFeedWired(plan, geom, net)) unfed++;
        }

        return (unfed, CountWireCrossings(plan) - before);
    }

    /// <summary>Proper wire/wire crossings anywhere on the sheet, net-blind.</summary>
    private static int CountWireCrossings(SchematicLayoutPlan plan)
    {
        // A proper crossing at a junction position is a deliberate connection and is not counted.
        HashSet<Vector2L> junctions = plan.Junctions.Select(static j => j.Position).ToHashSet();
        int crossings = 0;
        for (int i = 0; i < plan.Wires.Count; i++)
        {
            for (int j = i + 1; j < plan.Wires.Count; j++)
            {
                var wire = plan.Wires[i];
                var other = plan.Wires[j];
                // Each unordered wire pair is tested once, so the cost is quadratic in the wire
                // count.
                if (CrossingGeometry.TryGetProperCrossing(wire.Start, wire.End, other.Start, other.End, out Vector2L at)
                    && !junctions.Contains(at)) crossings++;
            }
        }
        return crossings;
    }

    /// <summary>Repeatedly wires the tightest connector-header ↔ real-component pair of one net until none is left or a pair cannot be routed.</summary>
    private static void WireFeed(
        SchematicLayoutPlan plan, IPinGeometry geom, string net, FeedRouteSearch search, bool ownLabelsMove)
    {
        for (int step = 0; step < MaxWiresPerNet; step++)
        {
            List<ClusterPin> connectorPins = CollectPins(plan, geom, net, connectors: true);
            List<ClusterPin> componentPins = CollectPins(plan, geom, net, connectors: false);
            // Once one anchor header already reaches the components, the net's other anchor headers are not fed again.
            connectorPins = WithoutSecondHeaderPins(plan, connectorPins, componentPins);
            if (connectorPins.Count == 0 || componentPins.Count == 0) break;
            if (!TryFindTightestConnectorFeedPair(plan, connectorPins, componentPins, out ClusterPin pinA, out ClusterPin pinB)) break;
            if (!TryWirePair(plan, geom, net, pinA.World, pinB.World, search, ownLabelsMove)) break;
        }
    }

    /// <summary>True iff some connector-header pin of <paramref name="net"/> now shares a wire tree with one of its real component pins.</summary>
    private static bool IsFeedWired(SchematicLayoutPlan plan, IPinGeometry geom, string net)
    {
        List<ClusterPin> componentPins = CollectPins(plan, geom, net, connectors: false);
        List<ClusterPin> connectorPins = WithoutSecondHeaderPins(plan, CollectPins(plan, geom, net, connectors: true), componentPins);
        var uf = BuildWireUnionFind(plan);
        HashSet<Vector2L> componentRoots = componentPins.Select(p => uf.RootForPin(p.World, plan)).ToHashSet();
        return connectorPins.Exists(c => componentRoots.Contains(uf.RootForPin(c.World, plan)));
    }

    /// <summary>
    /// Groups of two or more blocks sharing one channel signature, each given as the candidate nets that reach a
    /// member of the group and also a connector header. Anchor connectors are not block members here.
    /// </summary>
    internal static List<List<string>> ChannelGroupFeedNets(SchematicLayoutPlan plan, IPinGeometry geom)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);

        // Blocks are grouped by instance id. Groups whose member-part signatures match, two or
        // more at a time, form a channel group, ordered by the lowest block id so the output is
        // stable.
        var blocks = plan.Symbols.Where(static s => !string.IsNullOrEmpty(s.Part.BlockInstance) && !s.Part.IsAnchorConnector)
            .GroupBy(static s => s.Part.BlockInstance!, StringComparer.Ordinal)
            .Select(g => (blockId: g.Key, members: g.Select(static s => s.Part).ToList() as IReadOnlyList<DesignPart>))
            .ToList();
        var cnets = CandidateNets(plan);
        var result = new List<List<string>>();
        var channelGroups = blocks
            .GroupBy(static b => ChannelIsomorphism.Signature(b.members), StringComparer.Ordinal)
            .Where(static g => g.Count() >= 2)
            .Select(static g => g.OrderBy(static b => b.blockId, StringComparer.Ordinal).ToList())
            .OrderBy(static g => g[0].blockId, StringComparer.Ordinal);
        foreach (var group in channelGroups)
        {
            var refs = group.SelectMany(static b => b.members.Select(static p => p.RefDes)).ToHashSet(StringComparer.Ordinal);
            // A net belongs to the group's feed only when it has a component pin on some member
            // part and at least one connector-header pin.
            var feed = cnets.Where(n =>
                    CollectPins(plan, geom, n, false).Exists(p => refs.Contains(p.RefDes))
                    && CollectPins(plan, geom, n, true).Count > 0)
                .ToList();
            if (feed.Count > 0) result.Add(feed);
        }
        return result;
    }

    /// <summary>Tightest real-pin↔connector-header pair on <paramref name="connectorPins"/>/<paramref name="componentPins"/>.</summary>
    internal static bool TryFindTightestConnectorFeedPair(
        SchematicLayoutPlan plan,
        List<ClusterPin> connectorPins,
        List<ClusterPin> componentPins,
        out ClusterPin conn,
        out ClusterPin comp)
    {
        var uf = BuildWireUnionFind(plan);

        const long MaxPairDistanceIu = 1_200_000L;
        ClusterPin bestConn = default;
        ClusterPin bestComp = default;
        long bestMax = long.MaxValue;
        long bestSum = long.MaxValue;
        bool found = false;

        foreach (ClusterPin c in connectorPins)
        {
            Vector2L cRoot = uf.RootForPin(c.World, plan);
            foreach (ClusterPin comp2 in componentPins)
            {
                long dx = Math.Abs(c.World.X - comp2.World.X);
                long dy = Math.Abs(c.World.Y - comp2.World.Y);
                // The pair is rejected when either axis distance exceeds 1,200,000 IU, a square
                // window, not a radius.
                if (dx > MaxPairDistanceIu || dy > MaxPairDistanceIu) continue;
                // Pins already in one wire tree need no new wire.
                if (cRoot == uf.RootForPin(comp2.World, plan)) continue;

                long max = Math.Max(dx, dy);
                long sum = dx + dy;
                // Pairs are ranked by Chebyshev distance, then by Manhattan distance. For example,
                // (dx 3, dy 4) gives max 4 and sum 7 and beats (dx 0, dy 5), which gives max 5 and
                // sum 5.
                if (max < bestMax || (max == bestMax && sum < bestSum))
                {
                    bestMax = max;
                    bestSum = sum;
                    bestConn = c;
                    bestComp = comp2;
                    found = true;
                }
            }
        }

        conn = bestConn;
        comp = bestComp;
        return found;
    }

    /// <summary>
    /// When the net reaches two or more anchor connector headers and one of them already shares a wire tree with
    /// a component pin, drops the pins of the other anchor headers; otherwise returns
    /// <paramref name="connectorPins"/> unchanged.
    /// </summary>
    internal static List<ClusterPin> WithoutSecondHeaderPins(
        SchematicLayoutPlan plan, List<ClusterPin> connectorPins, List<ClusterPin> componentPins)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(connectorPins);
        ArgumentNullException.ThrowIfNull(componentPins);
        HashSet<string> anchors = plan.Symbols.Where(static s => s.Part.IsAnchorConnector)
            .Select(static s => s.Part.RefDes)
            .ToHashSet(StringComparer.Ordinal);
        List<ClusterPin> anchored = connectorPins.Where(c => anchors.Contains(c.RefDes)).ToList();
        // Fewer than two distinct anchor headers means there is nothing to drop.
        if (anchored.Select(static c => c.RefDes).Distinct(StringComparer.Ordinal).Count() < 2)
            return connectorPins;
        var uf = BuildWireUnionFind(plan);
        HashSet<Vector2L> componentRoots = componentPins.Select(p => uf.RootForPin(p.World, plan)).ToHashSet();
        // The first anchored pin, in the input order, whose wire tree holds a component pin
        // decides which header is kept. Non-anchor connector pins are always kept.
        string? wiredHeader = anchored.Where(c => componentRoots.Contains(uf.RootForPin(c.World, plan))).Select(static c => c.RefDes).FirstOrDefault();
        if (wiredHeader != null)
            return connectorPins.Where(c => !anchors.Contains(c.RefDes) || c.RefDes == wiredHeader).ToList();
        return connectorPins;
    }

    /// <summary>Every non-rail, non-ground, non-no-connect net label appearing on a placed pin.</summary>
    internal static List<string> CandidateNets(SchematicLayoutPlan plan) =>
        plan.Symbols.SelectMany(static s => s.Part.PinNets.Values)
            .Where(n => !LayoutNets.IsNoConnect(n) && !LayoutNets.IsPositiveRail(n) && !LayoutNets.IsGround(n))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(static n => n, StringComparer.Ordinal)
            .ToList();

    private static List<ClusterPin> CollectRealComponentPins(SchematicLayoutPlan plan, IPinGeometry geom, string net) =>
        CollectPins(plan, geom, net, connectors: false);

    /// <summary>Returns every pin — real component or connector header, depending on <paramref name="connectors"/> — bearing <paramref name="net"/>.</summary>
    internal static List<ClusterPin> CollectPins(SchematicLayoutPlan plan, IPinGeometry geom, string net, bool connectors)
    {
        var pins = new List<ClusterPin>();
        // Symbols and pins are visited in ordinal RefDes and pin-number order, so pin lists and
        // later tie-breaks do not depend on record order.
        var orderedSymbols = plan.Symbols
            .Where(s => IsConnectorSymbol(s.Part) == connectors)
            .OrderBy(static s => s.Part.RefDes, StringComparer.Ordinal);

        foreach (var placed in orderedSymbols)
        {
            foreach (var (pinNumber, pinNet) in placed.Part.PinNets.OrderBy(static kv => kv.Key, StringComparer.Ordinal))
            {
                if (!pinNet.Equals(net, StringComparison.Ordinal)) continue;
                Vector2L world = geom.PinPosition(placed.Part, pinNumber, placed.Position, placed.Orientation, placed.Mirror);
                pins.Add(new ClusterPin(placed.Part.RefDes, world));
            }
        }
        return pins;
    }

    private static bool IsConnectorSymbol(DesignPart part)
        => (part.SymbolLibId.LastIndexOf(':') is var i && i >= 0 ? part.SymbolLibId[(i + 1)..] : part.SymbolLibId)
            .StartsWith("Conn", StringComparison.OrdinalIgnoreCase);

    internal readonly record struct ClusterPin(string RefDes, Vector2L World);

    private static bool TryFindTightestFragmentedPair(SchematicLayoutPlan plan, List<ClusterPin> pins, out ClusterPin a, out ClusterPin b)
    {
        var uf = BuildWireUnionFind(plan);
        var roots = new Vector2L[pins.Count];
        for (int i = 0; i < pins.Count; i++) roots[i] = uf.RootForPin(pins[i].World, plan);

        // Anything farther is on another bench.
        const long MaxPairDistanceIu = 500_000L;
        int bestA = -1, bestB = -1;
        long bestMax = long.MaxValue;
        long bestSum = long.MaxValue;

        for (int i = 0; i < pins.Count; i++)
        {
            for (int j = i + 1; j < pins.Count; j++)
            {
                // Pins already in one wire tree are skipped, so only separate fragments get
                // joined.
                if (roots[i] == roots[j]) continue;
                // Two pins of the SAME component never form a useful candidate: "closing" the gap would route
                // one package pin across the sheet to its own sibling.
                if (string.Equals(pins[i].RefDes, pins[j].RefDes, StringComparison.Ordinal)) continue;
                long dx = Math.Abs(pins[i].World.X - pins[j].World.X);
                long dy = Math.Abs(pins[i].World.Y - pins[j].World.Y);
                // Reject pairs still genuinely far apart (different boards) — wiring them would be noise.
                if (dx > MaxPairDistanceIu || dy > MaxPairDistanceIu) continue;

                long max = Math.Max(dx, dy);
                long sum = dx + dy;
                if (max < bestMax || (max == bestMax && sum < bestSum))
                {
                    bestMax = max; bestSum = sum;
                    bestA = i; bestB = j;
                }
            }
        }

        if (bestA < 0) { a = default; b = default; return false; }
        a = pins[bestA];
        b = pins[bestB];
        return true;
    }

    /// <summary>
    /// Routes an L-bend between the two pins and emits intermediate vertices so consumers that
    /// only read wire endpoints (intent, the finalizer's discrete migration) still see a continuous
    /// route. Adjacent vertices that coincide are skipped.
    /// </summary>
    internal static bool TryWirePair(
        SchematicLayoutPlan plan,
        IPinGeometry geom,
        string net,
        Vector2L pinA,
        Vector2L pinB,
        FeedRouteSearch search = FeedRouteSearch.FewestCrossings,
        bool ownLabelsMove = false)
    {
        Vector2L[]? best;
        if (search == FeedRouteSearch.FewestCrossings)
        {
            best = FindRoute(plan, geom, net, pinA, pinB, budget: null, detours: false, ownLabelsMove: ownLabelsMove);
        }
        else
        {
            // Prefer a route without crossings, and take the collective budget only when nothing clean exists.
            best = FindRoute(plan, geom, net, pinA, pinB, budget: CrossingBudget.Zero, detours: false, reservePowerSlideLanes: false, ownLabelsMove: true);
            if (best == null)
            {
                CrossingBudget budget = CrossingBudget.ForPlan(plan, geom);
                best = FindRoute(plan, geom, net, pinA, pinB, budget: budget, detours: false, reservePowerSlideLanes: true, ownLabelsMove: true)
                    ?? FindRoute(plan, geom, net, pinA, pinB, budget: budget, detours: true, reservePowerSlideLanes: true, ownLabelsMove: true);
            }
        }
        if (best == null) return false;

        // Skip zero-length segments — those legs add nothing.
        for (int i = 0; i < best.Length - 1; i++)
        {
            // Coincident consecutive vertices would add a zero-length wire, so they are dropped;
            // the remaining legs still chain end to end.
            if (best[i] != best[i + 1])
                plan.Wires.Add(new PlannedWire(best[i], best[i + 1], net));
        }
        // T-junctions for a route end that lands on a wire interior. Do NOT arm a junction at an
        // endpoint sharing — that would tell ConnectivityChecker a net is connected when it
        // actually shares only one endpoint between two distinct wire segments.
        Vector2L?[] bends = [best[0], best[^1]];
        foreach (var bend in bends)
        {
            if (bend is not { } end) continue;
            bool interior = plan.Wires.Any(w => ConnectorAnchoredLayoutPlanner.IsOnSegmentInterior(end, w.Start, w.End, InteriorToleranceIu));
            if (interior && !plan.Junctions.Any(j => j.Position == end))
                plan.Junctions.Add(new PlannedJunction(end));
        }
        return true;
    }

    private static Vector2L[]? FindRoute(
        SchematicLayoutPlan plan, IPinGeometry geom, string net, Vector2L pinA, Vector2L pinB,
        CrossingBudget? budget, bool detours, bool reservePowerSlideLanes = false, bool ownLabelsMove = false)
    {
        Vector2L[]? best = null;
        var bestRank = (crossings: int.MaxValue, length: long.MaxValue, index: int.MaxValue);
        int index = 0;

        void Consider(Vector2L a, Vector2L b, Vector2L[] route, int? maximumCrossings)
        {
            // The index is taken before any rejection, so a candidate's rank reflects its position
            // in the full enumeration and not its position among accepted routes.
            int rank = index++;
            if (a == b || !RouteIsClear(plan, geom, net, route, reservePowerSlideLanes, ownLabelsMove) || !RouteRespectsBodyClearance(plan, geom, route)) return;
            var crossings = RouteCrossings(plan, route);
            if (maximumCrossings is { } max && crossings.Count > max) return;
            if (budget != null && !budget.Admits(crossings)) return;

            long length = RouteLength(route);
            var rank2 = (crossings: crossings.Count, length, index: rank);
            // The tuple compares crossings first, then total length, then enumeration order. Ties
            // therefore go to the earliest candidate, which keeps the choice deterministic.
            if (rank2.CompareTo(bestRank) < 0)
            {
                bestRank = rank2;
                best = route;
            }
        }

        var pinAnchors = AnchorPoints(plan, pinA, net, includeStubInterior: detours);
        var pinBAnchors = AnchorPoints(plan, pinB, net, includeStubInterior: detours);
        foreach (var a in pinAnchors)
        foreach (var b in pinBAnchors)
        {
            foreach (var route in CandidateRoutes(a, b, detours))
            {
                Consider(a, b, route, null);
            }
        }

        // Escape routes are only tried when no ordinary candidate passed; any accepted ordinary
        // route wins, whatever its crossings.
        if (best != null) return best;

        // Last resort for fully aligned pin pairs whose direct wire would sit through label text.
        // Without a budget, an escape may not add more crossings than the direct wire would.
        foreach (Vector2L a in pinAnchors)
        {
            foreach (Vector2L b in pinBAnchors)
            {
                // Only fully aligned, distinct anchor pairs can use an escape; diagonal pairs
                // already get L and channel routes.
                if (a == b || (a.X != b.X && a.Y != b.Y)) continue;
                if (!DirectRouteCrossesSameNetLabelText(plan, net, a, b)) continue;

                // With no budget, an escape may add no more crossings than the direct wire would.
                // With a budget, the budget alone limits it.
                int? directCrossings = budget == null ? RouteCrossings(plan, [a, b]).Count : null;
                foreach (Vector2L[] route in AlignedInkEscapeRoutes(a, b))
                    Consider(a, b, route, directCrossings);
            }
        }

        return best;
    }

    private static bool DirectRouteCrossesSameNetLabelText(SchematicLayoutPlan plan, string net, Vector2L a, Vector2L b)
        => plan.Labels.Any(label =>
            label.Net.Equals(net, StringComparison.Ordinal)
            && SegmentCrossesLabelText(label, a, b));

    private static IEnumerable<Vector2L[]> AlignedInkEscapeRoutes(Vector2L a, Vector2L b)
    {
        const long slide = 25_400L / 2;
        if (a.Y == b.Y)
        {
            // Each escape leaves the aligned line by half of 25,400 IU (12,700 IU), runs parallel
            // to it, then returns, giving a four-vertex route on either side.
            yield return [a, new Vector2L(a.X, a.Y + slide), new Vector2L(b.X, b.Y + slide), b];
            yield return [a, new Vector2L(a.X, a.Y - slide), new Vector2L(b.X, b.Y - slide), b];
        }
        else if (a.X == b.X)
        {
            yield return [a, new Vector2L(a.X + slide, a.Y), new Vector2L(b.X + slide, b.Y), b];
            yield return [a, new Vector2L(a.X - slide, a.Y), new Vector2L(b.X - slide, b.Y), b];
        }
    }

    private static IEnumerable<Vector2L[]> CandidateRoutes(Vector2L a, Vector2L b, bool detours)
    {
        // Aligned anchors get only the straight wire. Any bend there would only add length.
        if (a.X == b.X || a.Y == b.Y)
        {
            yield return [a, b];
            yield break;
        }

        // The two L-bends come first, then dog-leg channels strictly between the endpoints, then,
        // with detours, channels outside the span.
        yield return [a, new Vector2L(b.X, a.Y), b];
        yield return [a, new Vector2L(a.X, b.Y), b];

        foreach (long x in ChannelCandidates(a.X, b.X))
            yield return [a, new Vector2L(x, a.Y), new Vector2L(x, b.Y), b];

        foreach (long y in ChannelCandidates(a.Y, b.Y))
            yield return [a, new Vector2L(a.X, y), new Vector2L(b.X, y), b];

        if (!detours) yield break;

        // Fallback escape channels outside the endpoint span, only when detours are allowed.
        foreach (long x in OutsideSpanChannelCandidates(a.X, b.X))
            yield return [a, new Vector2L(x, a.Y), new Vector2L(x, b.Y), b];

        foreach (long y in OutsideSpanChannelCandidates(a.Y, b.Y))
            yield return [a, new Vector2L(a.X, y), new Vector2L(b.X, y), b];
    }

    /// <summary>Same grid, outside the endpoint span: the lines nearest the span outward on each side.</summary>
    private static IEnumerable<long> OutsideSpanChannelCandidates(long p, long q)
    {
        long lo = LayoutGrid.SnapCoord(Math.Min(p, q));
        long hi = LayoutGrid.SnapCoord(Math.Max(p, q));
        for (int k = 1; k <= MaxDetourChannels; k++)
        {
            // Detours alternate above and below the snapped span, one grid pitch further each
            // step, up to MaxDetourChannels per side. For example, with hi 50,800 the first two
            // are 63,500 and 76,200.
            yield return hi + k * GridPitchIu;
            yield return lo - k * GridPitchIu;
        }
    }

    private static IEnumerable<long> ChannelCandidates(long p, long q)
    {
        long lo = Math.Min(p, q);
        long hi = Math.Max(p, q);
        long mid = LayoutGrid.SnapCoord((lo + hi) / 2);

        // Interior grid lines only: edge lines (lo / hi themselves) would share an entire column or row
        // with the anchors.
        var lines = new List<long>();
        // The lines start at the first grid line above lo, so neither endpoint coordinate is
        // itself a channel. A span of one pitch or less yields no interior line.
        for (long line = LayoutGrid.SnapCoordUp(lo + 1); line < hi; line += GridPitchIu)
            lines.Add(line);

        // Closest to midpoint first, then the lower coordinate.
        return lines.OrderBy(c => Math.Abs(c - mid)).ThenBy(c => c);
    }

    private static long RouteLength(Vector2L[] route)
    {
        long sum = 0;
        for (int i = 0; i < route.Length - 1; i++)
            sum += Math.Abs(route[i].X - route[i + 1].X) + Math.Abs(route[i].Y - route[i + 1].Y);
        return sum;
    }

    /// <summary>Which existing wire endpoints (or pin position) are candidate routing anchors near this pin. Adding endpoints lets the cluster pass extend existing component stubs instead of routing fresh wires from a single bench point.</summary>
    private static List<Vector2L> AnchorPoints(
        SchematicLayoutPlan plan, Vector2L pin, string net, bool includeStubInterior = false)
    {
        var anchors = new List<Vector2L> { pin };
        // Deterministic anchor order. Several signal paths bend from this list; raw wire-record order
        // would turn equal-length alternatives into batch-history choices instead of geometry choices.
        anchors.AddRange(plan.Wires
            .Where(w => w.Start == pin || w.End == pin)
            .Select(w => w.Start == pin ? w.End : w.Start)
            .Where(p => p != pin)
            .Distinct()
            .OrderBy(static p => p.X)
            .ThenBy(static p => p.Y));

        // Ends of the same-net runs reachable from these anchors.
        foreach (var end in SameNetRunEndpoints(plan, anchors, net).Where(p => !anchors.Contains(p)))
            anchors.Add(end);

        if (includeStubInterior)
            anchors.AddRange(StubInteriorAnchors(plan, pin).Where(p => !anchors.Contains(p)));
        return anchors;
    }

    /// <summary>
    /// Grid points strictly inside each axis-aligned wire incident to <paramref name="pin"/>, stepping out from
    /// the pin, at most <see cref="MaxStubInteriorAnchors"/> per wire.
    /// </summary>
    private static List<Vector2L> StubInteriorAnchors(SchematicLayoutPlan plan, Vector2L pin)
    {
        List<Vector2L> interior = [];
        foreach (PlannedWire wire in plan.Wires.Where(w => w.Start == pin || w.End == pin)
                                              .OrderBy(static w => Math.Min(w.Start.X, w.End.X))
                                              .ThenBy(static w => Math.Min(w.Start.Y, w.End.Y)))
        {
            Vector2L far = wire.Start == pin ? wire.End : wire.Start;
            // Only straight stubs are stepped; a wire that bends in both axes is skipped.
            if (far.X != pin.X && far.Y != pin.Y) continue; // diagonal route wire — not a pin stub

            long dx = Math.Sign(far.X - pin.X) * GridPitchIu;
            long dy = Math.Sign(far.Y - pin.Y) * GridPitchIu;
            for (int i = 1; i <= MaxStubInteriorAnchors; i++)
            {
                Vector2L p = new(pin.X + i * dx, pin.Y + i * dy);
                // The loop stops once the point reaches or passes the far end on both axes, so
                // only points strictly inside the stub are added.
                if (Math.Abs(p.X - pin.X) >= Math.Abs(far.X - pin.X) && Math.Abs(p.Y - pin.Y) >= Math.Abs(far.Y - pin.Y)) break;
                interior.Add(p);
            }
        }
        return interior;
    }

    /// <summary>
    /// Other-end vertices of all same-net wires connected, directly or via a shared endpoint, to any of
    /// the provided seed points.
    /// </summary>
    private static List<Vector2L> SameNetRunEndpoints(SchematicLayoutPlan plan, IReadOnlyList<Vector2L> seeds, string net)
    {
        var netWires = plan.Wires.Where(w => string.Equals(w.Net, net, StringComparison.Ordinal)).ToList();
        var visited = new HashSet<Vector2L>(seeds);
        var queue = new Queue<Vector2L>(seeds);
        var ends = new List<Vector2L>();
        // The search stops after MaxRunAnchors run endpoints even when the queue is not empty,
        // which bounds the anchor count on long nets.
        while (queue.Count > 0 && ends.Count < MaxRunAnchors)
        {
            var at = queue.Dequeue();
            foreach (var w in netWires.Where(w => w.Start == at || w.End == at)
                                      .OrderBy(static w => Math.Min(w.Start.X, w.End.X))
                                      .ThenBy(static w => Math.Min(w.Start.Y, w.End.Y)))
            {
                Vector2L other = w.Start == at ? w.End : w.Start;
                if (visited.Add(other))
                {
                    ends.Add(other);
                    queue.Enqueue(other);
                }
            }
        }
        return ends;
    }

    private static bool RouteIsClear(
        SchematicLayoutPlan plan, IPinGeometry geom, string net, Vector2L[] route, bool reservePowerSlideLanes = false, bool ownLabelsMove = false)
    {
        if (BendVertexSharesForeignWireEndpoint(plan, net, route)) return false;

        for (int s = 0; s < route.Length - 1; s++)
        {
            Vector2L p = route[s];
            Vector2L q = route[s + 1];
            if (p == q) continue;
            if (reservePowerSlideLanes
                && plan.PowerSymbols.Any(ps => SegmentEntersPowerSlideLane(ps, p, q)))
                return false;
            if (ConnectorAnchoredLayoutPlanner.StubCrossesAnyForeignPin(plan, p, q, geom, net)) return false;
            if (ConnectorAnchoredLayoutPlanner.StubCrossesAnyBody(plan, p, q, geom)) return false;
            // Collinear overlap is tested for any net, so a route never runs along an existing
            // wire.
            if (plan.Wires.Any(w => CollinearOverlap(w, p, q))) return false;
            if (plan.Wires.Any(w => ConnectorAnchoredLayoutPlanner.IsOnSegmentInterior(w.Start, p, q, InteriorToleranceIu)
                                  || ConnectorAnchoredLayoutPlanner.IsOnSegmentInterior(w.End,   p, q, InteriorToleranceIu))) return false;
            // Label text blocks the route unless ownLabelsMove lets this net's own labels give way;
            // a foreign label's anchor point always blocks it.
            if (plan.Labels.Any(l =>
                (!ownLabelsMove || !l.Net.Equals(net, StringComparison.Ordinal))
                && SegmentCrossesLabelText(l, p, q)
                || !l.Net.Equals(net, StringComparison.Ordinal) && PointTouchesSegment(l.Position, p, q))) return false;
            if (plan.Symbols.Any(symbol => SegmentCrossesForeignFieldText(symbol, net, p, q))) return false;
            if (plan.PowerSymbols.Any(ps => PointTouchesSegment(ps.At, p, q))) return false;
            if (plan.NoConnects.Any(nc => PointTouchesSegment(nc.Position, p, q))) return false;
            if (plan.Junctions.Any(j => ConnectorAnchoredLayoutPlanner.IsOnSegmentInterior(j.Position, p, q, InteriorToleranceIu))) return false;
        }
        return true;
    }

    private static bool BendVertexSharesForeignWireEndpoint(SchematicLayoutPlan plan, string net, Vector2L[] route)
    {
        for (int i = 1; i < route.Length - 1; i++)
        {
            Vector2L bendVertex = route[i];
            // Degenerate vertices equal to a neighbour are not real bends and are skipped.
            if (bendVertex == route[i - 1] || bendVertex == route[i + 1]) continue;
            foreach (PlannedWire wire in plan.Wires)
            {
                if (string.Equals(wire.Net, net, StringComparison.Ordinal)) continue;
                // A bend within InteriorToleranceIu of another net's wire end would read as a
                // connection to that net.
                if (wire.Start.SquaredDistanceTo(bendVertex) <= InteriorToleranceIu * InteriorToleranceIu
                    || wire.End.SquaredDistanceTo(bendVertex) <= InteriorToleranceIu * InteriorToleranceIu)
                    return true;
            }
        }
        return false;
    }

    /// <summary>True iff the segment touches a grid point of the lane reserved beyond a power symbol along its host direction.</summary>
    private static bool SegmentEntersPowerSlideLane(PlannedPowerSymbol power, Vector2L p, Vector2L q)
    {
        // Checks grid points from one to six pitches beyond the symbol (19,050 × 4 = 76,200 IU
        // with a 12,700 IU pitch) along HostToSymbolDir.
        for (long i = GridPitchIu; i <= PowerSlideReserveIu; i += GridPitchIu)
        {
            var lanePoint = new Vector2L(
                power.At.X + power.HostToSymbolDir.X * i,
                power.At.Y + power.HostToSymbolDir.Y * i);
            if (PointTouchesSegment(lanePoint, p, q)) return true;
        }

        return false;
    }

    private static bool RouteRespectsBodyClearance(SchematicLayoutPlan plan, IPinGeometry geom, Vector2L[] route)
    {
        const long tolSq = BodyClearancePinToleranceIu * BodyClearancePinToleranceIu;

        foreach (PlacedSymbol placed in plan.Symbols)
        {
            Box2L body = geom.SymbolBox(placed.Part, placed.Position, placed.Orientation, placed.Mirror)
                .Inflate(GridPitchIu);
            var pins = placed.Part.PinNets.Keys.OrderBy(static k => k, StringComparer.Ordinal)
                .Select(k => geom.PinPosition(placed.Part, k, placed.Position, placed.Orientation, placed.Mirror)).ToList();
            // Pin tolerance is a quarter of 25,400 IU, 6,350 IU, tested by squared distance.
            bool leadsHost = pins.Any(pin => pin.SquaredDistanceTo(route[0]) <= tolSq);
            bool leadsOff = pins.Any(pin => pin.SquaredDistanceTo(route[^1]) <= tolSq);

            for (int i = 0; i < route.Length - 1; i++)
            {
                if (route[i] == route[i + 1]) continue;
                // A segment that leaves from or arrives at this symbol's own pin may pass its clearance band.
                if (leadsHost && i == 0) continue;
                if (leadsOff && i == route.Length - 2) continue;
                if (ConnectorAnchoredLayoutPlanner.SegmentCrossesBoxInterior(route[i], route[i + 1], body)) return false;
            }
        }
        return true;
    }

    private static bool SegmentCrossesForeignFieldText(PlacedSymbol symbol, string net, Vector2L p, Vector2L q)
    {
        // A symbol with a pin on this net lets the net's wires cross its field text; only foreign symbols'
        // reference/value text blocks the route.
        if (symbol.Part.PinNets.Values.Any(pinNet => pinNet.Equals(net, StringComparison.Ordinal))) return false;
        return ExplicitFieldTextBoxes(symbol).Exists(box =>
            ConnectorAnchoredLayoutPlanner.SegmentCrossesBoxInterior(p, q, box));
    }

    internal static List<Box2L> ExplicitFieldTextBoxes(PlacedSymbol symbol)
    {
        // A symbol with default text placement has no explicit field boxes and never blocks on
        // field text.
        if (symbol.Text == default)
            return [];
        (Vector2L Offset, string Text)[] fields =
        [
            (symbol.Text.ReferenceOffset, symbol.Part.RefDes),
            .. symbol.HideValue ? [] : new[] { (symbol.Text.ValueOffset, symbol.Part.Value) }
        ];
        return fields
            .Where(field => !string.IsNullOrEmpty(field.Text))
            .Select(field =>
            {
                Vector2L at = symbol.Position + field.Offset;
                long width = SchematicItemOperations.MeasureStrokeTextWidth(field.Text, 12_700L);
                // The box spans the measured width on both sides of the field anchor and is one
                // grid pitch tall, starting 6,350 IU above the anchor.
                return new Box2L(
                    new Vector2L(at.X - width, at.Y - BodyClearancePinToleranceIu),
                    new Vector2L(width * 2, GridPitchIu));
            })
            .ToList();
    }

    private static bool SegmentCrossesLabelText(PlannedLabel label, Vector2L p, Vector2L q)
    {
        var (x1, x2, y1, y2) = ConnectorAnchoredLayoutPlanner.LabelTextBox(label.Position, label.Net, label.JustifyH);
        // Only interior crossings count — a route that merely grazes the text bounds is not penalised.
        var box = new Box2L(new Vector2L(x1, y1), new Vector2L(x2 - x1, y2 - y1));
        return ConnectorAnchoredLayoutPlanner.SegmentCrossesBoxInterior(p, q, box);
    }

    private static bool PointTouchesSegment(Vector2L point, Vector2L a, Vector2L b) =>
        point.SquaredDistanceTo(a) <= InteriorToleranceIu * InteriorToleranceIu ||
        point.SquaredDistanceTo(b) <= InteriorToleranceIu * InteriorToleranceIu ||
        ConnectorAnchoredLayoutPlanner.IsOnSegmentInterior(point, a, b, InteriorToleranceIu);

    private static bool CollinearOverlap(PlannedWire w, Vector2L p, Vector2L q)
    {
        bool wH = w.Start.Y == w.End.Y, pH = p.Y == q.Y;
        if (wH && pH && w.Start.Y == p.Y &&
            Math.Min(w.Start.X, w.End.X) < Math.Max(p.X, q.X) &&
            Math.Max(w.Start.X, w.End.X) > Math.Min(p.X, q.X)) return true;
        bool wV = w.Start.X == w.End.X, pV = p.X == q.X;
        if (wV && pV && w.Start.X == p.X &&
            Math.Min(w.Start.Y, w.End.Y) < Math.Max(p.Y, q.Y) &&
            Math.Max(w.Start.Y, w.End.Y) > Math.Min(p.Y, q.Y)) return true;
        return false;
    }

    private static List<Vector2L> RouteCrossings(SchematicLayoutPlan plan, Vector2L[] route)
    {
        var crossings = new List<Vector2L>();
        for (int i = 0; i < route.Length - 1; i++)
        {
            Vector2L a = route[i], b = route[i + 1];
            if (a == b) continue;
            foreach (var w in plan.Wires)
            {
                if (CrossingGeometry.TryGetProperCrossing(a, b, w.Start, w.End, out var at)) crossings.Add(at);
            }
        }

        return crossings;
    }

    private static WireUnionFind BuildWireUnionFind(SchematicLayoutPlan plan)
    {
        var uf = new WireUnionFind();
        foreach (PlannedWire wire in plan.Wires) uf.Union(wire.Start, wire.End);
        foreach (Vector2L junctionAt in plan.Junctions.Select(static j => j.Position))
        {
            foreach (PlannedWire touching in plan.Wires.Where(w => TouchesSegmentAnywhere(junctionAt, w.Start, w.End)))
                uf.Union(junctionAt, touching.Start);
        }
        return uf;
    }

    /// <summary>Crossing allowance for budgeted feed routes: per block region, sheet-wide and per route.</summary>
    private sealed class CrossingBudget
    {
        // Block regions and their remaining crossing allowance.
        private readonly List<(Box2L Region, int Remaining)> _regions;
        // Sheet-wide allowance: one crossing per placed symbol, at least MinSheetCrossings, less the crossings
        // already on the sheet.
        private readonly int _sheetRemaining;
        public static readonly CrossingBudget Zero = new([], 0, 0);

        // Most crossings a single route may add.
        private readonly int _routeCap;

        private CrossingBudget(List<(Box2L, int)> regions, int sheetRemaining, int routeCap)
        {
            _regions = regions;
            _sheetRemaining = sheetRemaining;
            _routeCap = routeCap;
        }

        /// <summary>
        /// Each block region may take one crossing per ten member pins, less the crossings already inside it.
        /// </summary>
        public static CrossingBudget ForPlan(SchematicLayoutPlan plan, IPinGeometry geom)
        {
            var regions = new List<(Box2L Region, int Remaining)>();
            foreach (var block in plan.Symbols.Where(static s => !string.IsNullOrEmpty(s.Part.BlockInstance))
                .GroupBy(static s => s.Part.BlockInstance!, StringComparer.Ordinal)
                .OrderBy(static g => g.Key, StringComparer.Ordinal))
            {
                Box2L? union = null;
                int stubs = 0;
                foreach (var s in block.OrderBy(static s => s.Part.RefDes, StringComparer.Ordinal))
                {
                    var box = geom.SymbolBox(s.Part, s.Position, s.Orientation, s.Mirror);
                    union = union is { } u ? Union(u, box) : box;
                    stubs += s.Part.PinNets.Count;
                }
                // The region's allowance is one crossing per ten pins, with integer division: 25
                // pins give 2, and 9 pins give 0.
                if (union is { } region) regions.Add((region, Math.Max(0, stubs / 10)));
            }

            var junctions = new HashSet<Vector2L>(plan.Junctions.Select(static j => j.Position));
            var blockCrossings = new int[regions.Count];
            int existing = 0;
            for (int i = 0; i < plan.Wires.Count; i++)
            for (int j = i + 1; j < plan.Wires.Count; j++)
                if (CrossingGeometry.TryGetProperCrossing(
                    plan.Wires[i].Start, plan.Wires[i].End, plan.Wires[j].Start, plan.Wires[j].End, out var at)
                    && !junctions.Contains(at))
                {
                    existing++;
                    for (int r = 0; r < regions.Count; r++)
                        if (regions[r].Region.Contains(at)) blockCrossings[r]++;
                }

            var budgeted = new List<(Box2L, int)>(regions.Count);
            for (int r = 0; r < regions.Count; r++)
                budgeted.Add((regions[r].Region, Math.Max(0, regions[r].Remaining - blockCrossings[r])));

            // The sheet allowance is the larger of MinSheetCrossings and the symbol count, less
            // the existing crossings, never below zero.
            int sheetFloor = Math.Max(MinSheetCrossings, plan.Symbols.Count);
            return new CrossingBudget(budgeted, Math.Max(0, sheetFloor - existing), MaxBudgetedRouteCrossings);
        }

        public bool Admits(List<Vector2L> crossings)
        {
            // A route with no crossings is admitted even by a zero budget.
            if (crossings.Count == 0) return true;
            if (crossings.Count > _routeCap || crossings.Count > _sheetRemaining) return false;
            foreach ((Box2L region, int remaining) in _regions)
                if (crossings.Count(at => region.Contains(at)) > remaining) return false;
            return true;
        }

        private static Box2L Union(Box2L a, Box2L b)
        {
            long x = Math.Min(a.Position.X, b.Position.X), y = Math.Min(a.Position.Y, b.Position.Y);
            // Union returns the bounding box of both boxes.
            long r = Math.Max(a.Right, b.Right), bt = Math.Max(a.Bottom, b.Bottom);
            return new Box2L(new Vector2L(x, y), new Vector2L(r - x, bt - y));
        }
    }

    private sealed class WireUnionFind
    {
        private readonly Dictionary<Vector2L, Vector2L> _parent = new();

        public void Union(Vector2L a, Vector2L b)
        {
            var ra = Find(a);
            var rb = Find(b);
            // A root is only re-pointed when the two roots differ, so no self-cycle forms other
            // than the identity entry that marks a root.
            if (ra != rb) _parent[ra] = rb;
        }

        public Vector2L Find(Vector2L x)
        {
            if (!_parent.ContainsKey(x)) { _parent[x] = x; return x; }
            // Path-halving step: each visited node is pointed at its grandparent, so later finds
            // on the same chain get shorter. A parent that has no entry of its own is kept as is.
            while (_parent[x] != x) { _parent[x] = _parent.GetValueOrDefault(_parent[x], _parent[x]); x = _parent[x]; }
            return x;
        }

        public Vector2L RootForPin(Vector2L pinPos, SchematicLayoutPlan plan)
        {
            // A pin position that is already a wire endpoint or junction resolves directly.
            // Otherwise the pin joins the tree of the first wire it touches within the wire-touch
            // tolerance, or else forms a singleton root of its own.
            if (_parent.ContainsKey(pinPos)) return Find(pinPos);
            var touching = plan.Wires.FirstOrDefault(w => LocalClusterWirer.TouchesSegmentAnywhere(pinPos, w.Start, w.End));
            return touching is null ? Find(pinPos) : Find(touching.Start);
        }
    }

    private static bool TouchesSegmentAnywhere(Vector2L point, Vector2L a, Vector2L b)
        => point.SquaredDistanceTo(a) <= WireTouchToleranceIu * WireTouchToleranceIu
        || point.SquaredDistanceTo(b) <= WireTouchToleranceIu * WireTouchToleranceIu
        || ConnectorAnchoredLayoutPlanner.IsOnSegmentInterior(point, a, b, WireTouchToleranceIu);
}
