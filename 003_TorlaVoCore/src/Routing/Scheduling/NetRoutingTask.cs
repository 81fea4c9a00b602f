namespace TorlaVo.Core.Routing.Scheduling;

/// <summary>One net to route, handed to a <see cref="TryRouteCallback"/>.</summary>
public sealed record NetRoutingTask;

/// <summary>What one <see cref="TryRouteCallback"/> attempt reports.</summary>
public sealed record RouteAttemptResult;
