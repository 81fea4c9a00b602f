namespace TorlaVo.Core.Routing;

/// <summary>Whether the router may move a component.</summary>
public enum ComponentMobility
{
    /// <summary>
    /// Locked is zero, so components stay locked unless they are explicitly made Free.
    /// </summary>
    Locked,
    Free
}
