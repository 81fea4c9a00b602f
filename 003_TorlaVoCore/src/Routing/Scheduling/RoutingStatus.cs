namespace TorlaVo.Core.Routing.Scheduling;

/// <summary>Whether a scheduled routing task was routed.</summary>
public enum RoutingStatus
{
    /// <summary>
    /// Routed is zero, so a default-initialised status reports success.
    /// </summary>
    Routed,
    Failed
}
