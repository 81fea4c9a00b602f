/*
 * Validates board outlines as one exterior with nested cut-outs, converts between decimal
 * millimeters and integer nanometers, and checks that mounting holes fit inside a board region.
 * Analyze loads primitives onto a temporary board, passes it to the outline analysis service,
 * sorts the resulting contours by area and checks how they nest; Exterior and Bounds call Analyze
 * for "contours" outlines. FromShape and CanonicalKey turn CAD shapes into primitives and into
 * keys that ignore drawing direction. RequireRetainedSource uses those keys to compare a copied
 * outline with the hashed file it cites.
 */
namespace TorlaVo.Specification;

using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

/// <summary>Closed shapes for board geometry and retained CAD provenance.</summary>
public static class SpecificationOutlineGeometry {
    /// <summary>Upper limit on the number of edges in a curved outline.</summary>
    public const int MaximumPrimitives = 512;

    /// <summary>The external boundary together with every retained board opening.</summary>
    public static SpecificationOutlineRegion Analyze(IReadOnlyList<SpecificationBoardPrimitive> primitives) {
        // Accepts 1 to 512 non-null primitives with at most 4,096 points in total; a primitive
        // whose Points is null counts as zero points.
        if (primitives is null || primitives.Count is <= 0 or > MaximumPrimitives
            || primitives.Any(primitive => primitive is null)
            || primitives.Sum(primitive => primitive.Points?.Count ?? 0) > 4_096)
            throw new ArgumentException("A curved outline supports up to 512 edges and 4,096 control points.");
        // The outline analysis service works on a board, so the primitives are converted to shapes
        // on a throwaway board.
        var board = new TorlaVo.Core.Model.Board();
        board.Shapes.AddRange(primitives.Select(primitive => primitive.ToShape()));
        var analysis = TorlaVo.Core.Geometry.BoardOutlineService.AnalyzeBoardOutline(board);
        // The error message joins at most six diagnostic messages.
        if (!analysis.IsValid || analysis.ValidatedContours.Count == 0)
            throw new ArgumentException($"The written outline needs review: {string.Join("; ", analysis.Diagnostics.Take(6).Select(issue => issue.Message))}");
        // Sorting by absolute area puts the largest contour first, and that contour is taken as
        // the exterior; the absolute value makes the order independent of the sign Clipper gives
        // for winding direction.
        var paths = analysis.ValidatedContours.OrderByDescending(path => Math.Abs(Clipper2Lib.Clipper.Area(path))).ToArray();
        // 65 is one exterior plus 64 cut-outs.
        if (paths.Length > 65) throw new ArgumentException("A board supports one exterior and up to 64 internal cut-outs.");
        // Only the first vertex of each cut-out is tested. It must lie strictly inside the
        // exterior and strictly outside every other cut-out, so a vertex on an edge fails both
        // tests. In the Where call, other is a position within Skip(1), so other + 1 is its index
        // in paths, which is how the cut-out skips itself.
        for (var index = 1; index < paths.Length; ++index) {
            if (Clipper2Lib.Clipper.PointInPolygon(paths[index][0], paths[0]) != Clipper2Lib.PointInPolygonResult.IsInside
                || paths.Skip(1).Where((_, other) => other + 1 != index).Any(path =>
                    Clipper2Lib.Clipper.PointInPolygon(paths[index][0], path) != Clipper2Lib.PointInPolygonResult.IsOutside))
                throw new ArgumentException("Review separate board islands or nested material regions before adopting a single-board outline.");
        }
        // Contours come back in nanometers and are scaled to millimeters here.
        return new SpecificationOutlineRegion(Point(paths[0]),
            paths.Skip(1).Select(path => (IReadOnlyList<SpecificationBoardPoint>)Point(path)).ToArray());
    }

    /// <summary>Outer board boundary in millimeters.</summary>
    public static IReadOnlyList<SpecificationBoardPoint> Exterior(SpecificationBoardOutline outline) {
        ArgumentNullException.ThrowIfNull(outline);
        // Contours are analyzed, but a polygon is returned exactly as stored, without analysis.
        if (outline.Shape == "contours") return Analyze(outline.Primitives).Exterior;
        if (outline.Shape == "polygon") return outline.Points;
        var (x, y, width, height) = Bounds(outline);
        // Every shape other than circle, including rectangle, becomes the four corners of its
        // bounding box.
        if (outline.Shape != "circle")
            return [new SpecificationBoardPoint(x, y), new SpecificationBoardPoint(x + width, y), new SpecificationBoardPoint(x + width, y + height), new SpecificationBoardPoint(x, y + height)];
        // For a circle, Bounds gives the width as both dimensions with the origin at zero. A width
        // of 50 gives radius 25 and center (25, 25).
        var radius = width / 2m;
        var centerX = x + radius;
        var centerY = y + radius;
        var points = new List<SpecificationBoardPoint>(180);
        // 180 vertices spaced 2 degrees apart, each lying on the true circle.
        for (var index = 0; index < 180; index++) {
            var angle = 2 * Math.PI * index / 180d;
            points.Add(new SpecificationBoardPoint(centerX + (decimal)Math.Cos(angle) * radius, centerY + (decimal)Math.Sin(angle) * radius));
        }
        return points;
    }

    /// <summary>Tests a position within a simple millimeter polygon.</summary>
    public static bool Contains(IReadOnlyList<SpecificationBoardPoint> boundary, SpecificationBoardPoint point) {
        ArgumentNullException.ThrowIfNull(boundary);
        ArgumentNullException.ThrowIfNull(point);
        var inside = false;
        // Even-odd ray casting toward +X. An edge flips the result when it straddles the point's
        // Y, using a half-open test so a shared vertex counts once, and crosses that Y to the
        // right of the point. Straddling guarantees the two Y values differ, so the division is
        // never by zero.
        for (int index = 0, previous = boundary.Count - 1; index < boundary.Count; previous = index++)
            if (boundary[index].Y > point.Y != boundary[previous].Y > point.Y
                && point.X < (boundary[previous].X - boundary[index].X) * (point.Y - boundary[index].Y) /
                    (boundary[previous].Y - boundary[index].Y) + boundary[index].X)
                inside = !inside;
        return inside;
    }

    /// <summary>Rectangular bounding box shared by generated and retained boundaries.</summary>
    public static (decimal X, decimal Y, decimal Width, decimal Height) Bounds(SpecificationBoardOutline outline) {
        // Width must be set for these shapes; a circle uses its width for both dimensions.
        if (outline.Shape is "rectangle" or "circle")
            return (0, 0, outline.Width.Value, outline.Shape == "circle" ? outline.Width.Value : outline.Height.Value);
        // Min and Max need at least one point.
        var points = outline.Shape == "contours" ? Analyze(outline.Primitives).Exterior : outline.Points;
        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        return (minX, minY, points.Max(point => point.X) - minX, points.Max(point => point.Y) - minY);
    }

    /// <summary>Checks an inflated hardware footprint and every retained cut-out.</summary>
    internal static bool ContainsHole(SpecificationOutlineRegion region,
        SpecificationMountingHole hole,
        decimal curveError) {
        // The hole radius is enlarged by curveError, so the boundary must also clear that
        // tolerance.
        var radius = hole.Diameter / 2 + curveError;
        // The hole must lie inside the exterior, outside every cut-out, and clear every edge of
        // all of them.
        return Inside(region.Exterior, true) && region.Cutouts.All(path => Inside(path, false));
        bool Inside(IReadOnlyList<SpecificationBoardPoint> points, bool requireInside) {
            var contained = false;
            for (var index = 0; index < points.Count; index++) {
                var start = points[index];
                var end = points[(index + 1) % points.Count];
                var segmentX = end.X - start.X;
                var segmentY = end.Y - start.Y;
                var lengthSquared = segmentX * segmentX + segmentY * segmentY;
                // Zero-length segments are skipped, which avoids dividing by zero.
                if (lengthSquared == 0) continue;
                // Projects the hole center onto the segment, clamped to its ends. For segment
                // (0,0)-(10,0) and a hole at (4,3), ratio is 0.4, the nearest point is (4,0) and
                // the distance is 3. With radius 3, 9 <= 9 and the hole is rejected.
                var ratio = Math.Clamp(((hole.X - start.X) * segmentX + (hole.Y - start.Y) * segmentY) / lengthSquared, 0, 1);
                var dx = start.X + ratio * segmentX - hole.X;
                var dy = start.Y + ratio * segmentY - hole.Y;
                if (dx * dx + dy * dy <= radius * radius) return false;
                // Uses the same crossing rule as Contains.
                if (start.Y > hole.Y != end.Y > hole.Y
                    && hole.X < (end.X - start.X) * (hole.Y - start.Y) / (end.Y - start.Y) + start.X)
                    contained = !contained;
            }
            // The parity must show inside for the exterior and outside for cut-outs.
            return contained == requireInside;
        }
    }

    /// <summary>Preserves a KiCad geometry in the neutral board frame.</summary>
    public static SpecificationBoardPrimitive FromShape(TorlaVo.Core.Model.Shape shape, TorlaVo.Core.Model.Footprint? owner = null) {
        // A rectangle owned by a footprint is rebuilt in the footprint's local frame, then rotated
        // by its orientation and offset by its position, giving four corners stored as a polygon.
        if (shape.ShapeType == TorlaVo.Core.Model.ShapeType.Rectangle && owner is not null) {
            var relative = shape.LocalGeometry(owner.Position, owner.Orientation);
            TorlaVo.Core.Geometry.Vector2L[] points = [relative.Start, new(relative.End.X, relative.Start.Y), relative.End, new(relative.Start.X, relative.End.Y)];
            return new SpecificationBoardPrimitive("polygon",
                points.Select(point => Point(owner.Position + TorlaVo.Core.Geometry.Vector2L.Rotate(point, owner.Orientation))).ToArray());
        }
        // All other shapes keep absolute coordinates; a circle is stored as its center plus a
        // point on the circle, and unsupported types throw.
        return shape.ShapeType switch {
            TorlaVo.Core.Model.ShapeType.Line => new SpecificationBoardPrimitive("line", [Point(shape.AbsoluteStart), Point(shape.AbsoluteEnd)]),
            TorlaVo.Core.Model.ShapeType.Rectangle => new SpecificationBoardPrimitive("rectangle", [Point(shape.AbsoluteStart), Point(shape.AbsoluteEnd)]),
            TorlaVo.Core.Model.ShapeType.Arc => new SpecificationBoardPrimitive("arc", [Point(shape.AbsoluteStart), Point(shape.AbsoluteMid), Point(shape.AbsoluteEnd)]),
            TorlaVo.Core.Model.ShapeType.Circle => new SpecificationBoardPrimitive("circle", [Point(shape.AbsoluteCenter), Point(shape.AbsoluteEnd)]),
            TorlaVo.Core.Model.ShapeType.Bezier => new SpecificationBoardPrimitive("bezier", [Point(shape.AbsoluteStart), Point(shape.AbsoluteBezierControl1), Point(shape.AbsoluteBezierControl2), Point(shape.AbsoluteEnd)]),
            TorlaVo.Core.Model.ShapeType.Polygon => new SpecificationBoardPrimitive("polygon", shape.AbsolutePolyPoints.Select(Point).ToArray()),
            _ => throw new InvalidDataException("This Edge.Cuts primitive needs a separate geometry review.")
        };
    }

    /// <summary>One retained board contour with the same meaning in either direction.</summary>
    public static string CanonicalKey(SpecificationBoardPrimitive primitive) {
        primitive.Validate();
        var forward = CanonicalDesignJson.Serialize(primitive);
        // Lines, arcs and beziers describe the same geometry when their points are reversed. Both
        // serializations are compared and the ordinally smaller one is kept, so either order
        // yields one key; other kinds are keyed as written.
        if (primitive.Kind is not "line" and not "arc" and not "bezier") return forward;
        var reverse = CanonicalDesignJson.Serialize(primitive with { Points = [.. primitive.Points.Reverse()] });
        return string.CompareOrdinal(forward, reverse) < 0 ? forward : reverse;
    }

    /// <summary>Verifies the exact retained source and its complete geometry.</summary>
    public static void RequireRetainedSource(SpecificationBoardOutline outline,
        IReadOnlyDictionary<string, byte[]> files,
        DesignRevisionRoot root) {
        ArtifactRef? source = outline.GeometrySource;
        // An outline with no cited source is not checked.
        if (source is null) return;
        // The source must be listed among the authoritative inputs, its bytes must be present
        // under its relative path, and their hash must match.
        if (!root.AuthoritativeInputs.Any(input => SpecificationMeasurement.SameSource(input.Artifact, source))
            || !files.TryGetValue(source.RelativePath, out var bytes)
            || ArtifactHash.Compute(bytes) != source.ContentHash)
            throw new InvalidDataException("The exact source of the copied outline is missing or changed.");
        var retained = SpecificationCadOutline.Read(bytes);
        // Sorting both key lists makes order and direction irrelevant while still requiring equal
        // counts of each primitive.
        if (!retained.CanUse || !retained.Primitives.Select(CanonicalKey).Order(StringComparer.Ordinal)
            .SequenceEqual(outline.Primitives.Select(CanonicalKey).Order(StringComparer.Ordinal), StringComparer.Ordinal))
            throw new InvalidDataException("The copied outline differs from its cited CAD. Detach the copied geometry before editing its coordinates.");
    }

    /// <summary>
    /// Converts millimeters to nanometers; the cast truncates toward zero, so 1.0000005 becomes
    /// 1000000.
    /// </summary>
    internal static long Nm(decimal value) => (long)(value * 1_000_000m);

    /// <summary>
    /// Divides nanometers by one million to give millimeters, reversing Nm apart from its
    /// truncation.
    /// </summary>
    internal static SpecificationBoardPoint[] Point(Clipper2Lib.Path64 path) =>
        [.. path.Select(point => new SpecificationBoardPoint((decimal)point.X / 1_000_000m,
            (decimal)point.Y / 1_000_000m))];

    internal static SpecificationBoardPoint Point(TorlaVo.Core.Geometry.Vector2L point) =>
        new((decimal)point.X / 1_000_000m,
            (decimal)point.Y / 1_000_000m);
}
