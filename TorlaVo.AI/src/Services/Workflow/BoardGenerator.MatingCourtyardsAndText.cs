using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Audit;
using TorlaVo.AI.Ir.Intent.Board;
using TorlaVo.AI.KiCad;
using TorlaVo.AI.Services.Workflow.Reports;
using TorlaVo.AI.Tools.Linking;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.IR.Canonical;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Copper;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Layout;
using Serilog;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>
    /// The user-part margin: the first rung of the margin ladder at which the parts,
    /// each grown by that rung, fill no more than 55 % of twice the usable board area;
    /// the last rung otherwise.
    /// </summary>
    private static long DeriveUserMargin(List<(long Width, long Height)> parts, BoardLayout layout)
    {
        if (parts.Count == 0) return UserMarginNm;
        // 18 mm of width and 16 mm of height are taken off before the usable area is measured. If
        // nothing remains, the fixed margin is returned.
        long availableWidth = layout.Width - PcbMetric.MillimetresToNm(18.0);
        long availableHeight = layout.Height - PcbMetric.MillimetresToNm(16.0);
        if (availableWidth <= 0 || availableHeight <= 0) return UserMarginNm;
        // The usable area is doubled. The 55 % test therefore lets the parts fill up to 110 % of a
        // single usable area, presumably because both board sides hold parts.
        double area = 2.0 * PcbMetric.NmToMillimetres(availableWidth) * PcbMetric.NmToMillimetres(availableHeight);
        foreach (long candidate in UserMarginLadderNm)
        {
            double filled = parts.Sum(partExtent =>
                PcbMetric.NmToMillimetres(partExtent.Width + candidate)
                * PcbMetric.NmToMillimetres(partExtent.Height + candidate));
            // The rungs are tried in ladder order. Each part is grown by the full rung on both
            // axes, so a 10×5 mm part on a 1 mm rung counts as 11×6 = 66 mm².
            if (filled <= 0.55 * area) return candidate;
        }
        // Even when no rung fits, the last rung is returned rather than an error.
        return UserMarginLadderNm[^1];
    }

    /// <summary>
    /// Whether a box at (x, y) of the given size, once grown by the slot reservation
    /// on each side, meets any already-placed box with the given margin.
    /// </summary>
    private static bool ReservedBoxCollides(long x, long y, long width, long height,
        SlotReservation reserve, List<(long X, long Y, long Right, long Bottom)> occupied,
        long marginNm)
    {
        return BoxCollides(x - reserve.Left, y - reserve.Top,
            width + reserve.Left + reserve.Right, height + reserve.Top + reserve.Bottom,
            occupied, marginNm);
    }

    /// <summary>Whether a box, grown by the margin on every side, meets any already-placed box.</summary>
    private static bool BoxCollides(long x, long y, long width, long height,
        List<(long X, long Y, long Right, long Bottom)> occupied, long marginNm = UserMarginNm)
    {
        long left = x - marginNm, top = y - marginNm;
        long right = x + width + marginNm, bottom = y + height + marginNm;
        foreach (var o in occupied)
        {
            // The test is strict, so boxes that only touch edges do not collide. The margin is
            // applied only to the candidate box, never to the occupied boxes.
            if (left < o.Right && right > o.X && top < o.Bottom && bottom > o.Y)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Quarter-turns a user footprint whose unrotated extent is more than twice as
    /// tall as it is wide; otherwise keeps it unrotated.
    /// </summary>
    private static double ChooseUserOrientation(Footprint fp)
    {
        (long offsetX, long offsetY, long extentWidth, long extentHeight) = LocalExtent(fp, 0);
        // Math.Max(…, 1) stops a zero-width extent from turning every footprint with any height
        // into a quarter-turn.
        return extentHeight > 2 * Math.Max(extentWidth, 1) ? 90 : 0;
    }

    internal static Vector2L EdgeDirection(BoardEdge edge) => edge switch
    {
        BoardEdge.North => new Vector2L(0, -1),
        BoardEdge.East => new Vector2L(1, 0),
        BoardEdge.South => new Vector2L(0, 1),
        _ => new Vector2L(-1, 0),
    };

    /// <summary>
    /// The rotation that turns a local connector axis toward the edge's outward
    /// direction, or null when there is none.
    /// </summary>
    internal static double? RotationFacingEdge(Vector2L localAxis, BoardEdge edge)
        => ConnectorMatingGeometry.RotationFacingDirection(localAxis, EdgeDirection(edge));

    /// <summary>
    /// The mating pose of a connector assigned to a board edge: only an unplaced,
    /// unrotated front-side footprint without a fixed placement whose mating
    /// direction can be inferred and turned toward that edge gets one.
    /// </summary>
    private static ConnectorMatingPose? ChooseConnectorMatingPose(
        DesignPart part,
        Footprint loaded,
        Dictionary<string, BoardEdge> edgeByRef,
        IReadOnlyDictionary<string, TorlaVo.Core.Model.Layout.FixedPlacement>? fixedPlacements)
    {
        // An orientation of zero within 1e-9 counts as unrotated. A part that has a fixed
        // placement keeps it and gets no mating pose.
        if (!edgeByRef.TryGetValue(part.RefDes, out BoardEdge edge)
            || (fixedPlacements is not null && fixedPlacements.ContainsKey(part.RefDes))
            || loaded.Position != Vector2L.Zero
            || Math.Abs(loaded.Orientation.Normalize().Degrees) > 1e-9
            || loaded.Side != BoardSide.Front)
        { return null; }
        // The second output of TryInfer is not needed here, so it is discarded.
        var inference = ConnectorMatingGeometry.TryInfer(loaded, out _);
        if (inference is null) return null;
        double? rotation = RotationFacingEdge(inference.Direction, edge);
        if (rotation is null) return null;
        return new ConnectorMatingPose(edge, EdgeDirection(edge),
            rotation.Value, inference.IsUsbCReceptacle);
    }

    /// <summary>
    /// The slot reservation for a connector pose: a 15 mm corridor in front of its
    /// mating face and, for a USB-C receptacle, side bands that widen its face to
    /// 13 mm beyond its own projection and the margin.
    /// </summary>
    private static SlotReservation MatingReservation(ConnectorMatingPose pose,
        (long X, long Y, long Width, long Height) extent, long marginNm)
    {
        // Works out to 15 mm expressed in nanometres: the unit constant is multiplied in and
        // divided back out, so 15000000 nm is left.
        long nearReservationNm = PcbMetric.OneMillimetreNm * 15000000L / PcbMetric.OneMillimetreNm;
        long faceReservationNm = 0, faceSpanNm = 0;
        if (pose.IsUsbCReceptacle)
        {
            Vector2L direction = pose.Direction;
            // A connector facing east or west presents its height along the edge; one facing north
            // or south presents its width.
            long projectionNm = direction.X != 0 ? extent.Height : extent.Width;
            faceSpanNm = PcbMetric.OneMillimetreNm * 13000000L / PcbMetric.OneMillimetreNm;
            // Each side band gets half the shortfall. Example: a 9 mm projection and a 1 mm margin
            // leave (13 − 9 − 1) / 2 = 1.5 mm per side. A face at or above the span after the
            // margin gets no band.
            faceReservationNm = Math.Max(
                0, (faceSpanNm - projectionNm - marginNm) / 2);
        }
        // The corridor goes on the side the pose faces and nothing goes on the opposite side. Side
        // bands flank the face along the edge. The argument order follows SlotReservation's
        // constructor, so keep the two in step.
        return pose.Direction switch
        {
            { X: -1, Y: _ } => new SlotReservation(nearReservationNm, faceReservationNm,
                0, faceReservationNm),
            { X: 1, Y: _ } => new SlotReservation(0, faceReservationNm,
                nearReservationNm, faceReservationNm),
            { X: _, Y: 1 } => new SlotReservation(faceReservationNm, 0,
                faceReservationNm, nearReservationNm),
            _ => new SlotReservation(faceReservationNm, nearReservationNm,
                faceReservationNm, 0),
        };
    }

    /// <summary>
    /// Adds a placed connector's reserved mating corridor, clipped to the board, to
    /// the occupancy. A connector whose corridor was honoured on the front side is
    /// queued for the later edge check; any other is reported right away.
    /// </summary>
    private static void ReserveMatingCorridor(DesignPart part, Footprint fp,
        ConnectorMatingPose pose, SlotReservation reserve, bool corridorHonoured,
        long slotX, long slotY, (long X, long Y, long Width, long Height) extent,
        bool placedOnBack,
        List<(long X, long Y, long Right, long Bottom)> occupancy,
        BoardLayout layout, List<string> warnings,
        List<MatingFlushCandidate> flushCandidates)
    {
        // On the back side the footprint is mirrored, so the reservation is flipped in Y before it
        // is laid over the slot.
        SlotReservation reserved = placedOnBack ? reserve.MirroredY() : reserve;
        long fx = Math.Max(layout.MinX, slotX - reserved.Left);
        long fy = Math.Max(layout.MinY, slotY - reserved.Top);
        long fr = Math.Min(layout.MaxX, slotX + extent.Width + reserved.Right);
        long fb = Math.Min(layout.MaxY, slotY + extent.Height + reserved.Bottom);
        // If the corridor is clipped to the board and nothing is left, no box is added. An empty
        // box would still count as occupied.
        if (fr > fx && fb > fy)
            occupancy.Add((fx, fy, fr, fb));
        // Only front-side parts with an honoured corridor are checked after final positions are
        // known. Every other part is reported here, which keeps the same part from being reported
        // twice.
        if (corridorHonoured && !placedOnBack)
        {
            flushCandidates.Add(new MatingFlushCandidate(part, pose, fp));
            return;
        }

        string how = placedOnBack
            ? "it overflowed to the back"
            : $"no slot kept its mating corridor clear, so it was placed bare with "
              + $"its face {PcbMetric.NmToMillimetres(MatingFaceInset(pose.Edge, MatingBound(layout, pose.Edge, reframed: false), slotX, slotY, slotX + extent.Width, slotY + extent.Height)):0.##} mm inside the column";
        warnings.Add(EdgeColumnFinding(part, pose.Edge, how));
    }

    /// <summary>The bound a mated part's mating face must meet: the outline edge on a reframed layout, otherwise the column bound inside it.</summary>
    private static long MatingBound(BoardLayout layout, BoardEdge edge, bool reframed)
        => edge switch
        {
            BoardEdge.East => reframed ? layout.MaxX : layout.MaxX - PcbMetric.MillimetresToNm(9),
            BoardEdge.West => reframed ? layout.MinX : layout.MinX + PcbMetric.MillimetresToNm(9),
            BoardEdge.North => reframed ? layout.MinY : layout.MinY + UserAreaTopNm,
            _ => reframed ? layout.MaxY : layout.MaxY - UserMarginNm,
        };

    /// <summary>
    /// How far inside its edge bound a footprint's mating face stands — zero or
    /// negative means the face is flush.
    /// </summary>
    private static long MatingFaceInset(
        BoardEdge edge, long bound, long minX, long minY, long maxX, long maxY)
        => edge switch
        {
            BoardEdge.East => bound - maxX,
            BoardEdge.West => minX - bound,
            BoardEdge.North => minY - bound,
            _ => bound - maxY,
        };

    /// <summary>The user-facing finding for an edge-mating declared part.</summary>
    private static string EdgeColumnFinding(DesignPart part, BoardEdge edge, string how)
        => $"Connector '{part.RefDes}' ({part.FootprintLibId}) mates through the {edge} edge column, "
           + $"but the column could not hold it there: {how}. A human widens the board or moves the connector "
           + "bank; whatever this leaves in front of the mating face is reported by connector_mating_access.";

    /// <summary>
    /// Reports every queued mating connector whose mating face still stands more
    /// than 0.5 mm inside its edge bound.
    /// </summary>
    private static void ReportMatingConnectorsHeldInsideTheirEdge(
        List<MatingFlushCandidate> candidates, BoardLayout layout, bool reframed,
        List<string> warnings)
    {
        // Works out to 0.5 mm in nanometres. An inset of half a millimetre or less still counts as
        // flush.
        long toleranceNm = PcbMetric.OneMillimetreNm * 500000 / PcbMetric.OneMillimetreNm;
        string bound = reframed ? "outline" : "column";
        foreach (var candidate in candidates)
        {
            Footprint reported = candidate.Footprint;
            (long offsetX, long offsetY, long width, long height) =
                LocalExtent(reported, reported.Orientation.Degrees);
            long minX = reported.Position.X + offsetX, minY = reported.Position.Y + offsetY;
            long maxX = minX + width, maxY = minY + height;
            long inset = MatingFaceInset(candidate.Pose.Edge,
                MatingBound(layout, candidate.Pose.Edge, reframed), minX, minY, maxX, maxY);
            if (inset > toleranceNm)
                warnings.Add(EdgeColumnFinding(candidate.Part, candidate.Pose.Edge,
                    $"its mating face ended {PcbMetric.NmToMillimetres(inset):0.##} mm inside the {bound}"));
        }
    }

    /// <summary>
    /// When a declared part's courtyard overlaps only other declared placements
    /// whose pad copper is clear of its own, returns those parts' refdes (joined).
    /// Returns null when nothing overlaps, when an overlapped box belongs to no
    /// declared placement, or when pad copper collides too.
    /// </summary>
    private static string? DeclaredCourtyardOnlyOverlap(
        (long X, long Y, long Right, long Bottom) courtyard,
        (long X, long Y, long Right, long Bottom) pads,
        List<(long X, long Y, long Right, long Bottom)> sideOccupancy,
        List<DeclaredPlacementBoxes> declared)
    {
        var overlapped = new List<string>();
        foreach (var box in sideOccupancy)
        {
            if (!BoxesOverlap(courtyard, box)) continue;
            // A peer is matched by exact courtyard coordinates. This only works if the declared
            // boxes are the very ones that were added to sideOccupancy.
            var peer = declared.Find(candidate =>
                candidate.Courtyard.X == box.X && candidate.Courtyard.Y == box.Y
                && candidate.Courtyard.Right == box.Right
                && candidate.Courtyard.Bottom == box.Bottom);
            // One overlap with an unknown box, or with a declared peer whose pads also collide,
            // makes the whole result null, even if other peers were already gathered.
            if (peer is null || BoxesOverlap(pads, peer.Pads))
                return null;
            overlapped.Add(peer.RefDes);
        }
        // If the same peer courtyard appears twice in the occupancy, its refdes is listed twice.
        return overlapped.Count == 0 ? null : string.Join(", ", overlapped);
    }

    private static bool BoxesOverlap(
        (long X, long Y, long Right, long Bottom) a,
        (long X, long Y, long Right, long Bottom) b)
        => a.X < b.Right && a.Right > b.X && a.Y < b.Bottom && a.Bottom > b.Y;

    /// <summary>The wording of the courtyard-only overlap diagnostic for declared placements.</summary>
    private static string DeclaredCourtyardOverlapWarning(string reference, string others, BoardSide side)
        => string.Format(CultureInfo.InvariantCulture,
            "Declared placement '{0}' overlaps the courtyard of declared placement(s) {1} on the {2} side; pad copper is clear, so every part is placed as declared and DRC reports the courtyard overlap.",
            reference, others, side);

    /// <summary>
    /// A footprint's pad copper bounds at the given position: the corners of every
    /// pad's copper rectangle rotated by the given orientation.
    /// </summary>
    private static (long X, long Y, long Right, long Bottom) PadCopperBox(
        Footprint fp, double orientationDegrees, Vector2L position)
    {
        Angle rotation = new(orientationDegrees);
        long left = long.MaxValue, top = long.MaxValue, right = long.MinValue, bottom = long.MinValue;
        bool any = false;
        foreach (var pad in fp.Pads)
        {
            // Front copper is preferred. Without it, whichever copper layer comes first is used. A
            // pad with no copper at all adds just its centre point.
            var copper = pad.Padstack.GetCopperProps(LayerId.FCu)
                         ?? pad.Padstack.CopperLayers.Values.FirstOrDefault();
            long halfWidth = (copper?.Shape.Size.X ?? 0) / 2;
            long halfHeight = (copper?.Shape.Size.Y ?? 0) / 2;
            Vector2L center = TorlaVo.Core.Editing.FootprintPlacement.LocalPosition(pad, fp);
            Vector2L[] corners =
            [
                new(center.X - halfWidth, center.Y - halfHeight),
                new(center.X + halfWidth, center.Y - halfHeight),
                new(center.X - halfWidth, center.Y + halfHeight),
                new(center.X + halfWidth, center.Y + halfHeight),
            ];
            foreach (var corner in corners)
            {
                // The rotation is about the footprint origin, so position is added only after
                // every corner has been collected.
                Vector2L rotated = Vector2L.Rotate(corner, rotation);
                left = Math.Min(left, rotated.X);
                top = Math.Min(top, rotated.Y);
                right = Math.Max(right, rotated.X);
                bottom = Math.Max(bottom, rotated.Y);
                any = true;
            }
        }
        // A footprint with no pads yields a zero-size box at its position.
        return any
            ? (position.X + left, position.Y + top, position.X + right, position.Y + bottom)
            : (position.X, position.Y, position.X, position.Y);
    }

    /// <summary>
    /// A footprint's clearance extent in its rotated local frame: its courtyard
    /// drawings where it has them, else its pad copper, widened either way by the
    /// footprint's own footprint/pad keep-out rule areas.
    /// </summary>
    private static (long MinX, long MinY, long Width, long Height) LocalExtent(Footprint fp, double orientationDegrees)
    {
        Angle rotation = new(orientationDegrees);
        long left = long.MaxValue, top = long.MaxValue, right = long.MinValue, bottom = long.MinValue;
        bool any = false;
        void Accumulate(Vector2L local)
        {
            Vector2L rotated = Vector2L.Rotate(local, rotation);
            left = Math.Min(left, rotated.X); top = Math.Min(top, rotated.Y);
            right = Math.Max(right, rotated.X); bottom = Math.Max(bottom, rotated.Y);
            any = true;
        }
        // Courtyard shapes on both sides are gathered together. Pads are used only when there are
        // no courtyard shapes at all.
        foreach (Shape shape in fp.Graphics.OfType<Shape>().Where(s =>
                     s.Layer == LayerId.BCrtYd || s.Layer == LayerId.FCrtYd))
            foreach (Vector2L point in CourtyardPoints(shape, fp))
                Accumulate(point);
        if (!any)
            foreach (var pad in fp.Pads)
            {
                var copper = pad.Padstack.GetCopperProps(LayerId.FCu)
                             ?? pad.Padstack.CopperLayers.Values.FirstOrDefault();
                long halfWidth = (copper?.Shape.Size.X ?? 0) / 2;
                long halfHeight = (copper?.Shape.Size.Y ?? 0) / 2;
                Vector2L center = TorlaVo.Core.Editing.FootprintPlacement.LocalPosition(pad, fp);
                Accumulate(new Vector2L(center.X - halfWidth, center.Y - halfHeight));
                Accumulate(new Vector2L(center.X + halfWidth, center.Y - halfHeight));
                Accumulate(new Vector2L(center.X - halfWidth, center.Y + halfHeight));
                Accumulate(new Vector2L(center.X + halfWidth, center.Y + halfHeight));
            }
        foreach (var zone in fp.Zones)
            if (zone.IsRuleArea && (zone.KeepoutNoFootprints || zone.KeepoutNoPads))
                foreach (var polygon in zone.Outlines)
                    foreach (Vector2L point in polygon)
                        Accumulate(Vector2L.Rotate(point - fp.Position, -fp.Orientation));
        // A footprint with no courtyard, pads or keep-outs has zero size at its origin.
        return any ? (left, top, right - left, bottom - top) : (0, 0, 0, 0);
    }

    /// <summary>
    /// The points bounding a footprint graphic in the footprint's local frame.
    /// </summary>
    private static IEnumerable<Vector2L> CourtyardPoints(Shape shape, Footprint fp)
    {
        var g = shape.LocalGeometry(fp.Position, fp.Orientation);
        switch (shape.ShapeType)
        {
            case ShapeType.Line:
            case ShapeType.Rectangle:
                yield return g.Start;
                yield return g.End;
                // The two extra corners are added so that a rotated rectangle is bounded by all
                // four of its corners, not just its diagonal.
                yield return new Vector2L(g.Start.X, g.End.Y);
                yield return new Vector2L(g.End.X, g.Start.Y);
                break;
            case ShapeType.Circle:
                yield return new Vector2L(g.Center.X - shape.Radius, g.Center.Y - shape.Radius);
                yield return new Vector2L(g.Center.X + shape.Radius, g.Center.Y + shape.Radius);
                break;
            case ShapeType.Arc:
                yield return g.Start;
                // Start, mid and end bound an arc only loosely. An arc that bulges past an axis
                // extreme can stick out of this box.
                yield return g.Mid;
                yield return g.End;
                break;
            default:
                foreach (Vector2L point in g.PolyPoints)
                    yield return point;
                break;
        }
    }

    /// <summary>Whether a design part should be loaded as a user footprint (vs a generated block).</summary>
    private static bool IsUserPart(DesignPart part) =>
        part.BlockInstance is not "ARDUINO" and not "POWER" && !string.IsNullOrEmpty(part.FootprintLibId);

    internal static void ValidateFixedPlacementReferences(
        BoardDesign design,
        IReadOnlyDictionary<string, TorlaVo.Core.Model.Layout.FixedPlacement>? fixedPlacements)
    {
        ArgumentNullException.ThrowIfNull(design);
        // A fixed placement must name a user part. Missing names are sorted in ordinal order so
        // the error message is stable.
        if (fixedPlacements is null || fixedPlacements.Count == 0) return;
        var placeableReferences = design.Parts.Where(IsUserPart)
            .Select(part => part.RefDes).ToHashSet(StringComparer.Ordinal);
        string[] missing = fixedPlacements.Keys
            .Where(reference => !placeableReferences.Contains(reference))
            .OrderBy(reference => reference, StringComparer.Ordinal)
            .ToArray();
        if (missing.Length != 0)
            throw new InvalidOperationException(
                "Exact placement references are absent or not placeable in the assembled design: "
                + string.Join(", ", missing));
    }

    private static async Task<Footprint?> LoadFootprintAsync(LibraryService library, string footprintLibId, string refDes,
        string value, List<string> warnings)
    {
        var (libNick, fpName) = SplitLibId(footprintLibId);
        // When the split yields no library nickname, the id is malformed, so a warning is added
        // and null returned instead of throwing.
        if (libNick.Length == 0) { warnings.Add($"Malformed footprint id '{footprintLibId}' for {refDes}."); return null; }
        Footprint? fp = await library.GetFootprintForPlacementAsync(libNick, fpName).ConfigureAwait(false);
        if (fp is null) { warnings.Add($"Footprint '{footprintLibId}' for {refDes} could not be loaded; skipping."); return null; }
        // Ids, reference and value are set before the text sync, so the labels pick up these
        // values.
        fp.LibraryId = footprintLibId;
        fp.Reference = refDes;
        fp.Value = value;
        SyncFootprintText(fp, FpTextKind.Reference, refDes);
        SyncFootprintText(fp, FpTextKind.Value, value);
        EnsureReferenceVisibleOnSilk(fp);
        return fp;
    }

    /// <summary>
    /// Moves a footprint's Reference property onto the front silkscreen and makes
    /// it visible, both in its raw property node and in its typed text.
    /// </summary>
    internal static void EnsureReferenceVisibleOnSilk(Footprint fp)
        => EnsureReferenceVisible(fp, LayerId.FSilkS, "F.SilkS");

    private static void EnsureReferenceVisible(
        Footprint fp, LayerId layer, string layerName)
    {
        ArgumentNullException.ThrowIfNull(fp);
        for (int index = 0; index < fp.PropertyNodes.Count; index++)
        {
            string raw = fp.PropertyNodes[index].RawText;
            if (!s_referencePropertyOpener.IsMatch(raw))
                continue;
            // A hide token is removed before the layer is set, so the property becomes visible.
            string rebuilt = s_hideYesToken.Replace(raw, string.Empty);
            // If there is a layer clause, only the first one is replaced. Without one, the clause
            // is inserted after the property value. If that cannot be found, the node is left as
            // it is.
            if (s_layerClause.IsMatch(rebuilt))
                rebuilt = s_layerClause.Replace(
                    rebuilt, "(layer \"" + layerName + "\")", count: 1);
            else
            {
                Match valueEnd = s_propertyThroughValue.Match(rebuilt);
                rebuilt = valueEnd.Success
                    ? rebuilt.Insert(valueEnd.Index + valueEnd.Length,
                        " (layer \"" + layerName + "\")")
                    : rebuilt;
            }
            // A node is replaced only when its text actually changed, so unchanged nodes keep
            // their original instances.
            if (!string.Equals(rebuilt, raw, StringComparison.Ordinal))
                fp.PropertyNodes[index] = new UnknownSExprNode(rebuilt);
        }
        PcbText? reference = fp.PropertyTexts
            .FirstOrDefault(t => t.FpTextKind == FpTextKind.Reference);
        if (reference is not null)
        {
            reference.IsHidden = false;
            reference.Layer = layer;
        }
    }

    /// <summary>
    /// Shows a fiducial's Reference on the front fabrication layer, restores its
    /// typed Reference text from the property node when it is missing, and removes
    /// the duplicate F.Fab <c>${REFERENCE}</c> label.
    /// </summary>
    internal static void PrepareFiducialFabricationReference(Footprint fp)
    {
        EnsureReferenceVisible(fp, LayerId.FFab, "F.Fab");
        if (!fp.PropertyTexts.Any(text => text.FpTextKind == FpTextKind.Reference))
        {
            // Single throws unless there is exactly one Reference property node.
            UnknownSExprNode referenceNode = fp.PropertyNodes.Single(node =>
                s_referencePropertyOpener.IsMatch(node.RawText));
            // The raw node is wrapped in a minimal footprint so the parser can rebuild its typed
            // text.
            Footprint parsed = KicadModParser.Parse(
                "(footprint \"FiducialReference\" "
                + $"(layer \"F.Cu\") {referenceNode.RawText})");
            fp.PropertyTexts.Add(parsed.PropertyTexts.Single(
                text => text.FpTextKind == FpTextKind.Reference));
        }
        SyncFootprintText(fp, FpTextKind.Reference, fp.Reference);
        // This runs after the sync, so only the stock fabrication-layer placeholder label is
        // removed.
        fp.Graphics.RemoveAll(item => item is PcbText { Layer: LayerId.FFab, Value: "${REFERENCE}" });
    }

    /// <summary>
    /// Hides a footprint's Reference property and drops its typed Reference text.
    /// </summary>
    internal static void HideReferenceFromSilk(Footprint fp)
        => HideFootprintPropertyText(fp, s_referencePropertyOpener, FpTextKind.Reference);

    internal static void HideValueText(Footprint fp)
        => HideFootprintPropertyText(fp, s_valuePropertyOpener, FpTextKind.Value);

    private static void HideFootprintPropertyText(
        Footprint fp, Regex propertyOpener, FpTextKind kind)
    {
        ArgumentNullException.ThrowIfNull(fp);
        for (int i = 0; i < fp.PropertyNodes.Count; i++)
        {
            string raw = fp.PropertyNodes[i].RawText;
            // Nodes already marked hidden are skipped, so calling this again never adds a second
            // hide token.
            if (!propertyOpener.IsMatch(raw) || s_hideYesToken.IsMatch(raw))
                continue;
            Match valueEnd = s_propertyThroughValue.Match(raw);
            if (valueEnd.Success)
            {
                var hidden = raw.Insert(valueEnd.Index + valueEnd.Length, " (hide yes)");
                fp.PropertyNodes[i] = new UnknownSExprNode(hidden);
            }
        }
        // Typed text of this kind is dropped even when no property node could be hidden.
        fp.PropertyTexts.RemoveAll(text => text.FpTextKind == kind);
    }
}
