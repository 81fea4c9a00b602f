using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Layers;

/// <summary>
/// Point tests against copper pour polygons.
/// </summary>
public static class CopperPourConnectHelper
{
    /// <summary>Even-odd ray casting: true when the point is inside the polygon (its edges may be a fractured outline).</summary>
    public static bool PointInPolygon(Vector2L p, IReadOnlyList<Vector2L> polygon)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            if ((polygon[i].Y > p.Y) != (polygon[j].Y > p.Y)
                && p.X < (double)(polygon[j].X - polygon[i].X) * (p.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) + polygon[i].X)
                inside = !inside;
        }
        return inside;
    }
}
