using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Layout;

/// <summary>
/// A part whose place on the board is fixed (connector, mounting hole, mechanical anchor): its
/// reference, position in nm, rotation and side.
/// </summary>
public sealed record FixedPlacement(string RefDes, Vector2L Position, double RotationDegrees, BoardSide Side);
