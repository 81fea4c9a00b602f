using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Model.Connectivity;

/// <summary>
/// Finds which copper of each net touches: pads, tracks, arcs, vias and (optionally) filled zones
/// are grouped into clusters, and every net left in several clusters gets ratsnest lines, the
/// shortest links that would join its clusters (a minimum spanning tree).
/// </summary>
public static class ConnectivityBuilder
{
    sealed record Anchor(BoardItem Item, Footprint? Footprint, Vector2L At, LayerSet Layers, long Reach);

    /// <param name="checkDanglingEnds">
    /// When true, a track or arc end touching no other copper of its net is not offered as a
    /// ratsnest link end (unless its cluster has no other point), so links join the copper a stub
    /// hangs from rather than the stub's loose tip.
    /// </param>
    public static ConnectivityState Build(Board board, long toleranceNm = 0, bool includeZones = true, bool checkDanglingEnds = false)
    {
        var state = new ConnectivityState();
        var byNet = new Dictionary<int, List<Anchor>>();
        void Add(int net, Anchor anchor)
        {
            if (net <= 0) return;
            if (!byNet.TryGetValue(net, out var list)) byNet[net] = list = [];
            list.Add(anchor);
        }

        foreach (var fp in board.Footprints)
            foreach (var pad in fp.Pads)
                Add(pad.NetCode, new Anchor(pad, fp, pad.AbsolutePosition, pad.Padstack.Layers.Intersection(LayerSet.AllCopperLayers), 0));
        foreach (var t in board.Tracks)
        {
            Add(t.NetCode, new Anchor(t, null, t.Start, LayerSet.Of(t.Layer), t.Width / 2));
            Add(t.NetCode, new Anchor(t, null, t.End, LayerSet.Of(t.Layer), t.Width / 2));
        }
        foreach (var a in board.Arcs)
        {
            Add(a.NetCode, new Anchor(a, null, a.Start, LayerSet.Of(a.Layer), a.Width / 2));
            Add(a.NetCode, new Anchor(a, null, a.End, LayerSet.Of(a.Layer), a.Width / 2));
        }
        foreach (var v in board.Vias)
        {
            var size = v.Padstack.GetPrimaryCopperProps()?.Shape.Size.X ?? 0;
            var layers = v.Padstack.Layers.IsEmpty ? LayerSet.Of(v.TopLayer, v.BottomLayer) : v.Padstack.Layers;
            Add(v.NetCode, new Anchor(v, null, v.Position, layers, size / 2));
        }

        foreach (var (net, anchors) in byNet)
        {
            var parent = new Dictionary<BoardItem, BoardItem>(ReferenceEqualityComparer.Instance);
            BoardItem Find(BoardItem x)
            {
                while (parent.TryGetValue(x, out var p) && !ReferenceEquals(p, x)) x = parent[x] = parent.GetValueOrDefault(p, p);
                return x;
            }
            void Union(BoardItem a, BoardItem b) => parent[Find(a)] = Find(b);
            foreach (var anchor in anchors) parent.TryAdd(anchor.Item, anchor.Item);
            var touching = new bool[anchors.Count];

            for (int i = 0; i < anchors.Count; i++)
            {
                for (int j = i + 1; j < anchors.Count; j++)
                {
                    var (a, b) = (anchors[i], anchors[j]);
                    if (ReferenceEquals(a.Item, b.Item) || a.Layers.Intersection(b.Layers).IsEmpty) continue;
                    bool aOnB = Touches(a, b, toleranceNm), bOnA = Touches(b, a, toleranceNm);
                    if (aOnB || bOnA) Union(a.Item, b.Item);
                    touching[i] |= aOnB;
                    touching[j] |= bOnA;
                }
            }
            if (includeZones)
            {
                foreach (var zone in board.Zones.Where(z => z.NetCode == net && !z.IsRuleArea))
                {
                    parent.TryAdd(zone, zone);
                    for (int k = 0; k < anchors.Count; k++)
                        foreach (var (layer, polygons) in zone.FilledPolygons)
                            if (anchors[k].Layers.Contains(layer) && polygons.Any(poly => CopperPourConnectHelper.PointInPolygon(anchors[k].At, poly)))
                            {
                                Union(anchors[k].Item, zone);
                                touching[k] = true;
                            }
                }
            }

            var clusters = parent.Keys.GroupBy(Find, ReferenceEqualityComparer.Instance)
                .Select(g => new CopperCluster(g.ToList())).ToList();
            state.Clusters.AddRange(clusters);
            if (clusters.Count < 2) continue;

            // Prim's tree over clusters, each link the closest pair of anchor points.
            bool Offered(int k) => !checkDanglingEnds || touching[k] || anchors[k].Item is not (Track or TrackArc);
            var points = clusters.Select(c => Enumerable.Range(0, anchors.Count).Where(k => c.Items.Contains(anchors[k].Item))
                .OrderBy(k => Offered(k) ? 0 : 1).TakeWhile((k, n) => n == 0 || Offered(k)).Select(k => anchors[k].At)
                .DefaultIfEmpty(c.Items.OfType<Zone>().SelectMany(z => z.Outlines).SelectMany(o => o).FirstOrDefault()).ToList()).ToList();
            var inTree = new HashSet<int> { 0 };
            while (inTree.Count < clusters.Count)
            {
                (double Dist, int From, int To, Vector2L A, Vector2L B) best = (double.MaxValue, -1, -1, default, default);
                foreach (var i in inTree)
                    for (int j = 0; j < clusters.Count; j++)
                    {
                        if (inTree.Contains(j)) continue;
                        foreach (var pa in points[i])
                            foreach (var pb in points[j])
                            {
                                var d = pa.DistanceTo(pb);
                                if (d < best.Dist) best = (d, i, j, pa, pb);
                            }
                    }
                inTree.Add(best.To);
                state.RatsnestLines.Add(new RatsnestLine(net, best.A, best.B, clusters[best.From], clusters[best.To]));
            }
        }
        return state;
    }

    /// <summary>True when <paramref name="a"/>'s point lands on <paramref name="b"/>'s copper.</summary>
    static bool Touches(Anchor a, Anchor b, long tolerance)
    {
        if (b.Item is Pad pad && b.Footprint is not null)
            return PointTouchesPadShape(pad, b.Footprint, a.At, a.Reach + tolerance);
        if (b.Item is Track t && a.Item is not Pad)
            return Math.Sqrt(SegmentGeometry.SquaredPointToSegmentDistance(a.At, t.Start, t.End)) <= b.Reach + tolerance;
        return a.At.DistanceTo(b.At) <= Math.Max(a.Reach, b.Reach) + tolerance;
    }

    /// <summary>True when the pad has copper on <paramref name="layer"/> (a plated or SMD pad listing it).</summary>
    public static bool PadPresentsCopperOnLayer(Pad pad, LayerId layer) =>
        pad.Attribute != PadMountType.Npth && pad.Padstack.Layers.Contains(layer) && pad.Padstack.GetCopperProps(layer) is not null;

    /// <summary>
    /// True when <paramref name="point"/> lies within the pad's copper grown by
    /// <paramref name="halfWidth"/> (a track's half width): circle, oval and rectangle shapes,
    /// rounded rectangles taken as rectangles, turned with the pad and its footprint.
    /// </summary>
    public static bool PointTouchesPadShape(Pad pad, Footprint footprint, Vector2L point, long halfWidth)
    {
        var shape = pad.Padstack.GetPrimaryCopperProps()?.Shape;
        if (shape is null) return false;
        var angle = footprint.Orientation.Degrees + pad.Orientation.Degrees;
        var local = Vector2L.Rotate(point - pad.AbsolutePosition, -angle) - shape.Offset;
        double hx = shape.Size.X / 2.0, hy = shape.Size.Y / 2.0;
        switch (shape.Shape)
        {
            case PadShape.Circle:
                return local.DistanceTo(Vector2L.Zero) <= hx + halfWidth;
            case PadShape.Oval:
                // A capsule: the distance to its centre line against the smaller half size.
                var r = Math.Min(hx, hy);
                var (ax, ay) = hx >= hy ? (hx - r, 0.0) : (0.0, hy - r);
                var cx = Math.Clamp(local.X, -ax, ax);
                var cy = Math.Clamp(local.Y, -ay, ay);
                return Math.Sqrt((local.X - cx) * (local.X - cx) + (local.Y - cy) * (local.Y - cy)) <= r + halfWidth;
            default:
                return Math.Abs(local.X) <= hx + halfWidth && Math.Abs(local.Y) <= hy + halfWidth;
        }
    }
}

/// <summary>Copper of one net found touching: pads, tracks, arcs, vias and zones.</summary>
public sealed record CopperCluster(IReadOnlyList<BoardItem> Items);

/// <summary>A missing link of a net, from a point of one cluster to the nearest point of another.</summary>
public sealed record RatsnestLine(int NetCode, Vector2L Start, Vector2L End, CopperCluster ClusterA, CopperCluster ClusterB)
{
    public double Distance => Start.DistanceTo(End);
}

/// <summary>The clusters of every net and the ratsnest lines still to route.</summary>
public class ConnectivityGraph
{
    public List<CopperCluster> Clusters { get; } = [];
    public List<RatsnestLine> RatsnestLines { get; } = [];

    /// <summary>The clusters of one net.</summary>
    public IReadOnlyList<CopperCluster> GetClusters(int netCode) =>
        Clusters.Where(c => c.Items.Count > 0 && NetOf(c.Items[0]) == netCode).ToList();

    /// <summary>The cluster holding <paramref name="item"/>, or null when it is on no net.</summary>
    public CopperCluster? FindClusterContaining(BoardItem item) =>
        Clusters.FirstOrDefault(c => c.Items.Any(i => ReferenceEquals(i, item)));

    public IReadOnlyList<RatsnestLine> GetRatsnestLines(int netCode) => RatsnestLines.Where(l => l.NetCode == netCode).ToList();

    static int NetOf(BoardItem item) => item switch
    {
        Pad p => p.NetCode,
        Track t => t.NetCode,
        TrackArc a => a.NetCode,
        Via v => v.NetCode,
        Zone z => z.NetCode,
        _ => 0,
    };
}

/// <summary>A board's connectivity as built.</summary>
public sealed class ConnectivityState : ConnectivityGraph;
