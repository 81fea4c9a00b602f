namespace TorlaVo.Core.ThreeD;

/// <summary>
/// Solid 3D primitive parameterisations the primitive interface may construct.
/// </summary>
public enum PrimitiveType
{
    /// <summary>
    /// Box through Prism are solids; the last three members are planar or open shapes.
    /// </summary>
    Box,
    Cylinder,
    Sphere,
    Cone,
    Torus,
    Prism,
    /// <summary>Closed planar rectangle.</summary>
    Rectangle,
    /// <summary>Closed planar circle.</summary>
    Circle,
    /// <summary>Open polyline.</summary>
    Line
}
