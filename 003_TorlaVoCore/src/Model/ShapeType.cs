namespace TorlaVo.Core.Model;

/// <summary>
/// The geometry kind of a <see cref="GraphicalShape"/>.
/// </summary>
public enum ShapeType
{
    /// <summary>
    /// Line is zero, so default(ShapeType) is Line rather than an unset marker.
    /// </summary>
    Line,
    Rectangle,
    Circle,
    Arc,
    Polygon,
    Bezier
}
