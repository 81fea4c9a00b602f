/*
 * Codes giving why a placement was judged illegal, with explicit, mostly gapped numeric values.
 */
namespace TorlaVo.Core.Placement;

/// <summary>Why a component placement was judged illegal.</summary>
public enum BoardPlacementLegalityCode
{
    /// <summary>
    /// The first two codes are 0 and 1, and the later codes step by ten from 10 to 80.
    /// </summary>
    InvalidSide = 0,
    InvalidOrientation = 1,
    InvalidOutline = 10,
    InvalidOverhangAllowance = 20,
    MissingEnvelope = 30,
    OutsideBoardMaterial = 40,
    UnauthorizedOverhang = 50,
    PadOutsideBoardMaterial = 60,
    OccupiedEnvelope = 70,
    Keepout = 80
}
