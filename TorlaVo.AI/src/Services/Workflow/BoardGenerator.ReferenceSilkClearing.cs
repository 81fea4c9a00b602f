/*
 * Moves each visible front F.Fab footprint reference label away from collisions and back toward
 * its own package. The collision checks cover obstacles from the mask-aperture and silk-graphic
 * collectors, other labels, documentation text and other packages' bodies.
 * ClearReferenceSilkOverCopper gathers the obstacle lists once and then runs up to three passes.
 * Each pass rebuilds every label's current centre and ink box and tests it. When a label collides
 * or sits outside its owner's preferred gap, FindClearSilkCenter is asked for a new centre, and an
 * accepted centre is written back into the footprint as a local offset. The helpers above supply
 * outline bounds, half-extents and ink boxes for these tests.
 */
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Rendering;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>
    /// Returns the bounding box of all Edge.Cuts shapes, built from each shape's start and end
    /// points. The flag is false when the board has no such shape.
    /// </summary>
    private static (long minX, long minY, long maxX, long maxY, bool ok) BoardOutlineBounds(Board board)
    {
        var outline = board.Shapes.Where(s => s.Layer == LayerId.EdgeCuts).ToList();
        if (outline.Count == 0)
            return (0, 0, 0, 0, false);

        var minX = outline.Min(s => Math.Min(s.AbsoluteStart.X, s.AbsoluteEnd.X));
        var maxX = outline.Max(s => Math.Max(s.AbsoluteStart.X, s.AbsoluteEnd.X));
        var minY = outline.Min(s => Math.Min(s.AbsoluteStart.Y, s.AbsoluteEnd.Y));
        var maxY = outline.Max(s => Math.Max(s.AbsoluteStart.Y, s.AbsoluteEnd.Y));
        return (minX, minY, maxX, maxY, true);
    }

    private static (long HalfW, long HalfH) SilkTextHalfExtents(PcbText text)
    {
        // Half-extents are measured from the text anchor to the farther ink edge on each axis, so
        // the box is symmetric about the anchor even when the ink is not. For example, anchor X 10
        // with ink from 4 to 30 gives halfW = max(6, 20) = 20.
        if (PcbStrokeTextGeometry.TryBuild(text, out var primitive, out _) && primitive is not null)
        {
            var ink = primitive.InkBounds;
            var halfW = Math.Max(
                Math.Abs(text.AbsolutePosition.X - ink.Position.X),
                Math.Abs(ink.Right - text.AbsolutePosition.X));
            var halfH = Math.Max(
                Math.Abs(text.AbsolutePosition.Y - ink.Position.Y),
                Math.Abs(ink.Bottom - text.AbsolutePosition.Y));
            return (halfW, halfH);
        }

        // Estimate used when no stroke primitive can be built: a non-positive height becomes
        // 1,000,000, and each trimmed glyph counts half a height. "R12" at height 1,000,000 and
        // stroke 150,000 gives 3 × 500,000 + 75,000 = 1,575,000 by 575,000.
        var height = text.TextHeight > 0 ? text.TextHeight : 1_000_000L;
        var glyphs = Math.Max(1, (text.Value ?? string.Empty).Trim().Length);
        var inkW = (glyphs * (height / 2L)) + (text.StrokeWidth / 2L);
        var inkH = (height / 2L) + (text.StrokeWidth / 2L);
        return (inkW, inkH);
    }

    /// <summary>
    /// Prefers the footprint-aware primitive's ink. Otherwise it returns a box centred on the
    /// anchor that spans twice each half-extent.
    /// </summary>
    private static Box2L SilkTextInkBounds(PcbText text, Footprint footprint, long halfW, long halfH)
    {
        if (PcbStrokeTextGeometry.TryBuildFootprintText(text, footprint, out _, out var primitive, out _) && primitive is not null)
            return primitive.InkBounds;

        return new Box2L(
            new Vector2L(text.AbsolutePosition.X - halfW, text.AbsolutePosition.Y - halfH),
            new Vector2L(halfW * 2L, halfH * 2L));
    }

    /// <summary>
    /// Lays the string out unrotated at the origin, left-justified and vertically centred. The ink
    /// bounds then read directly as distances from the anchor.
    /// </summary>
    private static (long halfW, long halfH) ExactSilkLabelHalfExtents(string value, long height, long stroke)
    {
        var text = new PcbText
        {
            Value = value ?? string.Empty,
            AbsolutePosition = Vector2L.Zero,
            Orientation = Angle.Zero,
            TextHeight = height,
            TextWidth = height,
            StrokeWidth = stroke,
            JustifyH = TorlaVo.Core.Model.Schematic.TextJustifyH.Left,
            JustifyV = TorlaVo.Core.Model.Schematic.TextJustifyV.Center,
        };
        if (PcbStrokeTextGeometry.TryBuild(text, out var primitive, out _) && primitive is not null)
        {
            var ink = primitive.InkBounds;
            return (Math.Max(Math.Abs(ink.Position.X), Math.Abs(ink.Right)), Math.Max(Math.Abs(ink.Position.Y), Math.Abs(ink.Bottom)));
        }

        // Fallback of 0.38 × height per trimmed glyph. "U1" at height 1,000,000 and stroke 100,000
        // gives 2 × 380,000 + 50,000 = 810,000 by 500,000 + 50,000 = 550,000.
        return (Math.Max(1, (value ?? string.Empty).Trim().Length) * (long)(height * 0.38) + stroke / 2L, height / 2L + stroke / 2L);
    }

    /// <summary>
    /// Gathers ink boxes that reference labels must keep their spacing from. The seen set keys on
    /// the primitive's SourceId, so a text reached through more than one path is counted once.
    /// </summary>
    private static List<Box2L> CollectFrontDocumentationTextInk(Board board)
    {
        var bounds = new List<Box2L>();
        var seen = new HashSet<Guid>();
        void add(PcbText text, Footprint? owner)
        {
            if (PcbStrokeTextGeometry.TryBuildTrusted(text, owner, out var primitive, out var ink) && seen.Add(primitive.SourceId))
                bounds.Add(ink);
        }

        foreach (var text in board.Texts)
            add(text, null);
        // Ordering by reference, then Id, keeps the collection order the same on every run.
        foreach (var footprint in board.Footprints.Where(candidate => candidate.Side == BoardSide.Front).OrderBy(candidate => candidate.Reference, StringComparer.Ordinal).ThenBy(candidate => candidate.Id))
        {
            // Only front footprints without a visible F.Fab reference contribute their graphic and
            // property texts.
            if (!footprint.PropertyTexts.Any(text => text.FpTextKind == FpTextKind.Reference && text.Layer == LayerId.FFab && !text.IsHidden))
            {
                foreach (var text in footprint.Graphics.OfType<PcbText>())
                    add(text, footprint);
                foreach (var text in footprint.PropertyTexts)
                    add(text, footprint);
            }
        }

        return bounds;
    }

    /// <summary>Roll assembly-reference text off silk-over-copper.</summary>
    internal static void ClearReferenceSilkOverCopper(Board board)
    {
        // The candidate search needs outline limits, so a board without Edge.Cuts shapes is left
        // unchanged.
        var (olx, oly, oux, ouy, haveOutline) = BoardOutlineBounds(board);
        if (!haveOutline)
            return;

        var (obst, obstTopology) = CollectFrontMaskApertureObstacles(board);
        var (silkGraphicObst, silkGraphicTopology) = CollectFrontSilkGraphicObstacles(board);
        // This second set leaves out shapes that can be checked exactly. Those are tested through
        // exactOtherSilkShapes whenever a label has an exact primitive.
        var (otherSilkGraphicObst, otherSilkGraphicTopology) = CollectFrontSilkGraphicObstacles(board, includeExactSupportedShapes: false);
        var exactOtherSilkShapes = CollectFrontExactSilkShapes(board);
        var bodies = PcbReferenceAssociationGeometry.CollectPackageBodies(board, BoardSide.Front);
        var documentationText = CollectFrontDocumentationTextInk(board);

        // Each body becomes a centre plus half-sizes rounded up, so a size of 5 gives a half-size
        // of 3.
        var bodyBoxes = bodies
            .Select(body =>
            {
                var bounds = body.Bounds;
                return (
                    body.Footprint.Id,
                    new Vector2L((bounds.Position.X + bounds.Right) / 2L, (bounds.Position.Y + bounds.Bottom) / 2L),
                    (bounds.Size.X + 1L) / 2L,
                    (bounds.Size.Y + 1L) / 2L);
            })
            .ToList();

        // Other labels must clear this label's envelope, not only its roll box: rotating the ref can
        // overlap a neighbour that the AABB test passed.
        var placedLabelEnvelopes = new List<(Guid ownerId, Vector2L position, long envelopeRadius)>();
        // Board-level visible F.Fab texts become circles whose radius is the half-extent diagonal;
        // half-extents of 3 and 4 give 5. Guid.Empty marks them as belonging to no footprint.
        foreach (var t in board.Texts.Where(t => t.Layer == LayerId.FFab && t.IsHidden == false))
        {
            var (halfW, halfH) = ExactSilkLabelHalfExtents(t.Value ?? string.Empty, t.TextHeight, t.StrokeWidth);
            var env = (long)Math.Sqrt((double)halfW * halfW + (double)halfH * halfH);
            placedLabelEnvelopes.Add((Guid.Empty, t.AbsolutePosition, env));
        }

        // The box-only obstacle set, used for labels without an exact primitive, includes every
        // silk graphic.
        var obstacleSilkBoxes = obst
            .Concat(silkGraphicObst.Select(s => (s.Item2, s.Item3)))
            .Concat(placedLabelEnvelopes.Select(s => (s.position, s.envelopeRadius)))
            .ToList();
        var obstacleSilkTopology = obstTopology
            .Concat(silkGraphicTopology.Select(s => (s.Item2, s.Item3, s.Item4)))
            .ToList();

        // The reduced set, used for labels with an exact primitive, keeps only silk graphics not
        // covered by the exact shape check.
        var exactObstacleSilkBoxes = obst
            .Concat(otherSilkGraphicObst.Select(s => (s.Item2, s.Item3)))
            .Concat(placedLabelEnvelopes.Select(s => (s.position, s.envelopeRadius)))
            .ToList();
        var exactObstacleTopology = obstTopology
            .Concat(otherSilkGraphicTopology.Select(s => (s.Item2, s.Item3, s.Item4)))
            .ToList();

        // Moving one label changes what later labels collide with, so passes repeat until nothing
        // moves or three passes have run.
        const int maxPasses = 3;
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var labels = new List<(Footprint fp, PcbText refText, long halfW, long halfH, Box2L currentInk, PcbStrokeTextPrimitive? exactInk)>();
            // Recorded for every labelled footprint, including DNP ones, so DNP labels still act
            // as obstacles even though they are never moved.
            var others = new Dictionary<Guid, (Vector2L center, long halfW, long halfH)>();
            var otherInk = new Dictionary<Guid, Box2L>();

            foreach (var fp in board.Footprints.OrderBy(f => f.Reference, StringComparer.Ordinal))
            {
                var refText = fp.PropertyTexts.FirstOrDefault(t =>
                    t.FpTextKind == FpTextKind.Reference
                    && t.Layer == LayerId.FFab
                    && t.IsHidden == false);
                if (refText == null)
                    continue;

                var (halfW, halfH) = SilkTextHalfExtents(refText);
                var center = refText.AbsolutePosition;
                var currentInk = SilkTextInkBounds(refText, fp, halfW, halfH);
                // A failed build leaves the primitive null. That label then uses the box-based
                // obstacle sets and skips the exact silk-shape test.
                _ = PcbStrokeTextGeometry.TryBuildFootprintText(refText, fp, out _, out var currentPrimitive, out _);
                others[fp.Id] = (center, halfW, halfH);
                otherInk[fp.Id] = currentInk;
                if (fp.Dnp)
                    continue;
                labels.Add((fp, refText, halfW, halfH, currentInk, currentPrimitive));
            }

            var placedThisPass = 0;
            foreach (var (fp, refText, halfW, halfH, currentInk, exactPrimitive) in labels)
            {
                var current = others[fp.Id].center;
                var exactSilkHit = ExactReferenceInkViolatesSilkShapeSpacing(exactPrimitive, Vector2L.Zero, exactPrimitive is null ? null : exactOtherSilkShapes) ||
                    SilkBoxHitsOtherRef(current, halfW, halfH, others, fp.Id) ||
                    SilkInkViolatesOtherReferenceSpacing(currentInk, otherInk, fp.Id) ||
                    ReferenceInkViolatesDocumentationTextSpacing(currentInk, documentationText);
                // A label whose association cannot be measured counts as owned, so only a
                // measured, unclear association forces a move.
                var currentClearlyOwned = !PcbReferenceAssociationGeometry.TryMeasure(currentInk, fp.Id, bodies, out var currentMeasurement)
                    || currentMeasurement is null
                    || currentMeasurement.IsClearlyAssociated;
                // Covers a label that is clearly associated with its owner but lies farther from
                // it than the preferred gap.
                var clearOwnerOutsideGap = currentMeasurement is not null
                    && currentMeasurement.IsClearlyAssociated
                    && !currentMeasurement.IsWithinPreferredOwnerGap;
                var hit = SilkBoxHitsObstacle(
                        current,
                        halfW,
                        halfH,
                        exactPrimitive is null ? obstacleSilkBoxes : exactObstacleSilkBoxes,
                        exactPrimitive is null ? obstacleSilkTopology : exactObstacleTopology)
                    || exactSilkHit
                    || SilkBoxHitsForeignBody(current, halfW, halfH, bodyBoxes, fp.Id);

                // A label that is collision-free, owned and within the gap stays where it is.
                if (!hit && currentClearlyOwned && !clearOwnerOutsideGap)
                    continue;

                var clear = FindClearSilkCenter(
                    current,
                    currentInk,
                    halfW,
                    halfH,
                    obstacleSilkBoxes,
                    obstacleSilkTopology,
                    (outlineMinX: olx, outlineMinY: oly, outlineMaxX: oux, outlineMaxY: ouy),
                    others,
                    bodyBoxes,
                    bodies,
                    fp.Id,
                    otherInk,
                    exactPrimitive is null ? obstacleSilkBoxes : exactObstacleSilkBoxes,
                    exactPrimitive is null ? obstacleSilkTopology : exactObstacleTopology,
                    exactPrimitive is null ? null : exactOtherSilkShapes,
                    exactPrimitive,
                    documentationText);
                // When no clear centre is found, the label keeps its current position.
                if (clear is not { } c)
                    continue;

                // If the only reason to move was the owner gap, a candidate is accepted only when
                // its gap is within the preferred range and strictly smaller than the current gap.
                var restoreForClearOwner = !hit && currentClearlyOwned && clearOwnerOutsideGap;
                if (!restoreForClearOwner ||
                    (PcbReferenceAssociationGeometry.TryMeasure(
                        PcbReferenceAssociationGeometry.Translate(currentInk, c - current),
                        fp.Id,
                        bodies,
                        out var candidateMeasurement) &&
                    candidateMeasurement is not null &&
                    currentMeasurement is not null &&
                    candidateMeasurement.IsWithinPreferredOwnerGap &&
                    candidateMeasurement.OwnerGapIu < currentMeasurement.OwnerGapIu))
                {
                    // Rotating the world offset by the negative footprint orientation turns it
                    // into the footprint-local offset that the reference patch expects.
                    var normalized = Vector2L.Rotate(c - fp.Position, -fp.Orientation);
                    PatchFootprintReferenceAt(fp, refText, normalized);
                    // Updating both maps at once means later labels in the same pass test against
                    // the new position.
                    others[fp.Id] = (c, halfW, halfH);
                    otherInk[fp.Id] = PcbReferenceAssociationGeometry.Translate(currentInk, c - current);
                    placedThisPass++;
                }
            }

            // A pass that moves nothing would repeat the same results, so the loop stops.
            if (placedThisPass == 0)
                break;
        }
    }

    /// <summary>True if the box overlaps another package's body bounds.</summary>
    private static bool SilkBoxHitsForeignBody(
        Vector2L center,
        long halfW,
        long halfH,
        IReadOnlyList<(Guid ownerId, Vector2L center, long halfW, long halfH)> bodyBoxes,
        Guid selfId)
    {
        foreach (var (ownerId, bcenter, bhalf, bhalfH) in bodyBoxes)
        {
            if (ownerId == selfId)
                continue;
            // The overlap test is strict, so boxes that only touch do not count. Centres 10 apart
            // with halfW 4 and body half-width 6 sum to exactly 10, which is not a hit.
            if (Math.Abs(center.X - bcenter.X) < halfW + bhalf && Math.Abs(center.Y - bcenter.Y) < halfH + bhalfH)
                return true;
        }
        return false;
    }
}
