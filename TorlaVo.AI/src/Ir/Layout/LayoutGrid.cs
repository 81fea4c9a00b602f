/*
 * Snaps IU coordinates to the 12700 grid: to nearest, down toward negative infinity, or up toward
 * positive infinity.
 */
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>IU layout grid step used to snap layout coordinates.</summary>
public static class LayoutGrid
{
    public const long Step = 12700L;

    /// <summary>
    /// Rounds half away from zero: 6350 gives 12700, -6350 gives -12700.
    /// </summary>
    public static long SnapCoord(long v)
        => ((v + (v >= 0 ? Step / 2 : -Step / 2)) / Step) * Step;

    public static Vector2L Snap(Vector2L p) => new(SnapCoord(p.X), SnapCoord(p.Y));

    public static long SnapCoordDown(long v)
    {
        long q = v / Step;
        if (v < 0 && v % Step != 0)
        {
            q--;
        }
        return q * Step;
    }

    public static long SnapCoordUp(long v) => -SnapCoordDown(-v);
}
