/*
 * Finds which feed nets between anchor connectors and other parts could be joined by a short,
 * fairly direct new wire, and what that wire would charge. Measure splits the work by sheet
 * occurrence. MeasureSheet groups resolved pins by net, split into anchor and rest sides, and
 * builds one SheetObstacles per sheet. Before routing each net it takes a net-specific
 * NetObstacles from it. Route calls Restrict on that NetObstacles before any StepAllowed or
 * IsCrossingPoint query, then runs Dijkstra over position-and-heading states. A net's best route
 * is dropped again when its channel group is not wholly routable.
 */
using System.Collections.Immutable;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// For every feed net between an anchor connector and another part, the cheapest wire
/// the router's own cost could lay between their pins over foreign wires, symbol bodies,
/// pin tips and texts.
/// </summary>
internal static class LabelledWireableFeedMeasure
{
    /// <summary>
    /// Crossings charged on top of a route's own crossings when its charge is computed.
    /// </summary>
    internal const int LookupSurchargeCrossings = 4;

    /// <summary>
    /// Every feed net's cheapest wire between an anchor connector's pin and another
    /// part's pin on the same sheet, measured under <paramref name="weights"/> against
    /// the sheet's symbol bodies, pin tips, texts and foreign wires.
    /// <para>
    /// Nets already joined by a wire, wires that are too long, too roundabout or too
    /// bent, and channel groups that are not wireable as a whole are left out.
    /// </para>
    /// </summary>
    internal static ImmutableArray<LabelledWireableFeed> Measure(
        BoardDesignPostprocessSnapshot design,
        IReadOnlyList<SchematicReadabilitySheetInput> occurrences,
        SchematicReadabilityScene scene,
        long grid,
        HumanLikeSchematicPlanWeights weights)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(occurrences);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(weights);
        // Grid must be positive and even so that the half-grid step Route uses is a whole number;
        // grid 100 gives a step of 50.
        if (grid <= 0 || grid % 2 != 0) throw new ArgumentOutOfRangeException(nameof(grid), "The feed router steps half a grid.");
        var builder = ImmutableArray.CreateBuilder<LabelledWireableFeed>();
        foreach (var occurrence in occurrences)
        {
            // Only texts whose sheet path matches this occurrence, compared ordinally, become
            // obstacles for its routes.
            var texts = scene.Texts.Where(text => text.Key.SheetPath.Equals(occurrence.SheetPath, StringComparison.Ordinal)).ToArray();
            builder.AddRange(MeasureSheet(design, occurrence.Schematic, texts, grid, weights));
        }
        return builder.ToImmutable();
    }

    private static IEnumerable<LabelledWireableFeed> MeasureSheet(
        BoardDesignPostprocessSnapshot design,
        Schematic sheet,
        SchematicReadabilityText[] texts,
        long grid,
        HumanLikeSchematicPlanWeights weights)
    {
        // Empty references, and references shared by more than one symbol on the sheet, are
        // dropped, so their parts take no part in feed pairs or in naming wire runs below.
        var symbols = sheet.Symbols.Where(s => !string.IsNullOrEmpty(s.Reference)).GroupBy(s => s.Reference, StringComparer.Ordinal)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single(), StringComparer.Ordinal);
        var geometry = SchematicGeometry.Build(sheet);
        // Net name to the pins, tagged "RefDes.PinKey", of anchor connectors and of all other
        // parts respectively.
        var anchorBlocks = new Dictionary<string, List<(string Reference, QualityPin Pin)>>(StringComparer.Ordinal);
        var restBlocks = new Dictionary<string, List<(string Reference, QualityPin Pin)>>(StringComparer.Ordinal);
        foreach (var part in design.Parts.Where(p => symbols.ContainsKey(p.RefDes)))
        {
            var pins = geometry.Pins(symbols[part.RefDes]);
            var target = part.IsAnchorConnector ? anchorBlocks : restBlocks;
            // Pin keys are visited in ordinal order, which fixes the order pairs are tried and so
            // which of two equal-charge routes wins.
            foreach (var pinNet in part.PinNets.Select(p => (PinKey: p.Key, Net: p.Value)).OrderBy(p => p.PinKey, StringComparer.Ordinal))
            {
                // Power, ground, no-connect and blank nets are skipped, as are pins the geometry
                // cannot resolve.
                if (!IsFeedNet(pinNet.Net) || ChannelPresentationConsistency.ResolvePin(pins, pinNet.PinKey) is not { } pin) continue;
                if (!target.TryGetValue(pinNet.Net, out var list)) target[pinNet.Net] = list = [];
                list.Add((part.RefDes + "." + pinNet.PinKey, pin));
            }
        }

        // Existing wiring, split at junctions, used below to tell whether a net is already joined.
        var graph = WirePathGraph.Build(WirePathGraph.SplitAtJunctions(sheet));
        var obstacle = new List<(Vector2L Point, string Net)>();
        // Every resolved pin of every matched part, whatever its net, is used to name the wire run
        // it lies on.
        foreach (var part in design.Parts.Where(p => symbols.ContainsKey(p.RefDes)))
        {
            var pins = geometry.Pins(symbols[part.RefDes]);
            obstacle.AddRange(part.PinNets
                .Select(pinNet => (Pin: ChannelPresentationConsistency.ResolvePin(pins, pinNet.Key), Net: pinNet.Value))
                .Where(x => x.Pin is not null)
                .Select(x => (x.Pin!.Value.World, x.Net)));
        }
        // Pins of symbols whose reference starts with '#' name their wire runs by the symbol's
        // Value.
        obstacle.AddRange(from symbol in symbols.Values
                          where symbol.Reference.StartsWith('#')
                          from pin in geometry.Pins(symbol)
                          select (pin.World, symbol.Value));
        var sheetObstacles = new SheetObstacles(sheet, geometry, obstacle, texts);
        var chargeable = new Dictionary<string, LabelledWireableFeed>(StringComparer.Ordinal);
        // Only nets with pins on both sides are measured, in ordinal order.
        foreach (var net in anchorBlocks.Keys.Where(restBlocks.ContainsKey).Order(StringComparer.Ordinal))
        {
            var blocks = anchorBlocks[net];
            var targets = restBlocks[net];
            // If any anchor pin already reaches any rest pin through existing wires, the net needs
            // no new wire and is skipped.
            if (blocks.Any(h => targets.Any(b => graph.FindPath(h.Pin.World, b.Pin.World) is not null))) continue;
            // One NetObstacles serves every pair of this net; each Route call restricts it afresh
            // to its own lattice.
            var obstacles = sheetObstacles.For(net);
            LabelledWireableFeed? best = null;
            foreach (var (fromRef, from) in blocks)
                foreach (var (toRef, to) in targets)
                {
                    // Manhattan distance between the pins, the shortest any lattice route could
                    // be.
                    var span = Math.Abs(from.World.X - to.World.X) + Math.Abs(from.World.Y - to.World.Y);
                    // Pairs at or beyond this span are not routed at all.
                    if (span >= 939800) continue;
                    if (Route(obstacles, from, to, grid, weights) is not { } route) continue;
                    // Detour limit: with a span of 500000, a route of 754000 passes and one of
                    // 754001 is rejected.
                    if (route.LengthIu - span > 254000) continue;
                    // A route may bend at most two more times than the fewest corners the pins'
                    // positions and outward directions require.
                    if (route.Bends > NetCornerBudgetRule.MinCorners(from.World, from.OutwardDir, to.World, to.OutwardDir) + 2) continue;
                    // Length is charged in whole grids rounded up; with grid 100, a 250-long route
                    // with 1 bend and 0 crossings charges WireLength*3 + Bends*1 + Crossings*4.
                    var feed = new LabelledWireableFeed(
                        net,
                        fromRef,
                        toRef,
                        route.LengthIu,
                        route.Bends,
                        route.Crossings,
                        weights.WireLength * DivideRoundUp(route.LengthIu, grid)
                        + (long)weights.Bends * route.Bends
                        + (long)weights.Crossings * (route.Crossings + LookupSurchargeCrossings));
                    // Only a strictly lower charge replaces the best, so on a tie the earliest
                    // pair in pin order stays.
                    if (best is null || feed.Charge < best.Charge) best = feed;
                }
            if (best is not null) chargeable[net] = best;
        }

        // If any feed net of a channel group got no route, all of that group's nets are removed; a
        // group with no feed nets is empty and removes nothing.
        foreach (var net in ChannelGroupFeedNets(design, anchorBlocks.Keys).Where(group => !group.All(chargeable.ContainsKey)).SelectMany(group => group))
            chargeable.Remove(net);
        return chargeable.Values.OrderBy(f => f.Net, StringComparer.Ordinal);
    }

    /// <summary>
    /// The feed nets of each reading channel group, each once, derived afresh from the
    /// region plan of the canonical design.
    /// </summary>
    private static IEnumerable<IReadOnlyList<string>> ChannelGroupFeedNets(
        BoardDesignPostprocessSnapshot design,
        IEnumerable<string> headerNets)
    {
        var canonical = design.CreateCanonicalDesign();
        var plan = RegionReadingPlanBuilder.Build(canonical);
        var feeds = headerNets.ToHashSet(StringComparer.Ordinal);
        var byRegion = plan.ToDictionary(p => p.RegionId, StringComparer.Ordinal);
        // Boundary nets of the group's regions that are also anchor feed nets, merged and
        // de-duplicated across those regions.
        foreach (var group in RegionReadingPlanBuilder.ChannelGroups(plan, canonical))
            yield return [.. group.RegionIds.SelectMany(
                id => byRegion[id].BoundaryNets.Where(feeds.Contains)).Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// A feed net is any non-blank net that is not a positive rail, ground or no-connect.
    /// </summary>
    private static bool IsFeedNet(string net)
        => !string.IsNullOrWhiteSpace(net) && !LayoutNets.IsPositiveRail(net) && !LayoutNets.IsGround(net) && !LayoutNets.IsNoConnect(net);

    /// <summary>Dijkstra over position and heading on a half-grid lattice around the two pins.</summary>
    private static RouteResult? Route(
        NetObstacles obstacles,
        QualityPin from,
        QualityPin to,
        long grid,
        HumanLikeSchematicPlanWeights weights)
    {
        // The lattice step is half a grid; both pins must lie on it and differ, or no route is
        // returned.
        var step = grid / 2;
        if (!OnLattice(from.World, step) || !OnLattice(to.World, step) || from.World == to.World) return null;

        // The search area is the pins' bounding box grown on each side by 127000 plus one step,
        // leaving room to swing around obstacles near the pins.
        var margin = 127000 + step;
        var left = Math.Min(from.World.X, to.World.X) - margin;
        var top = Math.Min(from.World.Y, to.World.Y) - margin;
        // Counts include both edges, and checked conversion throws past int; pins 1000 apart in X
        // with step 50 give (1000 + 2*127050)/50 + 1 = 5103 columns.
        var columns = checked((int)((Math.Max(from.World.X, to.World.X) + margin - left) / step + 1));
        var rows = checked((int)((Math.Max(from.World.Y, to.World.Y) + margin - top) / step + 1));
        var lattice = new Lattice(left, top, step, columns, rows);
        // Restrict must run before any StepAllowed or IsCrossingPoint call; it narrows bodies,
        // tips and texts to this lattice.
        obstacles.Restrict(lattice.Bounds);

        var fromDirection = DirectionIndex(from.OutwardDir);
        // The route leaves along the start pin's outward direction and must arrive heading against
        // the target pin's outward direction, that is, into the pin.
        var toDirection = DirectionIndex(-to.OutwardDir);
        // Diagonal or zero pin directions have no index, so such pins are not routed.
        if (fromDirection < 0 || toDirection < 0) return null;

        // One state per lattice point and heading; the four arrays are indexed by state and
        // updated together whenever a state's cost improves.
        var states = columns * rows * Directions.Length;
        var cost = new long[states];
        var length = new long[states];
        var bends = new int[states];
        var crossings = new int[states];
        Array.Fill(cost, long.MaxValue);
        var queue = new PriorityQueue<int, long>();
        var start = lattice.State(from.World, fromDirection);
        cost[start] = 0;
        queue.Enqueue(start, 0);

        while (queue.TryDequeue(out var state, out var priority))
        {
            // Stale queue entries, superseded by a cheaper cost for the same state, are skipped.
            if (priority != cost[state]) continue;
            var (at, direction) = lattice.Decode(state);
            // The target is terminal: an arrival with the wrong heading is discarded, not
            // expanded, and the first arrival with the right heading to be dequeued is the
            // cheapest route.
            if (at == to.World)
            {
                if (direction != toDirection) continue;
                return new RouteResult(length[state], bends[state], crossings[state]);
            }
            // On a point inside a perpendicular foreign wire the route must carry straight on, so
            // it crosses there rather than turning; the start pin is exempt.
            var launch = at != from.World && obstacles.IsCrossingPoint(at, Directions[direction]);
            for (var d = 0; d < Directions.Length; d++)
            {
                if (launch && d != direction) continue;
                // U-turns are never taken.
                if (Directions[d] == -Directions[direction]) continue;
                var next = at + Directions[d] * step;
                // Steps leaving the lattice or refused by this net's obstacles are not taken.
                if (!lattice.Contains(next) || !obstacles.StepAllowed(at, next, from.World, to.World)) continue;
                var bend = d != direction;
                // Crossing is judged at the point stepped onto, and arriving at the target never
                // counts as one.
                var cross = next != to.World && obstacles.IsCrossingPoint(next, Directions[d]);
                // Bend and crossing penalties scale with a full grid, while length is charged per
                // half-grid step, so with both weights at 1 one bend costs as much as two steps.
                var candidate = priority
                    + weights.WireLength * step
                    + (bend ? weights.Bends * grid : 0)
                    + (cross ? weights.Crossings * grid : 0);
                var nextState = lattice.State(next, d);
                if (candidate >= cost[nextState]) continue;
                cost[nextState] = candidate;
                length[nextState] = length[state] + step;
                bends[nextState] = bends[state] + (bend ? 1 : 0);
                crossings[nextState] = crossings[state] + (cross ? 1 : 0);
                queue.Enqueue(nextState, candidate);
            }
        }
        return null;
    }

    /// <summary>
    /// Both coordinates must be exact multiples of the step; negative multiples qualify.
    /// </summary>
    private static bool OnLattice(Vector2L p, long step) => p.X % step == 0 && p.Y % step == 0;

    /// <summary>
    /// Index order +X, -X, +Y, -Y; Lattice.State and Decode rely on exactly four headings.
    /// </summary>
    private static readonly Vector2L[] Directions = [new(1, 0), new(-1, 0), new(0, 1), new(0, -1)];

    /// <summary>
    /// Maps an axis-aligned vector of any length to its unit direction's index, so (0, -5) gives 3;
    /// diagonal and zero vectors give -1.
    /// </summary>
    private static int DirectionIndex(Vector2L direction) => Array.FindIndex(
        Directions, d => d.X == Math.Sign(direction.X) && d.Y == Math.Sign(direction.Y) && (direction.X == 0) != (direction.Y == 0));

    /// <summary>
    /// Ceiling division for non-negative values: 250 over 100 gives 3, 200 over 100 gives 2, and 0
    /// gives 0.
    /// </summary>
    private static long DivideRoundUp(long value, long divisor) => value == 0 ? 0 : (value - 1) / divisor + 1;

    private readonly record struct RouteResult(long LengthIu, int Bends, int Crossings);

    /// <summary>
    /// Points from Left to Left+(Columns-1)*Step and from Top to Top+(Rows-1)*Step, edges included.
    /// </summary>
    private readonly record struct Lattice(long Left, long Top, long Step, int Columns, int Rows)
    {
        internal Box2L Bounds => new(new Vector2L(Left, Top), new Vector2L((Columns - 1) * Step, (Rows - 1) * Step));

        internal bool Contains(Vector2L p) => p.X >= Left && p.Y >= Top && p.X <= Left + (Columns - 1) * Step && p.Y <= Top + (Rows - 1) * Step;

        /// <summary>
        /// Row-major cell index times four plus heading; with 10 columns, column 3, row 2 and
        /// heading 1 give (2*10+3)*4+1 = 93, and Decode(93) returns that point with heading 1.
        /// </summary>
        internal int State(Vector2L p, int dir) => (((int)((p.Y - Top) / Step) * Columns + (int)((p.X - Left) / Step)) * 4) + dir;

        internal (Vector2L Point, int Dir) Decode(int state)
        {
            var cell = state / 4;
            return (new Vector2L(Left + (cell % Columns) * Step, Top + (cell / Columns) * Step), state % 4);
        }
    }

    /// <summary>
    /// Obstacle data built once per sheet and shared by every net's NetObstacles: non-empty symbol
    /// bodies, all pin tips, the sheet's texts, wires with the net names of their runs, and
    /// junctions with the nets of the wires through them.
    /// </summary>
    private sealed class SheetObstacles
    {
        private readonly List<Box2L> _symbolBoxes;
        private readonly List<Vector2L> _pinTips;
        private readonly SchematicReadabilityText[] _texts;
        private readonly List<(SchWire Wire, HashSet<string> Nets)> _wires;
        private readonly List<(Vector2L At, HashSet<string> Nets)> _junctions;

        internal SheetObstacles(Schematic sheet, SchematicGeometry geometry, IReadOnlyList<(Vector2L Point, string Net)> pinNets, SchematicReadabilityText[] texts)
        {
            var symbols = sheet.Symbols.ToArray();
            // Bodies with zero size in both axes are dropped.
            _symbolBoxes = symbols.Select(geometry.SymbolBodyBox).Where(b => b.Size.X > 0 || b.Size.Y > 0).ToList();
            // Pin tips come from every symbol on the sheet, including those with shared or empty
            // references.
            _pinTips = symbols.SelectMany(s => geometry.Pins(s)).Select(p => p.World).ToList();
            _texts = texts;
            _wires = NameWireRuns(sheet, pinNets);
            // Junction nets are read from the named wires, so _wires must be set first.
            _junctions = sheet.Junctions.Select(j => (j.Position, NetsAt(j.Position))).ToList();
        }

        internal NetObstacles For(string net) => new(this, net);

        private HashSet<string> NetsAt(Vector2L point)
        {
            var nets = new HashSet<string>();
            foreach (var net in _wires.Where(w => OnSegment(point, w.Wire.Start, w.Wire.End)).SelectMany(w => w.Nets)) nets.Add(net);
            return nets;
        }

        /// <summary>
        /// Union-find joins touching wires into runs, then names each run by the labels and pin
        /// positions lying on any of its wires.
        /// </summary>
        private static List<(SchWire Wire, HashSet<string> Nets)> NameWireRuns(Schematic sheet, IReadOnlyList<(Vector2L Point, string Net)> pinNets)
        {
            var wires = sheet.Wires.ToArray();
            var parent = Enumerable.Range(0, wires.Length).ToArray();
            // Find with path halving.
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            // Every pair of wires is compared, so the cost grows with the square of the wire
            // count.
            for (var i = 0; i < wires.Length; i++)
                for (var j = i + 1; j < wires.Length; j++)
                    if (Touch(wires[i], wires[j])) parent[Find(i)] = Find(j);
            var names = new Dictionary<int, HashSet<string>>();
            // A point lying on several wires adds its net to every run it touches.
            void Add(Vector2L at, string net)
            {
                for (var i = 0; i < wires.Length; i++)
                    if (OnSegment(at, wires[i].Start, wires[i].End))
                    {
                        var root = Find(i);
                        if (!names.TryGetValue(root, out var set)) names[root] = set = new HashSet<string>(StringComparer.Ordinal);
                        set.Add(net);
                    }
            }
            foreach (var l in sheet.Labels) Add(l.Position, l.Name);
            foreach (var l in sheet.GlobalLabels) Add(l.Position, l.Name);
            foreach (var l in sheet.HierarchicalLabels) Add(l.Position, l.Name);
            foreach (var (at, net) in pinNets) Add(at, net);
            // Wires of unnamed runs get an empty set and so count as foreign to every net.
            return wires.Select((w, i) => (w, (HashSet<string>)(names.TryGetValue(Find(i), out var set) ? set : new HashSet<string>())))
                .ToList();
        }

        /// <summary>
        /// Two wires touch when an endpoint of one lies on the other, as at a corner or a T; two
        /// interiors that merely cross are not joined.
        /// </summary>
        private static bool Touch(SchWire a, SchWire b) => OnSegment(a.Start, b.Start, b.End) || OnSegment(a.End, b.Start, b.End)
            || OnSegment(b.Start, a.Start, a.End) || OnSegment(b.End, a.Start, a.End);

        /// <summary>
        /// Only horizontal or vertical segments match, endpoints included; a diagonal wire matches
        /// no point.
        /// </summary>
        internal static bool OnSegment(Vector2L p, Vector2L a, Vector2L b)
            => a.X == b.X && p.X == a.X && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y)
            || a.Y == b.Y && p.Y == a.Y && p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X);

        internal IEnumerable<Box2L> SymbolBoxes => _symbolBoxes;

        internal IEnumerable<Vector2L> PinTips => _pinTips;

        internal IEnumerable<SchematicReadabilityText> Texts => _texts;

        internal IEnumerable<(SchWire Wire, HashSet<string> Nets)> Wires => _wires;

        internal IEnumerable<(Vector2L At, HashSet<string> Nets)> Junctions => _junctions;
    }

    /// <summary>
    /// Obstacles seen by one net's routes; until Restrict runs, the query methods see empty sets.
    /// </summary>
    private sealed class NetObstacles
    {
        private SheetObstacles sheet;
        private string net;
        private Box2L[] _boxes;
        private HashSet<Vector2L> _tips;
        private Box2L[] _texts;
        private SchWire[] _foreignWires;
        private HashSet<Vector2L> _foreignEnds;

        public NetObstacles(SheetObstacles sheet, string net)
        {
            this.sheet = sheet;
            this.net = net;
            _boxes = Array.Empty<Box2L>();
            _tips = new HashSet<Vector2L>();
            _texts = Array.Empty<Box2L>();
            _foreignWires = Array.Empty<SchWire>();
            _foreignEnds = new HashSet<Vector2L>();
        }

        internal void Restrict(Box2L bounds)
        {
            _boxes = sheet.SymbolBoxes.Where(b => b.IntersectsWith(bounds)).ToArray();
            _tips = new HashSet<Vector2L>(sheet.PinTips.Where(bounds.Contains));
            // Labels naming this net do not block its own wire, and title texts never block.
            _texts = sheet.Texts.Where(t => !IsOwnLabel(t) && t.Kind is not (SchematicReadabilityTextKind.Title or SchematicReadabilityTextKind.MainTitle))
                .Select(t => t.InkEnvelope).Where(b => b.IntersectsWith(bounds)).ToArray();
            // Foreign wires are those whose run does not carry this net, taken from the whole
            // sheet rather than only the lattice area.
            _foreignWires = sheet.Wires.Where(w => !w.Nets.Contains(net)).Select(w => w.Wire).ToArray();
            // Ends of foreign wires and junctions of other nets are points a route may not step
            // onto.
            _foreignEnds = new HashSet<Vector2L>(_foreignWires.SelectMany(w => new[] { w.Start, w.End })
                .Concat(sheet.Junctions.Where(j => !j.Nets.Contains(net)).Select(j => j.At)));
        }

        private bool IsOwnLabel(SchematicReadabilityText text) => text.Kind is
            SchematicReadabilityTextKind.NetLabel or SchematicReadabilityTextKind.HierarchicalLabel or SchematicReadabilityTextKind.GlobalLabel
            && text.Value.Equals(net, StringComparison.Ordinal);

        internal bool StepAllowed(Vector2L p, Vector2L q, Vector2L from, Vector2L to)
        {
            // The point stepped onto may not be a pin tip or a foreign end unless it is the
            // target.
            if (q != to && (_tips.Contains(q) || _foreignEnds.Contains(q))) return false;
            // A step may not pass through a symbol body, except when leaving a start pin inside
            // that body or entering a target pin inside it.
            if (_boxes.Any(b => CrossesInterior(p, q, b) && !(p == from && b.Contains(from)) && !(q == to && b.Contains(to)))) return false;
            // Texts block any step whose extent touches their ink envelope, edges and corners
            // included.
            if (_texts.Any(b => Touches(p, q, b))) return false;
            // Running along a foreign wire is refused; crossing one at right angles is allowed and
            // charged by Route.
            return !_foreignWires.Any(w => Collinear(p, q, w));
        }

        /// <summary>
        /// True when the point lies strictly inside a foreign wire running perpendicular to the
        /// travel direction; wire ends do not count.
        /// </summary>
        internal bool IsCrossingPoint(Vector2L at, Vector2L direction)
            => _foreignWires.Any(w => (direction.X != 0 ? w.Start.X == w.End.X : w.Start.Y == w.End.Y)
                && SheetObstacles.OnSegment(at, w.Start, w.End) && at != w.Start && at != w.End);

        /// <summary>
        /// Overlap must have positive length on the same line; segments sharing only one point are
        /// not collinear here.
        /// </summary>
        private static bool Collinear(Vector2L p, Vector2L q, SchWire w)
        {
            if (p.Y == q.Y && w.Start.Y == w.End.Y && w.Start.Y == p.Y)
                return Math.Max(Math.Min(p.X, q.X), Math.Min(w.Start.X, w.End.X)) < Math.Min(Math.Max(p.X, q.X), Math.Max(w.Start.X, w.End.X));
            if (p.X == q.X && w.Start.X == w.End.X && w.Start.X == p.X)
                return Math.Max(Math.Min(p.Y, q.Y), Math.Min(w.Start.Y, w.End.Y)) < Math.Min(Math.Max(p.Y, q.Y), Math.Max(w.Start.Y, w.End.Y));
            return false;
        }

        /// <summary>
        /// True only when the step enters the box's open interior; running along an edge is not
        /// crossing.
        /// </summary>
        private static bool CrossesInterior(Vector2L p, Vector2L q, Box2L box)
        {
            if (Math.Max(p.X, q.X) <= box.Position.X || Math.Min(p.X, q.X) >= box.Right) return false;
            if (Math.Max(p.Y, q.Y) <= box.Position.Y || Math.Min(p.Y, q.Y) >= box.Bottom) return false;
            // For a box from X 0 to 10, a vertical step at X 0 or 10 stays outside, while one at X
            // 5 spanning the box crosses it.
            if (p.X == q.X && (p.X <= box.Position.X || p.X >= box.Right)) return false;
            return p.Y != q.Y || (p.Y > box.Position.Y && p.Y < box.Bottom);
        }

        /// <summary>
        /// Closed overlap test between the step's extent and the box.
        /// </summary>
        private static bool Touches(Vector2L p, Vector2L q, Box2L box)
            => Math.Max(p.X, q.X) >= box.Position.X && Math.Min(p.X, q.X) <= box.Right
            && Math.Max(p.Y, q.Y) >= box.Position.Y && Math.Min(p.Y, q.Y) <= box.Bottom;
    }
}
