namespace TorlaVo.Core.Routing;

/// <summary>When the router may place micro vias.</summary>
public enum MicroViaPolicy
{
    /// <summary>
    /// Never is zero, so micro vias stay off unless they are set otherwise.
    /// </summary>
    Never,
    Always,
    PerNet
}
