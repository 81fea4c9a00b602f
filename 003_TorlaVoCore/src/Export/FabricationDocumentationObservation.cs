/*
 * Builds a record of what a board's fabrication-notes drawing would show, or the list of issues
 * that prevent one. Capture canonicalizes the Edge.Cuts contours, reads each dimension and gathers
 * notes from board-level and footprint-owned items on the fab layers. It then checks that no two
 * notes share an item Id and reads the stackup metadata. Any single issue discards the whole
 * observation. Notes are sorted by layer and then census key, and are split into those with no
 * exclusion reasons and those with at least one.
 */
using System.Collections.Immutable;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Export;

/// <summary>Why a board cannot form one fabrication-document observation.</summary>
public enum FabricationDocumentationQualificationIssueCode
{
    /// <summary>
    /// Raised when outline analysis reports the outline invalid, or when no contour still has three
    /// or more points after canonicalization.
    /// </summary>
    OutlineNotClosed,
    DimensionUnsupported,
    /// <summary>
    /// Raised once per item Id that appears on more than one observed note entry.
    /// </summary>
    DuplicateSourceIdentity
}

/// <summary>
/// SourceId is null for the outline issue, the dimension's Id for an unsupported dimension, and the
/// shared item Id for a duplicate.
/// </summary>
public sealed record FabricationDocumentationQualificationIssue(
    FabricationDocumentationQualificationIssueCode Code,
    Guid? SourceId,
    string Message);

/// <summary>The observation a board forms, or the issues that keep it from forming one.</summary>
public sealed record FabricationDocumentationQualification(
    FabricationDocumentationObservation? Observation,
    IReadOnlyList<FabricationDocumentationQualificationIssue> Issues)
{
    /// <summary>
    /// Requires both conditions. Capture never pairs an observation with issues, but a record built
    /// by hand could.
    /// </summary>
    public bool IsQualified => Observation is not null && Issues.Count == 0;
}

/// <summary>
/// What a board's fabrication-notes drawing shows, taken from the board alone: its Edge.Cuts
/// contours, its board-level dimensions, the notes on F.Fab and B.Fab (board-level, shown and
/// with content) and the observed items kept off the notes panel with their reasons, and the
/// fabrication metadata its stackup records. Nothing absent is filled in.
/// </summary>
public sealed record FabricationDocumentationObservation(
    ImmutableArray<FabricationOutlineContour> OutlineContours,
    ImmutableArray<FabricationDimensionObservation> Dimensions,
    ImmutableArray<FabricationNoteObservation> IncludedNotes,
    ImmutableArray<FabricationExcludedNoteObservation> ExcludedNotes,
    ImmutableArray<FabricationMetadataObservation> Metadata)
{
    /// <summary>
    /// Serves both as the filter for note layers and as the order in which a pad's layers are
    /// visited. The final note order comes from the layer's integer value, not from this array.
    /// </summary>
    static readonly LayerId[] s_noteLayers = [LayerId.BFab, LayerId.FFab];

    /// <summary>
    /// Observes <paramref name="board"/>. Each outline contour is rotated to start at its least
    /// vertex (by X, then Y) and turned to a positive signed area, contours in the order of their
    /// first vertex. Notes are every text, text box, shape and pad on F.Fab/B.Fab, in layer then
    /// census-key order; a footprint's or pad's item, a hidden one or one without content is
    /// excluded with each reason that applies. Dimensions are read at
    /// <paramref name="effectiveAutomaticUnits"/> where a dimension leaves its units automatic.
    /// </summary>
    public static FabricationDocumentationQualification Capture(Board board, DimensionUnits? effectiveAutomaticUnits)
    {
        ArgumentNullException.ThrowIfNull(board);
        var issues = new List<FabricationDocumentationQualificationIssue>();

        var outline = BoardOutlineService.AnalyzeBoardOutline(board);
        // Each contour is canonicalized, so its first point is its least vertex. Sorting on that
        // point orders contours by their lowest-X, then lowest-Y corner.
        var contours = outline.ValidatedContours
            .Select(path => Canonical(path.Select(point => new Vector2L(point.X, point.Y)).ToList()))
            .Where(points => points.Count >= 3)
            .OrderBy(points => points[0].X).ThenBy(points => points[0].Y)
            .Select(points => new FabricationOutlineContour([.. points]))
            .ToImmutableArray();
        // Both checks are needed: an invalid analysis fails even if some contours survive, and a
        // valid one fails if every contour collapsed below three points.
        if (!outline.IsValid || contours.Length == 0)
            issues.Add(new(FabricationDocumentationQualificationIssueCode.OutlineNotClosed, null,
                "The board has no closed Edge.Cuts outline to draw."));

        var dimensions = ImmutableArray.CreateBuilder<FabricationDimensionObservation>();
        // Sorting by Id keeps both the dimension list and the order of any issues stable from run
        // to run.
        foreach (var dimension in board.Dimensions.OrderBy(d => d.Id))
        {
            if (FabricationDimensionReader.TryRead(dimension, effectiveAutomaticUnits, out var observed, out var reason))
                dimensions.Add(observed);
            else
                issues.Add(new(FabricationDocumentationQualificationIssueCode.DimensionUnsupported, dimension.Id, reason));
        }

        // An empty reason list means the note is included; any reason moves it to the excluded
        // list.
        var observedNotes = new List<(FabricationNoteObservation Note, List<FabricationNoteExclusionReason> Reasons)>();
        void Observe(BoardItem item, FabricationNoteSourceKind kind, LayerId layer, string content, bool hidden,
            FabricationNoteGeometryKind geometryKind, IEnumerable<Vector2L> geometry, Footprint? owner, bool padOwned)
        {
            // Items on any other layer are dropped silently and appear in neither list.
            if (!s_noteLayers.Contains(layer)) return;
            // The census key is the lowercase kind name, a colon and the Id in hyphenated "D"
            // form. Every footprint-owned text, box or shape uses the "footprint:" prefix.
            var note = new FabricationNoteObservation(
                kind.ToString().ToLowerInvariant() + ":" + item.Id.ToString("D"), item.Id, "uuid", kind, layer,
                LayerNameMap.GetLayerName(layer), content,
                hidden ? FabricationNoteVisibility.Hidden : FabricationNoteVisibility.Visible,
                geometryKind, [.. geometry], owner?.Reference);
            // Reasons accumulate in a fixed order (footprint, pad, hidden, blank), so one item can
            // carry several.
            var reasons = new List<FabricationNoteExclusionReason>();
            if (owner is not null) reasons.Add(FabricationNoteExclusionReason.FootprintOwned);
            if (padOwned) reasons.Add(FabricationNoteExclusionReason.PadOwned);
            if (hidden) reasons.Add(FabricationNoteExclusionReason.Hidden);
            if (string.IsNullOrWhiteSpace(content)) reasons.Add(FabricationNoteExclusionReason.BlankContent);
            observedNotes.Add((note, reasons));
        }
        // A text's kind becomes Footprint whenever it has an owner, whatever the text itself is.
        void ObserveText(PcbText text, Footprint? owner) =>
            Observe(text, owner is null ? FabricationNoteSourceKind.Text : FabricationNoteSourceKind.Footprint, text.Layer,
                text.Value, text.IsHidden, FabricationNoteGeometryKind.TextOrigin, [text.AbsolutePosition], owner, false);
        // Text boxes are never treated as hidden. Their geometry is the four corners, taken in
        // order from start around to end.
        void ObserveTextBox(PcbTextBox box, Footprint? owner) =>
            Observe(box, owner is null ? FabricationNoteSourceKind.TextBox : FabricationNoteSourceKind.Footprint, box.Layer,
                box.Value, false, FabricationNoteGeometryKind.Polygon,
                [box.AbsoluteStart, new(box.AbsoluteEnd.X, box.AbsoluteStart.Y), box.AbsoluteEnd, new(box.AbsoluteStart.X, box.AbsoluteEnd.Y)],
                owner, false);
        void ObserveShape(Shape shape, Footprint? owner)
        {
            var (kind, points) = ShapeGeometry(shape);
            // Shapes are given empty content, so every shape on a fab layer gets BlankContent and
            // always lands in the excluded list.
            Observe(shape, owner is null ? FabricationNoteSourceKind.Shape : FabricationNoteSourceKind.Footprint, shape.Layer,
                "", false, kind, points, owner, false);
        }

        foreach (var text in board.Texts) ObserveText(text, null);
        foreach (var box in board.TextBoxes) ObserveTextBox(box, null);
        foreach (var shape in board.Shapes) ObserveShape(shape, null);
        foreach (var footprint in board.Footprints)
        {
            // Distinct keeps a text found in both PropertyTexts and Graphics from being observed
            // twice, which would otherwise raise a duplicate-identity issue.
            foreach (var text in footprint.PropertyTexts.Concat(footprint.Graphics.OfType<PcbText>()).Distinct()) ObserveText(text, footprint);
            foreach (var box in footprint.Graphics.OfType<PcbTextBox>()) ObserveTextBox(box, footprint);
            foreach (var shape in footprint.Graphics.OfType<Shape>()) ObserveShape(shape, footprint);
            foreach (var pad in footprint.Pads)
            {
                // A pad is observed once for each fab layer its padstack contains, with the pad
                // number as its content. It always carries the FootprintOwned and PadOwned
                // reasons.
                foreach (var layer in s_noteLayers.Where(layer => pad.Padstack.Layers.Contains(layer)))
                    Observe(pad, FabricationNoteSourceKind.Pad, layer, pad.Number, false,
                        FabricationNoteGeometryKind.TextOrigin, [pad.AbsolutePosition], footprint, true);
            }
        }

        // The layer is compared by its integer value and the census key ordinally, so the order
        // does not depend on culture.
        var ordered = observedNotes.OrderBy(entry => (int)entry.Note.Layer)
            .ThenBy(entry => entry.Note.CensusKey, StringComparer.Ordinal).ToList();
        foreach (var duplicate in ordered.GroupBy(entry => entry.Note.SourceId).Where(group => group.Count() > 1))
            issues.Add(new(FabricationDocumentationQualificationIssueCode.DuplicateSourceIdentity, duplicate.Key,
                "Observed note items share one source identity: " + string.Join(", ", duplicate.Select(entry => entry.Note.CensusKey + " " + entry.Note.Content))));

        // Any issue, including a single unsupported dimension, makes the result unqualified with
        // no partial observation.
        if (issues.Count > 0) return new FabricationDocumentationQualification(null, issues);
        return new FabricationDocumentationQualification(new FabricationDocumentationObservation(
            contours,
            dimensions.ToImmutable(),
            [.. ordered.Where(entry => entry.Reasons.Count == 0).Select(entry => entry.Note)],
            [.. ordered.Where(entry => entry.Reasons.Count > 0).Select(entry => new FabricationExcludedNoteObservation(entry.Note, [.. entry.Reasons]))],
            ReadMetadata(board.Stackup)), []);
    }

    /// <summary>The present stackup facts, in kind order; a value the board does not record is left out.</summary>
    static ImmutableArray<FabricationMetadataObservation> ReadMetadata(BoardStackup stackup)
    {
        var rows = ImmutableArray.CreateBuilder<FabricationMetadataObservation>();
        // Each stackup value that is null is skipped rather than given a default.
        if (stackup.FinishType is { } finish)
            rows.Add(new(FabricationMetadataKind.CopperFinish, "copper_finish", finish));
        if (stackup.EdgePlating is { } plating)
            rows.Add(new(FabricationMetadataKind.EdgePlating, "edge_plating", plating ? "yes" : "no"));
        if (stackup.HasDielectricConstraints is { } constraints)
            rows.Add(new(FabricationMetadataKind.DielectricConstraints, "dielectric_constraints", constraints ? "yes" : "no"));
        // A None constraint is omitted like an absent one. Bevelled maps to "bevelled" and any
        // other value to "yes".
        if (stackup.EdgeConnectorConstraint is { } connector and not BoardEdgeConnectorConstraint.None)
            rows.Add(new(FabricationMetadataKind.EdgeConnector, "edge_connector",
                connector == BoardEdgeConnectorConstraint.Bevelled ? "bevelled" : "yes"));
        return rows.ToImmutable();
    }

    /// <summary>
    /// Arcs and curves are reduced to their defining points, not sampled. A circle becomes the
    /// segment from its centre to its end point. A polygon with fewer than two points falls through
    /// to the start-to-end segment.
    /// </summary>
    static (FabricationNoteGeometryKind Kind, IEnumerable<Vector2L> Points) ShapeGeometry(Shape shape) => shape.ShapeType switch
    {
        ShapeType.Rectangle => (FabricationNoteGeometryKind.Polygon,
            [shape.AbsoluteStart, new(shape.AbsoluteEnd.X, shape.AbsoluteStart.Y), shape.AbsoluteEnd, new(shape.AbsoluteStart.X, shape.AbsoluteEnd.Y)]),
        ShapeType.Arc => (FabricationNoteGeometryKind.Polygon, [shape.AbsoluteStart, shape.AbsoluteMid, shape.AbsoluteEnd]),
        ShapeType.Bezier => (FabricationNoteGeometryKind.Polygon,
            [shape.AbsoluteStart, shape.AbsoluteBezierControl1, shape.AbsoluteBezierControl2, shape.AbsoluteEnd]),
        ShapeType.Polygon when shape.AbsolutePolyPoints.Count >= 3 => (FabricationNoteGeometryKind.Polygon, shape.AbsolutePolyPoints),
        ShapeType.Polygon when shape.AbsolutePolyPoints.Count == 2 => (FabricationNoteGeometryKind.LineSegment, shape.AbsolutePolyPoints),
        ShapeType.Circle => (FabricationNoteGeometryKind.LineSegment, [shape.AbsoluteCenter, shape.AbsoluteEnd]),
        _ => (FabricationNoteGeometryKind.LineSegment, [shape.AbsoluteStart, shape.AbsoluteEnd]),
    };

    /// <summary>The contour without repeated points, from its least vertex, with a positive signed area.</summary>
    static List<Vector2L> Canonical(List<Vector2L> points)
    {
        var distinct = new List<Vector2L>();
        // Only consecutive repeats are removed. For example, [(0,0),(0,0),(10,0),(10,10),(0,0)]
        // becomes [(0,0),(10,0),(10,10),(0,0)] here.
        foreach (var point in points)
            if (distinct.Count == 0 || distinct[^1] != point) distinct.Add(point);
        while (distinct.Count > 1 && distinct[0] == distinct[^1]) distinct.RemoveAt(distinct.Count - 1);
        // Fewer than three points cannot bound an area. They are returned unchanged, and Capture
        // discards them.
        if (distinct.Count < 3) return distinct;
        // The shoelace sum gives twice the signed area. The products are computed in double so
        // that large long coordinates cannot overflow.
        double area = 0;
        for (int i = 0; i < distinct.Count; i++)
        {
            var (a, b) = (distinct[i], distinct[(i + 1) % distinct.Count]);
            // For (0,0),(10,0),(10,10) the terms are 0, 100 and 0, giving a sum of 100. The sum is
            // positive, so the order is kept.
            area += (double)a.X * b.Y - (double)b.X * a.Y;
        }
        // Reversing a clockwise contour makes its signed area positive before the rotation, so the
        // least vertex is found in the final winding.
        if (area < 0) distinct.Reverse();
        // The least vertex is found by X and then Y. IndexOf returns its first occurrence if a
        // non-consecutive repeat remains.
        int start = distinct.IndexOf(distinct.OrderBy(p => p.X).ThenBy(p => p.Y).First());
        // Rotates the list so it starts at that vertex. For example, [(10,0),(10,10),(0,0)] with
        // start 2 becomes [(0,0),(10,0),(10,10)].
        return [.. distinct.Skip(start), .. distinct.Take(start)];
    }
}
