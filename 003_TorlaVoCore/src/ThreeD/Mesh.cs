using System.Numerics;

namespace TorlaVo.Core.ThreeD;

/// <summary>A mesh vertex: position, normal and RGBA colour.</summary>
public readonly record struct MeshVertex(float X, float Y, float Z, float NX, float NY, float NZ, float R, float G, float B, float A)
{
    public static MeshVertex Create(float x, float y, float z, float nx, float ny, float nz, float r, float g, float b, float a) =>
        new(x, y, z, nx, ny, nz, r, g, b, a);

    public Vector3 Position => new(X, Y, Z);
}

/// <summary>A triangle mesh: vertices and three indices per triangle.</summary>
public sealed class Mesh(MeshVertex[] vertices, int[] indices)
{
    public MeshVertex[] Vertices { get; } = vertices;
    public int[] Indices { get; } = indices;
    public bool IsEmpty => Vertices.Length == 0 || Indices.Length < 3;

    public BoundingBox3 Bounds => Vertices.Aggregate(BoundingBox3.Invalid, (box, v) => box.Include(v.Position));

    /// <summary>A mesh from triangles given as position triples, each with its face normal, in the default material colour.</summary>
    internal static Mesh FromTriangles(IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> triangles)
    {
        var vertices = new List<MeshVertex>();
        var material = SceneMaterial.Default;
        foreach (var (a, b, c) in triangles)
        {
            var n = Vector3.Cross(b - a, c - a);
            if (n.LengthSquared() == 0) continue;
            n = Vector3.Normalize(n);
            foreach (var p in new[] { a, b, c })
                vertices.Add(MeshVertex.Create(p.X, p.Y, p.Z, n.X, n.Y, n.Z, material.R, material.G, material.B, material.A));
        }
        return new Mesh([.. vertices], Enumerable.Range(0, vertices.Count).ToArray());
    }
}

/// <summary>An axis-aligned box; invalid (Min above Max) when it holds nothing.</summary>
public readonly record struct BoundingBox3(Vector3 Min, Vector3 Max)
{
    public static BoundingBox3 Invalid => new(new Vector3(float.MaxValue), new Vector3(float.MinValue));

    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    public BoundingBox3 Include(Vector3 p) => new(Vector3.Min(Min, p), Vector3.Max(Max, p));

    public BoundingBox3 Union(BoundingBox3 other) => new(Vector3.Min(Min, other.Min), Vector3.Max(Max, other.Max));

    /// <summary>The box around the eight transformed corners.</summary>
    public BoundingBox3 Transform(Matrix4x4 matrix)
    {
        var box = Invalid;
        for (int i = 0; i < 8; i++)
        {
            var corner = new Vector3((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
            box = box.Include(Vector3.Transform(corner, matrix));
        }
        return box;
    }
}

/// <summary>A node that only groups its children.</summary>
public sealed class GroupNode(string name) : SceneNode(name)
{
    public override BoundingBox3 GetLocalBounds() => BoundingBox3.Invalid;
}

/// <summary>A node drawing a given mesh.</summary>
public sealed class MeshNode(string name, Mesh mesh) : SceneNode(name)
{
    public Mesh Mesh { get; set; } = mesh;

    public override BoundingBox3 GetLocalBounds() => Mesh.Bounds;
}
