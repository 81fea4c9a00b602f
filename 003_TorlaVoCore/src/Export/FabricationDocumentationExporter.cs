/*
 * Renders a fabrication-documentation observation as one SVG string that is identical for
 * identical input. Export first takes a board box from the outline vertices and dimension
 * endpoints. It then builds the header, the board region and the notes and metadata panels to its
 * right. The board region holds the outline paths and the dimension rows, whose geometry and
 * labels widen the board box through ref parameters. Each panel lays out its lines downward with a
 * moving cursor. A single Drawing is shared by every part: it counts visible labels and gathers
 * the extent of every path, which together with the board and panel boxes sets the viewBox. Path
 * indices and the path count are filled in only after the whole tree exists. Geometry or text that
 * cannot be drawn throws FabricationDocumentationRenderException, and no partial output is
 * returned.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.Core.Export;

/// <summary>A fabrication-notes drawing that cannot be drawn: a code and the owner it concerns.</summary>
public sealed class FabricationDocumentationRenderException(string code, string? sourceIdentity, string message)
    : InvalidOperationException(message)
{
    /// <summary>
    /// A machine-readable code such as "NoBoardGeometry" or "EmptyPath", or "Text" or
    /// "DimensionLabel" followed by the stroke-text failure's code.
    /// </summary>
    public string Code { get; } = code;
    /// <summary>
    /// The data-owner string of the part that failed, such as "dimension:&lt;id&gt;"; null when the
    /// failure concerns the observation as a whole.
    /// </summary>
    public string? SourceIdentity { get; } = sourceIdentity;
}

/// <summary>
/// Draws a <see cref="FabricationDocumentationObservation"/> as the canonical v1 fabrication-notes
/// SVG (schema torlavo.fabrication-documentation, coordinates in nm): a header with the frozen
/// title and notice, the board region with its outline contours and dimensions, the numbered
/// notes panel with the pathless census of excluded items, and the metadata panel. Every fact is
/// carried in attributes, text content sealed as base64 UTF-8 with its SHA-256; every visible
/// string is drawn in the stroke font's text boxes (<see cref="PcbStrokeTextGeometry"/>), every
/// path as "M x y L x y" segments. The output is UTF-8 text with LF line ends, the same bytes for
/// the same observation; it authorizes no fabrication release.
/// </summary>
public static class FabricationDocumentationExporter
{
    static readonly XNamespace s_svg = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Layout lengths in nanometres, the SVG's coordinate unit: Gap is 10 mm between the board,
    /// header and panels, and LineWidth is 0.1 mm for outlines and panel borders.
    /// </summary>
    const long TitleHeight = 2_500_000, RowHeight = 1_500_000, Padding = 2_000_000, Gap = 10_000_000, LineWidth = 100_000;
    const string Ink = "#111111", DimensionInk = "#1565c0", PanelInk = "#444444";

    public static string Export(FabricationDocumentationObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // Every helper below draws through this one instance, so the label count and drawn extent
        // cover the whole document.
        var drawing = new Drawing();
        // The board box starts from outline vertices and dimension endpoints only; dimension
        // strokes and labels enlarge it later.
        var points = observation.OutlineContours.SelectMany(contour => contour.Points)
            .Concat(observation.Dimensions.SelectMany(d => new[] { d.Start, d.End })).ToList();
        if (points.Count == 0)
            throw new FabricationDocumentationRenderException("NoBoardGeometry", null, "The observation has no outline or dimension to draw.");
        var board = Box(points);

        // Both header lines are top-justified above the board. With board.Top = 0 the title starts
        // at −15_000_000 and the notice at −10_000_000, leaving one Gap above the board.
        var header = new XElement(s_svg + "g", new XAttribute("id", "document-header"),
            drawing.Text("document-title", "document-header", "title",
                "FABRICATION DOCUMENTATION - OBSERVED SOURCE PROJECTION", new(board.Left, board.Top - Gap - 2 * TitleHeight), TitleHeight, out _),
            drawing.Text("document-notice", "document-header", "notice",
                "OBSERVATIONAL ONLY - COMPLETENESS AND FABRICATION RELEASE ARE NOT CLAIMED", new(board.Left, board.Top - Gap), RowHeight, out _));

        var outline = new XElement(s_svg + "g", new XAttribute("id", "board-outline"),
            Attr("data-contour-count", observation.OutlineContours.Length),
            new XElement(s_svg + "desc", "Strict canonicalized Edge.Cuts contours"));
        for (int i = 0; i < observation.OutlineContours.Length; i++)
        {
            var contour = observation.OutlineContours[i].Points;
            // Each vertex is joined to the next, and the modulo joins the last back to the first,
            // so n vertices give n segments. Repeated vertices give zero-length segments that Path
            // drops, and a contour with nothing left throws EmptyPath.
            outline.Add(drawing.Path($"outline:{i}", "closed-contour", Ink, LineWidth,
                contour.Select((point, k) => (point, contour[(k + 1) % contour.Length]))));
        }
        var dimensions = new XElement(s_svg + "g", new XAttribute("id", "board-dimensions"),
            Attr("data-observed-item-count", observation.Dimensions.Length));
        // Dimensions are drawn in SourceId order so the output does not depend on the
        // observation's order; each one may widen board.
        foreach (var dimension in observation.Dimensions.OrderBy(d => d.SourceId))
            dimensions.Add(DimensionRow(drawing, dimension, ref board));
        // The region bounds are read only after the dimension loop, so they include dimension
        // strokes and labels.
        var region = new XElement(s_svg + "g", new XAttribute("id", "board-region"),
            Attr("data-min-x-nm", board.Left), Attr("data-min-y-nm", board.Top),
            Attr("data-max-x-nm", board.Right), Attr("data-max-y-nm", board.Bottom), outline, dimensions);

        // The panels start one Gap right of the final board box, level with the title's top; the
        // metadata panel follows one Gap below the notes panel.
        long panelX = board.Right + Gap, panelY = board.Top - Gap - 2 * TitleHeight;
        var notes = NotesPanel(drawing, observation, panelX, panelY, out var notesBox);
        var metadata = MetadataPanel(drawing, observation, panelX, notesBox.Bottom + Gap, out var metadataBox);

        // The viewBox covers the stroke-widened box of every path plus the board and panel boxes,
        // with a margin of Gap/2 on each side.
        var all = drawing.Extent.Union(board).Union(notesBox).Union(metadataBox).Inflate(Gap / 2);
        // data-path-count is written as "0" here and replaced once the paths can be counted; the
        // attribute order is fixed, so the same observation yields the same text.
        var root = new XElement(s_svg + "svg",
            new XAttribute("viewBox", $"{N(all.Left)} {N(all.Top)} {N(all.Width)} {N(all.Height)}"),
            new XAttribute("data-coordinate-unit", "nm"),
            new XAttribute("data-schema-id", "torlavo.fabrication-documentation"),
            new XAttribute("data-schema-version", "1"),
            new XAttribute("data-producer-id", "TorlaVo.Core.Export.FabricationDocumentationExporter"),
            new XAttribute("data-producer-version", "1"),
            Attr("data-outline-contour-count", observation.OutlineContours.Length),
            Attr("data-observed-note-count", observation.IncludedNotes.Length),
            Attr("data-excluded-note-count", observation.ExcludedNotes.Length),
            Attr("data-observed-metadata-count", observation.Metadata.Length),
            Attr("data-observed-dimension-count", observation.Dimensions.Length),
            Attr("data-visible-label-count", drawing.Labels),
            new XAttribute("data-path-count", "0"),
            new XAttribute("data-authorizes-fabrication-release", "false"),
            new XElement(s_svg + "desc", "Canonical observed fabrication-document projection; completeness and release require separate qualification."),
            header, region, notes, metadata);
        // Paths are numbered in document order, which is not the order they were laid out in.
        var paths = root.Descendants(s_svg + "path").ToList();
        for (int i = 0; i < paths.Count; i++) paths[i].SetAttributeValue("data-path-index", N(i));
        // The count replaces the placeholder and includes every outline, dimension, label, text
        // and panel-border path.
        root.SetAttributeValue("data-path-count", N(paths.Count));
        // DisableFormatting writes no indentation or line breaks inside the tree, so the only LFs
        // are the one after the declaration and the final one.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root.ToString(SaveOptions.DisableFormatting) + "\n";
    }

    /// <summary>
    /// Lays out a heading, an empty-census line when no note is included, and then, per included
    /// note, a numbered descriptor line and an indented content line. Excluded notes become
    /// attribute-only rows with no path, so they neither move the cursor nor widen the panel. The
    /// out box runs from (x, y) to the farthest ink plus Padding.
    /// </summary>
    static XElement NotesPanel(Drawing drawing, FabricationDocumentationObservation observation, long x, long y, out Box2L box)
    {
        int count = observation.IncludedNotes.Length;
        var rows = new List<XElement>();
        long cursor = y + Padding, right = x + Padding;
        // Draws one line at the cursor, moves the cursor to half a row below its ink and widens
        // right. Lines therefore stack in call order, and a multi-line string takes up its full
        // ink height.
        XElement Line(string id, string owner, string role, string content, long indent)
        {
            var text = drawing.Text(id, owner, role, content, new(x + Padding + indent, cursor), RowHeight, out var ink);
            cursor = ink.Bottom + RowHeight / 2;
            right = Math.Max(right, ink.Right);
            return text;
        }
        // Only included notes are counted, e.g. "FABRICATION NOTES (3 OBSERVED)".
        var heading = Line("notes-heading", "notes-panel", "heading", $"FABRICATION NOTES ({N(count)} OBSERVED)", 0);
        var empty = count == 0 ? Line("notes-empty-census", "notes-panel", "empty-census", "0 OBSERVED ITEMS - COMPLETENESS NOT CLAIMED", 0) : null;
        for (int index = 1; index <= count; index++)
        {
            var note = observation.IncludedNotes[index - 1];
            // Row ids and owners are one-based, e.g. "note-row-1" and "note:1".
            string id = $"note-row-{N(index)}", owner = $"note:{N(index)}";
            // Included notes must carry a source id and keyword: a null SourceId makes .Value
            // throw InvalidOperationException, and XAttribute throws on a null value.
            var row = new XElement(s_svg + "g", new XAttribute("id", id), new XAttribute("data-owner", owner),
                Attr("data-row-index", index), new XAttribute("data-census-key", note.CensusKey),
                new XAttribute("data-source-id-present", "true"), new XAttribute("data-source-id", note.SourceId!.Value.ToString("D")),
                new XAttribute("data-source-id-keyword", note.SourceIdKeyword!), new XAttribute("data-source-id-keyword-present", "true"),
                Token("data-source-kind", note.SourceKind), Attr("data-layer", (int)note.Layer),
                new XAttribute("data-layer-name", note.LayerName), Token("data-visibility", note.Visibility),
                Token("data-geometry-kind", note.GeometryKind), new XAttribute("data-footprint-reference-present", "false"),
                Sealed("census-key", note.CensusKey), Sealed("source-id-keyword", note.SourceIdKeyword!),
                Sealed("layer-name", note.LayerName), Sealed("geometry", Geometry(note)), Sealed("content", note.Content),
                new XElement(s_svg + "desc", "Exact observed fabrication-note row"));
            row.Add(Line(id + "-descriptor", owner, "descriptor", $"{N(index)}. {note.LayerName} | {note.SourceKind}", 0));
            // The content line is indented one RowHeight under its descriptor.
            row.Add(Line(id + "-content", owner, "content", note.Content, RowHeight));
            rows.Add(row);
        }
        var census = new XElement(s_svg + "g", new XAttribute("id", "excluded-note-census"),
            Attr("data-item-count", observation.ExcludedNotes.Length),
            new XElement(s_svg + "desc", "Pathless exact census of observed note items excluded from the visible panel"));
        // Excluded rows record presence flags instead of values ("none" for a missing source id),
        // plus the reasons as lowercase enum names joined by commas.
        for (int index = 1; index <= observation.ExcludedNotes.Length; index++)
        {
            var excluded = observation.ExcludedNotes[index - 1];
            var note = excluded.Item;
            var row = new XElement(s_svg + "g", new XAttribute("id", $"excluded-note-row-{N(index)}"),
                new XAttribute("data-owner", $"excluded-note:{N(index)}"), Attr("data-row-index", index),
                new XAttribute("data-census-key", note.CensusKey),
                new XAttribute("data-source-id-present", note.SourceId.HasValue ? "true" : "false"),
                new XAttribute("data-source-id", note.SourceId?.ToString("D") ?? "none"),
                new XAttribute("data-source-id-keyword-present", note.SourceIdKeyword is null ? "false" : "true"),
                Token("data-source-kind", note.SourceKind), Attr("data-layer", (int)note.Layer),
                Token("data-visibility", note.Visibility), Token("data-geometry-kind", note.GeometryKind),
                new XAttribute("data-footprint-reference-present", note.FootprintReference is null ? "false" : "true"),
                Attr("data-reason-count", excluded.Reasons.Length),
                new XAttribute("data-reasons", string.Join(',', excluded.Reasons.Select(reason => reason.ToString().ToLowerInvariant()))),
                Sealed("census-key", note.CensusKey), Sealed("layer-name", note.LayerName),
                Sealed("geometry", Geometry(note)), Sealed("content", note.Content));
            // These seals are added only when the value exists, so their absence is what records a
            // missing keyword or reference.
            if (note.SourceIdKeyword is { } keyword) row.Add(Sealed("source-id-keyword", keyword));
            if (note.FootprintReference is { } reference) row.Add(Sealed("footprint-reference", reference));
            census.Add(row);
        }
        // The cursor already sits half a row below the last drawn line; Padding is then added
        // below and to the right.
        box = Box2L.FromCorners(new(x, y), new(right + Padding, cursor + Padding));
        // In document order the border path comes before the rows, though it was built after them.
        return new XElement(s_svg + "g", new XAttribute("id", "notes-panel"),
            Attr("data-observed-item-count", count), Attr("data-excluded-item-count", observation.ExcludedNotes.Length),
            PanelAttributes(box),
            new XElement(s_svg + "desc", "Numbered exact observed F.Fab and B.Fab board-note content; completeness is not claimed."),
            drawing.Path("notes-panel", "panel-border", PanelInk, LineWidth, Border(box)),
            heading, empty, rows, census);
    }

    /// <summary>
    /// Uses the notes panel's cursor layout, with one unindented line per metadata item reading
    /// "key: value".
    /// </summary>
    static XElement MetadataPanel(Drawing drawing, FabricationDocumentationObservation observation, long x, long y, out Box2L box)
    {
        int count = observation.Metadata.Length;
        long cursor = y + Padding, right = x + Padding;
        XElement Line(string id, string owner, string role, string content)
        {
            var text = drawing.Text(id, owner, role, content, new(x + Padding, cursor), RowHeight, out var ink);
            cursor = ink.Bottom + RowHeight / 2;
            right = Math.Max(right, ink.Right);
            return text;
        }
        var heading = Line("metadata-heading", "metadata-panel", "heading", $"FABRICATION METADATA ({N(count)} OBSERVED)");
        var empty = count == 0 ? Line("metadata-empty-census", "metadata-panel", "empty-census", "0 OBSERVED ITEMS - COMPLETENESS NOT CLAIMED") : null;
        var rows = new List<XElement>();
        for (int index = 1; index <= count; index++)
        {
            var item = observation.Metadata[index - 1];
            // The owner is keyed by the source key, not by the row index.
            string owner = "metadata:" + item.SourceKey;
            rows.Add(new XElement(s_svg + "g", new XAttribute("id", $"metadata-row-{N(index)}"),
                new XAttribute("data-owner", owner), Attr("data-row-index", index), Token("data-kind", item.Kind),
                new XAttribute("data-source-key", item.SourceKey), Sealed("source-key", item.SourceKey), Sealed("value", item.Value),
                new XElement(s_svg + "desc", "Exact present observed fabrication metadata row"),
                Line($"metadata-row-{N(index)}-content", owner, "content", $"{item.SourceKey}: {item.Value}")));
        }
        box = Box2L.FromCorners(new(x, y), new(right + Padding, cursor + Padding));
        return new XElement(s_svg + "g", new XAttribute("id", "metadata-panel"),
            Attr("data-observed-item-count", count), PanelAttributes(box),
            new XElement(s_svg + "desc", "Exact present observed fabrication metadata; absent values are not fabricated."),
            drawing.Path("metadata-panel", "panel-border", PanelInk, LineWidth, Border(box)),
            heading, empty, rows);
    }

    /// <summary>
    /// One dimension: its facts as attributes, its geometry (extension lines, crossbar and arrows,
    /// a radial's leader, a leader's line, a centre mark's cross) and, but for a centre mark, its
    /// label drawn at the text's place and angle.
    /// </summary>
    static XElement DimensionRow(Drawing drawing, FabricationDimensionObservation dimension, ref Box2L board)
    {
        // The GUID in "D" form (hyphenated, no braces) names the row, its owner and its label.
        string id = dimension.SourceId.ToString("D"), owner = "dimension:" + id;
        var style = dimension.Style;
        var row = new XElement(s_svg + "g", new XAttribute("id", "dimension-" + id), new XAttribute("data-owner", owner),
            new XAttribute("data-source-id", id), Token("data-kind", dimension.Kind), Attr("data-layer", (int)dimension.Layer),
            Attr("data-start-x-nm", dimension.Start.X), Attr("data-start-y-nm", dimension.Start.Y),
            Attr("data-end-x-nm", dimension.End.X), Attr("data-end-y-nm", dimension.End.Y),
            Attr("data-stroke-width-nm", style.StrokeWidthNm), Attr("data-arrow-length-nm", style.ArrowLengthNm),
            Attr("data-extension-offset-nm", style.ExtensionOffsetNm),
            new XAttribute("data-arrow-direction", style.ArrowDirection?.ToString().ToLowerInvariant() ?? "none"),
            Token("data-text-position-mode", style.TextPositionMode), Bool("data-keep-text-aligned", style.KeepTextAligned),
            Bool("data-has-explicit-keep-text-aligned", style.HasExplicitKeepTextAligned),
            Bool("data-locked", dimension.IsLocked), Bool("data-has-explicit-locked", dimension.HasExplicitLocked));
        // Adds the type-specific attributes; a centre mark adds none, and a leader's label border
        // padding is written as a fixed 500_000 nm.
        switch (dimension.TypeFacts)
        {
            case FabricationAlignedDimensionFacts aligned:
                row.Add(Attr("data-height-nm", aligned.HeightNm), Attr("data-extension-height-nm", aligned.ExtensionHeightNm),
                    Bool("data-has-explicit-height", aligned.HasExplicitHeight));
                break;
            case FabricationOrthogonalDimensionFacts orthogonal:
                row.Add(Attr("data-height-nm", orthogonal.HeightNm), Attr("data-extension-height-nm", orthogonal.ExtensionHeightNm),
                    Attr("data-orientation", orthogonal.Orientation), Bool("data-has-explicit-height", orthogonal.HasExplicitHeight));
                break;
            case FabricationRadialDimensionFacts radial:
                row.Add(Attr("data-leader-length-nm", radial.LeaderLengthNm));
                break;
            case FabricationLeaderDimensionFacts leader:
                row.Add(Token("data-text-border", leader.TextBorder), Attr("data-label-border-padding-nm", 500_000));
                break;
        }
        // Zero-length segments are dropped before counting, so the geometry path count is 1 only
        // when a path is actually emitted.
        var geometry = DimensionGeometry(dimension).Where(segment => segment.Item1 != segment.Item2).ToList();
        row.Add(Attr("data-geometry-path-count", geometry.Count == 0 ? 0 : 1),
            new XElement(s_svg + "desc", "Observed board-level dimension geometry and display"));
        if (geometry.Count > 0)
        {
            // A negative stroke width is clamped to 0.
            row.Add(drawing.Path(owner, "dimension-geometry", DimensionInk, Math.Max(0, style.StrokeWidthNm), geometry));
            // The board grows to the strokes' endpoints, without the half-width widening that
            // Drawing applies to its own extent.
            board = board.Union(Box(geometry.SelectMany(segment => new[] { segment.Item1, segment.Item2 }).ToList()));
        }
        // Every kind except a centre mark needs both a text and a format; TryRead fills both for
        // these kinds, and a missing one throws here.
        if (dimension.Kind != FabricationDimensionKind.Center)
        {
            var text = dimension.Text ?? throw new FabricationDocumentationRenderException("DimensionTextMissing", owner, "A dimension label has no text.");
            var format = dimension.Format ?? throw new FabricationDocumentationRenderException("DimensionFormatMissing", owner, "A dimension label has no format.");
            row.Add(DimensionLabel(drawing, id, owner, text, format, ref board));
        }
        return row;
    }

    /// <summary>
    /// Draws the shown text centred on its stored position and angle, records every text and format
    /// fact as attributes, and widens board by the label's ink.
    /// </summary>
    static XElement DimensionLabel(Drawing drawing, string id, string owner, FabricationDimensionTextObservation text,
        FabricationDimensionFormatObservation format, ref Box2L board)
    {
        // A missing width falls back to the height, the same value written as
        // data-effective-width-nm.
        var label = new PcbText
        {
            Value = text.ShownText, AbsolutePosition = text.Position, Orientation = text.Orientation,
            TextHeight = text.HeightNm, TextWidth = text.WidthNm ?? text.HeightNm, StrokeWidth = text.StrokeWidthNm,
            JustifyH = TextJustifyH.Center, JustifyV = TextJustifyV.Center,
        };
        // A stroke-text failure surfaces as "DimensionLabel" plus the failure's code.
        if (!PcbStrokeTextGeometry.TryBuild(label, out var ink, out var failure))
            throw new FabricationDocumentationRenderException("DimensionLabel" + failure?.Code, owner, "A dimension label cannot be drawn: " + failure?.Detail);
        board = board.Union(ink.InkBounds);
        // The logical box spans the stroke centre-lines, and InkBounds is written as the collision
        // box.
        var logical = Box(ink.Segments.SelectMany(s => new[] { s.Start, s.End }).ToList());
        // The orientation uses the round-trip "R" format so the exact double survives; absent
        // optional values are written as "none".
        var element = new XElement(s_svg + "g", new XAttribute("id", "dimension-" + id + "-label"), new XAttribute("data-owner", owner),
            new XAttribute("data-source-id", text.SourceId.ToString("D")), new XAttribute("data-source-id-keyword", text.SourceIdKeyword),
            Attr("data-layer", (int)text.Layer), Attr("data-position-x-nm", text.Position.X), Attr("data-position-y-nm", text.Position.Y),
            new XAttribute("data-orientation-degrees", text.Orientation.Degrees.ToString("R", CultureInfo.InvariantCulture)),
            Bool("data-has-explicit-orientation", text.HasExplicitOrientation),
            Bool("data-source-angle-text-present", text.SourceAngleText is not null), Attr("data-height-nm", text.HeightNm),
            Bool("data-width-present", text.WidthNm.HasValue), new XAttribute("data-width-nm", text.WidthNm is { } w ? N(w) : "none"),
            Attr("data-effective-width-nm", text.WidthNm ?? text.HeightNm), Attr("data-stroke-width-nm", text.StrokeWidthNm),
            Token("data-units", format.Units),
            new XAttribute("data-effective-units", format.EffectiveUnits?.ToString().ToLowerInvariant() ?? "none"),
            Token("data-units-format", format.UnitsFormat), Attr("data-precision", format.Precision),
            Bool("data-suppress-zeroes", format.SuppressZeroes), Bool("data-has-explicit-suppress-zeroes", format.HasExplicitSuppressZeroes),
            Bool("data-override-enabled", format.OverrideTextEnabled),
            new XAttribute("data-measured-value-nm", format.MeasuredValueNm is { } m ? N(m) : "none"),
            Token("data-display-role", format.DisplayRole), Bool("data-is-measurement-proof", format.IsMeasurementProof),
            Token("data-shown-text-agreement", format.ShownTextAgreement),
            Bool("data-expected-dot-present", format.ExpectedShownTextDot is not null),
            Bool("data-expected-comma-present", format.ExpectedShownTextComma is not null),
            Sealed("shown-text", text.ShownText), Sealed("prefix", format.Prefix), Sealed("suffix", format.Suffix),
            Sealed("override", format.OverrideText),
            TextBounds(logical, ink.InkBounds), Attr("data-display-line-count", text.ShownText.Count(c => c == '\n') + 1),
            new XElement(s_svg + "desc", "Exact observed dimension label rendered as bundled Newstroke paths"),
            drawing.Path(owner, "dimension-label", DimensionInk, ink.StrokeWidthIu, ink.Segments.Select(s => (s.Start, s.End))));
        if (text.SourceAngleText is { } angle) element.Add(Sealed("source-angle-text", angle));
        if (format.ExpectedShownTextDot is { } dot) element.Add(Sealed("expected-dot", dot));
        if (format.ExpectedShownTextComma is { } comma) element.Add(Sealed("expected-comma", comma));
        // Counted with every string drawn through Drawing.Text in data-visible-label-count.
        drawing.Labels++;
        return element;
    }

    /// <summary>
    /// Yields the dimension's strokes as endpoint pairs in board nanometres with Y down; the caller
    /// filters out zero-length pairs.
    /// </summary>
    static IEnumerable<(Vector2L, Vector2L)> DimensionGeometry(FabricationDimensionObservation dimension)
    {
        var (start, end) = (dimension.Start, dimension.End);
        var style = dimension.Style;
        switch (dimension.TypeFacts)
        {
            case FabricationAlignedDimensionFacts aligned:
            {
                double dx = end.X - start.X, dy = end.Y - start.Y, length = Math.Sqrt(dx * dx + dy * dy);
                if (length == 0) yield break;
                // (dy, −dx)/length is the span turned a quarter turn: for start (0,0) and end
                // (10,0) it is (0,−1), so a positive height puts the crossbar at smaller Y. A
                // zero-length span draws nothing.
                var (nx, ny) = (dy / length, -dx / length);
                foreach (var segment in Measured(start, end, nx, ny, aligned.HeightNm, aligned.ExtensionHeightNm, style)) yield return segment;
                break;
            }
            case FabricationOrthogonalDimensionFacts orthogonal:
            {
                bool horizontal = (FabricationDimensionOrientation)orthogonal.Orientation == FabricationDimensionOrientation.Horizontal;
                // The crossbar measures one axis, with end projected onto start's row or column.
                // Example: start (0,0), end (10,5), horizontal, height 3 gives crossEnd (10,0), a
                // bar from (0,3) to (10,3) and an extra segment (10,5)–(10,3).
                var crossEnd = horizontal ? new Vector2L(end.X, start.Y) : new Vector2L(start.X, end.Y);
                var (nx, ny) = horizontal ? (0.0, 1.0) : (1.0, 0.0);
                foreach (var segment in Measured(start, crossEnd, nx, ny, orthogonal.HeightNm, orthogonal.ExtensionHeightNm, style))
                    yield return segment;
                // The far point's own extension line reaches the crossbar from where it stands.
                var bar = At(crossEnd, nx * orthogonal.HeightNm, ny * orthogonal.HeightNm);
                if (end != crossEnd) yield return (end, bar);
                break;
            }
            case FabricationRadialDimensionFacts radial:
            {
                double dx = end.X - start.X, dy = end.Y - start.Y, length = Math.Sqrt(dx * dx + dy * dy);
                if (length == 0) yield break;
                // The leader continues past end along start→end by LeaderLengthNm, and the arrow
                // at end has its barbs pointing back toward start.
                var tip = At(end, dx / length * radial.LeaderLengthNm, dy / length * radial.LeaderLengthNm);
                yield return (end, tip);
                foreach (var arrow in Arrow(end, -dx / length, -dy / length, style.ArrowLengthNm)) yield return arrow;
                break;
            }
            case FabricationLeaderDimensionFacts:
            {
                // The line runs from start to end, and the barbs at start lie along end→start,
                // beyond start. Coincident points still yield the line, which the caller drops,
                // but no arrow.
                double dx = start.X - end.X, dy = start.Y - end.Y, length = Math.Sqrt(dx * dx + dy * dy);
                yield return (start, end);
                if (length > 0) foreach (var arrow in Arrow(start, dx / length, dy / length, style.ArrowLengthNm)) yield return arrow;
                break;
            }
            default:
            {
                // A cross of two arms through start, each twice the length of end − start: start
                // (0,0) and end (5,0) give (−5,0)–(5,0) and (0,−5)–(0,5).
                var arm = end - start;
                yield return (start - arm, start + arm);
                var across = new Vector2L(-arm.Y, arm.X);
                yield return (start - across, start + across);
                break;
            }
        }
    }

    /// <summary>Extension lines from the offset to past the crossbar, the crossbar and its two arrows.</summary>
    static IEnumerable<(Vector2L, Vector2L)> Measured(Vector2L start, Vector2L end, double nx, double ny, long height, long extension,
        FabricationDimensionStyleObservation style)
    {
        // The offset gap and the overshoot follow the side the crossbar is on. Example: height 5
        // mm, offset 0.5 mm and extension 1 mm give extension lines from 0.5 mm to 6 mm along the
        // normal.
        double sign = height < 0 ? -1 : 1;
        var (barStart, barEnd) = (At(start, nx * height, ny * height), At(end, nx * height, ny * height));
        foreach (var point in new[] { start, end })
            yield return (At(point, nx * sign * style.ExtensionOffsetNm, ny * sign * style.ExtensionOffsetNm),
                At(point, nx * (height + sign * extension), ny * (height + sign * extension)));
        yield return (barStart, barEnd);
        // A zero-length crossbar has no direction, so it gets no arrows.
        double dx = barEnd.X - barStart.X, dy = barEnd.Y - barStart.Y, length = Math.Sqrt(dx * dx + dy * dy);
        if (length == 0) yield break;
        // Outward arrows point away from the measured span; inward (the default) point at its ends.
        double direction = style.ArrowDirection == DimensionArrowDirection.Outward ? -1 : 1;
        foreach (var arrow in Arrow(barStart, direction * dx / length, direction * dy / length, style.ArrowLengthNm)) yield return arrow;
        foreach (var arrow in Arrow(barEnd, -direction * dx / length, -direction * dy / length, style.ArrowLengthNm)) yield return arrow;
    }

    /// <summary>The two barbs of an arrow whose tip is at <paramref name="tip"/> and which points against (ux, uy), 27.5° each side.</summary>
    static IEnumerable<(Vector2L, Vector2L)> Arrow(Vector2L tip, double ux, double uy, long length)
    {
        // Each barb starts at the tip and runs along the unit vector turned by ±27.5°, scaled to
        // the arrow length.
        const double Half = 27.5 * Math.PI / 180;
        foreach (var angle in new[] { Half, -Half })
        {
            double rx = ux * Math.Cos(angle) - uy * Math.Sin(angle), ry = ux * Math.Sin(angle) + uy * Math.Cos(angle);
            yield return (tip, At(tip, rx * length, ry * length));
        }
    }

    /// <summary>
    /// Offsets round to the nearest nanometre, with halves going to the even value as Math.Round
    /// does by default.
    /// </summary>
    static Vector2L At(Vector2L point, double dx, double dy) =>
        new(point.X + (long)Math.Round(dx), point.Y + (long)Math.Round(dy));

    /// <summary>
    /// Serializes the note's points as "x,y;x,y" with invariant digits before sealing; an empty
    /// list gives an empty string.
    /// </summary>
    static string Geometry(FabricationNoteObservation note) =>
        string.Join(';', note.Geometry.Select(point => N(point.X) + "," + N(point.Y)));

    /// <summary>
    /// Four edges from the top-left corner: across the top, down the right, back along the bottom
    /// and up the left, in the Y-down frame.
    /// </summary>
    static IEnumerable<(Vector2L, Vector2L)> Border(Box2L box) =>
    [
        (box.Position, new(box.Right, box.Top)), (new(box.Right, box.Top), new(box.Right, box.Bottom)),
        (new(box.Right, box.Bottom), new(box.Left, box.Bottom)), (new(box.Left, box.Bottom), box.Position),
    ];

    /// <summary>
    /// The panel's box and the padding its layout used.
    /// </summary>
    static object[] PanelAttributes(Box2L box) =>
    [
        Attr("data-panel-x-nm", box.Left), Attr("data-panel-y-nm", box.Top), Attr("data-panel-width-nm", box.Width),
        Attr("data-panel-height-nm", box.Height), Attr("data-padding-nm", Padding),
    ];

    /// <summary>
    /// logical is the stroke centre-line extent; collision is the ink extent the stroke-text
    /// builder reports.
    /// </summary>
    static object[] TextBounds(Box2L logical, Box2L collision) =>
    [
        Attr("data-logical-min-x-nm", logical.Left), Attr("data-logical-min-y-nm", logical.Top),
        Attr("data-logical-max-x-nm", logical.Right), Attr("data-logical-max-y-nm", logical.Bottom),
        Attr("data-collision-min-x-nm", collision.Left), Attr("data-collision-min-y-nm", collision.Top),
        Attr("data-collision-max-x-nm", collision.Right), Attr("data-collision-max-y-nm", collision.Bottom),
    ];

    /// <summary>A text's sealed form: its UTF-8 bytes in base64 and their lowercase hex SHA-256.</summary>
    static object[] Sealed(string stem, string content)
    {
        // Example: "A" is sealed as base64 "QQ==" together with the hash of that single byte.
        var bytes = Encoding.UTF8.GetBytes(content);
        return
        [
            new XAttribute("data-" + stem + "-utf8-base64", Convert.ToBase64String(bytes)),
            new XAttribute("data-" + stem + "-sha256", Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()),
        ];
    }

    /// <summary>
    /// Needs at least one point, since Min on an empty collection throws; Export checks its own
    /// list before calling.
    /// </summary>
    static Box2L Box(IReadOnlyCollection<Vector2L> points) => Box2L.FromCorners(
        new(points.Min(p => p.X), points.Min(p => p.Y)), new(points.Max(p => p.X), points.Max(p => p.Y)));

    static XAttribute Attr(string name, long value) => new(name, N(value));
    static XAttribute Bool(string name, bool value) => new(name, value ? "true" : "false");
    /// <summary>
    /// An enum is written as its member name in lowercase, e.g. DimensionTextPosition.Inline
    /// becomes "inline".
    /// </summary>
    static XAttribute Token<T>(string name, T value) where T : struct, Enum => new(name, value.ToString().ToLowerInvariant());
    /// <summary>
    /// Invariant culture keeps digits and the minus sign free of locale formatting.
    /// </summary>
    static string N(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The label count and the box of everything drawn.</summary>
    sealed class Drawing
    {
        /// <summary>
        /// Incremented by Text and by DimensionLabel.
        /// </summary>
        public int Labels { get; set; }
        /// <summary>
        /// Has no meaning until the first Include; the header strings are drawn before Export reads
        /// it.
        /// </summary>
        public Box2L Extent { get; private set; }
        /// <summary>
        /// False until the first box, so the default Box2L never enters the union.
        /// </summary>
        bool _any;

        public XElement Path(string owner, string role, string stroke, long width, IEnumerable<(Vector2L Start, Vector2L End)> segments)
        {
            // Zero-length segments are dropped; if none remain, the path is refused with
            // EmptyPath.
            var list = segments.Where(s => s.Start != s.End).ToList();
            if (list.Count == 0)
                throw new FabricationDocumentationRenderException("EmptyPath", owner, "A visible path has no segment to draw.");
            // Each segment's box is widened by half the stroke so that round caps stay inside the
            // extent.
            foreach (var (a, b) in list) Include(Box2L.FromCorners(a, b).Inflate(width / 2));
            // data-path-index is a placeholder that Export renumbers in document order.
            return new XElement(s_svg + "path",
                new XAttribute("d", string.Join(' ', list.Select(s => $"M {N(s.Start.X)} {N(s.Start.Y)} L {N(s.End.X)} {N(s.End.Y)}"))),
                new XAttribute("fill", "none"), new XAttribute("stroke", stroke), Attr("stroke-width", width),
                new XAttribute("stroke-linecap", "round"), new XAttribute("stroke-linejoin", "round"),
                new XAttribute("data-owner", owner), new XAttribute("data-role", role),
                new XAttribute("data-path-index", "0"), Attr("data-segment-count", list.Count));
        }

        /// <summary>A visible string, left and top justified at <paramref name="at"/>, its pen a tenth of its height.</summary>
        public XElement Text(string id, string owner, string role, string content, Vector2L at, long height, out Box2L ink)
        {
            // Glyphs are as wide as they are tall, so a 1_500_000 nm row is drawn with a 150_000
            // nm pen.
            var text = new PcbText
            {
                Value = content, AbsolutePosition = at, TextHeight = height, TextWidth = height, StrokeWidth = height / 10,
                JustifyH = TextJustifyH.Left, JustifyV = TextJustifyV.Top,
            };
            // A failure surfaces as "Text" plus the failure's code, with the string's id in the
            // message.
            if (!PcbStrokeTextGeometry.TryBuild(text, out var primitive, out var failure))
                throw new FabricationDocumentationRenderException("Text" + failure?.Code, owner, $"The string '{id}' cannot be drawn: {failure?.Detail}");
            ink = primitive.InkBounds;
            var logical = Box(primitive.Segments.SelectMany(s => new[] { s.Start, s.End }).ToList());
            // Each visible string counts as one label, however many lines it has.
            Labels++;
            return new XElement(s_svg + "g", new XAttribute("id", id), Sealed("content", content), TextBounds(logical, ink),
                Attr("data-display-line-count", content.Count(c => c == '\n') + 1),
                new XElement(s_svg + "desc", "Bundled Newstroke visible string"),
                Path(owner, role, Ink, primitive.StrokeWidthIu, primitive.Segments.Select(s => (s.Start, s.End))));
        }

        void Include(Box2L box)
        {
            // The first box replaces the default Extent; each later box is unioned into it.
            Extent = _any ? Extent.Union(box) : box;
            _any = true;
        }
    }
}
