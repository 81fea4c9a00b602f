using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Rendering;

/// <summary>Spacing between the ink boxes of silkscreen texts.</summary>
public static class PcbSilkTextSpacingGeometry
{
    /// <summary>The least gap two texts on one silk layer keep between their ink (0.15 mm).</summary>
    public const long MinimumTextSpacingIu = 150_000;

    /// <summary>
    /// True when two texts' ink boxes on one layer are nearer than <see cref="MinimumTextSpacingIu"/>
    /// (touching or overlapping included); texts on different layers never crowd each other.
    /// </summary>
    public static bool HasInsufficientClearance(LayerId firstLayer, Box2L firstInk, LayerId secondLayer, Box2L secondInk)
        => firstLayer == secondLayer && BoundingBoxClearanceIu(firstInk, secondInk) < MinimumTextSpacingIu;

    /// <summary>The Euclidean gap between two boxes, rounded down; 0 when they touch or overlap.</summary>
    public static long BoundingBoxClearanceIu(Box2L first, Box2L second)
    {
        double dx = Math.Max(0, Math.Max(first.Left - second.Right, second.Left - first.Right));
        double dy = Math.Max(0, Math.Max(first.Top - second.Bottom, second.Top - first.Bottom));
        return (long)Math.Floor(Math.Sqrt(dx * dx + dy * dy));
    }
}
