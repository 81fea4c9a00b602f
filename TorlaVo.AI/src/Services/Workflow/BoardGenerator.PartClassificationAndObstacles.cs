/*
 * Decides where parts may be placed on a generated board. Footprints are classified as unlocked
 * two-pad resistors or capacitors. A resistor can be matched to a power or ground rail and a
 * single connector pad. A capacitor's rail pad can be matched to the nearest pad on a U-prefixed
 * IC. A deterministic grid search then picks a free slot near an ideal point. Front solder-mask
 * apertures and front silkscreen items become circles and widened segments, and
 * SilkBoxHitsObstacle tests axis-aligned boxes against them using SegmentIntersectsAabb.
 */
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Blocks;
using TorlaVo.Core.Model.Constraints;
using TorlaVo.Core.Model.DesignRules;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;
using TorlaVo.Core.Rendering;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>
    /// True if this footprint has any through-hole or connector pad.
    /// </summary>
    private static bool HasThroughHolePad(Footprint footprint) =>
        footprint.Pads.Any(p => p.Attribute is PadMountType.Pth or PadMountType.Conn);

    /// <summary>
    /// Clearance boxes derived from the pads of one footprint, in board coordinates.
    /// </summary>
    private static IEnumerable<(long CenterX, long CenterY, long HalfWidth, long HalfHeight)> ThroughHolePadBoxes(Footprint footprint)
    {
        // Despite its name, this also yields boxes for SMD pads; pads with any other mount type
        // yield nothing.
        foreach (var pad in footprint.Pads)
        {
            // A pad without primary copper properties gets a zero size, so its box collapses to
            // the pad centre.
            var (at, size) = (pad.AbsolutePosition, pad.Padstack.GetPrimaryCopperProps()?.Shape.Size ?? default);
            if (pad.Attribute is PadMountType.Pth or PadMountType.Conn)
            {
                // Through-hole and connector boxes use the raw pad size without rotation; only SMD
                // pads are widened for their angle.
                yield return (at.X, at.Y, size.X / 2, size.Y / 2);
            }
            else if (pad.Attribute == PadMountType.Smd)
            {
                // The SMD box encloses the rotated pad. For example, a 2_000_000 by 1_000_000 pad
                // at 45° gives ceil(3_000_000 × 0.7071 / 2) = 1_060_661 for both half sizes. At
                // 90° the half sizes simply swap to 500_000 and 1_000_000, and the ceiling keeps
                // rounding from shrinking the box.
                var angle = (footprint.Orientation.Degrees + pad.Orientation.Degrees) * Math.PI / 180.0;
                var cos = Math.Abs(Math.Cos(angle));
                var sin = Math.Abs(Math.Sin(angle));
                yield return (at.X,
                    at.Y,
                    (long)Math.Ceiling((size.X * cos + size.Y * sin) / 2d),
                    (long)Math.Ceiling((size.X * sin + size.Y * cos) / 2d));
            }
        }
    }

    /// <summary>
    /// Matches unlocked footprints with exactly two pads whose reference is 'R' followed by a
    /// digit. "R12" qualifies, while "RV1" and any locked part do not.
    /// </summary>
    static bool IsTwoPadResistor(Footprint fp) =>
        !fp.IsLocked && fp.Pads.Count == 2 && fp.Reference.Length >= 2
        && fp.Reference[0] == 'R' && char.IsAsciiDigit(fp.Reference[1]);

    /// <summary>
    /// Treats a footprint as a connector when its library id contains either substring, ignoring
    /// case.
    /// </summary>
    static bool IsConnectorFootprint(Footprint fp) =>
        fp.LibraryId.Contains("Connector", StringComparison.OrdinalIgnoreCase)
        || fp.LibraryId.Contains("PinHeader", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries each pad in turn as the signal side p0, with the other pad p1 required to be on a
    /// ground or positive-rail net. The first order that fits wins, so pad 0 is tried as the signal
    /// side first. The returned resistor pad is p0, the one facing the connector, not the rail pad.
    /// </summary>
    static (Pad PowerResistorPad, Footprint ConnectorFootprint, Pad ConnectorPad)? ClassifyConnectorPull(
        Board board, Footprint resistor)
    {
        foreach (var (p0, p1) in new[] { (resistor.Pads[0], resistor.Pads[1]), (resistor.Pads[1], resistor.Pads[0]) })
        {
            var powerNet = board.Nets.GetByCode(p1.NetCode)?.Name ?? string.Empty;
            // Non-positive net codes are skipped; otherwise every other pad sharing that code
            // would count as a match.
            if (p0.NetCode <= 0) continue;
            if (!PowerNetClassifier.IsGround(powerNet) && !PowerNetClassifier.IsPositiveRail(powerNet)) continue;

            // The other side must reach exactly one pad elsewhere, on a connector, wherever
            // it sits in board.Footprints; that ordering must not affect classification.
            (Footprint? ConnectorFootprint, Pad Pad)? found = null;
            // All matches are counted rather than stopping at the first one. A signal net reaching
            // two or more other pads is then rejected whatever their order. The resistor's own
            // pads are never counted.
            var matches = 0;
            foreach (var fp in board.Footprints)
            {
                if (ReferenceEquals(fp, resistor)) continue;
                foreach (var pad in fp.Pads)
                {
                    if (pad.NetCode != p0.NetCode) continue;
                    matches++;
                    found = (fp, pad);
                }
            }
            if (matches != 1 || found is not { } f || !IsConnectorFootprint(f.ConnectorFootprint!)) continue;
            return (p0, f.ConnectorFootprint!, f.Pad);
        }
        return null;
    }

    /// <summary>
    /// Deterministic grid search around an ideal placement on a 0.25 mm step. Returns the
    /// nearest position that fits the layout and does not collide with reserved boxes.
    /// </summary>
    static (long X, long Y)? FindNearestFreeSlot(long idealX, long idealY, long width, long height,
        List<(long CenterX, long CenterY, long HalfWidth, long HalfHeight)> occupied,
        BoardLayout layout, long marginNm = UserMarginNm, SlotReservation reserve = default)
    {
        // The window is inset by 9 mm on the left and right, by UserAreaTopNm at the top and by
        // UserMarginNm at the bottom. marginNm is used only in the collision test. The search is
        // limited to ±20 mm around the ideal point, and width and height are subtracted because x
        // and y are the box's low corner. Example: layout 0 to 100 mm, ideal 50 mm, width 5 mm
        // gives x from 30 to 70 mm, which is 161 candidates per axis.
        var minX = layout.MinX + 9_000_000;
        var maxX = layout.MaxX - 9_000_000;
        var minY = layout.MinY + UserAreaTopNm;
        var maxY = layout.MaxY - UserMarginNm;
        var ringMinX = Math.Max(minX, idealX - 20_000_000);
        var ringMaxX = Math.Min(maxX - width, idealX + 20_000_000);
        var ringMinY = Math.Max(minY, idealY - 20_000_000);
        var ringMaxY = Math.Min(maxY - height, idealY + 20_000_000);
        (long X, long Y)? best = null;
        // Scanning runs by ascending y, then ascending x, and only a strictly smaller score
        // replaces the best. Ties therefore keep the lowest y, then the lowest x. The grid starts
        // at ringMin, so the ideal point itself is a candidate only if it falls on that grid.
        var bestScore = long.MaxValue;
        const long Step = 250_000;
        for (var y = ringMinY; y <= ringMaxY; y += Step)
        {
            for (var x = ringMinX; x <= ringMaxX; x += Step)
            {
                if (!layout.ContainsPlacementBox(x, y, width, height)) continue;
                if (ReservedBoxCollides(x, y, width, height, reserve, occupied, marginNm)) continue;
                var dx = x - idealX;
                var dy = y - idealY;
                // Squared distance avoids a square root. Offsets of at most about 20_000_000 give
                // scores near 8e14, well within a long.
                var score = dx * dx + dy * dy;
                if (score < bestScore) { bestScore = score; best = (x, y); }
            }
        }
        // Null when no cell passes, including when the clipped window is empty because ringMin
        // exceeds ringMax.
        return best;
    }

    static bool IsDecouplingCap(Footprint fp) =>
        !fp.IsLocked && fp.Pads.Count == 2 && fp.Reference.Length >= 2
        && fp.Reference[0] == 'C' && char.IsAsciiDigit(fp.Reference[1]);

    /// <summary>
    /// Returns the positive-rail pad only when the other pad is ground. Two rails, two grounds, or
    /// any unrelated net give null. It reads pads 0 and 1 directly, relying on the two-pad check in
    /// IsDecouplingCap.
    /// </summary>
    static Pad? ClassifyRailPad(Board board, Footprint cap)
    {
        var netA = board.Nets.GetByCode(cap.Pads[0].NetCode)?.Name ?? string.Empty;
        var netB = board.Nets.GetByCode(cap.Pads[1].NetCode)?.Name ?? string.Empty;
        if (PowerNetClassifier.IsPositiveRail(netA) && PowerNetClassifier.IsGround(netB))
            return cap.Pads[0];
        if (PowerNetClassifier.IsGround(netA) && PowerNetClassifier.IsPositiveRail(netB))
            return cap.Pads[1];
        return null;
    }

    /// <summary>
    /// Candidates are footprints other than the capacitor whose reference starts with 'U' and that
    /// have at least three pads. A non-null ownerRef narrows this to one exact ordinal reference.
    /// Among pads on railNet, the one with the smallest squared distance to railAbs wins, with ties
    /// kept in enumeration order. The result is null when none exist.
    /// </summary>
    static (Footprint Footprint, Pad Pad, Vector2L Position)? NearestIcPowerPad(
        Board board, Footprint cap, int railNet, Vector2L railAbs, string? ownerRef = null)
    {
        (Footprint Footprint, Pad Pad, Vector2L Position)? best = null;
        long bestDist = long.MaxValue;
        foreach (var fp in board.Footprints)
        {
            if (ReferenceEquals(fp, cap)) continue;
            if (fp.Pads.Count < 3 || fp.Reference.Length == 0 || fp.Reference[0] != 'U') continue;
            if (ownerRef is not null && !fp.Reference.Equals(ownerRef, StringComparison.Ordinal)) continue;
            foreach (var pad in fp.Pads)
            {
                if (pad.NetCode != railNet) continue;
                var abs = BoardQualityContext.AbsolutePadPosition(fp, pad);
                var d = abs.SquaredDistanceTo(railAbs);
                if (d < bestDist) { bestDist = d; best = (fp, pad, abs); }
            }
        }
        return best;
    }

    // ── Front solder mask and silkscreen obstacles ─────────────

    internal static (List<(Vector2L Center, long Radius)> Circles, List<(Vector2L A, Vector2L B, long HalfWidth)> Segments)
        CollectFrontMaskApertureObstacles(Board board)
    {
        var circles = new List<(Vector2L Center, long Radius)>();
        var segments = new List<(Vector2L A, Vector2L B, long HalfWidth)>();
        // Only front apertures are kept. A zero-length aperture becomes a circle and any other
        // becomes a widened segment. For example, a 100_000 half width becomes a 250_000 keep-out.
        foreach (var aperture in TorlaVo.Core.Drc.SolderMaskApertureGeometry.Collect(board))
        {
            if (!aperture.IsFront) continue;
            // 0.15 mm keep-out around each front aperture.
            var keepoutHalf = aperture.HalfWidth + 150_000;
            if (aperture.Start == aperture.End) circles.Add((aperture.Start, keepoutHalf));
            else segments.Add((aperture.Start, aperture.End, keepoutHalf));
        }
        return (circles, segments);
    }

    /// <summary>
    /// Every obstacle carries its footprint's Id as owner. When includeExactSupportedShapes is
    /// false, shapes accepted by IsExactSilkShapeSupported are left out, which is the same set
    /// CollectFrontExactSilkShapes returns.
    /// </summary>
    static (List<(Guid OwnerId, Vector2L Center, long Radius)> Circles, List<(Guid OwnerId, Vector2L A, Vector2L B, long HalfWidth)> Segments)
        CollectFrontSilkGraphicObstacles(Board board, bool includeExactSupportedShapes = true)
    {
        var circles = new List<(Guid OwnerId, Vector2L Center, long Radius)>();
        var segments = new List<(Guid OwnerId, Vector2L A, Vector2L B, long HalfWidth)>();
        foreach (var footprint in board.Footprints)
        {
            // Rotates a footprint-local point by the footprint orientation, then translates it to
            // board coordinates.
            Vector2L ToAbs(Vector2L local) => footprint.Position
                + Vector2L.Rotate(local, footprint.Orientation);

            foreach (var item in footprint.Graphics)
            {
                if (item is PcbText text)
                {
                    if (text.Layer == LayerId.FSilkS && !text.IsHidden)
                    {
                        var textExtents = SilkTextHalfExtents(text);
                        // Text becomes a circle through the corners of its half-extent box; half
                        // extents of 3 and 4 give a radius of 5.
                        var textRadius = (long)Math.Sqrt((double)textExtents.HalfW * textExtents.HalfW + (double)textExtents.HalfH * textExtents.HalfH);
                        circles.Add((footprint.Id, text.AbsolutePosition, textRadius));
                    }
                    // Text items end here so they never fall through to the shape handling below.
                    continue;
                }
                if (item is not Shape shape || shape.Layer != LayerId.FSilkS) continue;
                if (!includeExactSupportedShapes && IsExactSilkShapeSupported(shape, footprint)) continue;
                // Half the stroke plus a 0.15 mm keep-out is used as the half width for every
                // shape type.
                var half = shape.StrokeWidth / 2 + 150_000;
                switch (shape.ShapeType)
                {
                    case ShapeType.Line:
                    // An arc is represented by the straight segment between its start and end
                    // points.
                    case ShapeType.Arc:
                        segments.Add((footprint.Id, shape.AbsoluteStart, shape.AbsoluteEnd, half));
                        break;
                    case ShapeType.Rectangle:
                        // The two remaining corners are built from g's start and end coordinates
                        // and passed through ToAbs. The four edges then join a0, b, a1 and c
                        // around the outline.
                        var g = shape.LocalGeometry(footprint.Position, footprint.Orientation);
                        var a0 = shape.AbsoluteStart;
                        var a1 = shape.AbsoluteEnd;
                        var b = ToAbs(new Vector2L(g.End.X, g.Start.Y));
                        var c = ToAbs(new Vector2L(g.Start.X, g.End.Y));
                        segments.Add((footprint.Id, a0, b, half));
                        segments.Add((footprint.Id, b, a1, half));
                        segments.Add((footprint.Id, a1, c, half));
                        segments.Add((footprint.Id, c, a0, half));
                        break;
                    case ShapeType.Circle:
                        circles.Add((footprint.Id, shape.AbsoluteCenter, shape.Radius + half));
                        break;
                    case ShapeType.Polygon:
                        // The modulo closes the polygon from the last point back to the first.
                        // With exactly two points the same edge is added twice, and with fewer
                        // points nothing is added.
                        for (var i = 0; i < shape.AbsolutePolyPoints.Count && shape.AbsolutePolyPoints.Count >= 2; i++)
                            segments.Add((footprint.Id, shape.AbsolutePolyPoints[i],
                                shape.AbsolutePolyPoints[(i + 1) % shape.AbsolutePolyPoints.Count], half));
                        break;
                    case ShapeType.Bezier:
                        // The bounding box of the end and control points encloses the curve.
                        var bezierMinX = Math.Min(shape.AbsoluteStart.X, Math.Min(shape.AbsoluteEnd.X,
                            Math.Min(shape.AbsoluteBezierControl1.X, shape.AbsoluteBezierControl2.X)));
                        var bezierMinY = Math.Min(shape.AbsoluteStart.Y, Math.Min(shape.AbsoluteEnd.Y,
                            Math.Min(shape.AbsoluteBezierControl1.Y, shape.AbsoluteBezierControl2.Y)));
                        var bezierMaxX = Math.Max(shape.AbsoluteStart.X, Math.Max(shape.AbsoluteEnd.X,
                            Math.Max(shape.AbsoluteBezierControl1.X, shape.AbsoluteBezierControl2.X)));
                        var bezierMaxY = Math.Max(shape.AbsoluteStart.Y, Math.Max(shape.AbsoluteEnd.Y,
                            Math.Max(shape.AbsoluteBezierControl1.Y, shape.AbsoluteBezierControl2.Y)));
                        var bezierBottomLeft = new Vector2L(bezierMinX, bezierMinY);
                        var bezierBottomRight = new Vector2L(bezierMaxX, bezierMinY);
                        var bezierTopRight = new Vector2L(bezierMaxX, bezierMaxY);
                        var bezierTopLeft = new Vector2L(bezierMinX, bezierMaxY);
                        // The Bezier box outline is added as four widened edges.
                        segments.Add((footprint.Id, bezierBottomLeft, bezierBottomRight, half));
                        segments.Add((footprint.Id, bezierBottomRight, bezierTopRight, half));
                        segments.Add((footprint.Id, bezierTopRight, bezierTopLeft, half));
                        segments.Add((footprint.Id, bezierTopLeft, bezierBottomLeft, half));
                        break;
                }
            }
            foreach (var propertyText in footprint.PropertyTexts)
            {
                // Value texts are skipped; other visible front-silk property texts become circles
                // the same way as graphic text.
                if (propertyText.FpTextKind == FpTextKind.Value) continue;
                if (propertyText.Layer != LayerId.FSilkS || propertyText.IsHidden) continue;
                var extents = SilkTextHalfExtents(propertyText);
                var radius = (long)Math.Sqrt((double)extents.HalfW * extents.HalfW + (double)extents.HalfH * extents.HalfH);
                circles.Add((footprint.Id, propertyText.AbsolutePosition, radius));
            }
        }
        return (circles, segments);
    }

    /// <summary>
    /// Sorting by reference (ordinal), then footprint Id, then shape Id makes the order independent
    /// of board.Footprints order.
    /// </summary>
    static List<(Footprint Footprint, Shape Shape)> CollectFrontExactSilkShapes(Board board) =>
        board.Footprints
            .SelectMany(footprint => footprint.Graphics.OfType<Shape>()
                .Select(shape => (Footprint: footprint, Shape: shape)))
            .Where(obstacle => obstacle.Shape.Layer == LayerId.FSilkS &&
                IsExactSilkShapeSupported(obstacle.Shape, obstacle.Footprint))
            .OrderBy(obstacle => obstacle.Footprint.Reference, StringComparer.Ordinal)
            .ThenBy(obstacle => obstacle.Footprint.Id)
            .ThenBy(obstacle => obstacle.Shape.Id)
            .ToList();

    /// <summary>
    /// The `or` pattern binds tighter than `&amp;&amp;`, so a shape must be one of these five types
    /// and also pass CanMeasure. Beziers are never exact.
    /// </summary>
    static bool IsExactSilkShapeSupported(Shape shape, Footprint owner) =>
        shape.ShapeType is ShapeType.Line or ShapeType.Circle or ShapeType.Arc
            or ShapeType.Rectangle or ShapeType.Polygon
        && PcbSilkShapeClearanceGeometry.CanMeasure(shape, owner);

    static bool SilkBoxHitsObstacle(Vector2L center, long halfW, long halfH,
        IReadOnlyList<(Vector2L Center, long Radius)> circles,
        IReadOnlyList<(Vector2L A, Vector2L B, long HalfWidth)> segments)
    {
        var minX = center.X - halfW; var maxX = center.X + halfW;
        var minY = center.Y - halfH; var maxY = center.Y + halfH;
        // Each circle is tested by the distance from its centre to the nearest point of the box.
        // The strict `<` means touching is no hit: a unit box at the origin against a radius-2
        // circle at (3,0) gives a distance of exactly 2.
        foreach (var (point, radius) in circles)
        {
            var closestX = Math.Clamp(point.X, minX, maxX);
            var closestY = Math.Clamp(point.Y, minY, maxY);
            double xw = point.X - closestX;
            double yw = point.Y - closestY;
            if (xw * xw + yw * yw < (double)radius * radius) return true;
        }
        // The box is grown by the segment half width on every side and tested against the bare
        // segment. The square corners of the grown box also count near-corner cases that a rounded
        // outline would not reach.
        foreach (var (start, end, halfWidth) in segments)
            if (SegmentIntersectsAabb(start, end, minX - halfWidth, minY - halfWidth,
                maxX + halfWidth, maxY + halfWidth)) return true;
        return false;
    }

    /// <summary>
    /// Clips the parametric segment a + t(b − a), t in [0,1], against the box and reports whether
    /// any part survives. Example: a=(−5,0), b=(5,0) and the box [−1,1]² give enter 0.4 and exit
    /// 0.6, so it hits.
    /// </summary>
    static bool SegmentIntersectsAabb(Vector2L a, Vector2L b, long minX, long minY, long maxX, long maxY)
    {
        var dx = (double)b.X - a.X;
        var dy = (double)b.Y - a.Y;
        double enter = 0, exit = 1;
        // The four p/q pairs are the left, right, bottom and top sides; q is the signed distance
        // of a inside each side.
        ReadOnlySpan<double> p = [-dx, dx, -dy, dy];
        ReadOnlySpan<double> q =
        [
            a.X - minX,
            maxX - a.X,
            a.Y - minY,
            maxY - a.Y,
        ];
        for (var i = 0; i < 4; i++)
        {
            // A segment parallel to a side is rejected only if a lies outside that side. A
            // zero-length segment therefore hits exactly when a is inside the box.
            if (Math.Abs(p[i]) < 1e-9)
            {
                if (q[i] < 0) return false;
                continue;
            }
            var t = q[i] / p[i];
            // Negative p marks entry and raises enter, while positive p marks exit and lowers
            // exit. Once they cross, the segment misses.
            if (p[i] < 0)
            {
                if (t > exit) return false;
                if (t > enter) enter = t;
            }
            else
            {
                if (t < enter) return false;
                if (t < exit) exit = t;
            }
        }
        return enter <= exit;
    }

}
