using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Routing;

/// <summary>
/// How a route segment relates to the pad escape it sits in.
/// </summary>
public enum SegmentRole
{
    /// <summary>
    /// Normal is zero, so an unmarked segment has no escape role.
    /// </summary>
    Normal,
    TaperIn,
    TaperOut,
    Neck,
    Fattened,
}
