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

    /// <summary>
    /// The region within <paramref name="clearance"/> of the pad's copper on
    /// <paramref name="layer"/> with the pad at <paramref name="position"/>, as closed paths: the
    /// turned copper box grown by the clearance plus <paramref name="maxError"/>, a superset of
    /// the true clearance shape. Empty when the pad has no copper on the layer.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Vector2L>> BuildPadClearanceShapes(
        Pad pad, Footprint footprint, Vector2L position, long clearance, LayerId layer, long maxError)
    {
        var shape = pad.Padstack.Layers.Contains(layer) ? pad.Padstack.GetCopperProps(layer)?.Shape : null;
        if (shape is null) return [];
        var angle = footprint.Orientation.Degrees + pad.Orientation.Degrees;
        var (hx, hy) = (shape.Size.X / 2, shape.Size.Y / 2);
        var corners = new[] { new Vector2L(-hx, -hy), new Vector2L(hx, -hy), new Vector2L(hx, hy), new Vector2L(-hx, hy) }
            .Select(c => position + Vector2L.Rotate(c + shape.Offset, angle)).ToList();
        // Rounding of the turned corners is covered by the extra maxError (at least 1 nm).
        var grow = clearance + Math.Max(1, maxError);
        var (minX, minY) = (corners.Min(c => c.X) - grow, corners.Min(c => c.Y) - grow);
        var (maxX, maxY) = (corners.Max(c => c.X) + grow, corners.Max(c => c.Y) + grow);
        return [new[] { new Vector2L(minX, minY), new Vector2L(maxX, minY), new Vector2L(maxX, maxY), new Vector2L(minX, maxY) }];
    }
}
