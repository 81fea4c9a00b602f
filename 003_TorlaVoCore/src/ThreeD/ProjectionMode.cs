namespace TorlaVo.Core.ThreeD;

/// <summary>
/// Projection modes a view contract can select.
/// </summary>
public enum ProjectionMode
{
    /// <summary>Distance-vanishing; scale inverse to (scalar) depth.</summary>
    Perspective,
    /// <summary>Direction-projecting; parallel lines stay parallel, never vanish.</summary>
    Orthographic
}
