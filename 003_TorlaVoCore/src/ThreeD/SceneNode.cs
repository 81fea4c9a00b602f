using System.Numerics;

namespace TorlaVo.Core.ThreeD;

/// <summary>
/// Base class for all 3D scene nodes.
/// </summary>
public abstract class SceneNode
{
    private SceneNode? _parent;

    protected SceneNode(string name)
    {
        Id = Guid.NewGuid();
        Name = name;
    }

    public Guid Id { get; }
    public string Name { get; set; }
    public Matrix4x4 LocalTransform { get; set; } = Matrix4x4.Identity;
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public SceneMaterial? Material { get; set; }
    public SceneNode? Parent
    {
        get => _parent;
        // The setter is internal, so outside code changes Parent only through AddChild and
        // RemoveChild, which update Children with it.
        internal set => _parent = value;
    }
    public List<SceneNode> Children { get; } = new();

    /// <summary>
    /// Compute world-space transform by composing all ancestors.
    /// </summary>
    public Matrix4x4 WorldTransform
    {
        get
        {
            if (_parent == null)
                return LocalTransform;
            // System.Numerics uses row vectors, so the local transform applies first, then the
            // parent's. This is recomputed on every access by walking all ancestors.
            return LocalTransform * _parent.WorldTransform;
        }
    }

    /// <summary>
    /// Effective material (own or inherited from parent).
    /// </summary>
    public SceneMaterial EffectiveMaterial
        => Material ?? Parent?.EffectiveMaterial ?? SceneMaterial.Default;

    /// <summary>
    /// Compute the local bounding box (no children, no transform).
    /// </summary>
    public abstract BoundingBox3 GetLocalBounds();

    /// <summary>
    /// Compute the world-space bounding box (local + transform + children).
    /// </summary>
    public BoundingBox3 GetWorldBounds()
    {
        var bounds = GetLocalBounds();
        // An invalid local box, such as a node with no geometry, is left out so it cannot widen
        // the union.
        if (bounds.IsValid)
            bounds = bounds.Transform(WorldTransform);

        foreach (var child in Children)
        {
            var childBounds = child.GetWorldBounds();
            // Only valid child boxes are merged. The result stays invalid when nothing in the
            // subtree has geometry.
            if (childBounds.IsValid)
                bounds = bounds.IsValid ? bounds.Union(childBounds) : childBounds;
        }

        return bounds;
    }

    /// <summary>
    /// Add a child node.
    /// </summary>
    public void AddChild(SceneNode child)
    {
        child.Parent?.RemoveChild(child);
        child.Parent = this;
        Children.Add(child);
    }

    /// <summary>
    /// Remove a child node.
    /// </summary>
    public bool RemoveChild(SceneNode child)
    {
        // Parent is cleared only if this node really held the child.
        if (Children.Remove(child))
        {
            child.Parent = null;
            return true;
        }
        return false;
    }
}

/// <summary>
/// Simple RGBA + shininess material for a scene node.
/// </summary>
public sealed record SceneMaterial(
    float R, float G, float B,
    float A = 1.0f, float Shininess = 32f)
{
    /// <summary>
    /// Record equality is by value, so the identity fast path in TransformMesh matches any material
    /// equal to these values.
    /// </summary>
    public static SceneMaterial Default { get; } = new(0.7f, 0.7f, 0.7f);
    public static SceneMaterial Red { get; } = new(0.8f, 0.2f, 0.2f);
    public static SceneMaterial Green { get; } = new(0.2f, 0.8f, 0.2f);
    public static SceneMaterial Blue { get; } = new(0.2f, 0.2f, 0.8f);
}
