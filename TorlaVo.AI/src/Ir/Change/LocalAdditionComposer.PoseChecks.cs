using System.Collections.Concurrent;
using System.Collections.Immutable;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Placement;
using TorlaVo.AI.Ir.Planning;
using TorlaVo.AI.Ir.Semantics;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using Serilog;

namespace TorlaVo.AI.Ir.Change;

public sealed partial class LocalAdditionComposer : IChangeComposer
{
    private sealed partial class Composition
    {
        /// <summary>Above-anchored power symbols grow upward from their anchor: stacking them from the body upward could draw a net
        /// symbol over the part. Stack them in the direction they grow, away from the body.</summary>
        private bool PowerUpright(int power)
            => _projection.Plan.PowerSymbols.Skip(power).All(p =>
                p.Net.Contains("GND", StringComparison.OrdinalIgnoreCase) || p.Net.Contains("VSS", StringComparison.OrdinalIgnoreCase)
                    ? p.HostToSymbolDir.Y >= 0
                    : p.HostToSymbolDir.Y <= 0);

        /// <summary>Whether every new wire stays off the part's own text (shrunk in a human run) and off every pre-existing text.</summary>
        private bool WiresClearOfText(int wires, Box2L ownText)
            => _projection.Plan.Wires.Skip(wires).Select(w => Segment(w.Start, w.End)).All(w
                => !Intersects(_humanRules ? Deflate(ownText, 3175L) : ownText, w) && !_texts.Any(t => Intersects(Deflate(t, 3175L), w)));

        /// <summary>Whether a junction touched by an added wire gathers four or more wire ends, a wire passing through the
        /// junction counting twice.</summary>
        private bool FourWayJunction(int wires)
        {
            var plan = _projection.Plan;
            var added = plan.Wires.Skip(wires).ToList();
            // The sum runs over all wires, old ones included, so an added wire can tip an existing
            // three-way junction to four: one passing wire (2) plus two ending wires (1 each)
            // gives 4.
            return plan.Junctions.Any(j =>
                added.Any(w => Degree(w, j.Position) > 0)
                && plan.Wires.Sum(w => Degree(w, j.Position)) >= 4);
        }

        /// <summary>Whether an added wire crosses (not terminates on) another wire, outside any junction.</summary>
        private bool WiresCross(int wires)
        {
            var plan = _projection.Plan;
            // A crossing exactly on a junction position is an intended connection and is not
            // rejected.
            var junctions = plan.Junctions.Select(j => j.Position).ToHashSet();
            // Each added wire is also compared with the other added wires; ReferenceEquals skips
            // only the wire itself.
            return plan.Wires.Skip(wires).Any(added => plan.Wires.Any(other =>
                !ReferenceEquals(other, added) && Crossing(added, other) is { } p && !junctions.Contains(p)));
        }

        /// <summary>The point where a horizontal wire crosses a vertical one strictly inside both, or null.</summary>
        private static Vector2L? Crossing(PlannedWire a, PlannedWire b)
        {
            // If neither wire is horizontal, h falls to b and the guard below returns null; two
            // parallel or non-axis wires never cross here.
            var h = a.Start.Y == a.End.Y ? a : b;
            var v = ReferenceEquals(h, a) ? b : a;
            // Zero-length wires are rejected too, since a point cannot lie strictly inside them.
            if (h.Start.Y != h.End.Y || v.Start.X != v.End.X || h.Start.X == h.End.X || v.Start.Y == v.End.Y)
                return null;
            var p = new Vector2L(v.Start.X, h.Start.Y);
            // Strict inequalities reject touching at either end, so a wire ending on another wire
            // (a T) is not a crossing; only a point inside both spans counts.
            return p.X > Math.Min(h.Start.X, h.End.X) && p.X < Math.Max(h.Start.X, h.End.X)
                && p.Y > Math.Min(v.Start.Y, v.End.Y) && p.Y < Math.Max(v.Start.Y, v.End.Y)
                ? p
                : null;
        }

        /// <summary>1 where the point is an end of the wire, 2 where it lies strictly inside an axis-aligned wire, else 0.</summary>
        private static int Degree(PlannedWire wire, Vector2L p)
        {
            if (wire.Start == p || wire.End == p)
                return 1;
            // A point strictly inside a wire counts 2 because the wire leaves the junction on both
            // sides; a wire with start equal to end matches only the end test above.
            var vertical = wire.Start.X == wire.End.X && p.X == wire.Start.X && p.Y > Math.Min(wire.Start.Y, wire.End.Y) && p.Y < Math.Max(wire.Start.Y, wire.End.Y);
            var horizontal = wire.Start.Y == wire.End.Y && p.Y == wire.Start.Y && p.X > Math.Min(wire.Start.X, wire.End.X) && p.X < Math.Max(wire.Start.X, wire.End.X);
            return vertical || horizontal ? 2 : 0;
        }

        /// <summary>The boxes already drawn in the plan beyond the given base and power-symbol counts.</summary>
        private List<Box2L> Drawn(int wires, int power, int labels, int boundary)
        {
            var plan = _projection.Plan;
            // Each count skips the items present before this part, so only boxes drawn for the
            // current part are returned; boundary labels get 25400 extra width beyond their text.
            return [.. plan.Wires.Skip(wires).Select(w => Segment(w.Start, w.End)),
                    .. plan.PowerSymbols.Skip(power).Select(p => PowerBox(p.At, p.HostToSymbolDir, TextWidth(p.Net))),
                    .. plan.Labels.Skip(labels).Select(l => TextRun(l.Position, l.Orientation, TextWidth(l.Net))),
                    .. plan.BoundaryLabels.Skip(boundary).Select(l => TextRun(l.At, l.Orientation, TextWidth(l.Net) + 25400L))];
        }

        /// <summary>Whether every not-yet-placed dependent the ledger requires of the chosen owner still has at
        /// least one pose, so its class's obligation can hold.</summary>
        private bool DependentsHaveRoom(string owner)
            => _batch.NewParts.Where(p => !_placed.ContainsKey(p.Reference)
                    && _graph.Ledger.Any(o => o.Required && o.Edge.Edge.Member == p.Reference && o.Edge.Edge.Owner == owner))
                .All(p => Poses(p, _parts[p.Reference]).Any());

        /// <summary>Places each not-yet-placed admitted dependent of the chosen owner on the placed diagram in batch order.</summary>
        private bool PlaceDependents(string owner)
            => _batch.NewParts
                .Where(p => _graph.Admitted.Any(e => e.Edge.Member == p.Reference && e.Edge.Owner == owner))
                .ToList()
                .All(d => _placed.ContainsKey(d.Reference) || PlaceAndWire(d));

        /// <summary>The candidate placements that fit clear of the kin bodies and off their reserved boxes;
        /// a required member's poses also keep every pin target within the relation's threshold. The first ranked poses
        /// are ordered by whether the ground pins hang, then by the total distance to the pin targets.</summary>
        private IEnumerable<(Vector2L At, double Orientation, bool Above, Box2L Halo)> Poses(NewPart part, DesignPart design)
        {
            // A member's admitted owner supplies the relation whose clearance margin the pose keeps;
            // a strict-only run, or a part with no owner, takes the wider margin.
            var admitted = _graph.Admitted.FirstOrDefault(e => e.Edge.Member == part.Reference);
            // 25400 is twice 12700, so an owned part in a non-strict run packs twice as tight as
            // an ownerless one.
            var clearance = admitted is null || _strictTies ? 25400L : 12700L;

            // The owner's reserved box in a human run, and the reserved box of every other forced part: a pose whose
            // clearance zone crosses a reserved output would stub a routed wire over it.
            var kin = new List<(Box2L Body, Box2L Halo)>();
            if (_humanRules && admitted is not null && _reserved.TryGetValue(admitted.Edge.Owner, out var ownerBox))
                kin.Add(ownerBox);
            if (_forced is not null)
                kin.AddRange(_forced.Keys.Where(k => k != part.Reference && _reserved.ContainsKey(k)).Select(k => _reserved[k]));
            // Only the reserved bodies take part in the fit test; the reserved halos are checked
            // separately against a pose's body grown by 12700.
            var halos = kin.Select(k => k.Body).ToList();
            // Forced placements try both text sides; a human run follows the symbol's observed reference-text
            // convention where one exists.
            var sides = _forced is not null ? new[] { true, false }
                : _humanRules && ConventionAbove(design.SymbolLibId, part.Pose?.Orientation) is { } glyph ? new[] { glyph }
                : TextSides;

            // Every candidate on each text side, kept where its halo fits and stays off the kin's reserved boxes.
            var poses = Candidates(part)
                .SelectMany(c => sides.Select(above =>
                    (At: c.Item1, Orientation: c.Item2, Above: above, Halo: Inflate(Reach(design, c.Item1, c.Item2, above), clearance))))
                .Where(c => Fits(c.Halo, halos) && kin.TrueForAll(k => !Intersects(k.Halo, Inflate(Deflate(c.Halo, clearance), 12700L))));

            var groundPins = _batch.Connections
                .Where(c => c.Terminal.IsNew && c.Terminal.Reference == part.Reference && c.Net is { } h && LayoutNets.IsGround(h))
                .Select(c => c.Terminal.PinNumber).ToList();
            // A free human placement keeps only the poses where the ground pins hang.
            if (_humanRules && _forced is null && groundPins.Count > 0)
                poses = poses.Where(c => GroundHangs(design, groundPins, c.At, c.Orientation));

            // With no targets there is nothing to rank by distance, so poses keep candidate order.
            List<(Vector2L Position, string PinNumber)>? targets = admitted is not null ? OwnerTargets(admitted) : null;
            if (targets is null || targets.Count == 0)
                return poses;

            // A required member draws only a pose the relation holds at: drawing it off the
            // threshold would drop the very relation the admitted edge committed to.
            if (_graph.Ledger.Any(o => o.Required && o.Edge.Edge.Member == part.Reference))
            {
                // admitted cannot be null here: targets is non-empty only when admitted was set.
                var threshold = IntentLocalityMeasure.Threshold(admitted!.Edge.Class);
                poses = poses.Where(c => targets.All(t =>
                    Distance(_projection.Geometry.PinPosition(design, t.PinNumber, c.At, c.Orientation, MirrorDirection.None), t.Position) <= threshold));
            }
            // Only the first RankedPoses candidates are materialised and reordered; later ones
            // follow unranked in candidate order, which bounds the cost of measuring pin
            // distances. Poses that fail to ground are kept but sorted after those that hang, and
            // ties in length keep candidate order through Index.
            return poses.Take(RankedPoses).ToList()
                .Select((c, i) => (Pose: c, Index: i,
                    Grounded: !_humanRules || groundPins.Count == 0 || GroundHangs(design, groundPins, c.At, c.Orientation),
                    Length: targets.Sum(t => Manhattan(_projection.Geometry.PinPosition(design, t.PinNumber, c.At, c.Orientation, MirrorDirection.None), t.Position))))
                .OrderBy(x => x.Grounded ? 0 : 1)
                .ThenBy(x => x.Length)
                .ThenBy(x => x.Index)
                .Select(x => x.Pose)
                .Concat(poses.Skip(RankedPoses));
        }

        /// <summary>Whether the symbol's visible reference text sits on the negative-Y side of its anchor, read
        /// from the unmirrored symbols of the same library id already on the sheet (at this orientation when given): fewer
        /// than three observations give null, all offsets mainly horizontal give false, all mainly vertical with negative Y
        /// give true, anything else gives null.</summary>
        private bool? ConventionAbove(string libId, double? orientation)
        {
            var offsets = new List<Vector2L>();
            // Orientations within half a degree count as equal, absorbing rounding of stored
            // angles; a null orientation takes every orientation.
            foreach (var s in _sheet.Symbols.Where(s => string.Equals(s.LibId, libId, StringComparison.Ordinal) && s.Mirror == MirrorDirection.None
                                                        && (orientation is not { } o || Math.Abs(s.Orientation - o) < 0.5)))
                if (s.Fields.Find(f => f.Name == "Reference" && !f.IsHidden) is { } reference)
                    offsets.Add(reference.Position - s.Position);
            if (offsets.Count < 3)
                return null;
            // A diagonal offset with equal X and Y magnitudes counts as vertical, not horizontal.
            var horizontal = offsets.Count(o => Math.Abs(o.X) > Math.Abs(o.Y));
            var below = offsets.Count(o => Math.Abs(o.Y) >= Math.Abs(o.X) && o.Y < 0);
            // A mix of horizontal and vertical offsets, or any vertical offset with Y at or above
            // zero, gives null, leaving the default text sides.
            return horizontal == offsets.Count ? false : below == offsets.Count ? true : null;
        }
    }
}
