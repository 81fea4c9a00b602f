/*
 * Checks a schematic layout plan for geometry and connectivity errors and returns one readable
 * message per problem found. Check gathers every connection point (each symbol pin listed in
 * PinNets, placed through IPinGeometry, plus each power symbol's point) and the set of junction
 * positions, then runs the checks in a fixed order. AssignNets runs a union-find over the wires to
 * give each wire a single net, and the later overlap, over-pin, tee and label checks read that
 * wire-to-net map. Every check only appends to the shared violations list, and nothing throws for
 * a bad layout. Coordinates are integers, and all messages format them through Fmt.
 */
using System.Globalization;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Hard "impossible layout" checks on a <see cref="SchematicLayoutPlan"/>: wires that
/// touch/cross a component body, unjunctioned tees, coincident pins of different nets,
/// collinear segment overlaps, and label/no-connect attachment errors.
///
/// "Unjunctioned tee" means: a wire endpoint lands on the MIDDLE of another wire and
/// carries no junction.
/// </summary>
public static class LayoutPlanIntegrity
{
    /// <summary>
    /// Used as the side length of every power symbol box and as the offset that places it. Fmt
    /// divides by 10000, so one Grid prints as 2.54.
    /// </summary>
    private const long Grid = 25400; // 2.54 mm
    /// <summary>
    /// Half of Grid, used to centre a power symbol box across its connection point.
    /// </summary>
    private const long PowerBodyHalfWidth = 12700;

    /// <summary>Returns human-readable violation messages (empty = clean).</summary>
    public static IReadOnlyList<string> Check(SchematicLayoutPlan plan, IPinGeometry geom)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);

        List<string> violations = [];
        List<ConnPoint> pins = GatherConnectionPoints(plan, geom);
        // The set keeps one entry per position, so duplicate junctions are reported only by
        // CheckDuplicateJunctions.
        HashSet<Vector2L> junctions = [.. plan.Junctions.Select(j => j.Position)];

        CheckWireShape(plan, violations);
        CheckDuplicateJunctions(plan, violations);
        CheckCoincidentPins(pins, violations);
        // Must run before the checks that take wireNet. A wire that is missing from the map prints
        // as "?" in their messages.
        Dictionary<int, string> wireNet = AssignNets(plan, pins, junctions, violations);
        CheckCollinearOverlaps(plan, wireNet, violations);
        CheckWireOverConnectionPoints(plan, pins, wireNet, violations);
        CheckUnjunctionedTees(plan, junctions, wireNet, violations);
        CheckLabelAttachment(plan, wireNet, violations);
        CheckNoConnectTouches(plan, violations);
        CheckBodyCrossings(plan, geom, violations);

        // Messages come out in check order, not sorted by location. An empty list means no check
        // fired.
        return violations;
    }

    // ---------------------------------------------------------------------------
    // Connection points: pin endpoints (keyed by net from PinNets) + power pins
    // ---------------------------------------------------------------------------

    private readonly record struct ConnPoint(Vector2L At, string Net, string Owner);

    /// <summary>
    /// Owner text is "RefDes.pin" for symbol pins and "power:net" for power symbols. Pins are
    /// sorted by name with an ordinal comparer, so message order does not depend on dictionary
    /// enumeration order.
    /// </summary>
    private static List<ConnPoint> GatherConnectionPoints(SchematicLayoutPlan plan, IPinGeometry geom)
    {
        List<ConnPoint> pins = [];
        foreach (PlacedSymbol sym in plan.Symbols)
        {
            foreach (KeyValuePair<string, string> kv in sym.Part.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                var (pinName, net) = kv;
                Vector2L at = geom.PinPosition(sym.Part, pinName, sym.Position, sym.Orientation, sym.Mirror);
                pins.Add(new ConnPoint(at, net, $"{sym.Part.RefDes}.{pinName}"));
            }
        }

        foreach (PlannedPowerSymbol pwr in plan.PowerSymbols)
        {
            pins.Add(new ConnPoint(pwr.At, pwr.Net, "power:" + pwr.Net));
        }

        return pins;
    }

    // ---------------------------------------------------------------------------
    // Wire shape: orthogonal, non-zero
    // ---------------------------------------------------------------------------

    private static void CheckWireShape(SchematicLayoutPlan plan, List<string> violations)
    {
        foreach (PlannedWire w in plan.Wires)
        {
            // The zero-length case is tested first, so a wire with Start equal to End is not also
            // reported as non-orthogonal.
            if (w.Start == w.End)
            {
                violations.Add($"zero-length wire at {Fmt(w.Start)}");
            }
            else if (w.Start.X != w.End.X && w.Start.Y != w.End.Y)
            {
                // A wire is reported here only when both X and Y differ, e.g. (0,0)->(1,1).
                violations.Add($"non-orthogonal wire {Fmt(w.Start)}->{Fmt(w.End)}");
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Junction cleanliness
    // ---------------------------------------------------------------------------

    private static void CheckDuplicateJunctions(SchematicLayoutPlan plan, List<string> violations)
    {
        // Produces one message per repeated position with its count, so three junctions at one
        // point give "(x3)".
        foreach (IGrouping<Vector2L, PlannedJunction> group in plan.Junctions
                     .GroupBy(j => j.Position)
                     .Where(g => g.Count() > 1))
        {
            violations.Add($"duplicate junction at {Fmt(group.Key)} (x{group.Count()})");
        }
    }

    private static void CheckCoincidentPins(List<ConnPoint> pins, List<string> violations)
    {
        foreach (IGrouping<Vector2L, ConnPoint> group in pins.GroupBy(p => p.At))
        {
            // Pins that share a position but carry the same net are allowed. The message lists
            // every owner at that point, not just the ones that disagree.
            if (group.Select(p => p.Net).Distinct(StringComparer.Ordinal).ToList().Count > 1)
            {
                violations.Add($"coincident pins of different nets at {Fmt(group.Key)}: "
                    + string.Join(", ", group.Select(p => p.Owner + "=" + p.Net)));
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Net assignment: union-find over orthogonal wires; seed clusters from pin
    // endpoints, interior contacts (junctioned only) and labels.
    // ---------------------------------------------------------------------------

    private static Dictionary<int, string> AssignNets(
        SchematicLayoutPlan plan,
        List<ConnPoint> pins,
        HashSet<Vector2L> junctions,
        List<string> violations)
    {
        int n = plan.Wires.Count;
        // Each wire index starts as its own root. Find shortens paths by halving, and Union hangs
        // the root of a under the root of b.
        int[] parent = Enumerable.Range(0, n).ToArray();

        int Find(int a)
        {
            while (parent[a] != a)
            {
                parent[a] = parent[parent[a]];
                a = parent[a];
            }

            return a;
        }

        void Union(int a, int b)
        {
            int ra = Find(a), rb = Find(b);
            if (ra != rb)
            {
                parent[ra] = rb;
            }
        }

        // 1) wires sharing an endpoint are one cluster.
        Dictionary<Vector2L, List<int>> endpointWires = new();
        // Collects each wire under both of its endpoints, giving a map from a point to the wires
        // that end there.
        for (int i = 0; i < n; i++)
        {
            AddTo(endpointWires, plan.Wires[i].Start, i);
            AddTo(endpointWires, plan.Wires[i].End, i);
        }

        // Only points shared by two or more wires merge anything. Every wire in the group joins
        // the first one listed.
        foreach (List<int> group in endpointWires.Values.Where(v => v.Count > 1))
        {
            for (int i = 1; i < group.Count; i++)
            {
                Union(group[0], group[i]);
            }
        }

        // 2) a junction dot electrically merges every wire through it.
        foreach (Vector2L at in junctions)
        {
            // The first wire touching the junction, at an end or in its interior, becomes the
            // anchor, and all later ones join it. A junction that touches no wire changes nothing.
            int first = -1;
            for (int i = 0; i < n; i++)
            {
                if (!Touches(plan.Wires[i], at))
                {
                    continue;
                }

                if (first < 0)
                {
                    first = i;
                }
                else
                {
                    Union(first, i);
                }
            }
        }

        // 3) seed each cluster with the nets of connection points it carries.
        Dictionary<int, SortedSet<string>> clusterNets = new();

        // Nets are keyed by the cluster root at the time of the call, so seeding must happen only
        // after every Union. Otherwise a later Union could leave nets stranded under a root that
        // is no longer a root.
        void Seed(int wire, string net)
        {
            int root = Find(wire);
            if (!clusterNets.TryGetValue(root, out SortedSet<string>? set))
            {
                set = new SortedSet<string>(StringComparer.Ordinal);
                clusterNets[root] = set;
            }

            set.Add(net);
        }

        foreach (ConnPoint pin in pins)
        {
            // A pin seeds a wire it only passes through when a junction sits on the pin. Without
            // one, the passing wire stays unconnected, and CheckWireOverConnectionPoints reports
            // it instead.
            bool junctioned = junctions.Contains(pin.At);
            for (int i = 0; i < n; i++)
            {
                PlannedWire w = plan.Wires[i];
                if (w.Start == pin.At || w.End == pin.At
                    || (junctioned && InteriorContains(w, pin.At)))
                {
                    Seed(i, pin.Net);
                }
            }
        }

        // Labels seed any wire they touch, including its interior, without needing a junction.
        foreach (PlannedLabel label in plan.Labels)
        {
            for (int i = 0; i < n; i++)
            {
                if (Touches(plan.Wires[i], label.Position))
                {
                    Seed(i, label.Net);
                }
            }
        }

        Dictionary<int, string> wireNet = new();
        HashSet<int> reportedConflictClusters = [];
        // A cluster with exactly one net gives that net to each of its wires. A cluster with more
        // nets gets one message, listed in ordinal order (e.g. "GND+VCC"), and its wires get no
        // entry. A cluster no net reaches also gets no entry.
        for (int i = 0; i < n; i++)
        {
            int root = Find(i);
            if (!clusterNets.TryGetValue(root, out SortedSet<string>? nets))
            {
                continue; // no net reaches this cluster
            }

            if (nets.Count == 1)
            {
                // The set holds a single element here, so Min is simply that net.
                wireNet[i] = nets.Min!;
            }
            else if (reportedConflictClusters.Add(root))
            {
                violations.Add("net conflict: wires near " + Fmt(plan.Wires[i].Start)
                    + " connect nets " + string.Join("+", nets));
            }
        }

        return wireNet;
    }

    // ---------------------------------------------------------------------------
    // Overlaps & crossings
    // ---------------------------------------------------------------------------

    private static void CheckCollinearOverlaps(
        SchematicLayoutPlan plan, Dictionary<int, string> wireNet, List<string> violations)
    {
        // Each unordered pair of wires is tested once.
        for (int a = 0; a < plan.Wires.Count; a++)
        {
            for (int b = a + 1; b < plan.Wires.Count; b++)
            {
                if (!CollinearOverlap(plan.Wires[a], plan.Wires[b]))
                {
                    continue;
                }

                string na = NetOf(wireNet, a), nb = NetOf(wireNet, b);
                // Two wires that both lack a net compare equal as "?", so they are reported as a
                // same-net duplicate.
                string kind = na.Equals(nb, StringComparison.Ordinal)
                    ? $"same-net ({na}) duplicate segment"
                    : $"DIFFERENT-NET ({na} vs {nb}) overlap";
                violations.Add($"collinear {kind}: {Fmt(plan.Wires[a].Start)}->{Fmt(plan.Wires[a].End)} "
                    + $"with {Fmt(plan.Wires[b].Start)}->{Fmt(plan.Wires[b].End)}");
            }
        }
    }

    /// <summary>
    /// Reports every connection point that lies strictly inside a wire, whatever the nets or
    /// junctions. A wire that ends on the pin is not reported.
    /// </summary>
    private static void CheckWireOverConnectionPoints(
        SchematicLayoutPlan plan, List<ConnPoint> pins, Dictionary<int, string> wireNet, List<string> violations)
    {
        for (int w = 0; w < plan.Wires.Count; w++)
        {
            int wire = w;
            foreach (ConnPoint pin in pins.Where(pin => InteriorContains(plan.Wires[wire], pin.At)))
            {
                violations.Add($"wire interior ({NetOf(wireNet, wire)}) passes over pin {pin.Owner} ({pin.Net}) "
                    + $"at {Fmt(pin.At)}");
            }
        }
    }

    /// <summary>
    /// A wire endpoint sitting mid-segment of another wire is an open "T" unless the
    /// endpoint carries a junction dot.
    /// </summary>
    private static void CheckUnjunctionedTees(
        SchematicLayoutPlan plan, HashSet<Vector2L> junctions, Dictionary<int, string> wireNet, List<string> violations)
    {
        // Endpoints that carry a junction are skipped. Otherwise each other wire whose interior
        // holds the endpoint yields its own message.
        for (int i = 0; i < plan.Wires.Count; i++)
        {
            foreach (Vector2L end in new[] { plan.Wires[i].Start, plan.Wires[i].End })
            {
                if (junctions.Contains(end))
                {
                    continue;
                }

                for (int j = 0; j < plan.Wires.Count; j++)
                {
                    if (j != i && InteriorContains(plan.Wires[j], end))
                    {
                        violations.Add($"wire endpoint ({NetOf(wireNet, i)}) at {Fmt(end)} lands mid-segment of "
                            + $"wire {Fmt(plan.Wires[j].Start)}->{Fmt(plan.Wires[j].End)} "
                            + $"({NetOf(wireNet, j)}) without a junction");
                    }
                }
            }
        }
    }

    private static void CheckLabelAttachment(
        SchematicLayoutPlan plan, Dictionary<int, string> wireNet, List<string> violations)
    {
        foreach (PlannedLabel label in plan.Labels)
        {
            for (int i = 0; i < plan.Wires.Count; i++)
            {
                if (!Touches(plan.Wires[i], label.Position))
                {
                    continue;
                }

                string net = NetOf(wireNet, i);
                // Wires with net "?" are skipped, so clusters already reported as a net conflict,
                // or that no net reaches, are not reported again here.
                if (!net.Equals(label.Net, StringComparison.Ordinal) && !net.Equals("?", StringComparison.Ordinal))
                {
                    violations.Add($"label '{label.Net}' at {Fmt(label.Position)} touches a wire of net {net}");
                }
            }
        }
    }

    private static void CheckNoConnectTouches(SchematicLayoutPlan plan, List<string> violations)
    {
        foreach (Vector2L at in plan.NoConnects.Select(nc => nc.Position))
        {
            // Gives one message per touching wire, counting endpoints as well as interiors. Two
            // wires ending on the same marker therefore give two identical messages.
            violations.AddRange(plan.Wires.Where(w => Touches(w, at))
                .Select(_ => "no-connect marker at " + Fmt(at) + " touches a wire"));
        }
    }

    /// <summary>
    /// Reports every wire laid THROUGH a component's body or a power symbol's body. A wire
    /// that starts at one of the part's own pins and leaves outward through the box face
    /// nearest that pin is allowed.
    /// </summary>
    private static void CheckBodyCrossings(SchematicLayoutPlan plan, IPinGeometry geom, List<string> violations)
    {
        foreach (PlacedSymbol sym in plan.Symbols)
        {
            // Each symbol is tested against every wire. The pin list comes from all PinNets keys
            // and is used only to excuse wires that leave through their own pin.
            Box2L box = geom.SymbolBox(sym.Part, sym.Position, sym.Orientation, sym.Mirror);
            List<Vector2L> symPins = sym.Part.PinNets.Keys
                .Select(k => geom.PinPosition(sym.Part, k, sym.Position, sym.Orientation, sym.Mirror)).ToList();
            // Only the shrunken interior counts, so a wire that runs along the body's outline or
            // stops on it is not a crossing. The full box is still passed to ExitsOwnPinOutward to
            // find the face nearest each pin.
            Box2L inner = Shrink(box);
            violations.AddRange(plan.Wires
                .Where(w => SegmentEntersBox(w, inner) && !ExitsOwnPinOutward(w, box, symPins))
                .Select(w => $"wire {Fmt(w.Start)}->{Fmt(w.End)} crosses body of {sym.Part.RefDes}"));
        }

        foreach (PlannedPowerSymbol pwr in plan.PowerSymbols)
        {
            // Power symbols have no pin exemption, so any wire entering the interior of the box is
            // reported.
            Box2L inner = Shrink(PowerSymbolBox(pwr));
            violations.AddRange(plan.Wires.Where(w => SegmentEntersBox(w, inner))
                .Select(w => $"wire {Fmt(w.Start)}->{Fmt(w.End)} crosses body of power:{pwr.Net}{Fmt(pwr.At)}"));
        }
    }

    /// <summary>
    /// Pulls each side in by one unit, e.g. a box at (0,0) with size (100,50) becomes (1,1) with
    /// size (98,48). Sizes are clamped at zero for boxes narrower than two units.
    /// </summary>
    private static Box2L Shrink(Box2L box)
        => new(new Vector2L(box.Position.X + 1, box.Position.Y + 1),
               new Vector2L(Math.Max(0, box.Size.X - 2), Math.Max(0, box.Size.Y - 2)));

    /// <summary>
    /// True when one end of the wire is one of the symbol's pins and the wire runs from that
    /// pin outward, away from the box face nearest the pin. A wire that merely passes over
    /// the body from elsewhere, or heads the wrong way, still reports.
    /// </summary>
    private static bool ExitsOwnPinOutward(PlannedWire w, Box2L box, List<Vector2L> symPins)
    {
        // Only a pin equal to one end of the wire qualifies, and "far" is the other end. The loop
        // returns true on the first pin that passes.
        foreach (Vector2L pin in symPins)
        {
            Vector2L far;
            if (w.Start == pin)
            {
                far = w.End;
            }
            else if (w.End == pin)
            {
                far = w.Start;
            }
            else
            {
                continue;
            }

            long dl = Math.Abs(pin.X - box.Position.X), dr = Math.Abs(box.Right - pin.X);
            long dt = Math.Abs(pin.Y - box.Position.Y), db = Math.Abs(box.Bottom - pin.Y);
            // The face nearest the pin decides the required direction. On a tie, the chain below
            // prefers the left face, then right, then the Position.Y face, then the Bottom face.
            long nearest = Math.Min(Math.Min(dl, dr), Math.Min(dt, db));
            // Example: with the box's left edge at x=0 and a pin at (0,y), dl is 0. A horizontal
            // wire to (-25400,y) passes, while one to (25400,y) or a vertical one does not.
            bool exitsThroughPinFace = nearest == dl ? w.Start.Y == w.End.Y && far.X < pin.X
                : nearest == dr ? w.Start.Y == w.End.Y && far.X > pin.X
                : nearest == dt ? w.Start.X == w.End.X && far.Y < pin.Y
                : w.Start.X == w.End.X && far.Y > pin.Y;
            if (exitsThroughPinFace)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Body box of a power symbol, one grid square in size. A rotated symbol with a
    /// horizontal host direction gets a box on the side facing away from its host; otherwise
    /// the box lies below the connection point for ground nets and above it for supplies.
    /// </summary>
    private static Box2L PowerSymbolBox(PlannedPowerSymbol pwr)
    {
        const long powerBodyHalfWidth = PowerBodyHalfWidth;
        bool gnd = PowerNetClassifier.IsGround(pwr.Net);
        // Example for the rotated case: with HostToSymbolDir.X > 0 and At=(0,0), the box starts at
        // (0,-12700) with size (25400,25400). It spans one Grid outward from At and is centred on
        // At.Y.
        if (pwr.Orientation != 0 && pwr.HostToSymbolDir.X != 0)
        {
            return new Box2L(
                new Vector2L(pwr.HostToSymbolDir.X > 0 ? pwr.At.X : pwr.At.X - Grid,
                    pwr.At.Y - powerBodyHalfWidth),
                new Vector2L(Grid, Grid));
        }

        // Otherwise the box is centred on At.X. For At=(0,0), a ground net gives a box at
        // (-12700,0) extending toward larger Y, and a supply gives (-12700,-25400).
        long y = gnd ? pwr.At.Y : pwr.At.Y - Grid;
        return new Box2L(new Vector2L(pwr.At.X - powerBodyHalfWidth, y), new Vector2L(Grid, Grid));
    }

    // ---------------------------------------------------------------------------
    // Geometry helpers
    // ---------------------------------------------------------------------------

    private static void AddTo(Dictionary<Vector2L, List<int>> map, Vector2L key, int value)
    {
        // Creates the list the first time a key is seen, so callers never meet a missing key.
        if (!map.TryGetValue(key, out List<int>? list))
        {
            list = [];
            map[key] = list;
        }

        list.Add(value);
    }

    /// <summary>
    /// "?" marks a wire with no single resolved net, either because no net reached its cluster or
    /// because the nets conflicted.
    /// </summary>
    private static string NetOf(Dictionary<int, string> wireNet, int i)
        => wireNet.TryGetValue(i, out string? n) ? n : "?";

    private static bool Touches(PlannedWire w, Vector2L p)
        => w.Start == p || w.End == p || InteriorContains(w, p);

    /// <summary>
    /// Both ends are excluded by the strict comparisons. A zero-length wire takes the vertical
    /// branch with min equal to max, so it never contains a point.
    /// </summary>
    private static bool InteriorContains(PlannedWire w, Vector2L p)
    {
        if (w.Start.X == w.End.X)
        {
            return p.X == w.Start.X
                && p.Y > Math.Min(w.Start.Y, w.End.Y)
                && p.Y < Math.Max(w.Start.Y, w.End.Y);
        }

        return p.Y == w.Start.Y
            && p.X > Math.Min(w.Start.X, w.End.X)
            && p.X < Math.Max(w.Start.X, w.End.X);
    }

    private static bool CollinearOverlap(PlannedWire a, PlannedWire b)
    {
        // Overlap is tested only for two vertical wires on the same X or two horizontal wires on
        // the same Y. A mixed pair never overlaps.
        bool va = a.Start.X == a.End.X, vb = b.Start.X == b.End.X;
        if (va && vb && a.Start.X == b.Start.X)
        {
            return Overlap1D(a.Start.Y, a.End.Y, b.Start.Y, b.End.Y);
        }

        if (!va && !vb && a.Start.Y == b.Start.Y)
        {
            return Overlap1D(a.Start.X, a.End.X, b.Start.X, b.End.X);
        }

        return false;
    }

    /// <summary>
    /// True only when the shared span has positive length. [0,10] and [10,20] give 10 &gt; 10,
    /// which is false, while [0,10] and [5,20] give 10 &gt; 5, which is true.
    /// </summary>
    private static bool Overlap1D(long a1, long a2, long b1, long b2)
        => Math.Min(Math.Max(a1, a2), Math.Max(b1, b2))
           > Math.Max(Math.Min(a1, a2), Math.Min(b1, b2));

    /// <summary>True when the orthogonal segment enters the box's INTERIOR.</summary>
    private static bool SegmentEntersBox(PlannedWire w, Box2L box)
    {
        // A vertical wire must lie strictly between the left and right edges, and its Y span must
        // overlap the open interior. The horizontal branch mirrors this on the other axis.
        if (w.Start.X == w.End.X)
        {
            long x = w.Start.X;
            if (x <= box.Position.X || x >= box.Right)
            {
                return false;
            }

            long y0 = Math.Min(w.Start.Y, w.End.Y), y1 = Math.Max(w.Start.Y, w.End.Y);
            return y0 < box.Bottom && y1 > box.Position.Y;
        }

        long yy = w.Start.Y;
        if (yy <= box.Position.Y || yy >= box.Bottom)
        {
            return false;
        }

        long x0 = Math.Min(w.Start.X, w.End.X), x1 = Math.Max(w.Start.X, w.End.X);
        return x0 < box.Right && x1 > box.Position.X;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the locale, e.g.
    /// (25400,-12700) prints as "(2.54,-1.27)".
    /// </summary>
    private static string Fmt(Vector2L p)
        => string.Create(CultureInfo.InvariantCulture, $"({p.X / 10000.0:F2},{p.Y / 10000.0:F2})");
}
