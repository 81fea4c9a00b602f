using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.DesignQuality;

/// <summary>Where the quality rules anchor a finding or measure a move: the middle of a box.</summary>
internal static class BoxCentre
{
    /// <summary>The middle of the box, rounded toward its top-left corner.</summary>
    public static Vector2L Centre(this Box2L box) => new(box.Left + box.Width / 2, box.Top + box.Height / 2);
}
