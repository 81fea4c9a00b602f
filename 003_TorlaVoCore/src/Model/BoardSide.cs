namespace TorlaVo.Core.Model;

/// <summary>
/// The side of the board a footprint is mounted on. Top and Bottom are the fabrication names of
/// the same two sides.
/// </summary>
public enum BoardSide
{
    Front,
    Back,
    Top = Front,
    Bottom = Back
}
