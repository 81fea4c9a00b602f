using System;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Quantises synthesized board placements onto a whole-micron grid.
/// </summary>
public static class SynthesizedPlacementGrid
{
    /// <summary>The synthesized placement grid step, in nanometres (1 µm).</summary>
    public const long GridNm = 1_000;

    /// <summary>Rounds every footprint position on <paramref name="board"/> to the nearest micron.</summary>
    /// <returns>How many footprints moved.</returns>
    public static int Snap(Board board)
    {
        ArgumentNullException.ThrowIfNull(board);
        int moved = 0;
        foreach (Footprint footprint in board.Footprints)
        {
            // Each axis is rounded on its own. A footprint that is already on the grid is left
            // untouched and is not counted.
            Vector2L snapped = new(Round(footprint.Position.X), Round(footprint.Position.Y));
            if (snapped == footprint.Position)
                continue;

            Vector2L previous = footprint.Position;
            footprint.Position = snapped;
            // Child geometry is moved from the previous position so that pads and other children
            // stay attached to the footprint.
            FootprintPlacement.SyncChildGeometry(footprint, previous, footprint.Orientation);
            moved++;
        }

        return moved;
    }

    /// <summary>Rounds <paramref name="value"/> to the nearest multiple of <see cref="GridNm"/>, ties toward +∞.</summary>
    private static long Round(long value)
    {
        // In C#, the remainder takes the sign of the dividend. For example, -1500 % 1000 is -500.
        long remainder = value % GridNm;
        if (remainder == 0)
            return value;

        // Normalise so the remainder is non-negative, then round the magnitude.
        long floor = value - remainder;
        if (remainder < 0)
        {
            // For -1500, floor first becomes -1000 and then -2000, and the remainder becomes 500.
            // The tie then rounds to -1000, toward +∞.
            floor -= GridNm;
            remainder += GridNm;
        }

        // For 2500, the remainder is 500, and 500 * 2 >= 1000 rounds up to 3000. For 2499, the
        // result is 2000.
        return remainder * 2 >= GridNm ? floor + GridNm : floor;
    }
}
