namespace TorlaVo.Core.Model;

/// <summary>When isolated copper islands are removed from a zone fill.</summary>
public enum ZoneIslandRemovalMode
{
    /// <summary>
    /// Always is zero, so a default-initialised zone removes every island.
    /// </summary>
    Always,
    Never,
    Area,
}
