using System.Diagnostics.CodeAnalysis;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Rendering;

/// <summary>
/// How a reference label's ink sits among the package bodies: its gap to its own part's body and
/// to the nearest other body (box to box, 0 when they touch or overlap), and whether it overlaps
/// either.
/// </summary>
public sealed record PcbReferenceAssociationMeasurement(
    double OwnerGapIu,
    double? NearestForeignGapIu,
    bool OverlapsOwner,
    bool OverlapsForeign)
{
    /// <summary>The label reads as its own part's: it covers no other body and is nearer its own than any other.</summary>
    public bool IsClearlyAssociated => !OverlapsForeign && (NearestForeignGapIu is not { } foreign || OwnerGapIu < foreign);

    /// <summary>The label sits no farther from its own body than <see cref="PcbReferenceAssociationGeometry.PreferredOwnerGapIu"/>.</summary>
    public bool IsWithinPreferredOwnerGap => OwnerGapIu <= PcbReferenceAssociationGeometry.PreferredOwnerGapIu;
}

/// <summary>Measures which package body a reference label reads as belonging to.</summary>
public static class PcbReferenceAssociationGeometry
{
    /// <summary>The farthest a reference label may sit from its own body and still be near it (0.75 mm).</summary>
    public const long PreferredOwnerGapIu = 750_000;

    /// <summary>
    /// The package body of each footprint mounted on <paramref name="side"/>: the box of its
    /// fabrication outline on that side (KiCad draws the package body on F.Fab/B.Fab), else of its
    /// courtyard; a footprint with neither has no body. In reference order.
    /// </summary>
    public static IReadOnlyList<PcbFootprintBodyEnvelope> CollectPackageBodies(Board board, BoardSide side)
    {
        var (fab, courtyard) = side == BoardSide.Front ? (LayerId.FFab, LayerId.FCrtYd) : (LayerId.BFab, LayerId.BCrtYd);
        var bodies = new List<PcbFootprintBodyEnvelope>();
        foreach (var footprint in board.Footprints.Where(f => f.Side == side)
                     .OrderBy(f => f.Reference, StringComparer.Ordinal).ThenBy(f => f.Id))
        {
            var box = OutlineBox(footprint, fab) ?? OutlineBox(footprint, courtyard);
            if (box is { } bounds) bodies.Add(new PcbFootprintBodyEnvelope(footprint, bounds));
        }
        return bodies;
    }

    /// <summary>
    /// Measures <paramref name="ink"/> against the body of footprint <paramref name="ownerId"/> and
    /// the other <paramref name="bodies"/>. False when the owner has no body among them.
    /// </summary>
    public static bool TryMeasure(Box2L ink, Guid ownerId, IReadOnlyList<PcbFootprintBodyEnvelope> bodies,
        [NotNullWhen(true)] out PcbReferenceAssociationMeasurement? measurement)
    {
        measurement = null;
        var owner = bodies.FirstOrDefault(body => body.Footprint.Id == ownerId);
        if (owner is null) return false;
        double? nearestForeign = null;
        bool overlapsForeign = false;
        foreach (var body in bodies)
        {
            if (body.Footprint.Id == ownerId) continue;
            double gap = Gap(ink, body.Bounds);
            nearestForeign = nearestForeign is { } n ? Math.Min(n, gap) : gap;
            overlapsForeign |= Overlaps(ink, body.Bounds);
        }
        measurement = new PcbReferenceAssociationMeasurement(Gap(ink, owner.Bounds), nearestForeign,
            Overlaps(ink, owner.Bounds), overlapsForeign);
        return true;
    }

    /// <summary>The box moved by <paramref name="offset"/>.</summary>
    public static Box2L Translate(Box2L box, Vector2L offset) => box with { Position = box.Position + offset };

    /// <summary>Euclidean gap between two boxes; 0 when they touch or overlap.</summary>
    static double Gap(Box2L a, Box2L b)
    {
        double dx = Math.Max(0, Math.Max(a.Left - b.Right, b.Left - a.Right));
        double dy = Math.Max(0, Math.Max(a.Top - b.Bottom, b.Top - a.Bottom));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>True when the boxes share area (touching edges do not).</summary>
    static bool Overlaps(Box2L a, Box2L b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    /// <summary>The box of the footprint's shapes on <paramref name="layer"/>, with their pen; null when it has none there.</summary>
    static Box2L? OutlineBox(Footprint footprint, LayerId layer)
    {
        Box2L? box = null;
        foreach (var shape in footprint.Graphics.OfType<Shape>().Where(s => s.Layer == layer))
        {
            var points = ShapePoints(shape, footprint).ToList();
            if (points.Count == 0) continue;
            var b = Box2L.FromCorners(
                new Vector2L(points.Min(p => p.X), points.Min(p => p.Y)),
                new Vector2L(points.Max(p => p.X), points.Max(p => p.Y))).Inflate(Math.Max(0, shape.StrokeWidth) / 2);
            box = box is { } acc ? acc.Union(b) : b;
        }
        return box;
    }

    static IEnumerable<Vector2L> ShapePoints(Shape shape, Footprint footprint)
    {
        switch (shape.ShapeType)
        {
            case ShapeType.Rectangle:
                // The other two corners are square to the footprint, so a turned footprint keeps a turned box.
                var local = shape.LocalGeometry(footprint.Position, footprint.Orientation);
                yield return shape.AbsoluteStart;
                yield return shape.AbsoluteEnd;
                yield return footprint.Position + Vector2L.Rotate(new Vector2L(local.End.X, local.Start.Y), footprint.Orientation);
                yield return footprint.Position + Vector2L.Rotate(new Vector2L(local.Start.X, local.End.Y), footprint.Orientation);
                break;
            case ShapeType.Circle:
                long r = shape.Radius > 0 ? shape.Radius : (long)Math.Round(shape.AbsoluteCenter.DistanceTo(shape.AbsoluteEnd));
                yield return new Vector2L(shape.AbsoluteCenter.X - r, shape.AbsoluteCenter.Y - r);
                yield return new Vector2L(shape.AbsoluteCenter.X + r, shape.AbsoluteCenter.Y + r);
                break;
            case ShapeType.Polygon:
                foreach (var p in shape.AbsolutePolyPoints) yield return p;
                break;
            case ShapeType.Arc:
                yield return shape.AbsoluteStart;
                yield return shape.AbsoluteMid;
                yield return shape.AbsoluteEnd;
                break;
            case ShapeType.Bezier:
                yield return shape.AbsoluteStart;
                yield return shape.AbsoluteBezierControl1;
                yield return shape.AbsoluteBezierControl2;
                yield return shape.AbsoluteEnd;
                break;
            default:
                yield return shape.AbsoluteStart;
                yield return shape.AbsoluteEnd;
                break;
        }
    }
}
