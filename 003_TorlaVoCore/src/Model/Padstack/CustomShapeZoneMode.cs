namespace TorlaVo.Core.Model.Padstack;

/// <summary>
/// Which outline of a custom pad is used against surrounding zones.
/// </summary>
public enum CustomShapeZoneMode
{
    /// <summary>
    /// Explicit values keep Outline at zero and ConvexHull at one if the members are reordered.
    /// </summary>
    Outline = 0,

    ConvexHull = 1
}
