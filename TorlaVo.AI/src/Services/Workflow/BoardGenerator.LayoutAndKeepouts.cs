/*
 * Geometry helpers for generating a board. They bound fabrication text, widen rotated extents,
 * measure pad copper radius, snap values to a grid and run even-odd point-in-outline tests.
 * Footprint extents and rule-area keepout outlines are reduced to axis-aligned (MinX, MinY, MaxX,
 * MaxY) boxes, and AppendPlacementKeepouts adds them to a list that the caller passes in. The
 * BoardLayout record holds an outer outline and optional cutouts, and uses integer orientation
 * tests to decide whether a placement box or a single point lies in board material.
 */
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Rendering;
using TorlaVo.Specification;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    private static readonly ILogger s_log = Log.ForContext(typeof(BoardGenerator));
    /// <summary>Margin ladder in nanometres, from widest to narrowest.</summary>
    private static readonly long[] UserMarginLadderNm =
        [1_200_000L, 600_000L, 300_000L, 150_000L];

    /// <summary>Second rung of the margin ladder.</summary>
    private static readonly long AttractRepairMarginNm = UserMarginLadderNm[1];

    /// <summary>
    /// Starts empty; any lookup against it ignores case.
    /// </summary>
    private static readonly IReadOnlySet<string> s_noBiasedRefs =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Sixteen unit directions, evenly spaced every 22.5° around the full circle.
    private static readonly (double dx, double dy)[] s_silkNudgeDirections =
    [
        ( 1.0,       0.0),  (  0.92387953,  0.38268343), (  0.70710678,  0.70710678), (  0.38268343,  0.92387953),
        ( 0.0,       1.0),  ( -0.38268343,  0.92387953), ( -0.70710678,  0.70710678), ( -0.92387953,  0.38268343),
        (-1.0,       0.0),  ( -0.92387953, -0.38268343), ( -0.70710678, -0.70710678), ( -0.38268343, -0.92387953),
        ( 0.0,      -1.0),  (  0.38268343, -0.92387953), (  0.70710678, -0.70710678), (  0.92387953, -0.38268343),
    ];
    private static readonly BoardGenerator.FixedPlacement[] s_fixedPlacements =
    [
        new("RLY1", "G5LE-1",      11_500_000,    16_500_000, 180),
        new("RLY1", "RelayOut",       700_000,    17_000_000,  90),
        new("RS4851", "RS485",     59_400_000,    16_800_000, 270),
    ];

    /// <summary>
    /// Matches, at the start of the text and after optional whitespace, an opening "(property
    /// "Reference"" with flexible spacing; the Value opener below differs only in the property
    /// name.
    /// </summary>
    private static readonly Regex s_referencePropertyOpener = new(
        "^\\s*\\(\\s*property\\s+\"Reference\"",
        RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex s_valuePropertyOpener = new(
        "^\\s*\\(\\s*property\\s+\"Value\"",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Also consumes trailing whitespace, so removing a "(hide yes)" clause leaves no gap behind.
    /// </summary>
    private static readonly Regex s_hideYesToken = new(
        "\\(\\s*hide\\s+yes\\s*\\)\\s*",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Matches a whole "(layer "name")" clause whose name contains no double quote.
    /// </summary>
    private static readonly Regex s_layerClause = new(
        "\\(\\s*layer\\s+\"[^\"]*\"\\s*\\)",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Matches "(property" followed by two quoted strings, the name and then the value; each string
    /// may contain backslash escapes such as \" and the match ends at the value's closing quote.
    /// </summary>
    private static readonly Regex s_propertyThroughValue = new(
        @"\(\s*property\s+""(?:[^""\\]|\\.)*""\s+""(?:[^""\\]|\\.)*""",
        RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly string[] s_npthTrimAllowedFootprintFragments = ["USB4105", "HCTL"];

    /// <summary>
    /// Copper plus courtyard layers for each side; the keepout filters in this file treat a zone as
    /// belonging to a side when its layers intersect the side set.
    /// </summary>
    internal static readonly LayerSet FrontPlacementLayers =
        LayerSet.Of(LayerId.FCu, LayerId.FCrtYd);
    internal static readonly LayerSet BackPlacementLayers =
        LayerSet.Of(LayerId.BCu, LayerId.BCrtYd);

    /// <summary>
    /// Adds the ink bounds of one visible F.Fab text to the accumulator. It uses exact stroke
    /// geometry when it can be built; footprint text goes through the owner-aware builder.
    /// Otherwise it falls back to a box centred on the text's absolute position.
    /// </summary>
    private static void AppendText(
        PcbText text,
        Footprint? owner,
        ref TextBoundsAccumulator accumulator)
    {
        // seen.Add returns false for an Id already recorded, so a text reached twice is bounded
        // once.
        if (text.IsHidden
            || text.Layer != LayerId.FFab
            || !accumulator.seen.Add(text.Id))
        {
            return;
        }

        // Both conditions must hold: the builder must succeed and it must yield a primitive.
        if ((owner is null
                ? PcbStrokeTextGeometry.TryBuild(
                    text,
                    out PcbStrokeTextPrimitive? primitive,
                    out var _)
                : PcbStrokeTextGeometry.TryBuildFootprintText(
                    text,
                    owner,
                    out var _,
                    out primitive,
                    out var _))
            && primitive is not null)
        {
            accumulator.bounds.Add(primitive.InkBounds);
            return;
        }

        // Fallback: half extents 500,000 × 300,000 at (10,000,000, 5,000,000) give a box whose
        // corner is (9,500,000, 4,700,000) and whose size is 1,000,000 × 600,000.
        var (halfWidth, halfHeight) = SilkTextHalfExtents(text);
        accumulator.bounds.Add(new Box2L(
            new Vector2L(
                text.AbsolutePosition.X - halfWidth,
                text.AbsolutePosition.Y - halfHeight),
            new Vector2L(halfWidth * 2L, halfHeight * 2L)));
    }

    /// <summary>
    /// Rotates a local point by the accumulator's angle and widens the min/max box; any records
    /// that at least one point has been included.
    /// </summary>
    private static void Include(Vector2L local, ref RotationBounds bounds)
    {
        var rotated = Vector2L.Rotate(local, bounds.angle);
        bounds.minX = Math.Min(bounds.minX, rotated.X);
        bounds.minY = Math.Min(bounds.minY, rotated.Y);
        bounds.maxX = Math.Max(bounds.maxX, rotated.X);
        bounds.maxY = Math.Max(bounds.maxY, rotated.Y);
        bounds.any = true;
    }

    /// <summary>
    /// Half the diagonal of each copper layer's shape, rounded up, and the largest over all layers;
    /// 0 when there are no copper layers. A 1,000,000 × 600,000 pad gives sqrt(1.36e12)/2 ≈
    /// 583,095.2, which becomes 583,096. The squares are taken in double so they cannot overflow a
    /// long.
    /// </summary>
    private static long PadCopperBoundingRadius(Pad pad)
    {
        return pad.Padstack.CopperLayers.Values
            .Select(props => props.Shape.Size)
            .Select(size => (long)Math.Ceiling(Math.Sqrt(
                (double)size.X * size.X + (double)size.Y * size.Y) / 2.0))
            .DefaultIfEmpty(0L).Max();
    }

    /// <summary>
    /// Rounds to the nearest multiple, with ties going away from zero: 375,000 on a 250,000 grid is
    /// 1.5, which gives 500,000, and −375,000 gives −500,000.
    /// </summary>
    private static long SnapToGrid(long value, long grid) =>
        (long)Math.Round(value / (double)grid, MidpointRounding.AwayFromZero) * grid;

    /// <summary>
    /// Even-odd ray-casting test: true when the point lies inside the closed outline.
    /// </summary>
    private static bool IsInsideOutline(Vector2L point, IReadOnlyList<(long X, long Y)> outline)
    {
        var inside = false;
        // j trails i, so each pass tests the edge from outline[j] to outline[i], and the first
        // pass covers the closing edge from the last vertex to the first. An empty outline gives
        // false.
        for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
        {
            var (ax, ay) = outline[i];
            var (bx, by) = outline[j];
            // The half-open comparison counts a vertex lying on the ray's height only once and
            // skips horizontal edges, which also keeps the division below from dividing by zero.
            if ((ay > point.Y) != (by > point.Y))
            {
                // X at which this edge crosses the horizontal line through the point; each
                // crossing to the right of the point flips the even-odd state.
                var xAtY = (double)(bx - ax) * (point.Y - ay) / (by - ay) + ax;
                if (point.X < xAtY) inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// Absolute extent boxes of every footprint whose local extent is not empty.
    /// </summary>
    private static List<(long MinX, long MinY, long MaxX, long MaxY)> BuildFootprintKeepouts(Board board)
        => BuildFootprintKeepouts(board.Footprints);

    /// <summary>
    /// LocalExtent returns an offset from the footprint position to the box's min corner, plus a
    /// width and height. A footprint is skipped only when both sizes are ≤ 0, so a zero-width box
    /// with a positive height is still kept.
    /// </summary>
    private static List<(long MinX, long MinY, long MaxX, long MaxY)> BuildFootprintKeepouts(
        IEnumerable<Footprint> footprints)
    {
        var result = new List<(long, long, long, long)>();
        foreach (var fp in footprints)
        {
            var (cx, cy, w, h) = LocalExtent(fp, fp.Orientation.Degrees);
            if (w <= 0 && h <= 0) continue;
            var minX = fp.Position.X + cx;
            var minY = fp.Position.Y + cy;
            result.Add((minX, minY, minX + w, minY + h));
        }
        return result;
    }

    /// <summary>
    /// True when one of the footprint's own zones is a rule area that forbids footprints or pads on
    /// any layer of the given side.
    /// </summary>
    private static bool DeclaresPlacementKeepoutOn(Footprint fp, LayerSet side)
        => fp.Zones.Exists(z => z.IsRuleArea
            && (z.KeepoutNoFootprints || z.KeepoutNoPads)
            && !z.Layers.Intersection(side).IsEmpty);

    /// <summary>
    /// Uses the same rule-area filter as DeclaresPlacementKeepoutOn. Each outline with at least
    /// three points contributes its axis-aligned bounding box, so a slanted or concave keepout
    /// blocks its whole enclosing rectangle.
    /// </summary>
    internal static void AppendPlacementKeepouts(
        List<(long MinX, long MinY, long MaxX, long MaxY)> occupied,
        IEnumerable<Zone> zones,
        LayerSet side)
    {
        foreach (var zone in zones)
        {
            if (!zone.IsRuleArea || !(zone.KeepoutNoFootprints || zone.KeepoutNoPads)
                || zone.Layers.Intersection(side).IsEmpty)
            {
                continue;
            }

            foreach (var outline in zone.Outlines)
            {
                if (outline.Count < 3) continue;
                occupied.Add((
                    outline.Min(p => p.X),
                    outline.Min(p => p.Y),
                    outline.Max(p => p.X),
                    outline.Max(p => p.Y)));
            }
        }
    }

    /// <summary>
    /// Reports every footprint found inside a placement keepout as a warning rather than
    /// failing the generation.
    /// </summary>
    private static void WarnOnFootprintsInsidePlacementKeepouts(Board board, List<string> warnings)
    {
        // Returns early unless the board or some footprint holds a footprint- or pad-forbidding
        // rule area. Otherwise each finding is added as a warning prefixed with the footprint
        // reference.
        if (!board.Zones.Concat(board.Footprints.SelectMany(f => f.Zones))
            .Any(z => z.IsRuleArea && (z.KeepoutNoFootprints || z.KeepoutNoPads)))
        {
            return;
        }

        foreach (var fp in board.Footprints)
        {
            foreach (var finding in PlacementKeepoutCheck.Find(board, fp))
            {
                warnings.Add($"{fp.Reference}: {finding.Description}");
            }
        }
    }

    private sealed partial record BoardLayout(
        IReadOnlyList<(long X, long Y)> Points,
        bool IsArduinoTemplate,
        IReadOnlyList<Shape>? ExactOutlineShapes,
        IReadOnlyList<IReadOnlyList<(long X, long Y)>>? CutoutPoints)
    {
        /// <summary>
        /// The shorter constructors leave ExactOutlineShapes and CutoutPoints null.
        /// </summary>
        public BoardLayout(IReadOnlyList<(long X, long Y)> points, bool isArduinoTemplate)
            : this(points, isArduinoTemplate, null, null)
        {
        }

        public BoardLayout(
            IReadOnlyList<(long X, long Y)> points,
            bool isArduinoTemplate,
            IReadOnlyList<Shape>? exactOutlineShapes)
            : this(points, isArduinoTemplate, exactOutlineShapes, null)
        {
        }

        public SpecificationBoardSetup? MechanicalIntent { get; init; }

        /// <summary>
        /// These are recomputed from Points on every access, and Min/Max throw on an empty Points
        /// list.
        /// </summary>
        public long MinX => Points.Min(p => p.X);
        public long MinY => Points.Min(p => p.Y);
        public long MaxX => Points.Max(p => p.X);
        public long MaxY => Points.Max(p => p.Y);
        public long Width => MaxX - MinX;
        public long Height => MaxY - MinY;

        /// <summary>
        /// A box is placeable only when it has positive size, all four corners lie strictly inside
        /// the outline, no rectangle side meets an outline edge, and it does not touch, contain or
        /// overlap any cutout.
        /// </summary>
        public bool ContainsPlacementBox(long x, long y, long width, long height)
        {
            if (width <= 0 || height <= 0) return false;
            // checked makes an overflowing right or bottom edge throw instead of wrapping around.
            long right = checked(x + width);
            long bottom = checked(y + height);
            var corners = new[] { (x, y), (right, y), (right, bottom), (x, bottom) };
            if (corners.Any(point => !PointInsidePolygon(point, Points))) return false;
            // Needed because four inside corners are not enough on a concave outline, where a
            // notch can cut between them; SegmentsIntersect also counts mere touching.
            if (PolygonIntersectsRectangle(Points, x, y, right, bottom)) return false;
            // A box that touches, contains or overlaps any cutout is not placeable.
            if (CutoutPoints is { } cutouts && cutouts.Any(cutout =>
                    corners.Any(point => PointInsideOrOnPolygon(point, cutout))
                    || cutout.Any(point => PointInsideRectangle(point, x, y, right, bottom))
                    || PolygonIntersectsRectangle(cutout, x, y, right, bottom))) return false;
            return true;
        }

        /// <summary>True when an absolute, exact PCB point is legitimate material.</summary>
        public bool ContainsMaterialPoint(Vector2L point)
        {
            // Inside the outline is strict, and a point on a cutout's edge counts as cut away, so
            // neither boundary counts as material.
            var absolute = new System.ValueTuple<long, long>(point.X, point.Y);
            if (!PointInsidePolygon(absolute, Points)) return false;
            return CutoutPoints is not { } cutouts
                || !cutouts.Any(cutout => PointInsideOrOnPolygon(absolute, cutout));
        }

        /// <summary>
        /// Yields the outer outline first, then the cutouts in order; when CutoutPoints is null
        /// only the outline is yielded.
        /// </summary>
        public IEnumerable<IReadOnlyList<(long X, long Y)>> Boundaries
        {
            get
            {
                yield return Points;
                foreach (var cutout in CutoutPoints ?? [])
                    yield return cutout;
            }
        }

        // Strictly inside: a point lying on an edge does not count.
        private static bool PointInsidePolygon(
            (long X, long Y) point,
            IReadOnlyList<(long X, long Y)> polygon) =>
            IsInsideOutline(new(point.Item1, point.Item2), polygon)
            && !PointOnPolygon(point, polygon);

        private static bool PointInsideOrOnPolygon(
            (long X, long Y) point,
            IReadOnlyList<(long X, long Y)> polygon) =>
            PointOnPolygon(point, polygon)
            || IsInsideOutline(new(point.Item1, point.Item2), polygon);

        /// <summary>
        /// The modulo index makes the last edge close back to the first vertex.
        /// </summary>
        private static bool PointOnPolygon(
            (long X, long Y) point,
            IReadOnlyList<(long X, long Y)> polygon)
        {
            for (int edge = 0; edge < polygon.Count; edge++)
            {
                if (PointOnSegment(point, polygon[edge], polygon[(edge + 1) % polygon.Count]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tests every polygon edge against the four rectangle sides, with touching counting as a
        /// hit. It does not detect one shape lying wholly inside the other; the corner tests in the
        /// callers cover that.
        /// </summary>
        private static bool PolygonIntersectsRectangle(
            IReadOnlyList<(long X, long Y)> polygon,
            long left,
            long top,
            long right,
            long bottom)
        {
            var rectangle = new[] { (left, top), (right, top), (right, bottom), (left, bottom) };
            for (int edge = 0; edge < polygon.Count; edge++)
            {
                var polyA = polygon[edge];
                var polyB = polygon[(edge + 1) % polygon.Count];
                for (int side = 0; side < rectangle.Length; side++)
                {
                    if (SegmentsIntersect(polyA, polyB, rectangle[side],
                            rectangle[(side + 1) % rectangle.Length]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool PointInsideRectangle(
            (long X, long Y) point, long left, long top, long right, long bottom) =>
            point.Item1 >= left && point.Item1 <= right
            && point.Item2 >= top && point.Item2 <= bottom;

        /// <summary>
        /// Collinear cases first: an endpoint lying on the other segment counts as an intersection.
        /// Otherwise the segments cross only when each one's endpoints fall on opposite sides of
        /// the other.
        /// </summary>
        private static bool SegmentsIntersect(
            (long X, long Y) a,
            (long X, long Y) b,
            (long X, long Y) c,
            (long X, long Y) d)
        {
            Int128 o1 = Orientation(a, b, c);
            Int128 o2 = Orientation(a, b, d);
            Int128 o3 = Orientation(c, d, a);
            Int128 o4 = Orientation(c, d, b);
            if (o1 == 0 && PointOnSegment(c, a, b)) return true;
            if (o2 == 0 && PointOnSegment(d, a, b)) return true;
            if (o3 == 0 && PointOnSegment(a, c, d)) return true;
            if (o4 == 0 && PointOnSegment(b, c, d)) return true;
            return (o1 > 0) != (o2 > 0) && (o3 > 0) != (o4 > 0);
        }

        private static bool PointOnSegment(
            (long X, long Y) point, (long X, long Y) start, (long X, long Y) end) =>
            Orientation(start, end, point) == 0
            && point.Item1 >= Math.Min(start.Item1, end.Item1)
            && point.Item1 <= Math.Max(start.Item1, end.Item1)
            && point.Item2 >= Math.Min(start.Item2, end.Item2)
            && point.Item2 <= Math.Max(start.Item2, end.Item2);

        /// <summary>
        /// Cross product of (end − start) and (point − start): positive or negative gives the turn
        /// direction, and zero means collinear. Int128 holds the 65-bit differences and their
        /// products without overflow.
        /// </summary>
        private static Int128 Orientation(
            (long X, long Y) start, (long X, long Y) end, (long X, long Y) point) =>
            ((Int128)end.X - start.X) * ((Int128)point.Y - start.Y)
            - ((Int128)end.Y - start.Y) * ((Int128)point.X - start.X);
    }

    /// <summary>
    /// Splits at the first colon, so "Lib:Part" gives ("Lib", "Part"). Without a colon, or with the
    /// colon at index 0, the library is empty and the source name is the whole string, so ":Part"
    /// keeps its colon.
    /// </summary>
    private static (string LibraryId, string SourceName) SplitLibId(string libId)
    {
        int sep = libId.IndexOf(':', StringComparison.Ordinal);
        return sep > 0 ? (libId[..sep], libId[(sep + 1)..]) : (string.Empty, libId);
    }

    /// <summary>
    /// Matches "(at" and two numbers, each with an optional minus sign. The match stops after the
    /// second number, so a third value on the same clause is not included.
    /// </summary>
    private static readonly Regex s_atCoordinateToken = new(
        @"\(\s*at\s+-?[0-9.]+\s+-?[0-9.]+",
        RegexOptions.Compiled | RegexOptions.Singleline);
}
