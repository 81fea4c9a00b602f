namespace TorlaVo.Core.Routing;

/// <summary>Result of one path search.</summary>
public enum RouteStatus
{
    /// <summary>
    /// Success is zero, so a default-initialised status reads as success.
    /// </summary>
    Success,
    Stuck,
    Trivial
}
