namespace TorlaVo.Core.Routing;

/// <summary>
/// Terminal outcome of one dedicated-path routing run.
/// </summary>
public enum IntelligentRouteStatus
{
    /// <summary>
    /// NoPath is zero, so a default status means that no route was found.
    /// </summary>
    NoPath,
    Routed,
    RoutedWithShove,
    RoutedWithLayerSwap,
    RoutedWithEscapeVias
}
