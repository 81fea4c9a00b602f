/*
 * Checks a planned schematic fragment for shorts between different nets. IsClean turns every
 * symbol pin, every foreign pin and every wire endpoint into a union-find node keyed by exact
 * coordinates, merges the nodes that the wiring connects, and fails if any connected group holds
 * pins of more than one net name. The helpers share one coordinate index and one parent list that
 * IsClean creates for each call, and nodes are only ever appended.
 */
namespace TorlaVo.AI.Ir.Layout.Engine
{
    using TorlaVo.Core.Geometry;
    using System.Collections.Generic;
    using System;

    internal static class FragmentPreflight
    {   
        /// <summary>
        /// Distance within which a point counts as lying on a wire, and also the band cut off each
        /// wire end when deciding whether a point is in the wire's interior.
        /// </summary>
        private const long PreflightTol = 100L;

        /// <summary>
        /// Pins of the same net are joined up front through JoinNet, so a net split into
        /// unconnected pieces still passes and only shorts fail. Example: if pins of nets A and B
        /// both touch the interior of one wire, they share a root, the set gets a second name, and
        /// the method returns false.
        /// </summary>
        public static bool IsClean(SchematicLayoutPlan scratch, IPinGeometry geom, IReadOnlyList<(Vector2L At, string NetName)> foreignPins)
        {
            Dictionary<(long X, long Y), int> index = new();
            List<int> parent = new();
            Dictionary<string, int> netFirst = new(StringComparer.Ordinal);

            List<(Vector2L p, int id, string net)> pinTerms = new();
            foreach (PlacedSymbol sym in scratch.Symbols)
            {
                foreach (KeyValuePair<string, string> pin in sym.Part.PinNets)
                {
                    (string label, string netName) = pin;
                    Vector2L p = geom.PinPosition(sym.Part, label, sym.Position, sym.Orientation, sym.Mirror);
                    JoinNet(p, netName, index, parent, netFirst);
                    // Stores the node id rather than its root, because roots are resolved with
                    // Find only after all unions.
                    pinTerms.Add((p, NodeOf(p, index, parent), netName));
                }
            }
            foreach ((Vector2L At, string NetName) fp in foreignPins)
            {
                JoinNet(fp.At, fp.NetName, index, parent, netFirst);
                pinTerms.Add((fp.At, NodeOf(fp.At, index, parent), fp.NetName));
            }
            foreach (PlannedWire wire in scratch.Wires)
            {
                Union(NodeOf(wire.Start, index, parent), NodeOf(wire.End, index, parent), parent);
            }
            // Pins resting on the body of a wire, not just at its ends, are connected to that
            // wire.
            foreach (PlannedWire wire in scratch.Wires)
            {
                int wid = NodeOf(wire.Start, index, parent);
                for (int t = 0; t < pinTerms.Count; t++)
                {
                    if (!OnSegmentInterior(pinTerms[t].p, wire.Start, wire.End))
                    {
                        continue;
                    }
                    Union(pinTerms[t].id, wid, parent);
                }
            }
            // All wire endpoint nodes already exist from the earlier wire pass, so NodeOf here
            // only looks up ids.
            List<(Vector2L At, int Id)> endpoints = new();
            foreach (PlannedWire wire in scratch.Wires)
            {
                endpoints.Add((wire.Start, NodeOf(wire.Start, index, parent)));
                endpoints.Add((wire.End, NodeOf(wire.End, index, parent)));
            }
            // T-junctions: an endpoint resting on another wire's interior joins both wires. A wire
            // never matches its own endpoints, because the interior test excludes the band at each
            // end.
            foreach (PlannedWire wire in scratch.Wires)
            {
                int wid = NodeOf(wire.Start, index, parent);
                for (int e = 0; e < endpoints.Count; e++)
                {
                    if (!OnSegmentInterior(endpoints[e].At, wire.Start, wire.End))
                    {
                        continue;
                    }
                    Union(endpoints[e].Id, wid, parent);
                }
            }
            Dictionary<int, HashSet<string>> netsByComponent = new();
            for (int t = 0; t < pinTerms.Count; t++)
            {
                int root = Find(pinTerms[t].id, parent);
                if (!netsByComponent.TryGetValue(root, out HashSet<string>? netSet))
                {
                    netSet = new HashSet<string>(StringComparer.Ordinal);
                    netsByComponent[root] = netSet;
                }
                netSet.Add(pinTerms[t].net);
                // Returns at the first group with a second net name, so later groups are not
                // examined.
                if (netSet.Count > 1)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only horizontal or vertical segments can match, and a diagonal or zero-length wire
        /// yields false. With a=(0,0) and b=(1000,0), p=(500,50) is interior, but p=(50,0) lies in
        /// the end band.
        /// </summary>
        private static bool OnSegmentInterior(Vector2L p, Vector2L a, Vector2L b)
        {
            if (a.Y == b.Y)
            {
                return Math.Abs(p.Y - a.Y) <= PreflightTol && p.X > Math.Min(a.X, b.X) + PreflightTol && p.X < Math.Max(a.X, b.X) - PreflightTol;
            }
            return a.X == b.X && Math.Abs(p.X - a.X) <= PreflightTol && p.Y > Math.Min(a.Y, b.Y) + PreflightTol && p.Y < Math.Max(a.Y, b.Y) - PreflightTol;
        }

        /// <summary>
        /// A point one unit away from another becomes a separate node.
        /// </summary>
        private static int NodeOf(Vector2L p, Dictionary<(long X, long Y), int> index, List<int> parent)
        {
            if (index.TryGetValue((p.X, p.Y), out int id))
            {
                return id;
            }
            int node = parent.Count;
            parent.Add(node);
            index[(p.X, p.Y)] = node;
            return node;
        }

        /// <summary>
        /// Path halving: each visited node is repointed to its grandparent while walking to the
        /// root.
        /// </summary>
        private static int Find(int x, List<int> parent)
        {
            while (parent[x] != x)
            {
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }

        /// <summary>
        /// Hangs a's root under b's root, with no ranking.
        /// </summary>
        private static void Union(int a, int b, List<int> parent)
        {
            parent[Find(a, parent)] = Find(b, parent);
        }

        /// <summary>
        /// Remembers the first node seen for each net name, using ordinal comparison, and unions
        /// every later point of that net with it.
        /// </summary>
        private static void JoinNet(Vector2L pt, string net, Dictionary<(long X, long Y), int> index, List<int> parent, Dictionary<string, int> netFirst)
        {
            int id = NodeOf(pt, index, parent);
            if (netFirst.TryGetValue(net, out int first))
            {
                Union(id, first, parent);
                return;
            }
            netFirst[net] = id;
        }
    }
}
