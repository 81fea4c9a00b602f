namespace TorlaVo.Core.Routing;

/// <summary>Result of committing one route.</summary>
public enum RouteOutcome
{
    /// <summary>
    /// Success is zero, so a default-initialised outcome reads as success.
    /// </summary>
    Success,
    RolledBack,
    Failed,
    AlreadyConnected
}
