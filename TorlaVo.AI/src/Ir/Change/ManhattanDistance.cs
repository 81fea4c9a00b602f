using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Change;

/// <summary>Manhattan (taxicab) distance between two sheet points, in mils.</summary>
internal static class ManhattanDistance
{
    /// <summary>Sheet units per mil: 10,000 units a millimetre, 0.0254 mm a mil.</summary>
    private const double UnitsPerMil = 254.0;

    /// <summary>|dx| + |dy| between two sheet points, in mils.</summary>
    public static double WorldMils(Vector2L a, Vector2L b)
        => (Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y)) / UnitsPerMil;
}
