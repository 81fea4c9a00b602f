/*
 * Implements the board rules that DrcEngine runs. Each Check returns new violations stamped with
 * the rule's default severity, which the engine may then replace. Unconnected items come from the
 * connectivity builder's ratsnest, clearance compares every pair of tracks and vias, and track
 * width compares each track with the setup minimum. The dangling track and dangling via rules
 * share CopperAt.Touches, which scans tracks, arcs, vias, pads and zone fills of one net on one
 * layer. The thermal rule probes each zone's fill at four points around every same-net pad inside
 * the zone.
 */
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Drc.Rules;

/// <summary>Nets left in several pieces: one finding per ratsnest line.</summary>
public sealed class UnconnectedItemsRule : IDrcRule
{
    public const string RuleId = "unconnected_items";
    public string Id => RuleId;
    public DrcSeverity DefaultSeverity => DrcSeverity.Error;

    /// <summary>
    /// Gives one finding per ratsnest line, naming the first item of each of the two clusters it
    /// joins. An unknown net code is printed as the bare number.
    /// </summary>
    public List<DrcViolation> Check(Board board, DrcSettings settings) =>
        ConnectivityBuilder.Build(board).RatsnestLines.Select(line => new DrcViolation(RuleId, DefaultSeverity,
            $"Net {board.Nets.GetByCode(line.NetCode)?.Name ?? line.NetCode.ToString()} is not connected between {Mm(line.Start)} and {Mm(line.End)}",
            [line.ClusterA.Items[0], line.ClusterB.Items[0]])).ToList();

    /// <summary>
    /// Divides by 1e6 and prints up to three decimals, so X = 1500000 shows as 1.5 mm.
    /// </summary>
    internal static string Mm(Vector2L p) => $"({p.X / 1e6:0.###}, {p.Y / 1e6:0.###}) mm";
}

/// <summary>Copper of different nets closer than the board's minimum clearance (tracks and vias).</summary>
public sealed class ClearanceRule : IDrcRule
{
    public const string RuleId = "clearance";
    public string Id => RuleId;
    public DrcSeverity DefaultSeverity => DrcSeverity.Error;

    public List<DrcViolation> Check(Board board, DrcSettings settings)
    {
        var min = board.Setup.MinCopperClearance;
        // Flattens tracks and vias into segments with a half-width. A via is a zero-length segment
        // at its position, with half its primary copper X size (0 when it has none). When its
        // padstack names no layers, the via uses only its top and bottom layers.
        var copper = board.Tracks.Select(t => (Item: (BoardItem)t, Net: t.NetCode, Layers: LayerSet.Of(t.Layer), A: t.Start, B: t.End, Half: t.Width / 2))
            .Concat(board.Vias.Select(v => (Item: (BoardItem)v, Net: v.NetCode,
                Layers: v.Padstack.Layers.IsEmpty ? LayerSet.Of(v.TopLayer, v.BottomLayer) : v.Padstack.Layers,
                A: v.Position, B: v.Position, Half: (v.Padstack.GetPrimaryCopperProps()?.Shape.Size.X ?? 0) / 2)))
            .ToList();
        var found = new List<DrcViolation>();
        for (int i = 0; i < copper.Count; i++)
        {
            // Starting j at i + 1 checks each pair once, so the cost grows with the square of the
            // copper count.
            for (int j = i + 1; j < copper.Count; j++)
            {
                var (a, b) = (copper[i], copper[j]);
                // Copper of the same net, or copper sharing no layer, can never clash.
                if (a.Net == b.Net || a.Layers.Intersection(b.Layers).IsEmpty) continue;
                // Subtracts both half-widths from the centre-line distance. For example, centres
                // 0.3 mm apart with two 0.2 mm tracks give a gap of 0.1 mm. A negative gap means
                // the copper overlaps.
                var gap = Math.Sqrt(SegmentGeometry.SquaredSegmentToSegmentDistance(a.A, a.B, b.A, b.B)) - a.Half - b.Half;
                if (gap < min)
                    found.Add(new DrcViolation(RuleId, DefaultSeverity,
                        $"Clearance {gap / 1e6:0.###} mm between nets {board.Nets.GetByCode(a.Net)?.Name} and {board.Nets.GetByCode(b.Net)?.Name} is under {min / 1e6:0.###} mm",
                        [a.Item, b.Item]));
            }
        }
        return found;
    }
}

/// <summary>Tracks narrower than the board's minimum track width.</summary>
public sealed class TrackWidthRule : IDrcRule
{
    public const string RuleId = "track_width";
    public string Id => RuleId;
    public DrcSeverity DefaultSeverity => DrcSeverity.Error;

    /// <summary>
    /// The comparison is strict, so a track exactly at the minimum width passes.
    /// </summary>
    public List<DrcViolation> Check(Board board, DrcSettings settings) =>
        board.Tracks.Where(t => t.Width < board.Setup.MinTrackWidth).Select(t => new DrcViolation(RuleId, DefaultSeverity,
            $"Track width {t.Width / 1e6:0.###} mm is under the minimum {board.Setup.MinTrackWidth / 1e6:0.###} mm", [t])).ToList();
}

/// <summary>Track ends touching no other copper of their net.</summary>
public sealed class DanglingTrackRule : IDrcRule
{
    public const string RuleId = "track_dangling";
    public string Id => RuleId;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    public List<DrcViolation> Check(Board board, DrcSettings settings)
    {
        var found = new List<DrcViolation>();
        foreach (var track in board.Tracks)
        {
            foreach (var end in new[] { track.Start, track.End })
            {
                // Passes half the track width as reach, so an end counts as joined when other
                // copper comes within that plus the other item's own half size.
                if (!CopperAt.Touches(board, track, end, track.Layer, track.NetCode, track.Width / 2))
                {
                    found.Add(new DrcViolation(RuleId, DefaultSeverity, $"Track end at {UnconnectedItemsRule.Mm(end)} is not connected", [track]));
                    // Stops after the first dangling end, giving at most one finding per track
                    // even when both ends dangle.
                    break;
                }
            }
        }
        return found;
    }
}

/// <summary>Vias joined to copper on fewer than two layers (or to none).</summary>
public sealed class DanglingViaRule : IDrcRule
{
    public const string RuleId = "via_dangling";
    public string Id => RuleId;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    public List<DrcViolation> Check(Board board, DrcSettings settings)
    {
        var found = new List<DrcViolation>();
        foreach (var via in board.Vias)
        {
            var layers = via.Padstack.Layers.IsEmpty ? LayerSet.Of(via.TopLayer, via.BottomLayer) : via.Padstack.Layers;
            var radius = (via.Padstack.GetPrimaryCopperProps()?.Shape.Size.X ?? 0) / 2;
            // Counts only the via's layers where other copper of its net touches it. A via joined
            // on just one layer is reported, with that count in the text.
            var connected = layers.Count(layer => CopperAt.Touches(board, via, via.Position, layer, via.NetCode, radius));
            if (connected < 2)
                found.Add(new DrcViolation(RuleId, DefaultSeverity,
                    $"Via at {UnconnectedItemsRule.Mm(via.Position)} connects {connected} layer(s)", [via]));
        }
        return found;
    }
}

/// <summary>
/// Pads inside a copper zone of their own net that the zone's fill does not reach, so their thermal
/// relief is starved. The first item is the pad, the second the zone.
/// </summary>
public sealed class StrandedThermalRule : IDrcRule
{
    public const string RuleId = "starved_thermal";
    public string Id => RuleId;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    public List<DrcViolation> Check(Board board, DrcSettings settings)
    {
        var found = new List<DrcViolation>();
        // Skips rule areas, zones with no net (net code 0 or below) and zones with no fill.
        foreach (var zone in board.Zones.Where(z => !z.IsRuleArea && z.NetCode > 0 && z.FilledPolygons.Count > 0))
        {
            foreach (var fp in board.Footprints)
            {
                foreach (var pad in fp.Pads.Where(p => p.NetCode == zone.NetCode))
                {
                    foreach (var layer in zone.Layers.Where(l => ConnectivityBuilder.PadPresentsCopperOnLayer(pad, l)))
                    {
                        // Only a pad whose centre lies inside one of the zone's outlines is
                        // expected to receive a thermal connection.
                        if (!zone.Outlines.Any(o => CopperPourConnectHelper.PointInPolygon(pad.AbsolutePosition, o))) continue;
                        // A layer with no fill gives an empty list, so no probe can hit and the
                        // pad is reported.
                        var fill = zone.FilledPolygons.GetValueOrDefault(layer) ?? [];
                        var size = pad.Padstack.GetCopperProps(layer)?.Shape.Size ?? Vector2L.Zero;
                        // Places probes just past the spokes. A 2 × 1 mm pad with a 0.5 mm gap and
                        // 0.5 mm spokes gives 1 + 0.5 + 0.5 = 2 mm from the centre. The four
                        // probes lie on the board axes and do not turn with the pad.
                        var reach = Math.Max(size.X, size.Y) / 2 + zone.ThermalGap + zone.ThermalSpokeWidth;
                        var probes = new[] { new Vector2L(reach, 0), new Vector2L(-reach, 0), new Vector2L(0, reach), new Vector2L(0, -reach) };
                        if (probes.Any(d => fill.Any(poly => CopperPourConnectHelper.PointInPolygon(pad.AbsolutePosition + d, poly)))) continue;
                        found.Add(new DrcViolation(RuleId, DefaultSeverity,
                            $"Pad {fp.Reference}.{pad.Number} is not reached by the fill of zone {zone.Name} on {layer}", [pad, zone]));
                        // Reports each pad once per zone, even when several layers are starved.
                        break;
                    }
                }
            }
        }
        return found;
    }
}

/// <summary>Whether a point of an item meets other copper of its net on a layer.</summary>
internal static class CopperAt
{
    /// <summary>
    /// Excludes only the item itself (compared by reference) among tracks and vias. Pads and zones
    /// are never excluded.
    /// </summary>
    public static bool Touches(Board board, BoardItem self, Vector2L at, LayerId layer, int net, long reach)
    {
        foreach (var t in board.Tracks)
            if (!ReferenceEquals(t, self) && t.NetCode == net && t.Layer == layer
                && Math.Sqrt(SegmentGeometry.SquaredPointToSegmentDistance(at, t.Start, t.End)) <= reach + t.Width / 2)
                return true;
        // Tests arcs only at their two end points, not along the curve.
        foreach (var a in board.Arcs)
            if (a.NetCode == net && a.Layer == layer && (a.Start.DistanceTo(at) <= reach + a.Width / 2 || a.End.DistanceTo(at) <= reach + a.Width / 2))
                return true;
        foreach (var v in board.Vias)
        {
            if (ReferenceEquals(v, self) || v.NetCode != net) continue;
            var layers = v.Padstack.Layers.IsEmpty ? LayerSet.Of(v.TopLayer, v.BottomLayer) : v.Padstack.Layers;
            if (layers.Contains(layer) && v.Position.DistanceTo(at) <= reach + (v.Padstack.GetPrimaryCopperProps()?.Shape.Size.X ?? 0) / 2)
                return true;
        }
        foreach (var fp in board.Footprints)
            foreach (var pad in fp.Pads)
                if (pad.NetCode == net && ConnectivityBuilder.PadPresentsCopperOnLayer(pad, layer)
                    && ConnectivityBuilder.PointTouchesPadShape(pad, fp, at, reach))
                    return true;
        // A zone counts only when the point lies inside one of its filled polygons on that layer;
        // reach is not applied here.
        foreach (var zone in board.Zones)
            if (zone.NetCode == net && zone.FilledPolygons.TryGetValue(layer, out var polys)
                && polys.Any(p => CopperPourConnectHelper.PointInPolygon(at, p)))
                return true;
        return false;
    }
}
