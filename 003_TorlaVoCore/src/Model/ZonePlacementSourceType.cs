namespace TorlaVo.Core.Model;

/// <summary>What a placement rule area draws its components from.</summary>
public enum ZonePlacementSourceType
{
    /// <summary>
    /// None is zero, so a default rule area draws from no source.
    /// </summary>
    None,
    SheetName,
    ComponentClass,
    Group,
}
