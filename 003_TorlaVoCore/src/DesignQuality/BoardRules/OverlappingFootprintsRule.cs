using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.DesignQuality.BoardRules;

/// <summary>
/// Detects footprints whose pad copper occupies the same physical space, for example
/// parts placed on top of one another or a part planted on a THT connector.
///
/// The comparison uses per-pad copper bounding boxes taken from the effective pad
/// geometry on every copper layer. A pair is reported when any two pad boxes intersect
/// by at least <see cref="MinOverlapNm"/> in both X and Y.
/// </summary>
public sealed class OverlappingFootprintsRule : IBoardQualityRule
{
    public string Id => "overlapping_footprints";
    public string Name => "Overlapping Footprints";
    public QualityCategory Category => QualityCategory.Placement;
    public DrcSeverity DefaultSeverity => DrcSeverity.Error;
    public QualityConfidence Confidence => QualityConfidence.Deterministic;

    private const double PenaltyValue = 3.0;

    /// <summary>Minimum extent of the pairwise pad-box intersection, in both X and
    /// Y, for two footprints to count as overlapping.
    /// </summary>
    public const long MinOverlapNm = 100_000; // 0.1 mm

    public IReadOnlyList<BoardQualityViolation> Check(Board board, BoardQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(context);

        // Footprints with a blank reference are dropped here, so they are never reported and never
        // listed as a partner of another footprint.
        var extents = board.Footprints
            .Where(fp => !string.IsNullOrWhiteSpace(fp.Reference))
            .Select(ComputeExtent)
            .ToList();

        // Maps each footprint to every footprint it overlaps. A single overlapping pair therefore
        // produces two violations, one per footprint, and each names the other.
        var partners = new Dictionary<Footprint, List<Footprint>>();
        // Records the order in which footprints are first found, so the output order follows the
        // board's footprint order rather than the dictionary's enumeration.
        var order = new List<Footprint>();
        for (var i = 0; i < extents.Count; i++)
        {
            // Starting at i + 1 visits each unordered pair once. The cost is quadratic in the
            // footprint count.
            for (var j = i + 1; j < extents.Count; j++)
            {
                if (!Overlaps(extents[i], extents[j]))
                {
                    continue;
                }

                // Adding the partner in both directions lets each footprint's message list all of
                // its overlaps.
                AddPartner(partners, order, extents[i].Footprint, extents[j].Footprint);
                AddPartner(partners, order, extents[j].Footprint, extents[i].Footprint);
            }
        }

        var violations = new List<BoardQualityViolation>(order.Count);
        foreach (var fp in order)
        {
            var others  = string.Join(", ", partners[fp].Select(p => p.Reference));
            violations.Add(new BoardQualityViolation(
                Id: $"{Id}:{fp.Id}",
                RuleId: Id,
                Message: $"Footprint '{fp.Reference}' overlaps {partners[fp].Count} other footprint(s) ({others}); " +
                         "move overlapping components to distinct locations.",
                Severity: DefaultSeverity,
                Category: Category,
                Location: fp.Position,
                InvolvedItems: new SingleItemList<BoardItem>(fp),
                PenaltyValue: PenaltyValue,
                Confidence: QualityConfidence.Deterministic,
                Impact: QualityImpact.Medium));
        }

        return violations;
    }

    private static void AddPartner(
        Dictionary<Footprint, List<Footprint>> partners,
        List<Footprint> order,
        Footprint fp,
        Footprint partner)
    {
        if (!partners.TryGetValue(fp, out var list))
        {
            list = new List<Footprint>();
            partners[fp] = list;
            // The footprint is appended only when its list is first created, so it never appears
            // twice in the output.
            order.Add(fp);
        }

        list.Add(partner);
    }

    /// <summary>
    /// Copper extent of <paramref name="fp"/> for overlap purposes: one bounding box per
    /// pad over its effective copper on all copper layers, plus the union of those boxes.
    /// The box list is empty when the footprint has no copper at all, in which case the
    /// comparison falls back to position coincidence.
    /// </summary>
    private static FootprintExtent ComputeExtent(Footprint fp)
    {
        // These sentinels survive when no pad has copper. Overlaps checks for an empty PadBoxes
        // first, so they are never subtracted, which would overflow.
        var minX = long.MaxValue;
        var minY = long.MaxValue;
        var maxX = long.MinValue;
        var maxY = long.MinValue;
        var padBoxes = new List<Box2L>();
        var hasPth = false;

        foreach (var pad in fp.Pads)
        {
            // A through-hole pad is recorded even when it has no copper box, so it still enables
            // pairing across board sides.
            if (pad.Attribute == PadMountType.Pth)
            {
                hasPth = true;
            }

            var padMinX = long.MaxValue;
            var padMinY = long.MaxValue;
            var padMaxX = long.MinValue;
            var padMaxY = long.MinValue;
            var hasCopper = false;
            foreach (var layer in pad.Padstack.CopperLayers.Keys)
            {
                if (!layer.IsCopperLayer())
                {
                    continue;
                }

                var box = EffectiveGeometryService.GetEffectivePadBoundingBox(pad, fp, layer);
                // A box is skipped only when both dimensions are non-positive. A box with zero
                // width but nonzero height still counts as copper.
                if (box.Size.X <= 0 && box.Size.Y <= 0)
                {
                    continue;
                }

                hasCopper = true;
                padMinX = Math.Min(padMinX, box.Position.X);
                padMinY = Math.Min(padMinY, box.Position.Y);
                padMaxX = Math.Max(padMaxX, box.Right);
                padMaxY = Math.Max(padMaxY, box.Bottom);
            }

            if (!hasCopper)
            {
                continue;
            }

            // Box2L takes a position and a size. For example, a pad spanning X 1,000,000 to
            // 1,500,000 nm gives a width of 500,000.
            padBoxes.Add(new Box2L(new Vector2L(padMinX, padMinY), new Vector2L(padMaxX - padMinX, padMaxY - padMinY)));
            minX = Math.Min(minX, padMinX);
            minY = Math.Min(minY, padMinY);
            maxX = Math.Max(maxX, padMaxX);
            maxY = Math.Max(maxY, padMaxY);
        }

        return new FootprintExtent(fp, padBoxes, minX, minY, maxX, maxY, hasPth);
    }

    /// <summary>
    /// True when two extents' pad copper intersects by at least <see cref="MinOverlapNm"/>
    /// in both dimensions. Footprints on opposite sides only pair up when one of them has
    /// through-hole pads. When either footprint has no copper, the check falls back to
    /// exact-position coincidence.
    /// </summary>
    private static bool Overlaps(in FootprintExtent a, in FootprintExtent b)
    {
        // A through-hole pad on either footprint allows a top and a bottom footprint to be
        // compared, because that copper exists on both sides.
        var throughHole = a.HasPth || b.HasPth;
        if (a.Footprint.Side != b.Footprint.Side && !throughHole)
        {
            return false;
        }

        if (a.PadBoxes.Count == 0 || b.PadBoxes.Count == 0)
        {
            // Without copper there is nothing to intersect, so only an exact match of position
            // counts as an overlap.
            return a.Footprint.Position == b.Footprint.Position;
        }

        // The union boxes give a quick reject. If they share less than MinOverlapNm, no pad pair
        // can meet it. For example, spans of 0 to 1,000,000 and 950,000 to 2,000,000 share only
        // 50,000, so the pair is rejected.
        if (Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX) < MinOverlapNm ||
            Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY) < MinOverlapNm)
        {
            return false;
        }

        foreach (var ba in a.PadBoxes)
        {
            foreach (var bb in b.PadBoxes)
            {
                var intersectX = Math.Min(ba.Right, bb.Right) - Math.Max(ba.Position.X, bb.Position.X);
                var intersectY = Math.Min(ba.Bottom, bb.Bottom) - Math.Max(ba.Position.Y, bb.Position.Y);
                // Both axes must reach the threshold. Pads that touch edge to edge intersect by 0
                // and are not reported.
                if (intersectX >= MinOverlapNm && intersectY >= MinOverlapNm)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private readonly record struct FootprintExtent(
        Footprint Footprint,
        IReadOnlyList<Box2L> PadBoxes,
        long MinX,
        long MinY,
        long MaxX,
        long MaxY,
        bool HasPth);
}
