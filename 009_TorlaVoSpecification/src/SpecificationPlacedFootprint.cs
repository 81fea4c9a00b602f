/*
 * Builds board-space rectangles for placed footprints and checks placed bodies against the board
 * outline and against each other. Outline poses a copy of the footprint at the origin with the
 * requested rotation, takes its obstacle bounds, converts them to millimetres, mirrors them for
 * the bottom side and then offsets them by the placement. Findings lists out-of-board bodies
 * first, then overlapping pairs.
 */
namespace TorlaVo.Specification;

public static class SpecificationPlacedFootprint
{
    /// <summary>
    /// One internal unit is a millionth of a millimetre, so 2,500,000 units become 2.5 mm.
    /// </summary>
    private const decimal MillimetresPerIu = 0.000001m;

    public static IReadOnlyList<SpecificationBoardPoint> Outline(
        TorlaVo.Core.Model.Footprint footprint,
        decimal x,
        decimal y,
        decimal rotation,
        string side)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        if (TorlaVo.Core.Geometry.ConnectorMatingGeometry.ObstacleBounds(
            Pose(footprint, (double)rotation)) is not { } bounds)
        {
            // A footprint with no obstacle bounds yields an empty outline.
            return [];
        }

        decimal left = (decimal)bounds.Position.X * MillimetresPerIu;
        decimal right = (decimal)bounds.Right * MillimetresPerIu;
        decimal top = (decimal)bounds.Position.Y * MillimetresPerIu;
        decimal bottom = (decimal)bounds.Bottom * MillimetresPerIu;
        // Mirroring negates and swaps the X edges so left stays less than right: edges -1 and 3
        // become -3 and 1, while Y is unchanged. Only the exact ordinal string "bottom" mirrors.
        if (string.Equals(side, "bottom", StringComparison.Ordinal))
        {
            decimal mirrored = -right;
            right = -left;
            left = mirrored;
        }

        // Corners run left-top, right-top, right-bottom, left-bottom around the rectangle.
        return
        [
            new SpecificationBoardPoint(x + left, y + top),
            new SpecificationBoardPoint(x + right, y + top),
            new SpecificationBoardPoint(x + right, y + bottom),
            new SpecificationBoardPoint(x + left, y + bottom)
        ];
    }

    public static IReadOnlyList<string> Findings(
        SpecificationBoardOutline outline,
        IReadOnlyList<SpecificationPlacedBody> bodies)
    {
        ArgumentNullException.ThrowIfNull(outline);
        ArgumentNullException.ThrowIfNull(bodies);
        IReadOnlyList<SpecificationBoardPoint> boundary = SpecificationOutlineGeometry.Exterior(outline);
        var findings = new List<string>();
        foreach (SpecificationPlacedBody body in bodies
            .Where(body => body.Corners.Any(corner => !SpecificationOutlineGeometry.Contains(boundary, corner)))
            .OrderBy(body => body.Reference, StringComparer.Ordinal))
        {
            findings.Add($"{body.Reference} reaches past the board edge.");
        }

        // Each unordered pair is tested once, so 4 bodies give 6 comparisons.
        for (var first = 0; first < bodies.Count; first++)
        {
            for (var second = first + 1; second < bodies.Count; second++)
            {
                if (Overlap(bodies[first], bodies[second]))
                {
                    string[] references = [bodies[first].Reference, bodies[second].Reference];
                    // Sorting the two references makes the message text independent of list order.
                    Array.Sort(references, StringComparer.Ordinal);
                    findings.Add($"{references[0]} and {references[1]} overlap.");
                }
            }
        }

        return findings;
    }

    /// <summary>
    /// Compares the axis-aligned extents of the corners with strict inequalities, so boxes that
    /// only touch along an edge do not overlap, and a body with no corners never overlaps.
    /// </summary>
    private static bool Overlap(SpecificationPlacedBody first, SpecificationPlacedBody second)
        => first.Corners.Count > 0
            && second.Corners.Count > 0
            && first.Corners.Min(corner => corner.X) < second.Corners.Max(corner => corner.X)
            && second.Corners.Min(corner => corner.X) < first.Corners.Max(corner => corner.X)
            && first.Corners.Min(corner => corner.Y) < second.Corners.Max(corner => corner.Y)
            && second.Corners.Min(corner => corner.Y) < first.Corners.Max(corner => corner.Y);

    private static TorlaVo.Core.Model.Footprint Pose(
        TorlaVo.Core.Model.Footprint footprint,
        double rotation)
    {
        // The clone is reset to the origin and the new rotation before SyncChildGeometry is given
        // the saved position and orientation.
        TorlaVo.Core.Model.Footprint pose = footprint.Clone();
        TorlaVo.Core.Geometry.Vector2L position = pose.Position;
        TorlaVo.Core.Geometry.Angle orientation = pose.Orientation;
        pose.Position = TorlaVo.Core.Geometry.Vector2L.Zero;
        pose.Orientation = new TorlaVo.Core.Geometry.Angle(rotation);
        TorlaVo.Core.Editing.FootprintPlacement.SyncChildGeometry(
            pose,
            position,
            orientation);
        return pose;
    }
}
