using System.Globalization;

namespace TorlaVo.Specification;

// Datasheets say "keep the ceramic within 5 mm of the rail".  Done by hand that is
// find-part-select-move-for-each-one; for a board with thirty of them it is the
// afternoon the whole exercise is supposed to replace.  This points a nearby spot at
// each: a grid ring around the anchor, smallest first, refusing outright where
// nothing fits and naming the refusal rather than squeezing the part onto the
// nearest patch of free board.
public static class SpecificationComponentGrouping
{
    private const int Rings = 12;

    private static readonly decimal DefaultClearanceMm = 0.5m;

    public static SpecificationGroupingOffer Offer(
        SpecificationBoardOutline outline,
        IReadOnlyList<SpecificationGroupingAnchor> anchors,
        IReadOnlyList<SpecificationGroupingPart> parts,
        decimal clearanceMm = 0.5m)
    {
        ArgumentNullException.ThrowIfNull(outline);
        ArgumentNullException.ThrowIfNull(anchors);
        ArgumentNullException.ThrowIfNull(parts);

        IReadOnlyList<SpecificationBoardPoint> boundary =
            SpecificationOutlineGeometry.Exterior(outline);
        var placements = new List<SpecificationGroupingPlacement>();
        var refusals = new List<SpecificationGroupingRefusal>();

        // Fixed bodies: every anchor, plus each part as it is decided, so two parts can
        // never be offered the same patch of board - the second of them then moves to
        // its own spot beside them rather than on top.
        List<IReadOnlyList<SpecificationBoardPoint>> occupied =
            anchors
                .Select(anchor => anchor.Body)
                .Where(body => body.Count != 0)
                .ToList();

        // Parts are taken in ordinal reference order. This keeps the result repeatable for the
        // same input and gives earlier references the closer spots.
        foreach (SpecificationGroupingPart part in
                 parts.OrderBy(part => part.Reference, StringComparer.Ordinal))
        {
            SpecificationGroupingAnchor? anchor = null;
            var shared = 0;

            foreach (SpecificationGroupingAnchor candidate in
                     anchors.OrderBy(a => a.Reference, StringComparer.Ordinal))
            {
                var overlap = candidate.Nets.Count(net => part.Nets.Contains(net, StringComparer.Ordinal));
                // The comparison is strict and anchors are scanned in ordinal reference order, so
                // on a tie the anchor with the earliest reference wins.
                if (overlap > shared)
                {
                    shared = overlap;
                    anchor = candidate;
                }
            }

            if (anchor == null || shared == 0)
            {
                refusals.Add(new SpecificationGroupingRefusal(
                    part.Reference,
                    anchors.Count == 0
                        ? "Nothing is positioned yet, so there is nothing to group it with. Fix one part first."
                        : "It shares no net with a positioned part, so where it belongs is your call."));
                continue;
            }

            var spot = Spot(boundary, occupied, anchor, part, clearanceMm);
            if (spot is not { } position)
            {
                refusals.Add(new SpecificationGroupingRefusal(
                    part.Reference,
                    $"There is no room for it beside {anchor.Reference} on this board. " +
                    "Move something, or place it yourself."));
                continue;
            }

            // Record the decided body so later parts in this run treat it as fixed.
            occupied.Add(Corners(position.X, position.Y, part.Width, part.Height));
            var sharedNets = string.Join(", ",
                anchor.Nets
                    .Where(net => part.Nets.Contains(net, StringComparer.Ordinal))
                    .OrderBy(net => net, StringComparer.Ordinal)
                    .Take(3));
            placements.Add(new SpecificationGroupingPlacement(
                part.Reference,
                position.X,
                position.Y,
                anchor.Reference,
                shared,
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"{part.Reference} shares {shared} net(s) with {anchor.Reference} ({sharedNets}); placed beside it.")));
        }

        return new SpecificationGroupingOffer(placements, refusals);
    }

    // Rings of offsets outward from the anchor, and within a ring the axis-aligned
    // spots before the diagonal ones: the closest room that genuinely fits, taken as
    // the designer would take it.
    private static (decimal X, decimal Y)? Spot(
        IReadOnlyList<SpecificationBoardPoint> boundary,
        IReadOnlyList<IReadOnlyList<SpecificationBoardPoint>> occupied,
        SpecificationGroupingAnchor anchor,
        SpecificationGroupingPart part,
        decimal clearanceMm)
    {
        // An anchor with no body counts as a point, so the part is offset only by the clearance
        // plus its own half size.
        decimal anchorWidth = anchor.Body.Count == 0
            ? 0m
            : anchor.Body.Max(p => p.X) - anchor.Body.Min(p => p.X);
        decimal anchorHeight = anchor.Body.Count == 0
            ? 0m
            : anchor.Body.Max(p => p.Y) - anchor.Body.Min(p => p.Y);
        decimal offsetX = anchorWidth / 2 + clearanceMm + part.Width / 2;
        decimal offsetY = anchorHeight / 2 + clearanceMm + part.Height / 2;
        decimal stepX = part.Width + clearanceMm;
        decimal stepY = part.Height + clearanceMm;

        (int X, int Y)[] directions =
        {
            (1, 0), (-1, 0), (0, 1), (0, -1),
            (1, 1), (-1, 1), (1, -1), (-1, -1),
        };

        // At most Rings × 8 candidates are tried. Beyond that the part is refused even if farther
        // board is free.
        for (var ring = 0; ring < Rings; ring++)
        {
            foreach ((int dx, int dy) in directions)
            {
                // Coordinates are centres. With an anchor 4 mm wide, a part 2 mm wide and 0.5 mm
                // clearance, offsetX is 2 + 0.5 + 1 = 3.5 and stepX is 2.5, so ring 0 sits 3.5 mm
                // right of the anchor and ring 1 sits 6.0 mm right.
                decimal x = anchor.X + dx * (offsetX + ring * stepX);
                decimal y = anchor.Y + dy * (offsetY + ring * stepY);
                IReadOnlyList<SpecificationBoardPoint> body =
                    Corners(x, y, part.Width, part.Height);
                // A candidate counts as on the board only if all four of its corners are inside
                // the outline.
                if (!body.All(corner => SpecificationOutlineGeometry.Contains(boundary, corner)))
                {
                    continue;
                }

                if (occupied.Any(taken => Overlaps(body, taken, clearanceMm)))
                {
                    continue;
                }

                return (x, y);
            }
        }

        return null;
    }

    private static IReadOnlyList<SpecificationBoardPoint> Corners(
        decimal x,
        decimal y,
        decimal width,
        decimal height) =>
    [
        new(x - width / 2, y - height / 2),
        new(x + width / 2, y - height / 2),
        new(x + width / 2, y + height / 2),
        new(x - width / 2, y + height / 2),
    ];

    private static bool Overlaps(
        IReadOnlyList<SpecificationBoardPoint> a,
        IReadOnlyList<SpecificationBoardPoint> b,
        decimal clearanceMm)
    {
        // A body with no corners never collides. This matches anchors with empty bodies, which are
        // left out of the occupied list.
        if (a.Count == 0 || b.Count == 0)
        {
            return false;
        }

        decimal gap = clearanceMm / 2;
        // Each body is widened by half the clearance, so two bodies must be at least the full
        // clearance apart. The strict comparison lets them sit exactly that far apart.
        return a.Min(p => p.X) - gap < b.Max(p => p.X) + gap
               && b.Min(p => p.X) - gap < a.Max(p => p.X) + gap
               && a.Min(p => p.Y) - gap < b.Max(p => p.Y) + gap
               && b.Min(p => p.Y) - gap < a.Max(p => p.Y) + gap;
    }
}
