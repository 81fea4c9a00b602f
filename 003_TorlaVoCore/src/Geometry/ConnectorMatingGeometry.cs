using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Geometry;

/// <summary>The side a connector mates from, in board axes, and whether it is a USB-C receptacle.</summary>
public sealed record ConnectorMatingInference(Vector2L Direction, bool IsUsbCReceptacle);

/// <summary>
/// The room a footprint takes on the board and, for a connector, the side its mating face points
/// to: the body (courtyard, else fabrication outline) reaches well past its pads on that side, as a
/// right-angle header or an edge-mounted receptacle does. A body centred on its pads mates from
/// above and has no board-plane direction.
/// </summary>
public static class ConnectorMatingGeometry
{
    /// <summary>The body must reach this fraction of its own size beyond the pad centroid.</summary>
    private const double MinimumOffsetRatio = 0.2;

    /// <summary>The axis-aligned box of the courtyard, else of the pads' copper; null when neither exists.</summary>
    public static Box2L? ObstacleBounds(Footprint footprint)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        return ShapeBounds(footprint, LayerId.FCrtYd, LayerId.BCrtYd) ?? PadBounds(footprint);
    }

    /// <summary>
    /// The mating direction of a connector footprint as a unit vector along the board axes, or null
    /// with the reason when the footprint is not a connector or its body has no dominant side.
    /// </summary>
    public static ConnectorMatingInference? TryInfer(Footprint footprint, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        var library = footprint.LibraryId;
        if (!library.Contains("Connector", StringComparison.OrdinalIgnoreCase) &&
            !library.Contains("USB", StringComparison.OrdinalIgnoreCase) &&
            !footprint.Reference.StartsWith('J') && !footprint.Reference.StartsWith('P'))
        {
            reason = "The footprint is not a connector.";
            return null;
        }
        var pads = footprint.Pads.Where(pad => pad.Attribute != PadMountType.Npth).ToArray();
        var body = ShapeBounds(footprint, LayerId.FCrtYd, LayerId.BCrtYd) ?? ShapeBounds(footprint, LayerId.FFab, LayerId.BFab);
        if (pads.Length == 0 || body is not { } box || box.Width <= 0 || box.Height <= 0)
        {
            reason = "The connector has no pads or no drawn body to compare.";
            return null;
        }
        var padX = pads.Average(pad => (double)pad.AbsolutePosition.X);
        var padY = pads.Average(pad => (double)pad.AbsolutePosition.Y);
        // How far the body centre lies from the pads, relative to the body's size on each axis.
        var dx = (box.Center.X - padX) / box.Width;
        var dy = (box.Center.Y - padY) / box.Height;
        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) < MinimumOffsetRatio)
        {
            reason = "The body is centred on its pads, so the connector mates from above the board.";
            return null;
        }
        var direction = Math.Abs(dx) >= Math.Abs(dy) ? new Vector2L(Math.Sign(dx), 0) : new Vector2L(0, Math.Sign(dy));
        reason = null;
        return new ConnectorMatingInference(direction,
            library.Contains("USB_C", StringComparison.OrdinalIgnoreCase) && library.Contains("Receptacle", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The footprint rotation, in degrees (0, 90, 180 or 270), that turns a local axis to the given
    /// board direction; null when either is not a unit vector along an axis.
    /// </summary>
    public static double? RotationFacingDirection(Vector2L localAxis, Vector2L direction)
    {
        static bool Axis(Vector2L value) => Math.Abs(value.X) + Math.Abs(value.Y) == 1;
        if (!Axis(localAxis) || !Axis(direction)) return null;
        foreach (var degrees in new[] { 0d, 90d, 180d, 270d })
            if (Vector2L.Rotate(localAxis, degrees) == direction) return degrees;
        return null;
    }

    private static Box2L? ShapeBounds(Footprint footprint, params LayerId[] layers)
    {
        var points = footprint.Graphics.OfType<Shape>().Where(shape => layers.Contains(shape.Layer)).SelectMany(Points).ToArray();
        return points.Length == 0 ? null : Box2L.FromCorners(
            new Vector2L(points.Min(point => point.X), points.Min(point => point.Y)),
            new Vector2L(points.Max(point => point.X), points.Max(point => point.Y)));
    }

    private static Box2L? PadBounds(Footprint footprint)
    {
        var boxes = footprint.Pads.Select(pad => EffectiveGeometryService.GetEffectivePadBoundingBox(pad, footprint,
            pad.Padstack.Layers.FirstOrDefault(layer => layer.IsCopperLayer()))).ToArray();
        return boxes.Length == 0 ? null : boxes.Aggregate((left, right) => left.Union(right));
    }

    /// <summary>Points whose box holds the shape: ends, corners, a circle's extremes, an arc's ends and middle, control points.</summary>
    private static IEnumerable<Vector2L> Points(Shape shape)
    {
        switch (shape.ShapeType)
        {
            case ShapeType.Circle:
                var radius = (long)Math.Round(Math.Sqrt(Math.Pow(shape.AbsoluteEnd.X - shape.AbsoluteCenter.X, 2) + Math.Pow(shape.AbsoluteEnd.Y - shape.AbsoluteCenter.Y, 2)));
                return [shape.AbsoluteCenter + new Vector2L(-radius, -radius), shape.AbsoluteCenter + new Vector2L(radius, radius)];
            case ShapeType.Arc:
                return [shape.AbsoluteStart, shape.AbsoluteMid, shape.AbsoluteEnd];
            case ShapeType.Polygon:
                return shape.AbsolutePolyPoints;
            case ShapeType.Bezier:
                return [shape.AbsoluteStart, shape.AbsoluteBezierControl1, shape.AbsoluteBezierControl2, shape.AbsoluteEnd];
            default:
                return [shape.AbsoluteStart, shape.AbsoluteEnd];
        }
    }
}
