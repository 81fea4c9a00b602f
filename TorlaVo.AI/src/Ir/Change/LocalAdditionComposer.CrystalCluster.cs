/*
 * Places a crystal and its two load capacitors as one cluster beside the crystal's owner part,
 * then draws the cap stubs and a shared ground rail. CrystalLayouts lazily enumerates candidate
 * poses, and PlaceCrystalCluster tries each one through PlaceAndWire with those poses forced.
 * WireCluster and TieClusterGrounds then add wires to the shared plan, and on any failure they
 * truncate the plan back to counts recorded on entry. The cluster fields (_forced, _clusterCaps,
 * _clusterGrounds, _clusterLegs) hold values only for the duration of one attempt.
 */
using System.Collections.Immutable;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Placement;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

public sealed partial class LocalAdditionComposer : IChangeComposer
{
    private sealed partial class Composition
    {
        /// <summary>
        /// Stops at the first layout where the crystal and both caps end up placed and the cluster
        /// wiring succeeds, and sets ClusterPlaced only in that case.
        /// </summary>
        private void PlaceCrystalCluster(CancellationToken cancellationToken)
        {
            foreach ((string Crystal, List<AdmittedEdge> LoadCaps, Dictionary<string, (Vector2L At, double Orientation)> Pose) in CrystalLayouts())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The pose dictionary is forced only while the crystal is placed, so it is reset
                // right after PlaceAndWire returns.
                _forced = Pose;
                _clusterCaps = LoadCaps;
                // Pairs each cap reference with each of its ground pins, for TieClusterGrounds; a
                // cap with no ground pins contributes nothing.
                _clusterGrounds = [.. LoadCaps.SelectMany(c => GroundPins(c.Edge.Member).Select(pin => (c.Edge.Member, pin)))];
                // A cap's leg is the cap pin that connects to the crystal, taken from the single
                // terminal mapping every load edge has.
                _clusterLegs = [.. LoadCaps.Select(c => (c.Edge.Member, c.TerminalMap[0].MemberPin))];
                var placed = PlaceAndWire(_batch.NewParts.First(p => p.Reference == Crystal));
                _forced = null;
                // Placing the crystal is not enough: every member of the pose, including both
                // caps, must be in _placed before wiring is tried.
                if (placed && Pose.Keys.All(_placed.ContainsKey) && WireCluster(Crystal, Pose.Keys))
                {
                    _clusterGrounds = [];
                    _clusterLegs = [];
                    _clusterCaps = [];
                    ClusterPlaced = true;
                    return;
                }
                // A failed attempt clears the cluster state so the next layout carries nothing
                // over from this one.
                _clusterGrounds = [];
                _clusterLegs = [];
                _clusterCaps = [];
            }
            // Reached only after every candidate layout has failed.
            _posesTried = 0;
        }

        /// <summary>
        /// Draws an L-shaped stub from each crystal pin to its cap pin, first along the crystal
        /// pin's row to the cap pin's column, then along that column. Reserved bodies of cluster
        /// members are ignored as obstacles, and so is any obstacle that contains either segment
        /// endpoint. Example: leg (100,200) and cap pin (300,250) give knee (300,200); if the cap
        /// pin shared the leg's row, the zero-length second segment would be dropped.
        /// </summary>
        private bool WireCluster(string crystal, IEnumerable<string> members)
        {
            var memberList = members.ToList();
            var kinHalos = memberList.Where(_reserved.ContainsKey).Select(m => _reserved[m].Body).ToList();
            var plan = _projection.Plan;
            // These counts let any failure truncate the plan back to its state on entry.
            var wireMark = plan.Wires.Count;
            var junctionMark = plan.Junctions.Count;
            foreach (var cap in _clusterCaps)
            {
                var leg = TerminalWorld(TerminalRef.New(crystal, cap.TerminalMap[0].OwnerPin));
                var capPin = TerminalWorld(TerminalRef.New(cap.Edge.Member, cap.TerminalMap[0].MemberPin));
                var knee = new Vector2L(capPin.X, leg.Y);
                var net = _parts[cap.Edge.Member].PinNets[cap.TerminalMap[0].MemberPin];
                foreach (var (from, to) in new[] { (leg, knee), (knee, capPin) }.Where(w => w.Item1 != w.Item2))
                {
                    var stub = Segment(from, to);
                    if (_obstacles.Any(o => !kinHalos.Contains(o) && !Contains(o, Segment(from, from)) && !Contains(o, Segment(to, to)) && Intersects(o, stub))
                        || _texts.Any(t => Intersects(Deflate(t, 3175L), stub)))
                    {
                        Truncate(plan.Wires, wireMark);
                        Truncate(plan.Junctions, junctionMark);
                        return false;
                    }
                    plan.Wires.Add(new PlannedWire(from, to, net));
                }
                // A junction goes on the crystal pin once two or more planned wires end there,
                // unless one is already planned at that point.
                if (plan.Wires.Count(w => w.Start == leg || w.End == leg) >= 2
                    && !plan.Junctions.Any(j => j.Position == leg))
                {
                    plan.Junctions.Add(new PlannedJunction(leg));
                }
            }
            // Ground tying runs after both stubs are drawn, and its failure also removes those
            // stubs.
            if (!TieClusterGrounds(memberList))
            {
                Truncate(plan.Wires, wireMark);
                Truncate(plan.Junctions, junctionMark);
                return false;
            }
            // Only wires added by this call become obstacles for later routing.
            _obstacles.AddRange(plan.Wires.Skip(wireMark).Select(w => Segment(w.Start, w.End)));
            return true;
        }

        /// <summary>
        /// Joins all cluster ground pins with one vertical rail and ties its far end to their net.
        /// It fails without changing the plan unless every pin shares one X and one net. The rail
        /// runs from the smallest-Y pin to 50800 past the largest-Y pin; for example, pins at Y
        /// 100000 and 175000 on X 500000 give a rail ending at (500000,225800). With no ground pins
        /// it succeeds at once.
        /// </summary>
        private bool TieClusterGrounds(IEnumerable<string> members)
        {
            if (_clusterGrounds.Count == 0)
            {
                return true;
            }
            var pins = _clusterGrounds.Select(g => (Pin: TerminalWorld(TerminalRef.New(g.Member, g.Pin)), Net: _parts[g.Member].PinNets[g.Pin])).ToList();
            var net = pins[0].Net;
            if (pins.Any(p => p.Pin.X != pins[0].Pin.X || p.Net != net))
            {
                return false;
            }
            var topPin = pins.MaxBy(p => p.Pin.Y);
            var highest = pins.MinBy(p => p.Pin.Y).Pin;
            var footY = topPin.Pin.Y + 50800L;
            var football = new Vector2L(topPin.Pin.X, footY);
            var kin = members.Where(_reserved.ContainsKey).Select(m => _reserved[m].Body).ToList();
            var rail = Segment(highest, football);
            // The rail is checked before anything is added, so this failure needs no rollback;
            // only the starting pin is exempt from the containment test.
            if (_obstacles.Any(o => !kin.Contains(o) && !Contains(o, Segment(highest, highest)) && Intersects(o, rail))
                || _texts.Any(t => Intersects(Deflate(t, 3175L), rail)))
            {
                return false;
            }
            var plan = _projection.Plan;
            var wireMark = plan.Wires.Count;
            var junctionMark = plan.Junctions.Count;
            var powerMark = plan.PowerSymbols.Count;
            if (highest != topPin.Pin)
            {
                plan.Wires.Add(new PlannedWire(highest, topPin.Pin, net));
            }
            plan.Wires.Add(new PlannedWire(topPin.Pin, football, net));
            // Each ground pin except the rail's start gets a junction, including the largest-Y pin
            // where the extension begins.
            foreach (var pin in pins.Select(p => p.Pin).Where(p => p != highest && p != football))
            {
                plan.Junctions.Add(new PlannedJunction(pin));
            }
            // A failure of either the net tie at the rail's end or the PowerUpright check on newly
            // added power symbols undoes the wires, junctions and power symbols added here.
            if (!TieToNamedNet(net, football, _clusterGrounds[0].Member) || !PowerUpright(powerMark))
            {
                Truncate(plan.Wires, wireMark);
                Truncate(plan.Junctions, junctionMark);
                Truncate(plan.PowerSymbols, powerMark);
                return false;
            }
            _obstacles.AddRange(Drawn(wireMark, powerMark, plan.Labels.Count, plan.BoundaryLabels.Count));
            return true;
        }

        /// <summary>
        /// Yields layouts lazily, so no more are generated once one succeeds. A crystal qualifies
        /// when its edge has the default obligation class and it is in _parts but not yet placed.
        /// It must also target exactly two owner pins, have exactly two load caps each joined by
        /// one terminal, and face an owner pin with a horizontal outward component. Order: crystal
        /// pose, then reach 3 before 4, then every upper-cap pose against every lower-cap pose.
        /// </summary>
        private IEnumerable<(string Crystal, List<AdmittedEdge> LoadCaps, Dictionary<string, (Vector2L At, double Orientation)> Pose)> CrystalLayouts()
        {
            foreach (var crystalEdge in _graph.Admitted.Where(e => e.Edge.Class == default(ObligationClass) && _parts.ContainsKey(e.Edge.Member) && !_placed.ContainsKey(e.Edge.Member)))
            {
                if (OwnerTargets(crystalEdge) is not [var p0, var p1])
                {
                    continue;
                }
                var loads = _graph.Admitted.Where(e => e.Edge.Class == ObligationClass.LoadCapToCrystal && e.Edge.Owner == crystalEdge.Edge.Member && _parts.ContainsKey(e.Edge.Member) && e.TerminalMap.Length == 1).ToList();
                // The direction comes from the first target; a purely vertical one has X zero and
                // the crystal is skipped.
                var outward = OwnerOutward(crystalEdge.Edge.Owner, p0.Item1);
                if (loads.Count != 2 || outward.X == 0)
                {
                    continue;
                }
                // After sorting by Y, the upper cap is the one on the crystal pin aimed at the
                // smaller-Y owner target.
                var ordered = p0.Item1.Y <= p1.Item1.Y ? (p0, p1) : (p1, p0);
                var upper = loads.Find(c => c.TerminalMap[0].OwnerPin == ordered.Item1.Item2);
                var lower = loads.Find(c => c.TerminalMap[0].OwnerPin == ordered.Item2.Item2);
                if (upper is null || lower is null)
                {
                    continue;
                }
                var part = _parts[crystalEdge.Edge.Member];
                foreach (var (crystalPose, orientation, first, second) in CrystalPoses(part, ordered, outward))
                {
                    for (var reach = 3; reach <= 4; reach++)
                    {
                        // Caps sit 3 or 4 steps of 25400 beyond the crystal pins, one step above
                        // the first or below the second; e.g. outward X 1, reach 3, first (0,0)
                        // puts the upper cap pin at (76200,-25400).
                        var step = new Vector2L(outward.X * reach * 25400L, 0);
                        foreach (var upperPose in OutwardPoses(upper, first + step + new Vector2L(0, -25400L), outward))
                        {
                            foreach (var lowerPose in OutwardPoses(lower, second + step + new Vector2L(0, 25400L), outward))
                            {
                                List<AdmittedEdge> capEdges = [upper, lower];
                                yield return (crystalEdge.Edge.Member, capEdges, new Dictionary<string, (Vector2L, double)>(StringComparer.Ordinal)
                                {
                                    [crystalEdge.Edge.Member] = (crystalPose, orientation),
                                    [upper.Edge.Member] = upperPose,
                                    [lower.Edge.Member] = lowerPose,
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the crystal 3 to 7 steps of 25400 outward from the smaller-Y owner target and
        /// tries four unmirrored rotations. A pose is kept only when the second crystal pin lands
        /// in the same column with larger Y. Example: target (1000000,500000), outward X -1, 3
        /// steps gives first (923800,500000).
        /// </summary>
        private IEnumerable<(Vector2L At, double Orientation, Vector2L First, Vector2L Second)> CrystalPoses(
            DesignPart part,
            ((Vector2L, string) Upper, (Vector2L, string) Lower) ordered,
            Vector2L outward)
        {
            double[] orientations = [0, 90, 180, 270];
            for (var steps = 3; steps <= 7; steps++)
            {
                foreach (var orientation in orientations)
                {
                    var first = ordered.Item1.Item1 + new Vector2L(outward.X * steps * 25400L, 0);
                    // PinPosition at a default position gives the pin's offset from the part
                    // origin, so subtracting it puts that pin exactly on first.
                    var at = first - _projection.Geometry.PinPosition(part, ordered.Item1.Item2, default, orientation, MirrorDirection.None);
                    var second = at + _projection.Geometry.PinPosition(part, ordered.Item2.Item2, default, orientation, MirrorDirection.None);
                    if (second.X == first.X && second.Y > first.Y)
                    {
                        yield return (at, orientation, first, second);
                    }
                }
            }
        }

        /// <summary>
        /// Yields rotations that put the cap's crystal-side pin on point and every ground pin on
        /// the same row, on the outward side. A cap without ground pins yields nothing. Example:
        /// point (76200,-25400) with outward X 1 accepts a ground pin at (127000,-25400) and
        /// rejects one at (25400,-25400).
        /// </summary>
        private IEnumerable<(Vector2L At, double Orientation)> OutwardPoses(AdmittedEdge edge, Vector2L point, Vector2L outward)
        {
            var part = _parts[edge.Edge.Member];
            var pin = edge.TerminalMap[0].MemberPin;
            var ground = GroundPins(edge.Edge.Member);
            foreach (var orientation in new double[] { 0, 90, 180, 270 })
            {
                var at = point - _projection.Geometry.PinPosition(part, pin, default, orientation, MirrorDirection.None);
                if (ground.Count > 0 && ground.TrueForAll(g =>
                    {
                        var g2 = _projection.Geometry.PinPosition(part, g, at, orientation, MirrorDirection.None);
                        return g2.Y == point.Y && Math.Sign(g2.X - point.X) == outward.X;
                    }))
                {
                    yield return (at, orientation);
                }
            }
        }

        /// <summary>
        /// Keeps only new terminals of this reference whose net is non-null and counted as ground
        /// by LayoutNets.IsGround.
        /// </summary>
        private List<string> GroundPins(string reference)
            => [.. _batch.Connections.Where(c => c.Terminal.IsNew && c.Terminal.Reference == reference && c.Net is not null && LayoutNets.IsGround(c.Net)).Select(c => c.Terminal.PinNumber)];

        /// <summary>
        /// Returns a unit axis vector for the way the owner's pin faces. A placed owner uses its
        /// computed pose; otherwise its sheet symbol is used, with sheet geometry built once and
        /// cached in _sheetGeometry.
        /// </summary>
        private Vector2L OwnerOutward(string owner, Vector2L pin)
        {
            IReadOnlyList<QualityPin> pins;
            Vector2L origin;
            if (_placed.TryGetValue(owner, out var geometric))
            {
                pins = _projection.Geometry.Pins(geometric.Part, geometric.Position, geometric.Orientation, geometric.Mirror);
                origin = geometric.Position;
            }
            else
            {
                var symbol = _sheet.Symbols.First(s => DocumentPlanProjection.ReferenceIn(s, _occurrence.Path) == owner);
                _sheetGeometry ??= SchematicGeometry.Build(_sheet);
                pins = _sheetGeometry.Pins(symbol);
                origin = symbol.Position;
            }
            var direction = pins.FirstOrDefault(p => p.World == pin).OutwardDir;
            if (direction != default)
            {
                return new Vector2L(Math.Sign(direction.X), Math.Sign(direction.Y));
            }
            var dx = pin.X - origin.X;
            var dy = pin.Y - origin.Y;
            // Without a usable OutwardDir, the larger axis of the pin's offset from the origin
            // decides and ties go to X: offset (-300,100) gives (-1,0), and (0,0) gives (0,0).
            return Math.Abs(dx) < Math.Abs(dy) ? new Vector2L(0, Math.Sign(dy)) : new Vector2L(Math.Sign(dx), 0);
        }

        /// <summary>
        /// Yields grid points on the square ring at distance ring, in steps of 25400. Rows include
        /// the corners and columns skip them, so a ring r above zero yields 8r distinct points.
        /// </summary>
        private static IEnumerable<Vector2L> Ring(int ring)
        {
            for (var i = -ring; i <= ring; i++)
            {
                yield return new Vector2L(i * 25400L, -ring * 25400L);
                yield return new Vector2L(i * 25400L, ring * 25400L);
                if (Math.Abs(i) != ring)
                {
                    yield return new Vector2L(-ring * 25400L, i * 25400L);
                    yield return new Vector2L(ring * 25400L, i * 25400L);
                }
            }
        }
    }
}
