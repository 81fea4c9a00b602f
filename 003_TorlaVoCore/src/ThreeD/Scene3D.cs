namespace TorlaVo.Core.ThreeD;

using System.Numerics;

public sealed class SceneMesh
{
    public SceneMesh(
        Mesh mesh,
        string layerName,
        bool isTransparent = false,
        Model.Layers.LayerId? sourceLayerId = null)
    {
        Mesh = mesh;
        LayerName = layerName;
        IsTransparent = isTransparent;
        SourceLayerId = sourceLayerId;
    }

    public Mesh Mesh { get; }
    public string LayerName { get; }
    public bool IsTransparent { get; }
    public Model.Layers.LayerId? SourceLayerId { get; }
    public bool IsVisible { get; set; } = true;
    public float Opacity { get; set; } = 1.0f;
}

/// <summary>
/// A 3D scene containing a tree of nodes.
/// </summary>
public sealed class Scene3D
{
    private readonly Dictionary<Guid, SceneNode> _nodeIndex = new();

    public Scene3D()
    {
        Root = new GroupNode("Scene");
        // Root is indexed too, so NodeCount is 1 for a scene with no added nodes.
        _nodeIndex[Root.Id] = Root;
    }

    /// <summary>Root group node of the scene.</summary>
    public GroupNode Root { get; }

    /// <summary>Total node count (for diagnostics).</summary>
    public int NodeCount => _nodeIndex.Count;

    /// <summary>
    /// Add a node to the scene under the specified parent (default: root).
    /// </summary>
    public void AddNode(SceneNode node, SceneNode? parent = null)
    {
        (parent ?? Root).AddChild(node);
        // The whole subtree is indexed, so descendants attached before the call can also be found
        // by id.
        IndexNodeRecursive(node);
    }

    /// <summary>
    /// Remove a node from the scene.
    /// </summary>
    public bool RemoveNode(SceneNode node)
    {
        // Root can never be removed, so Root and its index entry always stay.
        if (node == Root) return false;
        var parent = node.Parent;
        if (parent == null) return false;

        // Nodes are unindexed only if the parent really held them. A node whose Parent no longer
        // lists it stays in the index.
        if (parent.RemoveChild(node))
        {
            UnindexNodeRecursive(node);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Find a node by ID.
    /// </summary>
    public SceneNode? FindNode(Guid id)
    {
        // An unknown id gives null rather than throwing.
        _nodeIndex.TryGetValue(id, out var node);
        return node;
    }

    /// <summary>
    /// Get all nodes in the scene (flattened).
    /// </summary>
    public IReadOnlyCollection<SceneNode> AllNodes => _nodeIndex.Values;

    /// <summary>
    /// Convert all visible mesh nodes to SceneMesh list for rendering.
    /// Bakes world transforms into mesh vertices.
    /// </summary>
    public List<SceneMesh> ToSceneMeshes()
    {
        var result = new List<SceneMesh>();
        CollectMeshes(Root, result);
        return result;
    }

    /// <summary>
    /// Compute the bounding box of all visible nodes.
    /// </summary>
    public BoundingBox3 GetBounds() => Root.GetWorldBounds();

    private void CollectMeshes(SceneNode node, List<SceneMesh> result)
    {
        // A hidden node skips its whole subtree, so visible children under it are not drawn.
        if (!node.IsVisible) return;

        // Include mesh from Mesh/PrimitiveNode/BooleanNode
        var nodeMesh = node switch
        {
            MeshNode mn => mn.Mesh,
            PrimitiveNode pn => pn.Mesh,
            BooleanNode bn => bn.ResultMesh,
            _ => null
        };

        if (nodeMesh != null && !nodeMesh.IsEmpty)
        {
            var worldTransform = node.WorldTransform;
            var material = node.EffectiveMaterial;
            var transformedMesh = TransformMesh(nodeMesh, worldTransform, material);
            // Transparency follows the effective material's alpha. LayerName is the node's name,
            // and SourceLayerId stays null.
            var isTransparent = material.A < 1.0f;

            result.Add(new SceneMesh(
                mesh: transformedMesh,
                layerName: node.Name,
                isTransparent: isTransparent));
        }

        foreach (var child in node.Children)
        {
            CollectMeshes(child, result);
        }
    }

    private static Mesh TransformMesh(Mesh mesh, Matrix4x4 transform, SceneMaterial material)
    {
        // This fast path returns the same Mesh instance, not a copy, and keeps its own vertex
        // colours.
        if (transform == Matrix4x4.Identity && material == SceneMaterial.Default)
            return mesh;

        // Normal Matrix = transpose(inverse(M))
        Matrix4x4.Invert(transform, out var inverse);
        // Using the inverse-transpose keeps normals perpendicular to surfaces under non-uniform
        // scale. For example, scaling X by 2 scales normal X by 1/2.
        var normalMatrix = Matrix4x4.Transpose(inverse);

        var newVertices = new MeshVertex[mesh.Vertices.Length];
        for (int i = 0; i < mesh.Vertices.Length; i++)
        {
            var v = mesh.Vertices[i];
            var pos = Vector3.Transform(new Vector3(v.X, v.Y, v.Z), transform);
            // Normal Matrix apply + normalize
            var n = Vector3.Normalize(Vector3.TransformNormal(new Vector3(v.NX, v.NY, v.NZ), normalMatrix));

            // Every vertex gets the flat material colour, replacing any per-vertex colour.
            newVertices[i] = MeshVertex.Create(
                pos.X, pos.Y, pos.Z,
                n.X, n.Y, n.Z,
                material.R, material.G, material.B, material.A);
        }

        // The index array is reused because vertex count and order are unchanged.
        return new Mesh(newVertices, mesh.Indices);
    }

    private void IndexNodeRecursive(SceneNode node)
    {
        // Re-adding an already indexed id overwrites its entry rather than throwing.
        _nodeIndex[node.Id] = node;
        foreach (var child in node.Children)
            IndexNodeRecursive(child);
    }

    private void UnindexNodeRecursive(SceneNode node)
    {
        _nodeIndex.Remove(node.Id);
        foreach (var child in node.Children)
            UnindexNodeRecursive(child);
    }
}
