/*
 * Chooses a new center for a footprint's reference label so that the label stays on the board,
 * clears copper, other labels, silk shapes, documentation text and foreign package bodies, and
 * stays clearly tied to its own footprint. FindClearSilkCenter builds a candidate list in two
 * stages: rings of points stepped outward along ordered nudge directions, then points from
 * BuildCriticalSilkCenters placed just outside the owner's faces or just past nearby obstacle
 * edges. Each candidate is filtered by the collision helpers and the association measurement, then
 * ranked with a fixed tie-break chain. The chain prefers a face-parallel placement, then owner
 * closeness, then small displacement, then foreign distance, then insertion order. The result is
 * null when no candidate passes.
 */
using System.Text.Json;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Inspection;
using TorlaVo.Core.Model;
using TorlaVo.Core.Rendering;
using TorlaVo.Core.Services;
using TorlaVo.Core.Signal;
using TorlaVo.Git;
using TorlaVo.Specification;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>Picks a clear nudge center for a reference label from known copper, package bodies and other refs' silk boxes.</summary>
    internal static Vector2L? FindClearSilkCenter(
        Vector2L center, Box2L inkBounds, long halfW, long halfH,
        IReadOnlyList<(Vector2L center, long radius)> circles,
        IReadOnlyList<(Vector2L a, Vector2L b, long halfWidth)> segments,
        (long minX, long minY, long maxX, long maxY) bounds,
        IReadOnlyDictionary<Guid, (Vector2L center, long halfW, long halfH)> boxes,
        IReadOnlyList<(Guid footprint, Vector2L center, long halfW, long halfH)> bodyBoxes,
        IReadOnlyList<PcbFootprintBodyEnvelope> packageBodies,
        Guid selfId,
        IReadOnlyDictionary<Guid, Box2L>? referenceInkBounds = null,
        IReadOnlyList<(Vector2L center, long radius)>? candidateCircles = null,
        IReadOnlyList<(Vector2L a, Vector2L b, long halfWidth)>? candidateSegments = null,
        IReadOnlyList<(Footprint footprint, Shape shape)>? exactSilkShapes = null,
        PcbStrokeTextPrimitive? exactTextInk = null,
        IReadOnlyList<Box2L>? frontDocumentationTextInk = null)
    {
        // When no per-footprint ink bounds are given, each reference box becomes a Box2L whose
        // position is its top-left corner and whose size is twice its half extents; a box centered
        // at (1_000_000, 500_000) with half sizes 300_000 and 100_000 becomes position (700_000,
        // 400_000) and size (600_000, 200_000).
        IReadOnlyDictionary<Guid, Box2L> referenceInkBoundsByFootprint = referenceInkBounds
            ?? boxes.ToDictionary(
                pair => pair.Key,
                pair => new Box2L(
                    new Vector2L(
                        pair.Value.center.X - pair.Value.halfW,
                        pair.Value.center.Y - pair.Value.halfH),
                    new Vector2L(pair.Value.halfW * 2, pair.Value.halfH * 2)));
        // The candidate-specific circles and segments replace the general ones only in the
        // per-candidate wall test; the away direction and the critical centers below still use
        // circles and segments.
        IReadOnlyList<(Vector2L center, long radius)> wallCircles = candidateCircles ?? circles;
        IReadOnlyList<(Vector2L a, Vector2L b, long halfWidth)> wallSegments = candidateSegments ?? segments;
        IReadOnlyList<Box2L> documentationText = frontDocumentationTextInk
            ?? Array.Empty<Box2L>();

        // Pointing +Y is the away direction used when no circle qualifies below.
        double awayX = 0, awayY = 1;
        double bestGap = double.NegativeInfinity;
        // Finds the circle pressing hardest on the label and keeps the unit vector from that
        // circle's center toward the label's center.
        foreach (var (wellCenter, wellRadius) in circles)
        {
            double divx = center.X - wellCenter.X;
            double divy = center.Y - wellCenter.Y;
            double len = Math.Sqrt(divx * divx + divy * divy);
            // Gap is how far the circle radius plus the label half-width exceeds the center
            // distance; with radius 400_000, halfW 300_000 and distance 500_000 the gap is
            // 200_000, so this circle outranks one with a smaller or negative gap.
            double gap = wellRadius + halfW - len;
            // The length test skips a circle whose center coincides with the label's, where the
            // division below would blow up.
            if (gap > bestGap && len > 1)
            {
                bestGap = gap;
                awayX = divx / len;
                awayY = divy / len;
            }
        }
        // A copy is taken so that the owner-relative directions added next never change the shared
        // static direction list.
        List<(double dx, double dy)> directions = new(s_silkNudgeDirections);
        // The owner is the package body whose footprint id equals selfId; without one, no owner
        // directions, critical centers or face alignment are used.
        PcbFootprintBodyEnvelope? ownerBody = packageBodies.FirstOrDefault(envelope => envelope.Footprint.Id == selfId);
        if (ownerBody is not null)
        {
            double ownerX = ownerBody.Bounds.Position.X + ownerBody.Bounds.Size.X / 2.0;
            double ownerY = ownerBody.Bounds.Position.Y + ownerBody.Bounds.Size.Y / 2.0;
            double outwardX = ownerX - center.X;
            double outwardY = ownerY - center.Y;
            double outwardLength = Math.Sqrt(outwardX * outwardX + outwardY * outwardY);
            // If the label sits on the owner's center there is no usable normal, so only the base
            // directions remain.
            if (outwardLength > 1.0)
            {
                // The added directions point toward the owner's center, along both perpendiculars,
                // and along the two diagonals between them.
                double normalX = outwardX / outwardLength;
                double normalY = outwardY / outwardLength;
                directions.Add((normalX, normalY));
                directions.Add((-normalY, normalX));
                directions.Add((normalY, -normalX));
                // Multiplying by 0.70710678 rotates the normal by +45°; the next line rotates it
                // by −45°. For a normal of (1, 0) the two diagonals are about (0.707, 0.707) and
                // (0.707, −0.707).
                directions.Add(((normalX - normalY) * 0.70710678, (normalY + normalX) * 0.70710678));
                directions.Add(((normalX + normalY) * 0.70710678, (normalY - normalX) * 0.70710678));
            }
        }
        // Directions are sorted by their dot product with the away vector, so with away = (0, 1)
        // the direction (0, 1) comes first, (1, 0) scores 0 and (0, −1) comes last. Ties keep list
        // order, which keeps the search deterministic.
        var orderedDirections = directions
            .Select((direction, index) => (direction.dx, direction.dy, index))
            .OrderByDescending(direction => direction.dx * awayX + direction.dy * awayY)
            .ThenBy(direction => direction.index)
            .ToArray();

        double? currentReferenceDistance = null;
        // The current placement is recorded as a baseline only when it overlaps neither owner nor
        // foreign body and its nearest foreign body is farther than its owner. Later candidates
        // may not end up closer to a foreign body than this.
        if (PcbReferenceAssociationGeometry.TryMeasure(inkBounds, selfId, packageBodies, out PcbReferenceAssociationMeasurement? currentAssociation)
            && currentAssociation?.NearestForeignGapIu is { } foreignDistance
            && !currentAssociation.OverlapsOwner
            && !currentAssociation.OverlapsForeign
            && foreignDistance > currentAssociation.OwnerGapIu)
        {
            currentReferenceDistance = foreignDistance;
        }

        // Candidates are gathered first and scored afterward; the set keeps the first occurrence
        // of any center.
        List<SilkCenterCandidate> candidates = new();
        HashSet<Vector2L> seenCenters = new();
        // Rings grow in 250_000 steps up to SilkSearchReachIu, and every ordered direction is
        // tried on each ring. The ring distance doubles as the displacement rank.
        for (long distance = 250_000L; distance <= SilkSearchReachIu; distance += 250_000L)
        {
            for (int index = 0; index < orderedDirections.Length; index++)
            {
                var (directionX, directionY, directionIndex) = orderedDirections[index];
                // The cast truncates toward zero, so diagonal offsets may be up to one unit short
                // of the exact ring distance.
                Vector2L candidateCenter = new(
                    center.X + (long)(directionX * distance),
                    center.Y + (long)(directionY * distance));
                // The stable rank is the position in the ordered directions, so directions closer
                // to the away vector win ties at equal distance.
                AddSilkCenterCandidate(candidateCenter, distance, index);
            }
        }
        if (ownerBody is not null)
        {
            // Owner-relative critical centers are added after the rings. A center already produced
            // by a ring keeps that ring's displacement and rank.
            List<Vector2L> criticalCenters = BuildCriticalSilkCenters(
                center,
                halfW,
                halfH,
                ownerBody.Bounds,
                circles,
                segments,
                bounds,
                boxes,
                bodyBoxes,
                selfId);

            for (int index = 0; index < criticalCenters.Count; index++)
            {
                Vector2L candidate = criticalCenters[index];
                long exactDeltaX = candidate.X - center.X;
                long exactDeltaY = candidate.Y - center.Y;
                // Displacement is the Euclidean distance rounded up, which puts critical centers
                // on the same scale as the ring distances. A shift of (300_000, 400_000) gives
                // 500_000.
                long displacement = (long)Math.Ceiling(Math.Sqrt(
                    (double)exactDeltaX * exactDeltaX
                    + (double)exactDeltaY * exactDeltaY));

                // Critical centers beyond the search reach are dropped, and their stable ranks
                // start after all direction indexes.
                if (displacement <= SilkSearchReachIu)
                    AddSilkCenterCandidate(candidate, displacement, orderedDirections.Length + index);
            }
        }

        // These values hold the current winner's score for each level of the tie-break chain used
        // below.
        Vector2L? best = null;
        int bestAlignmentRank = int.MaxValue;
        long bestSharedFaceExtent = long.MinValue;
        double bestOwnerGap = double.PositiveInfinity;
        double bestOwnerAlignment = double.PositiveInfinity;
        long bestDisplacement = long.MaxValue;
        double bestReferenceDistance = double.NegativeInfinity;
        int bestStableRank = int.MaxValue;

        // This local function is declared after its first calls, which C# allows. It captures the
        // set and the list declared above, so both exist before any call.
        void AddSilkCenterCandidate(Vector2L candidateCenter, long displacement, int stableRank)
        {
            if (!seenCenters.Add(candidateCenter))
            {
                return;
            }

            candidates.Add(new SilkCenterCandidate(
                candidateCenter,
                displacement,
                stableRank));
        }

        foreach (SilkCenterCandidate candidateRecord in candidates)
        {
            Vector2L candidateCenter = candidateRecord.Center;

            // Keep the complete glyph inside the fabricated outline. A partly
            // hidden identifier is not an acceptable silkscreen label.
            if (candidateCenter.X - halfW < bounds.minX
                || candidateCenter.X + halfW > bounds.maxX
                || candidateCenter.Y - halfH < bounds.minY
                || candidateCenter.Y + halfH > bounds.maxY)
            {
                continue;
            }

            // The label's ink is moved by the same offset as the center, so every ink-based test
            // sees the box at the candidate position.
            Box2L candidateInk = PcbReferenceAssociationGeometry.Translate(
                inkBounds,
                candidateCenter - center);
            Vector2L candidateTranslation = candidateCenter - center;

            // Any single conflict rejects the candidate: the wall circles or segments, exact silk
            // shapes, another reference box or its ink spacing, documentation text, or a foreign
            // body box.
            if (SilkBoxHitsObstacle(candidateCenter, halfW, halfH, wallCircles, wallSegments)
                || ExactReferenceInkViolatesSilkShapeSpacing(
                    exactTextInk,
                    candidateTranslation,
                    exactSilkShapes)
                || SilkBoxHitsOtherRef(candidateCenter, halfW, halfH, boxes, selfId)
                || SilkInkViolatesOtherReferenceSpacing(
                    candidateInk,
                    referenceInkBoundsByFootprint,
                    selfId)
                || ReferenceInkViolatesDocumentationTextSpacing(
                    candidateInk,
                    documentationText)
                || SilkBoxHitsForeignBody(
                    candidateCenter,
                    halfW,
                    halfH,
                    bodyBoxes,
                    selfId))
            {
                continue;
            }

            // These defaults apply when there is no owner or the measurement fails. Such a
            // candidate ranks with owner gap 0 and an infinite foreign gap.
            double ownerGap = 0;
            double nearestForeignGap = double.PositiveInfinity;
            int alignmentRank = 0;
            long sharedFaceExtent = 0L;
            double ownerAlignmentDistance = 0.0;
            // Face alignment is scored only when the owner is more than twice the label's width
            // and height. For smaller parts every candidate gets rank 0 and ties fall to the later
            // criteria.
            if (ownerBody is not null
                && ownerBody.Bounds.Size.X > halfW * 4L
                && ownerBody.Bounds.Size.Y > halfH * 4L)
            {
                (alignmentRank, sharedFaceExtent, ownerAlignmentDistance) =
                    OwnerFaceAlignmentRank(candidateInk, ownerBody.Bounds);
            }

            // A successful measurement must show a clear association and an owner gap between
            // 150_000 and 750_000 inclusive, or the candidate is skipped.
            if (PcbReferenceAssociationGeometry.TryMeasure(
                    candidateInk,
                    selfId,
                    packageBodies,
                    out PcbReferenceAssociationMeasurement? association)
                && association is not null)
            {
                if (!association.IsClearlyAssociated
                    || association.OwnerGapIu < 150_000.0
                    || association.OwnerGapIu > 750_000.0)
                    continue;

                ownerGap = association.OwnerGapIu;
                nearestForeignGap = association.NearestForeignGapIu ?? double.PositiveInfinity;

                // When the current placement set a baseline, any candidate that moves closer to a
                // foreign body than that baseline is rejected.
                if (currentReferenceDistance is { } currentDistance
                    && nearestForeignGap < currentDistance)
                    continue;
            }

            // The conditions form a lexicographic order. It prefers a lower alignment rank, then
            // longer shared face overlap, then a smaller center offset, then a smaller owner gap,
            // then smaller displacement, then a larger foreign gap, then the lower stable rank.
            // Exact equality on doubles decides when a level counts as tied.
            int comparison = alignmentRank.CompareTo(bestAlignmentRank);
            bool sameFaceIsNearer = comparison == 0
                && (sharedFaceExtent > bestSharedFaceExtent
                    || (sharedFaceExtent == bestSharedFaceExtent
                        && ownerAlignmentDistance < bestOwnerAlignment));
            if (best is null
                || comparison < 0
                || sameFaceIsNearer
                || (comparison == 0
                    && sharedFaceExtent == bestSharedFaceExtent
                    && ownerAlignmentDistance == bestOwnerAlignment
                    && ownerGap < bestOwnerGap)
                || (comparison == 0
                    && sharedFaceExtent == bestSharedFaceExtent
                    && ownerAlignmentDistance == bestOwnerAlignment
                    && ownerGap == bestOwnerGap
                    && candidateRecord.DisplacementRank < bestDisplacement)
                || (comparison == 0
                    && sharedFaceExtent == bestSharedFaceExtent
                    && ownerAlignmentDistance == bestOwnerAlignment
                    && ownerGap == bestOwnerGap
                    && candidateRecord.DisplacementRank == bestDisplacement
                    && nearestForeignGap > bestReferenceDistance)
                || (comparison == 0
                    && sharedFaceExtent == bestSharedFaceExtent
                    && ownerAlignmentDistance == bestOwnerAlignment
                    && ownerGap == bestOwnerGap
                    && candidateRecord.DisplacementRank == bestDisplacement
                    && nearestForeignGap == bestReferenceDistance
                    && candidateRecord.StableRank < bestStableRank))
            {
                best = candidateCenter;
                bestAlignmentRank = alignmentRank;
                bestSharedFaceExtent = sharedFaceExtent;
                bestOwnerGap = ownerGap;
                bestOwnerAlignment = ownerAlignmentDistance;
                bestDisplacement = candidateRecord.DisplacementRank;
                bestReferenceDistance = nearestForeignGap;
                bestStableRank = candidateRecord.StableRank;
            }
        }
        // This is null when every candidate was out of bounds, colliding or badly associated.
        return best;
    }


    /// <summary>
    /// The result is rank 0 when the ink overlaps the owner's extent on exactly one axis, so it
    /// lies beside a face. Owner x 0..4_000_000, y 0..2_000_000 and ink x 1_500_000..2_500_000, y
    /// 2_300_000..2_800_000 give overlapX 1_000_000 and overlapY 0. That yields (0, 1_000_000, 0),
    /// since both centers sit at x 2_000_000.
    /// </summary>
    private static (int rank, long distance, double sharedFaceExtent) OwnerFaceAlignmentRank(Box2L referenceInk, Box2L ownerBounds)
    {
        // A negative span means no overlap on that axis, so it is clamped to 0.
        long overlapX = Math.Max(0L, Math.Min(referenceInk.Right, ownerBounds.Right) - Math.Max(referenceInk.Position.X, ownerBounds.Position.X));
        long overlapY = Math.Max(0L, Math.Min(referenceInk.Bottom, ownerBounds.Bottom) - Math.Max(referenceInk.Position.Y, ownerBounds.Position.Y));
        double ownerCenterX = ownerBounds.Position.X + ownerBounds.Size.X / 2.0;
        double ownerCenterY = ownerBounds.Position.Y + ownerBounds.Size.Y / 2.0;
        double inkCenterX = referenceInk.Position.X + referenceInk.Size.X / 2.0;
        double inkCenterY = referenceInk.Position.Y + referenceInk.Size.Y / 2.0;

        // Prefer standard IPC Below placement: the reference is on the outside
        // of one planar face and its designator line is parallel to that face.
        if (overlapX > 0L && overlapY == 0L)
            return (0, overlapX, Math.Abs(inkCenterX - ownerCenterX));

        if (overlapY > 0L && overlapX == 0L)
            return (0, overlapY, Math.Abs(inkCenterY - ownerCenterY));

        // When both axes overlap (ink over the body) or neither does (ink off a corner), the
        // result is rank 1 with no overlap and an infinite offset, which loses to any face
        // placement.
        return (1, 0L, double.PositiveInfinity);
    }



    /// <summary>
    /// The exact stroke-text ink is tested against each silk shape after being moved by the
    /// candidate offset. It returns true at the first shape closer than 150_000.
    /// </summary>
    private static bool ExactReferenceInkViolatesSilkShapeSpacing(
        PcbStrokeTextPrimitive? textInk,
        Vector2L translation,
        IReadOnlyList<(Footprint footprint, Shape shape)>? silkShapes)
    {
        // Without exact text ink or silk shapes this check passes, and only the coarser box tests
        // apply.
        if (textInk is null || silkShapes is null)
            return false;

        foreach ((Footprint footprint, Shape shape) in silkShapes)
        {
            if (PcbSilkShapeClearanceGeometry.HasInsufficientClearance(
                    textInk,
                    translation,
                    shape,
                    footprint,
                    minimumSilkClearUm: 150_000L))
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// The returned list is in first-added order, and the caller turns that position into a stable
    /// rank. Face and corner centers come first, then face traces, then obstacle-edge centers, then
    /// their cross combinations.
    /// </summary>
    private static List<Vector2L> BuildCriticalSilkCenters(
        Vector2L center,
        long halfW,
        long halfH,
        Box2L ownerBounds,
        IReadOnlyList<(Vector2L center, long radius)> circles,
        IReadOnlyList<(Vector2L a, Vector2L b, long halfWidth)> segments,
        (long minX, long minY, long maxX, long maxY) boardBounds,
        IReadOnlyDictionary<Guid, (Vector2L center, long halfW, long halfH)> boxes,
        IReadOnlyList<(Guid footprint, Vector2L center, long halfW, long halfH)> bodyBoxes,
        Guid selfId)
    {
        // Integer halving rounds the owner center toward zero for odd sizes.
        long ownerCenterX = ownerBounds.Position.X + ownerBounds.Size.X / 2L;
        long ownerCenterY = ownerBounds.Position.Y + ownerBounds.Size.Y / 2L;
        long minimumClearance = 150_000L;
        // These are label centers whose box sits 150_000 beyond each owner face. For an owner at x
        // 0 with right edge 2_000_000 and halfW 500_000, offsetX is −650_000 and farOffsetX is
        // 2_650_000.
        long offsetX = ownerBounds.Position.X - halfW - minimumClearance;
        long offsetY = ownerBounds.Position.Y - halfH - minimumClearance;
        long farOffsetX = ownerBounds.Right + halfW + minimumClearance;
        long farOffsetY = ownerBounds.Bottom + halfH + minimumClearance;
        List<Vector2L> result = new();
        HashSet<Vector2L> seen = new();

        // Deduplication keeps the first position of a center, so the earlier, simpler placements
        // keep the better stable ranks.
        void AddCenter(Vector2L candidate)
        {
            if (seen.Add(candidate))
                result.Add(candidate);
        }

        // Centers just outside each face and corner of the footprint owning
        // this reference.
        AddCenter(new Vector2L(ownerCenterX, offsetY));
        AddCenter(new Vector2L(farOffsetX, ownerCenterY));
        AddCenter(new Vector2L(ownerCenterX, farOffsetY));
        AddCenter(new Vector2L(offsetX, ownerCenterY));
        // The four corner centers clear both adjacent faces by the same 150_000.
        AddCenter(new Vector2L(offsetX, offsetY));
        AddCenter(new Vector2L(farOffsetX, offsetY));
        AddCenter(new Vector2L(farOffsetX, farOffsetY));
        AddCenter(new Vector2L(offsetX, farOffsetY));

        // The lattice span reaches half a label beyond the owner on each side, so labels that only
        // partly line up with a face are included.
        long minimumParallelX = ownerBounds.Position.X - halfW;
        long maximumParallelX = ownerBounds.Right + halfW;
        long minimumParallelY = ownerBounds.Position.Y - halfH;
        long maximumParallelY = ownerBounds.Bottom + halfH;

        // Columns and rows at 250 µm steps across the owner's span, starting
        // from the owner's center.
        List<long> horizontalXs = BuildCenteredSilkAxisLattice(
            minimumParallelX,
            maximumParallelX,
            ownerCenterX);
        List<long> verticalYs = BuildCenteredSilkAxisLattice(
            minimumParallelY,
            maximumParallelY,
            ownerCenterY);

        // Outward traces from the owner faces across the 150..750 µm
        // association band.
        long maximumFaceTraceIu = Math.Max(0L, 750_000L - minimumClearance);
        // With a 600_000 limit the trace runs at 0, 250_000 and 500_000, putting rows at 150_000,
        // 400_000 and 650_000 from each face, all inside the caller's 150_000–750_000 owner-gap
        // band.
        for (long traceDistance = 0L; traceDistance <= maximumFaceTraceIu; traceDistance += 250_000L)
        {
            foreach (long candidateX in horizontalXs)
            {
                AddCenter(new Vector2L(candidateX, offsetY - traceDistance));
            }

            foreach (long candidateY in verticalYs)
            {
                AddCenter(new Vector2L(farOffsetX + traceDistance, candidateY));
            }

            foreach (long candidateX in horizontalXs)
            {
                AddCenter(new Vector2L(candidateX, farOffsetY + traceDistance));
            }

            foreach (long candidateY in verticalYs)
            {
                AddCenter(new Vector2L(offsetX - traceDistance, candidateY));
            }
        }

        // Every obstacle is reduced to an axis-aligned box. A segment becomes the box around its
        // endpoints grown by its half width, which can be much larger than the segment itself when
        // it runs diagonally.
        List<(long minimumX, long minimumY, long maximumX, long maximumY)> obstacles = new();
        foreach ((Vector2L circleCenter, long circleRadius) in circles)
        {
            // A negative radius or half width is treated as zero.
            long radius = Math.Max(0L, circleRadius);
            obstacles.Add((
                circleCenter.X - radius,
                circleCenter.Y - radius,
                circleCenter.X + radius,
                circleCenter.Y + radius));
        }

        foreach ((Vector2L a, Vector2L b, long halfWidth) in segments)
        {
            long width = Math.Max(0L, halfWidth);
            obstacles.Add((
                Math.Min(a.X, b.X) - width,
                Math.Min(a.Y, b.Y) - width,
                Math.Max(a.X, b.X) + width,
                Math.Max(a.Y, b.Y) + width));
        }

        // The owner's own reference box and body box are left out, so the label is never pushed
        // away from its own footprint.
        foreach (var (otherId, (otherCenter, otherHalfW, otherHalfH)) in boxes)
        {
            if (otherId == selfId)
                continue;

            obstacles.Add((
                otherCenter.X - otherHalfW,
                otherCenter.Y - otherHalfH,
                otherCenter.X + otherHalfW,
                otherCenter.Y + otherHalfH));
        }

        foreach ((Guid bodyId, Vector2L bodyCenter, long bodyHalfW, long bodyHalfH) in bodyBoxes)
        {
            if (bodyId == selfId)
                continue;

            obstacles.Add((
                bodyCenter.X - bodyHalfW,
                bodyCenter.Y - bodyHalfH,
                bodyCenter.X + bodyHalfW,
                bodyCenter.Y + bodyHalfH));
        }

        // Sorted sets keep the coordinates unique and ordered. They are seeded with the owner's
        // center and with the board edges inset by the label half-size, where the label just fits.
        SortedSet<long> horizontalCoordinates = new()
        {
            ownerCenterX,
            boardBounds.minX + halfW,
            boardBounds.maxX - halfW
        };
        SortedSet<long> verticalCoordinates = new()
        {
            ownerCenterY,
            boardBounds.minY + halfH,
            boardBounds.maxY - halfH
        };

        // Label centers that just clear each obstacle edge within the search
        // reach.
        var orderedObstacles = obstacles
            .OrderBy(interval => interval.minimumX)
            .ThenBy(interval => interval.minimumY)
            .ThenBy(interval => interval.maximumX)
            .ThenBy(interval => interval.maximumY)
            .ToList();

        // An obstacle contributes only if it lies within search reach of the current center plus
        // the label size on that axis.
        foreach ((long minimumX, long minimumY, long maximumX, long maximumY) in orderedObstacles)
        {
            if (maximumX >= center.X - SilkSearchReachIu - halfW
                && minimumX <= center.X + SilkSearchReachIu + halfW)
            {
                // Offsetting by halfW plus one unit leaves the label's edge one unit clear of the
                // obstacle's edge on either side.
                horizontalCoordinates.Add(minimumX - halfW - 1L);
                horizontalCoordinates.Add(maximumX + halfW + 1L);
            }

            if (maximumY >= center.Y - SilkSearchReachIu - halfH
                && minimumY <= center.Y + SilkSearchReachIu + halfH)
            {
                verticalCoordinates.Add(minimumY - halfH - 1L);
                verticalCoordinates.Add(maximumY + halfH + 1L);
            }
        }
        minimumParallelX = ownerBounds.Position.X - halfW;
        maximumParallelX = ownerBounds.Right + halfW;
        // Only coordinates within the owner's extended span are kept. The closest ones to the
        // owner's center then become centers on the top and bottom clearance rows.
        List<long> criticalXs = SelectCriticalAxisCoordinates(
            horizontalCoordinates.Where(x => x >= minimumParallelX && x <= maximumParallelX),
            ownerCenterX);
        foreach (long criticalX in criticalXs)
        {
            AddCenter(new Vector2L(criticalX, offsetY));
            AddCenter(new Vector2L(criticalX, farOffsetY));
        }

        minimumParallelY = ownerBounds.Position.Y - halfH;
        maximumParallelY = ownerBounds.Bottom + halfH;
        List<long> criticalYs = SelectCriticalAxisCoordinates(
            verticalCoordinates.Where(y => y >= minimumParallelY && y <= maximumParallelY),
            ownerCenterY);
        foreach (long criticalY in criticalYs)
        {
            AddCenter(new Vector2L(offsetX, criticalY));
            AddCenter(new Vector2L(farOffsetX, criticalY));
        }

        // These sets gather rows and columns outside the owner, starting at the 150_000 clearance
        // lines and extending to obstacle edges farther out.
        SortedSet<long> localVerticalCoordinates = new() { offsetX, farOffsetX };
        SortedSet<long> localHorizontalCoordinates = new() { offsetY, farOffsetY };
        foreach ((long minimumX, long minimumY, long maximumX, long maximumY) in orderedObstacles)
        {
            long leftEdge = minimumX - halfW - 1L;
            long rightEdge = maximumX + halfW + 1L;
            long aboveEdge = minimumY - halfH - 1L;
            long belowEdge = maximumY + halfH + 1L;

            // Rows and columns where the label just clears an obstacle that
            // lies beside the owner's faces.
            bool parallelToTop = maximumX >= minimumParallelX - halfW
                && minimumX <= maximumParallelX + halfW;
            // An obstacle whose x range meets the owner's extended span can block the region above
            // or below the owner. A row that clears it is kept only if it lies at or beyond the
            // clearance row and within search reach.
            if (parallelToTop)
            {
                if (aboveEdge <= offsetY && aboveEdge >= center.Y - SilkSearchReachIu)
                    localHorizontalCoordinates.Add(aboveEdge);
                if (belowEdge >= farOffsetY && belowEdge <= center.Y + SilkSearchReachIu)
                    localHorizontalCoordinates.Add(belowEdge);
            }

            bool parallelToRight = maximumY >= minimumParallelY - halfH
                && minimumY <= maximumParallelY + halfH;
            // Likewise, an obstacle that overlaps the owner's extended y span adds columns left or
            // right of the owner where the label would clear it.
            if (parallelToRight)
            {
                if (leftEdge <= offsetX && leftEdge >= center.X - SilkSearchReachIu)
                    localVerticalCoordinates.Add(leftEdge);
                if (rightEdge >= farOffsetX && rightEdge <= center.X + SilkSearchReachIu)
                    localVerticalCoordinates.Add(rightEdge);
            }
        }

        // The local rows and columns are ranked by nearness to the owner's center and capped like
        // the other axis lists.
        List<long> localYs = SelectCriticalAxisCoordinates(localHorizontalCoordinates, ownerCenterY);
        List<long> localXs = SelectCriticalAxisCoordinates(localVerticalCoordinates, ownerCenterX);
        // Each far row is paired with each critical column, and each far column with each critical
        // row, so the label can step past an obstacle while staying parallel to a face.
        foreach (long localY in localYs)
            foreach (long criticalX in criticalXs)
                AddCenter(new Vector2L(criticalX, localY));

        foreach (long localX in localXs)
            foreach (long criticalY in criticalYs)
                AddCenter(new Vector2L(localX, criticalY));

        return result;
    }

    /// <summary>
    /// With ownerAxis 0 and coordinates {300, −300, 100}, the result is 100, −300, 300: ordered by
    /// distance, and for equal distances the smaller value comes first.
    /// </summary>
    private static List<long> SelectCriticalAxisCoordinates(
        IEnumerable<long> coordinates,
        long ownerAxis)
    {
        // Keep the coordinates closest to the owner's axis, capped so that
        // dense boards do not produce unbounded candidate lists.
        return coordinates
            .Distinct()
            .OrderBy(coordinate => Math.Abs(coordinate - ownerAxis))
            .ThenBy(coordinate => coordinate)
            .Take(SilkCriticalAxisCandidateLimit)
            .ToList();
    }

    /// <summary>
    /// The center comes first if it is in range, then pairs of values stepping outward by 250_000,
    /// lower before upper, each kept only if it stays inside the range.
    /// </summary>
    private static List<long> BuildCenteredSilkAxisLattice(
        long minimum,
        long maximum,
        long center)
    {
        List<long> coordinates = new();
        if (center >= minimum && center <= maximum)
            coordinates.Add(center);

        // The loop runs to the farther of the two ends. For minimum −600_000, maximum 1_000_000
        // and center 0 it yields 0, −250_000, 250_000, −500_000, 500_000, 750_000 and 1_000_000.
        long nearestDistance = Math.Max(
            Math.Max(0L, center - minimum),
            Math.Max(0L, maximum - center));
        for (long distance = 250_000L; distance <= nearestDistance; distance += 250_000L)
        {
            long lower = center - distance;
            if (lower >= minimum)
                coordinates.Add(lower);

            long upper = center + distance;
            if (upper <= maximum)
                coordinates.Add(upper);
        }

        return coordinates;
    }

    /// <summary>True if a candidate silk reference box overlaps another footprint's reference box.
    /// AABB test against each <c>(center, halfW, halfH)</c> entry keyed by footprint id; the entry
    /// for <paramref name="selfId"/> is skipped.</summary>
    private static bool SilkBoxHitsOtherRef(Vector2L center, long halfW, long halfH,
        IReadOnlyDictionary<Guid, (Vector2L center, long halfW, long halfH)> boxes, Guid selfId)
    {
        foreach (var (otherId, (otherCenter, otherHalfW, otherHalfH)) in boxes)
        {
            if (otherId == selfId) continue;
            // The comparison is strict, so boxes that only touch along an edge do not count as
            // overlapping. Two labels of halfW 300_000 whose centers are 600_000 apart in x pass
            // this test.
            if (Math.Abs(center.X - otherCenter.X) < halfW + otherHalfW
             && Math.Abs(center.Y - otherCenter.Y) < halfH + otherHalfH)
                return true;
        }
        return false;
    }
}
