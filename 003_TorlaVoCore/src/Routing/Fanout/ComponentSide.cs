using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Routing.Fanout;

/// <summary>Which boundary edge of its component a pad's escape exits through.</summary>
public enum ComponentSide
{
    /// <summary>
    /// Interior is zero, so an unset side means there is no exit.
    /// </summary>
    Interior,   // no clear exit
    Left,
    Right,
    Top,
    Bottom
}
