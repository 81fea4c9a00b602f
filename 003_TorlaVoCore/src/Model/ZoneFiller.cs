/*
 * Fills the copper zones of a board. FillAllZones fills zones from highest priority down,
 * rewriting each zone's FilledPolygons and IslandIndices. Fill builds one layer's copper as the
 * zone area minus grown obstacles, using PadOutline and ToPath. It then thins out slivers and
 * gathers anchor points of the zone's net. Collect walks the resulting polygon tree, marks or
 * drops islands and records the index of each kept island. Fracture turns each region and its
 * holes into one polygon. Because of this order, a zone's fill depends on the fills of zones with
 * higher priority that were made earlier in the same pass.
 */
using Clipper2Lib;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Model;

/// <summary>
/// Fills copper zones: on each of its layers a zone takes its outline (cut to the board outline),
/// removes every other net's copper grown by the zone clearance and the areas of rule areas that
/// forbid copper pour, drops slivers thinner than its minimum thickness and, unless told to keep
/// them, islands touching none of its net's copper. Pads of its own net join solidly unless the
/// zone connects no pads. Holes are joined to their outer edge (fractured) as KiCad stores fills.
/// </summary>
public static class ZoneFiller
{
    public static void FillAllZones(Board board)
    {
        var outline = BoardOutlineService.AnalyzeBoardOutline(board);
        // Higher-priority zones are filled first so that their new fills already exist when
        // lower-priority zones read them as obstacles.
        foreach (var zone in board.Zones.Where(z => !z.IsRuleArea).OrderByDescending(z => z.Priority))
        {
            // Both are cleared because Collect appends island indices by position in the new list;
            // old entries would point at the wrong regions.
            zone.FilledPolygons.Clear();
            zone.IslandIndices.Clear();
            foreach (var layer in zone.Layers.Where(l => l.IsCopperLayer()))
            {
                var fill = Fill(board, zone, layer, outline);
                // A layer whose fill comes out empty gets no entry at all, so readers must not
                // expect a key for every layer of the zone.
                if (fill.Count > 0) zone.FilledPolygons[layer] = fill;
            }
        }
    }

    /// <summary>The centre of the pad's copper: its position plus its shape offset turned with the pad.</summary>
    public static Vector2L PadWorldPosition(Pad pad, Footprint footprint)
    {
        var offset = pad.Padstack.GetPrimaryCopperProps()?.Shape.Offset ?? Vector2L.Zero;
        // The offset turns by footprint and pad orientation together; with a footprint at 90° and
        // a pad at 0°, an offset of (1000, 0) is turned a quarter turn before it is added.
        return pad.AbsolutePosition + Vector2L.Rotate(offset, footprint.Orientation.Degrees + pad.Orientation.Degrees);
    }

    static List<List<Vector2L>> Fill(Board board, Zone zone, LayerId layer, BoardOutlineAnalysis outline)
    {
        var area = new Paths64(zone.Outlines.Select(ToPath));
        area = Clipper.Union(area, FillRule.NonZero);
        // Even-odd intersection removes board cutouts. Without a valid outline the area stays
        // unclipped.
        if (outline.IsValid) area = Clipper.Intersect(area, outline.ValidatedContours, FillRule.EvenOdd);
        // A clearance of zero or less falls back to the board default.
        var clearance = zone.Clearance > 0 ? zone.Clearance : board.Setup.DefaultZoneClearance;

        var obstacles = new Paths64();
        // Each track becomes a round-ended capsule. A 200000 nm wide track with 200000 nm
        // clearance has a radius of 300000 nm.
        foreach (var track in board.Tracks.Where(t => t.Layer == layer && t.NetCode != zone.NetCode))
            obstacles.AddRange(Clipper.InflatePaths(new Paths64 { ToPath([track.Start, track.End]) },
                track.Width / 2.0 + clearance, JoinType.Round, EndType.Round));
        foreach (var via in board.Vias.Where(v => v.NetCode != zone.NetCode))
        {
            var layers = via.Padstack.Layers.IsEmpty ? LayerSet.Of(via.TopLayer, via.BottomLayer) : via.Padstack.Layers;
            if (!layers.Contains(layer)) continue;
            // Only the X size is used, so the via is taken as a circle; with no copper props it
            // shrinks to a circle of radius clearance.
            var size = via.Padstack.GetPrimaryCopperProps()?.Shape.Size.X ?? 0;
            obstacles.Add(Clipper.Ellipse(new Point64(via.Position.X, via.Position.Y), size / 2.0 + clearance, size / 2.0 + clearance));
        }
        var anchors = new List<Vector2L>();
        foreach (var fp in board.Footprints)
        {
            foreach (var pad in fp.Pads)
            {
                var onLayer = pad.Padstack.Layers.Contains(layer) && pad.Attribute != PadMountType.Npth;
                var sameNet = pad.NetCode == zone.NetCode && zone.NetCode > 0 && onLayer;
                if (sameNet) anchors.Add(pad.AbsolutePosition);
                // Same-net pads anchor islands and are left as copper, unless the zone connects no
                // pads; then they are cut out with clearance.
                if (sameNet && zone.PadConnection != ZoneConnection.None) continue;
                // NPTH pads never pass this test, so they are always obstacles on every layer.
                if (!onLayer && pad.Attribute != PadMountType.Npth) continue;
                obstacles.Add(PadOutline(pad, fp, clearance));
            }
        }
        // Keepout outlines are cut as drawn, with no clearance added.
        foreach (var keepout in board.Zones.Where(z => z.IsRuleArea && z.KeepoutNoCopperPour && z.Layers.Contains(layer)))
            obstacles.AddRange(keepout.Outlines.Select(ToPath));
        // The test is strictly greater, so zones of equal priority do not cut into each other.
        foreach (var other in board.Zones.Where(z => !z.IsRuleArea && z != zone && z.NetCode != zone.NetCode && z.Priority > zone.Priority))
            if (other.FilledPolygons.TryGetValue(layer, out var higher))
                obstacles.AddRange(Clipper.InflatePaths(new Paths64(higher.Select(ToPath)), clearance, JoinType.Round, EndType.Polygon));

        var copper = Clipper.Difference(area, Clipper.Union(obstacles, FillRule.NonZero), FillRule.NonZero);
        if (zone.MinThickness > 0)
        {
            // Shrinking then growing by half of MinThickness removes necks thinner than it; with
            // 250000 nm, a 200000 nm neck vanishes and does not come back.
            copper = Clipper.InflatePaths(copper, -zone.MinThickness / 2.0, JoinType.Round, EndType.Polygon);
            copper = Clipper.InflatePaths(copper, zone.MinThickness / 2.0, JoinType.Round, EndType.Polygon);
        }
        anchors.AddRange(board.Tracks.Where(t => t.Layer == layer && t.NetCode == zone.NetCode).SelectMany(t => new[] { t.Start, t.End }));
        anchors.AddRange(board.Vias.Where(v => v.NetCode == zone.NetCode).Select(v => v.Position));

        var tree = new PolyTree64();
        var clipper = new Clipper64();
        clipper.AddSubject(copper);
        // A union into a PolyTree gives the nesting of regions, holes and islands inside holes.
        clipper.Execute(ClipType.Union, FillRule.NonZero, tree);
        var result = new List<List<Vector2L>>();
        for (int i = 0; i < tree.Count; i++) Collect(tree[i], zone, layer, anchors, result);
        return result;
    }

    /// <summary>Adds each outer region (with its holes fractured in) and recurses into islands inside holes.</summary>
    static void Collect(PolyPath64 outer, Zone zone, LayerId layer, List<Vector2L> anchors, List<List<Vector2L>> result)
    {
        var holes = new List<Path64>();
        for (int i = 0; i < outer.Count; i++)
        {
            var hole = outer[i];
            holes.Add(hole.Polygon!);
            // Islands inside holes are collected first, so they come before their enclosing region
            // in the result.
            for (int j = 0; j < hole.Count; j++) Collect(hole[j], zone, layer, anchors, result);
        }
        var region = outer.Polygon!;
        bool Inside(Vector2L p) =>
            Clipper.PointInPolygon(new Point64(p.X, p.Y), region) != PointInPolygonResult.IsOutside
            && holes.All(h => Clipper.PointInPolygon(new Point64(p.X, p.Y), h) != PointInPolygonResult.IsInside);
        // A zone with net 0 never has islands. Points on a region or hole edge count as inside.
        bool island = zone.NetCode > 0 && !anchors.Any(Inside);
        if (island && zone.IslandRemovalMode == ZoneIslandRemovalMode.Always) return;
        // The index is the island's position in the list stored in FilledPolygons for this layer.
        if (island) zone.IslandIndices.Add((layer, result.Count));
        result.Add(Fracture(region, holes));
    }

    /// <summary>Joins each hole to the outer edge by a zero-width cut, giving one polygon.</summary>
    static List<Vector2L> Fracture(Path64 outer, List<Path64> holes)
    {
        var polygon = outer.Select(p => new Vector2L(p.X, p.Y)).ToList();
        foreach (var hole in holes.OrderBy(h => h.Min(p => p.X)))
        {
            var points = hole.Select(p => new Vector2L(p.X, p.Y)).ToList();
            var start = points.IndexOf(points.MinBy(p => p.X));
            var from = points[start];
            // The nearest vertex is searched in the polygon as it grows, so earlier bridges can
            // serve as join points.
            var join = Enumerable.Range(0, polygon.Count).MinBy(i => polygon[i].SquaredDistanceTo(from));
            var bridge = new List<Vector2L> { polygon[join] };
            // The loop runs to Count inclusive, so the hole closes on its start point; the path
            // goes join, around the hole, back to the start, then on to the join's next vertex.
            for (int k = 0; k <= points.Count; k++) bridge.Add(points[(start + k) % points.Count]);
            polygon.InsertRange(join + 1, bridge);
        }
        return polygon;
    }

    static Path64 PadOutline(Pad pad, Footprint fp, long clearance)
    {
        var shape = pad.Padstack.GetPrimaryCopperProps()?.Shape ?? new ShapeProps();
        var size = shape.Size;
        // An NPTH pad whose drill is wider than its copper is cut by the drill size.
        if (pad.Attribute == PadMountType.Npth && pad.Padstack.Drill.Size.X > size.X) size = pad.Padstack.Drill.Size;
        var centre = PadWorldPosition(pad, fp);
        // This reads as Circle, or an Oval with equal sides.
        if (shape.Shape == PadShape.Circle || size.X == size.Y && shape.Shape == PadShape.Oval)
            return Clipper.Ellipse(new Point64(centre.X, centre.Y), size.X / 2.0 + clearance, size.X / 2.0 + clearance);
        var angle = fp.Orientation.Degrees + pad.Orientation.Degrees;
        // Any other shape is cut as its bounding rectangle turned by the pad angle; ovals get
        // rounded corners when inflated.
        var hx = size.X / 2;
        var hy = size.Y / 2;
        var corners = new[] { new Vector2L(-hx, -hy), new Vector2L(hx, -hy), new Vector2L(hx, hy), new Vector2L(-hx, hy) }
            .Select(c => centre + Vector2L.Rotate(c, angle)).ToList();
        return Clipper.InflatePaths(new Paths64 { ToPath(corners) }, clearance,
            shape.Shape == PadShape.Oval ? JoinType.Round : JoinType.Miter, EndType.Polygon)[0];
    }

    static Path64 ToPath(IEnumerable<Vector2L> points) => new(points.Select(p => new Point64(p.X, p.Y)));
}
