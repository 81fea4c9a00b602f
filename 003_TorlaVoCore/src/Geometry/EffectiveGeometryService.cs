using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Geometry;

/// <summary>
/// The copper a pad actually presents on a layer, turned and offset as placed.
/// </summary>
public static class EffectiveGeometryService
{
    /// <summary>
    /// The axis-aligned box of the pad's copper shape on <paramref name="layer"/> (its size and
    /// offset turned by the footprint and pad angles); an empty box at the pad when it has no
    /// copper there.
    /// </summary>
    public static Box2L GetEffectivePadBoundingBox(Pad pad, Footprint footprint, LayerId layer)
    {
        var shape = pad.Padstack.Layers.Contains(layer) ? pad.Padstack.GetCopperProps(layer)?.Shape : null;
        if (shape is null) return new Box2L(pad.AbsolutePosition, Vector2L.Zero);
        var angle = footprint.Orientation.Degrees + pad.Orientation.Degrees;
        var (hx, hy) = (shape.Size.X / 2, shape.Size.Y / 2);
        var corners = new[] { new Vector2L(-hx, -hy), new Vector2L(hx, -hy), new Vector2L(hx, hy), new Vector2L(-hx, hy) }
            .Select(c => pad.AbsolutePosition + Vector2L.Rotate(c + shape.Offset, angle)).ToList();
        return Box2L.FromCorners(
            new Vector2L(corners.Min(c => c.X), corners.Min(c => c.Y)),
            new Vector2L(corners.Max(c => c.X), corners.Max(c => c.Y)));
    }
}
