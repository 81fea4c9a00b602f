/*
 * Generates the triangle mesh of a parametric shape on first use and caches it. Flat-faced shapes
 * are listed as quads, each split into two triangles. Round shapes are given as a 2D profile of
 * (radius, height) points that Revolve sweeps about the Z axis. Mesh.FromTriangles then drops any
 * zero-area triangles that on-axis profile points produce.
 */
using System.Numerics;

namespace TorlaVo.Core.ThreeD;

/// <summary>
/// A parametric solid or flat shape centred on the origin, Z up. Round shapes are made of
/// <see cref="PrimitiveParams.Sides"/> segments swept through <see cref="PrimitiveParams.Angle"/>
/// degrees. A line has no area and so draws nothing.
/// </summary>
public sealed class PrimitiveNode : SceneNode
{
    /// <summary>
    /// Built on the first Mesh access and reused afterwards.
    /// </summary>
    Mesh? _mesh;

    public PrimitiveNode(string name, PrimitiveType type, PrimitiveParams? parameters = null) : base(name)
    {
        Type = type;
        // Missing parameters fall back to a default PrimitiveParams, so Triangles never receives
        // null.
        Parameters = parameters ?? new PrimitiveParams();
    }

    public PrimitiveType Type { get; }
    public PrimitiveParams Parameters { get; }

    public Mesh Mesh => _mesh ??= Mesh.FromTriangles(Triangles(Type, Parameters));

    public override BoundingBox3 GetLocalBounds() => Mesh.Bounds;

    static IEnumerable<(Vector3, Vector3, Vector3)> Triangles(PrimitiveType type, PrimitiveParams p)
    {
        // Half extents, because every shape is centred on the origin; for example, Length 10 gives
        // l = 5, spanning x from -5 to 5.
        float l = p.Length / 2, w = p.Width / 2, h = p.Height / 2;
        switch (type)
        {
            case PrimitiveType.Box:
                // The vertex order of each face makes its face normal point outward; for example,
                // the bottom face's cross product works out to (0, 0, -4lw).
                return Quads(
                    [new Vector3(-l, -w, -h), new Vector3(-l, w, -h), new Vector3(l, w, -h), new Vector3(l, -w, -h)],
                    [new Vector3(-l, -w, h), new Vector3(l, -w, h), new Vector3(l, w, h), new Vector3(-l, w, h)],
                    [new Vector3(-l, -w, -h), new Vector3(l, -w, -h), new Vector3(l, -w, h), new Vector3(-l, -w, h)],
                    [new Vector3(l, w, -h), new Vector3(-l, w, -h), new Vector3(-l, w, h), new Vector3(l, w, h)],
                    [new Vector3(-l, w, -h), new Vector3(-l, -w, -h), new Vector3(-l, -w, h), new Vector3(-l, w, h)],
                    [new Vector3(l, -w, -h), new Vector3(l, w, -h), new Vector3(l, w, h), new Vector3(l, -w, h)]);
            case PrimitiveType.Rectangle:
                // A single face at z = 0 whose normal points up the Z axis.
                return Quads([new Vector3(-l, -w, 0), new Vector3(l, -w, 0), new Vector3(l, w, 0), new Vector3(-l, w, 0)]);
            case PrimitiveType.Cylinder:
                // The profile runs from the bottom centre to the rim, up the side and back to the
                // top centre, so one sweep yields the bottom cap, the wall and the top cap.
                return Revolve([new(0, -h), new(p.Radius, -h), new(p.Radius, h), new(0, h)], p);
            case PrimitiveType.Prism:
                return Revolve([new(0, -h), new(p.Radius, -h), new(p.Radius, h), new(0, h)], p with { Sides = Math.Max(3, p.Sides) });
            case PrimitiveType.Cone:
                // Bottom centre, rim, then the apex on the axis, giving the base disc and the
                // slanted side.
                return Revolve([new(0, -h), new(p.Radius, -h), new(0, h)], p);
            case PrimitiveType.Circle:
                // A profile along the radius at height zero sweeps into a flat disc, or a sector
                // when Angle is under 360.
                return Revolve([new(0, 0), new(p.Radius, 0)], p);
            case PrimitiveType.Sphere:
                // A meridian from the south pole to the north pole; for example, Sides 16 gives 8
                // rings, with points every 22.5 degrees from -90 to 90.
                var rings = Math.Max(2, p.Sides / 2);
                return Revolve(Enumerable.Range(0, rings + 1).Select(i =>
                {
                    var a = MathF.PI * i / rings - MathF.PI / 2;
                    return new Vector2(p.Radius * MathF.Cos(a), p.Radius * MathF.Sin(a));
                }).ToList(), p);
            case PrimitiveType.Torus:
                // A circle of radius Radius2 centred Radius from the axis; the point at i = Sides
                // repeats the first, so the tube closes.
                return Revolve(Enumerable.Range(0, p.Sides + 1).Select(i =>
                {
                    var a = 2 * MathF.PI * i / p.Sides;
                    return new Vector2(p.Radius + p.Radius2 * MathF.Cos(a), p.Radius2 * MathF.Sin(a));
                }).ToList(), p);
            default:
                // Any type not handled above yields no triangles, so its mesh is empty.
                return [];
        }
    }

    static IEnumerable<(Vector3, Vector3, Vector3)> Quads(params Vector3[][] quads)
    {
        foreach (var q in quads)
        {
            // Each quad is split along its q0–q2 diagonal, keeping the quad's vertex order and so
            // its facing.
            yield return (q[0], q[1], q[2]);
            yield return (q[0], q[2], q[3]);
        }
    }

    /// <summary>Sweeps a profile of (radius, z) points about the Z axis.</summary>
    static IEnumerable<(Vector3, Vector3, Vector3)> Revolve(IReadOnlyList<Vector2> profile, PrimitiveParams p)
    {
        // At least three segments, so a full sweep still encloses area.
        var sides = Math.Max(3, p.Sides);
        // Degrees are clamped to 0..360 and converted to radians; an Angle of 0 puts every step on
        // one line, leaving only zero-area triangles.
        var sweep = Math.Clamp(p.Angle, 0, 360) * MathF.PI / 180;
        Vector3 At(Vector2 rz, int step)
        {
            // For example, a 360-degree sweep with 4 sides places steps at 0, 90, 180, 270 and
            // back at 360 degrees.
            var a = sweep * step / sides;
            return new Vector3(rz.X * MathF.Cos(a), rz.X * MathF.Sin(a), rz.Y);
        }
        for (int s = 0; s < sides; s++)
        {
            for (int i = 0; i + 1 < profile.Count; i++)
            {
                var (a0, a1) = (At(profile[i], s), At(profile[i], s + 1));
                var (b0, b1) = (At(profile[i + 1], s), At(profile[i + 1], s + 1));
                // Two triangles per profile edge per segment. Where a profile point lies on the
                // axis, its two swept copies coincide and one triangle has zero area.
                yield return (a0, a1, b1);
                yield return (a0, b1, b0);
            }
        }
    }
}
