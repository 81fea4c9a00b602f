namespace TorlaVo.Core.Model;

/// <summary>
/// What kind of target a teardrop is attached to.
/// </summary>
public enum TeardropTargetType
{
    /// <summary>
    /// Round is zero and is therefore the default teardrop target type.
    /// </summary>
    Round,
    Rect,
    Track
}
