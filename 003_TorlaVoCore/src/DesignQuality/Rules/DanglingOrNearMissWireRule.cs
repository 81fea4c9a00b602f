/*
 * Reports each wire endpoint that touches nothing connectable, calling it near-miss when another
 * connectable point lies within NearMissThresholdIu and dangling otherwise. Check builds three
 * indexes once: grid keys of pins, labels, junctions, no-connect markers, sheet pins, bus-entry
 * ends and bus ends; a count of wire endpoints per grid key; and a flat list of every connectable
 * point, including wire ends. CheckEndpoint then tests each wire's start and end against all
 * three, so they must be complete before the final loop.
 */
using TorlaVo.Core.Drc;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using System;
using System.Collections.Generic;

namespace TorlaVo.Core.DesignQuality.Rules;

public sealed class DanglingOrNearMissWireRule : ISchematicQualityRule
{
    private const long NearMissThresholdIu = 2540;
    private const double PenaltyValue = 3.0;

    public string Id => "no_dangling_or_near_miss_wire";
    public string Name => "No Dangling or Near-Miss Wire";
    public QualityCategory Category => QualityCategory.Wiring;
    public DrcSeverity DefaultSeverity => DrcSeverity.Error;

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        if (schematic.Wires.Count == 0)
            return Array.Empty<QualityViolation>();

        var violations = new List<QualityViolation>();
        // Holds grid keys already judged, so an endpoint shared by several wires yields at most
        // one violation.
        var reported = new HashSet<long>();

        // O(1) hash sets for exact match lookup.
        var connectedExact = new HashSet<long>();
        foreach (var net in context.NetGraph.Nets.Values)
            foreach (var p in net.Pins) connectedExact.Add(Key(p.WorldPosition));
        foreach (var label in schematic.Labels) connectedExact.Add(Key(label.Position));
        foreach (var gl in schematic.GlobalLabels) connectedExact.Add(Key(gl.Position));
        foreach (var hl in schematic.HierarchicalLabels) connectedExact.Add(Key(hl.Position));
        foreach (var j in schematic.Junctions) connectedExact.Add(Key(j.Position));
        foreach (var nc in schematic.NoConnects) connectedExact.Add(Key(nc.Position));
        foreach (var sheet in schematic.Sheets)
            foreach (var sp in sheet.Pins) connectedExact.Add(Key(sp.Position));
        foreach (var be in schematic.BusEntries)
        {
            connectedExact.Add(Key(be.Position));
            // A bus entry connects at its position and at the opposite corner, which is its
            // position plus its size.
            connectedExact.Add(Key(new Vector2L(be.Position.X + be.Size.X, be.Position.Y + be.Size.Y)));
        }
        foreach (var bus in schematic.Buses)
        {
            connectedExact.Add(Key(bus.Start));
            connectedExact.Add(Key(bus.End));
        }

        // Count how many wire endpoints share each grid key (0 or 1 = dangling;
        // 2 = two wires meeting end-to-end, considered connected).
        var wireCounts = new Dictionary<long, int>();
        // Both ends are counted, so a wire whose start and end fall in one grid cell counts twice
        // in that cell.
        foreach (var wire in schematic.Wires)
        {
            var s = Key(wire.Start);
            var e = Key(wire.End);
            wireCounts[s] = wireCounts.GetValueOrDefault(s) + 1;
            wireCounts[e] = wireCounts.GetValueOrDefault(e) + 1;
        }

        // Near-miss candidate list — all connectable points.
        var allConnectable = new List<Vector2L>();
        foreach (var net in context.NetGraph.Nets.Values)
            foreach (var p in net.Pins) allConnectable.Add(p.WorldPosition);
        foreach (var label in schematic.Labels) allConnectable.Add(label.Position);
        foreach (var gl in schematic.GlobalLabels) allConnectable.Add(gl.Position);
        foreach (var hl in schematic.HierarchicalLabels) allConnectable.Add(hl.Position);
        foreach (var j in schematic.Junctions) allConnectable.Add(j.Position);
        foreach (var nc in schematic.NoConnects) allConnectable.Add(nc.Position);
        foreach (var sheet in schematic.Sheets)
            foreach (var sp in sheet.Pins) allConnectable.Add(sp.Position);
        foreach (var be in schematic.BusEntries)
        {
            allConnectable.Add(be.Position);
            allConnectable.Add(new Vector2L(be.Position.X + be.Size.X, be.Position.Y + be.Size.Y));
        }
        foreach (var bus in schematic.Buses)
        {
            allConnectable.Add(bus.Start);
            allConnectable.Add(bus.End);
        }
        foreach (var wire in schematic.Wires)
        {
            allConnectable.Add(wire.Start);
            allConnectable.Add(wire.End);
        }

        // Distances are compared squared against this value, so 2540 becomes 6,451,600 and no
        // square root is needed.
        var nearMissSq = NearMissThresholdIu * NearMissThresholdIu;

        foreach (var wire in schematic.Wires)
        {
            CheckEndpoint(wire, wire.Start, connectedExact, wireCounts, allConnectable, nearMissSq, reported, violations);
            CheckEndpoint(wire, wire.End, connectedExact, wireCounts, allConnectable, nearMissSq, reported, violations);
        }

        return violations;
    }

    private void CheckEndpoint(SchWire wire, Vector2L endpoint,
        HashSet<long> connectedExact, Dictionary<long, int> wireCounts,
        List<Vector2L> allConnectable, long nearMissSq, HashSet<long> reported,
        List<QualityViolation> violations)
    {
        var k = Key(endpoint);
        // The key is marked reported before the connectivity tests. A later endpoint in the same
        // cell is therefore skipped, whether or not this one was connected.
        if (!reported.Add(k)) return;

        // Exact match at the same grid key — O(1) hash lookup.
        if (connectedExact.Contains(k)) return;

        // Two wires meeting end-to-end count as connected.
        if (wireCounts.GetValueOrDefault(k) > 1) return;

        // Near-miss: squared distance avoids double sqrt.
        var hasNearMiss = false;
        foreach (var point in allConnectable)
        {
            // Near-miss compares raw coordinates rather than grid keys. The endpoint's own entry
            // in the list is skipped by this equality test.
            if (point == endpoint) continue;
            var dx = endpoint.X - point.X;
            var dy = endpoint.Y - point.Y;
            var distSq = dx * dx + dy * dy;
            if (distSq > 0 && distSq <= nearMissSq)
            {
                hasNearMiss = true;
                break;
            }
        }

        // Both kinds produce the same violation, keyed by exact coordinates; only the word in the
        // message differs.
        var kind = hasNearMiss ? "near-miss" : "dangling";
        violations.Add(new QualityViolation(
            $"{Id}:{endpoint.X}:{endpoint.Y}",
            Id,
            $"Wire endpoint at ({endpoint.X}, {endpoint.Y}) is {kind} — not connected to any pin, wire, junction, label, or sheet pin.",
            DefaultSeverity, Category, endpoint,
            Items: new[] { (SchematicItem)wire },
            Penalty: PenaltyValue,
            Confidence: QualityConfidence.Deterministic));
    }

    /// <summary>
    /// Truncates both coordinates to 100-unit cells and packs them into one long. For example,
    /// (1234, 5678) gives 12*100_000_000 + 56 = 1_200_000_056, so points in the same cell compare
    /// equal.
    /// </summary>
    private static long Key(Vector2L pos) => (pos.X / 100) * 100_000_000 + pos.Y / 100;
}
