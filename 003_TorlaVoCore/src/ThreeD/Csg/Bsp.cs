/*
 * Provides the polygon and tree types behind the mesh booleans. CsgPolygon stores a convex polygon
 * with its plane and sorts other polygons against that plane, cutting any that cross it. BspNode
 * builds a tree whose splitting planes come from the polygons it receives, and offers the invert,
 * clip and collect operations that a boolean is composed of. Flipping or cutting creates new
 * polygons instead of changing existing ones.
 */
using System.Numerics;

namespace TorlaVo.Core.ThreeD.Csg;

/// <summary>A convex polygon with its plane (normal · p = W).</summary>
internal sealed class CsgPolygon(List<Vector3> vertices, Vector3 normal, float w)
{
    /// <summary>
    /// Vertices within 1e-5 of a plane count as lying on it.
    /// </summary>
    public const float Epsilon = 1e-5f;
    public List<Vector3> Vertices { get; } = vertices;
    public Vector3 Normal { get; } = normal;
    public float W { get; } = w;

    public static CsgPolygon? TryCreate(List<Vector3> vertices)
    {
        // The normal comes from the first three vertices, so the list needs at least three, and
        // their winding sets which side is the front.
        var n = Vector3.Cross(vertices[1] - vertices[0], vertices[2] - vertices[0]);
        // A triangle with collinear or nearly collinear edges has no usable plane and is rejected;
        // callers skip it.
        if (n.LengthSquared() < 1e-12f) return null;
        n = Vector3.Normalize(n);
        return new CsgPolygon(vertices, n, Vector3.Dot(n, vertices[0]));
    }

    /// <summary>
    /// Reversing the vertex order while negating the plane keeps the winding consistent with the
    /// new normal.
    /// </summary>
    public CsgPolygon Flipped() => new(Enumerable.Reverse(Vertices).ToList(), -Normal, -W);

    VertexClassification Classify(Vector3 p)
    {
        // Signed distance from the plane along the unit normal; for example, with W = 2, a point
        // whose dot product is 2.5 lies in front.
        var t = Vector3.Dot(Normal, p) - W;
        return t < -Epsilon ? VertexClassification.Back : t > Epsilon ? VertexClassification.Front : VertexClassification.Coplanar;
    }

    /// <summary>Sorts <paramref name="polygon"/> by this plane, cutting it when it spans the plane.</summary>
    public void Split(CsgPolygon polygon, List<CsgPolygon> coplanarFront, List<CsgPolygon> coplanarBack,
        List<CsgPolygon> front, List<CsgPolygon> back)
    {
        var types = polygon.Vertices.Select(Classify).ToList();
        // Or-ing the vertex classes sums up the polygon: all coplanar stays Coplanar, front only
        // gives Front, back only gives Back, and a mix falls to the default branch.
        var kind = types.Aggregate(VertexClassification.Coplanar, (acc, t) => acc | t);
        switch (kind)
        {
            case VertexClassification.Coplanar:
                (Vector3.Dot(Normal, polygon.Normal) > 0 ? coplanarFront : coplanarBack).Add(polygon);
                break;
            case VertexClassification.Front: front.Add(polygon); break;
            case VertexClassification.Back: back.Add(polygon); break;
            default:
                var f = new List<Vector3>();
                var b = new List<Vector3>();
                for (int i = 0; i < polygon.Vertices.Count; i++)
                {
                    int j = (i + 1) % polygon.Vertices.Count;
                    var (ti, tj) = (types[i], types[j]);
                    var (vi, vj) = (polygon.Vertices[i], polygon.Vertices[j]);
                    // Coplanar vertices go to both halves, so the two pieces share the cut.
                    if (ti != VertexClassification.Back) f.Add(vi);
                    if (ti != VertexClassification.Front) b.Add(vi);
                    if ((ti | tj) == VertexClassification.Spanning)
                    {
                        // Fraction along the edge where it crosses the plane; for example, vi 1
                        // behind and vj 3 in front give t = 1/4.
                        var t = (W - Vector3.Dot(Normal, vi)) / Vector3.Dot(Normal, vj - vi);
                        var v = Vector3.Lerp(vi, vj, t);
                        f.Add(v);
                        b.Add(v);
                    }
                }
                // Both pieces keep the original plane, and a piece with fewer than three vertices
                // is discarded.
                if (f.Count >= 3) front.Add(new CsgPolygon(f, polygon.Normal, polygon.W));
                if (b.Count >= 3) back.Add(new CsgPolygon(b, polygon.Normal, polygon.W));
                break;
        }
    }
}

/// <summary>A BSP tree node: a splitting plane, the polygons on it, and front/back subtrees.</summary>
internal sealed class BspNode
{
    CsgPolygon? _plane;
    BspNode? _front;
    BspNode? _back;
    List<CsgPolygon> _polygons = [];

    public BspNode(List<CsgPolygon> polygons) => Build(polygons);

    BspNode()
    {
    }

    public void Invert()
    {
        // Flipping every polygon and the plane and swapping the subtrees turns the solid inside
        // out.
        _polygons = _polygons.Select(p => p.Flipped()).ToList();
        _plane = _plane?.Flipped();
        _front?.Invert();
        _back?.Invert();
        (_front, _back) = (_back, _front);
    }

    List<CsgPolygon> ClipPolygons(List<CsgPolygon> polygons)
    {
        // A node without a plane has nothing to clip against and returns a copy of the list.
        if (_plane is null) return [.. polygons];
        var front = new List<CsgPolygon>();
        var back = new List<CsgPolygon>();
        foreach (var p in polygons) _plane.Split(p, front, back, front, back);
        front = _front?.ClipPolygons(front) ?? front;
        // Polygons that reach the back of a node with no back subtree are inside this tree's solid
        // and are dropped; on the front side they are kept.
        back = _back?.ClipPolygons(back) ?? [];
        return [.. front, .. back];
    }

    /// <summary>Removes from this tree every polygon inside <paramref name="other"/>.</summary>
    public void ClipTo(BspNode other)
    {
        // Clipping recurses through every node, so each stored polygon is tested against the other
        // tree.
        _polygons = other.ClipPolygons(_polygons);
        _front?.ClipTo(other);
        _back?.ClipTo(other);
    }

    public List<CsgPolygon> AllPolygons()
    {
        var all = new List<CsgPolygon>(_polygons);
        if (_front is not null) all.AddRange(_front.AllPolygons());
        if (_back is not null) all.AddRange(_back.AllPolygons());
        return all;
    }

    public void Build(List<CsgPolygon> polygons)
    {
        if (polygons.Count == 0) return;
        // The first polygon's plane becomes the splitter only on the first build; later builds, as
        // in a union, keep the existing plane and push new polygons down.
        _plane ??= polygons[0];
        var front = new List<CsgPolygon>();
        var back = new List<CsgPolygon>();
        // Coplanar polygons of either facing stay at this node; the rest descend, creating child
        // nodes as needed.
        foreach (var p in polygons) _plane.Split(p, _polygons, _polygons, front, back);
        if (front.Count > 0) (_front ??= new BspNode()).Build(front);
        if (back.Count > 0) (_back ??= new BspNode()).Build(back);
    }
}
