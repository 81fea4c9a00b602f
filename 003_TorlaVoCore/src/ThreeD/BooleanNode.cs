/*
 * Combines two scene nodes' meshes into one solid by constructive solid geometry. Each operand's
 * triangles are moved by that operand's local transform and turned into polygons that carry their
 * plane, and two BSP trees are built from them. A fixed sequence of clip and invert calls then
 * keeps the right parts of each surface, and the merged polygons are fanned back into triangles.
 * The result is computed on first access and cached.
 */
using System.Numerics;
using TorlaVo.Core.ThreeD.Csg;

namespace TorlaVo.Core.ThreeD;

/// <summary>
/// The union, difference or intersection of two operand nodes' meshes (each placed by its local
/// transform), computed with binary space partitioning trees. The operands are not children, so
/// they are not drawn themselves.
/// </summary>
public sealed class BooleanNode(string name, BooleanOp operation, SceneNode left, SceneNode right) : SceneNode(name)
{
    Mesh? _result;

    public BooleanOp Operation { get; } = operation;
    public SceneNode Left { get; } = left;
    public SceneNode Right { get; } = right;

    public Mesh ResultMesh => _result ??= Compute();

    public override BoundingBox3 GetLocalBounds() => ResultMesh.Bounds;

    Mesh Compute()
    {
        var a = new BspNode(Polygons(Left));
        var b = new BspNode(Polygons(Right));
        switch (Operation)
        {
            case BooleanOp.Union:
                // Union removes each operand's surface that lies inside the other; the inverted
                // pass on b drops faces that coincide with a's surface, so shared faces are not
                // kept twice.
                a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert();
                a.Build(b.AllPolygons());
                break;
            case BooleanOp.Difference:
                // Difference turns a inside out, so clipping keeps the parts of b that lie inside
                // a; a final invert restores the outward facing.
                a.Invert(); a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert();
                a.Build(b.AllPolygons()); a.Invert();
                break;
            default:
                a.Invert(); b.ClipTo(a); b.Invert(); a.ClipTo(b); b.ClipTo(a);
                a.Build(b.AllPolygons()); a.Invert();
                break;
        }
        // Convex polygons are fanned from their first vertex, so a polygon of n vertices gives n −
        // 2 triangles.
        return Mesh.FromTriangles(a.AllPolygons().SelectMany(p =>
            Enumerable.Range(1, p.Vertices.Count - 2).Select(i => (p.Vertices[0], p.Vertices[i], p.Vertices[i + 1]))));
    }

    static List<CsgPolygon> Polygons(SceneNode node)
    {
        // A BooleanNode operand recurses through its own cached result; any other node type
        // contributes no polygons.
        var mesh = node switch
        {
            MeshNode m => m.Mesh,
            PrimitiveNode p => p.Mesh,
            BooleanNode b => b.ResultMesh,
            _ => null,
        };
        var list = new List<CsgPolygon>();
        if (mesh is null) return list;
        for (int i = 0; i + 2 < mesh.Indices.Length; i += 3)
        {
            var points = new List<Vector3>(3);
            // Vertices are moved by the operand's local transform, so both operands are combined
            // in this node's space.
            for (int k = 0; k < 3; k++) points.Add(Vector3.Transform(mesh.Vertices[mesh.Indices[i + k]].Position, node.LocalTransform));
            if (CsgPolygon.TryCreate(points) is { } polygon) list.Add(polygon);
        }
        return list;
    }
}
