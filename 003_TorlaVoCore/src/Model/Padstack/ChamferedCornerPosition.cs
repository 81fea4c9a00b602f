using System;

namespace TorlaVo.Core.Model.Padstack;

/// <summary>
/// Corners of a chamfered rectangular pad that carry a chamfer.
/// </summary>
[Flags]
public enum ChamferedCornerPosition
{
    None = 0,
    TopLeft = 1 << 0,
    TopRight = 1 << 1,
    BottomLeft = 1 << 2,
    BottomRight = 1 << 3,
    /// <summary>
    /// The bitwise OR of the four corner bits 1, 2, 4 and 8 gives 15.
    /// </summary>
    All = TopLeft | TopRight | BottomLeft | BottomRight
}
