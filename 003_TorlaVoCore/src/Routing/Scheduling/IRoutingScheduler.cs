/*
 * Declares a callback that tries to route one net task on a board and returns the attempt result.
 */
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Routing.Scheduling;

public delegate RouteAttemptResult TryRouteCallback(Board board, NetRoutingTask task);
