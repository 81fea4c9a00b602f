namespace TorlaVo.Core.ThreeD;

/// <summary>
/// The BSP boolean operator selector.
/// </summary>
public enum BooleanOp
{
    /// <summary>
    /// Union is zero, so an unset operator performs a union.
    /// </summary>
    Union,
    Difference,
    Intersection
}
