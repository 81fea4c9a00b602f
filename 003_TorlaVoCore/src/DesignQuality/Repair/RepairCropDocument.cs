using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Repair;

/// <summary>
/// What a repair crop showed: an item belongs to the crop when its box touches the crop box; a
/// symbol body box that could not be resolved (empty) was never shown.
/// </summary>
public static class RepairCropDocument
{
    public static bool Touches(Box2L crop, Box2L box) => crop.IntersectsWith(box);

    public static Box2L WireBox(SchWire wire)
    {
        ArgumentNullException.ThrowIfNull(wire);
        return Box2L.FromCorners(wire.Start, wire.End);
    }

    public static bool IsResolved(Box2L box) => box.Width > 0 || box.Height > 0;
}
