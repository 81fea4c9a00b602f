using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.Placement;

/// <summary>Where a footprint is to stand on the board: its origin, orientation and side.</summary>
public readonly record struct BoardPlacementPose(Vector2L Position, Angle Orientation, BoardSide Side);
