/*
 * Kinds of route hint, with None as the zero default.
 */
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Routing.Guidance;

public enum RouteHintKind
{
    None,
    BendPoint,
    Via,
    LayerChange,
    Corridor
}
