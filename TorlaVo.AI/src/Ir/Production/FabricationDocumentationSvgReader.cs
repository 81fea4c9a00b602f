/*
 * Checks an SVG byte stream against one fixed fabrication-documentation layout and, only when
 * every check passes, rebuilds a typed observation of its outline contours, dimensions, notes,
 * metadata and drawn paths. Read decodes the bytes under a strict UTF-8/LF envelope and loads the
 * XML with DTD processing prohibited and no resolver. It then screens every element and attribute
 * and walks the root's five groups in document order. Each Parse helper throws a
 * ReaderRefusalException carrying an issue code, and Read turns that, or any exception of a fixed
 * set of parser exception types, into an invalid result. One ParseContext per call collects every
 * path and counts visible labels, and paths must be visited in the order of their declared global
 * indexes, so the order of the Parse calls is part of the format.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Export;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Production;

/// <summary>
/// Strict reader for the canonical v1 fabrication-documentation SVG projection.
/// It recovers the observed outline, dimensions, notes and metadata and refuses
/// any document that departs from the frozen schema.
/// </summary>
internal static class FabricationDocumentationSvgReader
{
    /// <summary>
    /// Carries a specific issue code from the helpers to Read. Because it derives from
    /// FormatException, the catch clause for it in Read has to stay ahead of the broader filtered
    /// clause; otherwise every refusal would be reported as UnsafeOrMalformedXml and lose its
    /// specific code.
    /// </summary>
    private sealed class ReaderRefusalException(
        FabricationDocumentationSvgReadIssueCode code,
        string message,
        Exception? innerException) : FormatException(message, innerException)
    {
        internal FabricationDocumentationSvgReadIssueCode Code { get; } = code;
    }

    /// <summary>Reads the exact SVG bytes; any departure from the canonical form yields an invalid result.</summary>
    internal static FabricationDocumentationSvgReadResult Read(ReadOnlyMemory<byte> exactBytes)
    {
        // Copies the input once, so the envelope decode and the content hash both work on the same
        // byte array.
        var bytes = exactBytes.ToArray();
        try
        {
            // The envelope checks run on the raw text before any XML parsing. A byte-order mark, a
            // CR or a second trailing newline is therefore reported as InvalidEnvelope rather than
            // as an XML error.
            var document = ParseSafeXml(DecodeEnvelope(bytes));
            // A fresh context for each call holds the running path index, the label count and the
            // collected paths for this document only, so separate reads never share counters.
            var context = new ParseContext();
            // The content hash is taken from the exact input bytes rather than from the parsed
            // tree. On success the issue code and the diagnostic are null.
            return new FabricationDocumentationSvgReadResult(
                ParseDocument(document, ArtifactHash.Compute(bytes), context), null, null);
        }
        catch (ReaderRefusalException exception)
        {
            // Refusals raised by the helpers keep their own code and message.
            return Invalid(exception.Code, exception.Message);
        }
        catch (Exception exception) when (
            exception is DecoderFallbackException or
            XmlException or
            FormatException or
            InvalidOperationException or
            ArgumentException or
            OverflowException)
        {
            // Only the exception type name goes into the diagnostic, not the exception's message.
            return Invalid(
                FabricationDocumentationSvgReadIssueCode.UnsafeOrMalformedXml,
                "The fabrication-document SVG is invalid or unsafe (" + exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Envelope rules: the input is non-empty, has no byte-order mark, is strict UTF-8, uses LF
    /// only, ends in exactly one LF and starts with the exact declaration line. For example, text
    /// ending "&lt;/svg&gt;\n" passes, while "&lt;/svg&gt;", "&lt;/svg&gt;\n\n" or any "\r\n" is
    /// refused.
    /// </summary>
    private static string DecodeEnvelope(byte[] bytes)
    {
        // A UTF-8 preamble is refused outright rather than skipped, so the same document with and
        // without a BOM does not produce two accepted byte forms.
        if (bytes.Length == 0 || bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble))
            throw Refuse(
                FabricationDocumentationSvgReadIssueCode.InvalidEnvelope,
                "The fabrication-document SVG is empty or begins with a UTF-8 byte-order mark.");

        // s_strictUtf8 throws DecoderFallbackException on invalid sequences. Read reports that as
        // UnsafeOrMalformedXml, not InvalidEnvelope, because the exception escapes this method
        // unwrapped.
        var text = s_strictUtf8.GetString(bytes);
        if (text.Contains('\r', StringComparison.Ordinal) ||
            !text.EndsWith('\n') ||
            text.EndsWith("\n\n", StringComparison.Ordinal) ||
            !text.StartsWith(
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n",
                StringComparison.Ordinal))
            throw Refuse(
                FabricationDocumentationSvgReadIssueCode.InvalidEnvelope,
                "The fabrication-document SVG does not have the canonical UTF-8/LF XML envelope.");
        return text;
    }

    /// <summary>
    /// Loads the text with DTD processing prohibited and no resolver, then checks the tree again:
    /// exact declaration fields, no doctype, a single root, and only whitespace text beside the
    /// root at document level. Every element is then screened for namespace, element vocabulary,
    /// attribute names and stray text, so that ParseDocument can rely on these properties without
    /// checking them again.
    /// </summary>
    private static XDocument ParseSafeXml(string text)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        XDocument document;
        // PreserveWhitespace keeps whitespace text nodes in the tree. The text checks below
        // therefore see every text node and can tell whitespace-only text apart from real content.
        using (var stringReader = new StringReader(text))
        using (var reader = XmlReader.Create(stringReader, settings))
            document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);

        // The standalone declaration must be absent. At document level, Nodes() may hold only the
        // root element and whitespace text, so a comment or processing instruction outside the
        // root is refused here as UnsafeOrMalformedXml.
        if (document.DocumentType is not null ||
            document.Declaration is null ||
            !string.Equals(document.Declaration.Version, "1.0", StringComparison.Ordinal) ||
            !string.Equals(document.Declaration.Encoding, "UTF-8", StringComparison.Ordinal) ||
            document.Declaration.Standalone is not null ||
            document.Elements().Count() != 1 ||
            document.Nodes().Any(static node => node is not XElement && node is not XText ||
                (node is XText textNode && !string.IsNullOrWhiteSpace(textNode.Value))))
            throw Refuse(
                FabricationDocumentationSvgReadIssueCode.UnsafeOrMalformedXml,
                "The fabrication-document SVG has a noncanonical or unsafe document envelope.");

        // After the single-element check above, Root is non-null. ParseDocument relies on this
        // when it accesses Root with a null-forgiving operator.
        var root = document.Root ?? throw Refuse(
            FabricationDocumentationSvgReadIssueCode.UnsafeOrMalformedXml,
            "The fabrication-document SVG has no root element.");
        // Inside the root, comments and processing instructions are refused as UnsupportedSchema,
        // which is a different code from the one used for the document-level case above.
        if (root.DescendantNodes().Any(static node => node is XComment or XProcessingInstruction))
            throw Refuse(
                FabricationDocumentationSvgReadIssueCode.UnsupportedSchema,
                "The fabrication-document SVG contains a comment or processing instruction.");
        foreach (var element in root.DescendantsAndSelf())
        {
            // Only the root may declare a namespace, and only as the unprefixed xmlns bound to the
            // SVG namespace. A prefixed declaration, a different URI, or any declaration on a
            // descendant is refused.
            if (element.Attributes().Any(attribute => attribute.IsNamespaceDeclaration &&
                    (element != root ||
                     !string.Equals(attribute.Name.LocalName, "xmlns", StringComparison.Ordinal) ||
                     !string.Equals(attribute.Value, s_svg.NamespaceName, StringComparison.Ordinal))))
                throw Refuse(
                    FabricationDocumentationSvgReadIssueCode.UnsupportedSchema,
                    "The fabrication-document SVG contains an extra namespace declaration.");
            // Every element, the root included, must be in the SVG namespace and use one of four
            // local names. This closed vocabulary is what lets the later positional parsing assume
            // it only meets svg, g, desc or path elements.
            if (element.Name.Namespace != s_svg ||
                element.Name.LocalName is not ("svg" or "g" or "desc" or "path"))
                throw Refuse(
                    FabricationDocumentationSvgReadIssueCode.UnsupportedSchema,
                    "The fabrication-document SVG contains an unsupported element or namespace.");
            // Refuses any namespaced attribute, any name beginning with "on" in any letter case,
            // and href or style. Because namespaced names are gone after this, RequireAttributes
            // can later compare local names alone.
            if (element.Attributes()
                .Where(attribute => !attribute.IsNamespaceDeclaration)
                .Select(attribute => attribute.Name)
                .Any(name => name.Namespace != XNamespace.None ||
                    name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                    name.LocalName is "href" or "style"))
                throw Refuse(
                    FabricationDocumentationSvgReadIssueCode.UnsupportedSchema,
                    "The fabrication-document SVG contains a namespaced, active, or CSS attribute.");
            // Only desc elements may carry non-whitespace text. Whitespace between child elements
            // is accepted on every element.
            if (element.Name.LocalName != "desc" &&
                element.Nodes().OfType<XText>().Any(node => !string.IsNullOrWhiteSpace(node.Value)))
                throw Refuse(
                    FabricationDocumentationSvgReadIssueCode.InvalidStructure,
                    "A fabrication-document structural element contains unexpected text content.");
        }

        return document;
    }

    /// <summary>
    /// Checks the root's exact attribute set and fixed identity values, then reads its declared
    /// counts. The five root children are matched by position and ID, and each group is parsed in
    /// document order, which is also the order the global path index must follow. At the end, the
    /// path and label totals gathered in the context are compared with the root's declarations.
    /// </summary>
    private static FabricationDocumentationSvgObservation ParseDocument(
        XDocument document,
        ArtifactHash contentHash,
        ParseContext context)
    {
        var root = document.Root!;
        RequireName(root, "svg");
        RequireAttributes(root,
        [
            "viewBox", "data-coordinate-unit", "data-schema-id", "data-schema-version",
            "data-producer-id", "data-producer-version", "data-outline-contour-count",
            "data-observed-note-count", "data-excluded-note-count", "data-observed-metadata-count",
            "data-observed-dimension-count", "data-visible-label-count", "data-path-count",
            "data-authorizes-fabrication-release",
        ]);
        // Each identity attribute must equal one fixed string exactly. A release-authority value
        // of "true", for example, is refused as UnsupportedSchema before any geometry is read.
        if (!string.Equals(Attribute(root, "data-coordinate-unit"), "nm", StringComparison.Ordinal) ||
            !string.Equals(Attribute(root, "data-schema-id"), "torlavo.fabrication-documentation", StringComparison.Ordinal) ||
            !string.Equals(Attribute(root, "data-schema-version"), "1", StringComparison.Ordinal) ||
            !string.Equals(Attribute(root, "data-producer-id"),
                "TorlaVo.Core.Export.FabricationDocumentationExporter", StringComparison.Ordinal) ||
            !string.Equals(Attribute(root, "data-producer-version"), "1", StringComparison.Ordinal) ||
            !string.Equals(Attribute(root, "data-authorizes-fabrication-release"), "false", StringComparison.Ordinal))
            throw Refuse(
                FabricationDocumentationSvgReadIssueCode.UnsupportedSchema,
                "The fabrication-document schema, producer, coordinate unit, or authority identity is unsupported.");

        // The viewBox is parsed only to check its form; its numbers are not kept. The board bounds
        // further down are treated the same way.
        ParseViewBox(Attribute(root, "viewBox"));
        // These declared counts feed the per-group checks below: each panel or region must repeat
        // the same number and hold exactly that many rows.
        var declaredOutlineCount = ParseNonNegativeInt(Attribute(root, "data-outline-contour-count"));
        var declaredIncludedNotes = ParseNonNegativeInt(Attribute(root, "data-observed-note-count"));
        var declaredExcludedNotes = ParseNonNegativeInt(Attribute(root, "data-excluded-note-count"));
        var declaredMetadataCount = ParseNonNegativeInt(Attribute(root, "data-observed-metadata-count"));
        var declaredDimensionCount = ParseNonNegativeInt(Attribute(root, "data-observed-dimension-count"));
        var declaredLabelCount = ParseNonNegativeInt(Attribute(root, "data-visible-label-count"));
        var declaredPathCount = ParseNonNegativeInt(Attribute(root, "data-path-count"));

        // The root must have exactly five children in fixed order: description, header, board
        // region, notes panel and metadata panel.
        var rootChildren = root.Elements().ToArray();
        if (rootChildren.Length != 5)
            throw Refuse(FabricationDocumentationSvgReadIssueCode.InvalidStructure,
                "The fabrication-document root does not have the fixed v1 child census.");
        RequireDescriptionElement(rootChildren[0],
            "Canonical observed fabrication-document projection; completeness and release require separate qualification.");
        // RequireGroup checks the element name, the exact attribute set and the literal ID
        // together, so a group that is out of position fails on its ID.
        var headerGroup = RequireGroup(rootChildren[1], "document-header", ["id"]);
        var boardGroup = RequireGroup(rootChildren[2], "board-region", ["id", "data-min-x-nm", "data-min-y-nm", "data-max-x-nm", "data-max-y-nm"]);
        var notesGroup = RequireGroup(rootChildren[3], "notes-panel", [
            "id", "data-observed-item-count", "data-excluded-item-count", "data-panel-x-nm",
            "data-panel-y-nm", "data-panel-width-nm", "data-panel-height-nm", "data-padding-nm"]);
        var metadataGroup = RequireGroup(rootChildren[4], "metadata-panel", [
            "id", "data-observed-item-count", "data-panel-x-nm", "data-panel-y-nm",
            "data-panel-width-nm", "data-panel-height-nm", "data-padding-nm"]);

        // The parse calls from here on must stay in this order. Each ParsePath checks its declared
        // index against the running counter, so parsing a later group first would fail on its
        // first path.
        var header = ParseHeader(headerGroup, context);
        ParseBounds(boardGroup, "data-min-x-nm", "data-min-y-nm", "data-max-x-nm", "data-max-y-nm");
        var (outline, dimensions) = ParseBoardRegion(
            boardGroup, declaredOutlineCount, declaredDimensionCount, context);
        var notes = ParseNotesPanel(notesGroup, declaredIncludedNotes, declaredExcludedNotes, context);
        var metadata = ParseMetadataPanel(metadataGroup, declaredMetadataCount, context);
        // Both counters are compared: PathIndex counts the paths that passed, and Paths.Count
        // counts the stored observations. ParsePath advances them together, so a document whose
        // total differs from data-path-count fails here.
        if (context.PathIndex != declaredPathCount || context.Paths.Count != declaredPathCount)
            throw Refuse(FabricationDocumentationSvgReadIssueCode.InvalidPathCensusOrOwnership,
                "The fabrication-document global path census disagrees with its declaration.");
        // The label count rises once per ParseText call and once per dimension label, so the
        // declared value must equal the number of headings, notices, descriptors, note contents,
        // metadata values and non-Center dimension labels.
        if (context.LabelCount != declaredLabelCount)
            throw Refuse(FabricationDocumentationSvgReadIssueCode.InvalidStructure,
                "The fabrication-document visible-label census disagrees with its declaration.");

        // header[0] is the title and header[1] is the notice, in the order ParseHeader returns
        // them.
        return new FabricationDocumentationSvgObservation(
            contentHash,
            outline,
            dimensions,
            notes.Included,
            notes.Excluded,
            metadata.Rows,
            header[0],
            header[1],
            notes.Heading,
            notes.Empty,
            metadata.Heading,
            metadata.Empty,
            context.Paths);
    }

    /// <summary>
    /// The header holds exactly two text groups with fixed IDs, owner "document-header", roles
    /// "title" and "notice", and fixed content strings.
    /// </summary>
    private static FabricationDocumentationSvgTextObservation[] ParseHeader(
        XElement header,
        ParseContext context)
    {
        var children = header.Elements().ToArray();
        if (children.Length != 2)
            throw Structure("The document header does not contain its exact title and notice groups.");
        var title = ParseText(children[0], "document-title", "document-header", "title", context);
        var notice = ParseText(children[1], "document-notice", "document-header", "notice", context);
        if (!string.Equals(title.Content,
                "FABRICATION DOCUMENTATION - OBSERVED SOURCE PROJECTION",
                StringComparison.Ordinal) ||
            !string.Equals(notice.Content,
                "OBSERVATIONAL ONLY - COMPLETENESS AND FABRICATION RELEASE ARE NOT CLAIMED",
                StringComparison.Ordinal))
            throw Structure("The document header visible content is not the frozen v1 notice.");
        return [title, notice];
    }

    /// <summary>
    /// Parses the board region's two child groups. Their counts must repeat the root's
    /// declarations. The outline group holds one description plus one closed-contour path per
    /// contour, and dimension rows must be strictly ascending by source ID.
    /// </summary>
    private static (IReadOnlyList<FabricationOutlineContour> Contours,
        IReadOnlyList<FabricationDocumentationSvgDimensionRow> Dimensions) ParseBoardRegion(
        XElement boardRegion,
        int declaredOutlineCount,
        int declaredDimensionCount,
        ParseContext context)
    {
        var children = boardRegion.Elements().ToArray();
        if (children.Length != 2)
            throw Structure("The board region does not contain exactly outline and dimension groups.");
        var outline = RequireGroup(children[0], "board-outline", ["id", "data-contour-count"]);
        var dimensionsGroup = RequireGroup(children[1], "board-dimensions", ["id", "data-observed-item-count"]);
        if (ParseNonNegativeInt(Attribute(outline, "data-contour-count")) != declaredOutlineCount ||
            ParseNonNegativeInt(Attribute(dimensionsGroup,
                "data-observed-item-count")) != declaredDimensionCount)
            throw Structure("The board-region item counts disagree with the root declarations.");

        var outlineChildren = outline.Elements().ToArray();
        // The description takes the first slot. For example, 2 declared contours need exactly 3
        // children.
        if (outlineChildren.Length != declaredOutlineCount + 1)
            throw Structure("The outline path census disagrees with its declaration.");
        RequireDescriptionElement(outlineChildren[0], "Strict canonicalized Edge.Cuts contours");
        var contours = new List<FabricationOutlineContour>(declaredOutlineCount);
        for (var index = 0; index < declaredOutlineCount; index++)
        {
            // The owner for contour i is "outline:i", which ties each path to its position; a path
            // carrying another contour's owner is refused.
            var path = ParsePath(outlineChildren[index + 1], $"outline:{index}",
                "closed-contour", context);
            // A closed polygon needs at least three edges; two segments going back and forth are
            // refused here.
            if (path.Segments.Count < 3)
                throw PathRefusal("A board-outline contour has fewer than three segments.");
            // Closure check with wrap-around: the modulo pairs the last segment with the first.
            // For example, A→B, B→C, C→A passes and yields contour points A, B, C, while A→B, B→C,
            // C→D with D not equal to A is refused.
            for (var segmentIndex = 0; segmentIndex < path.Segments.Count; segmentIndex++)
            {
                var previous = path.Segments[segmentIndex];
                var next = path.Segments[(segmentIndex + 1) % path.Segments.Count];
                if (previous.End != next.Start || previous.Start == previous.End)
                    throw PathRefusal("A board-outline contour is open, discontinuous, or degenerate.");
            }
            // Only the segment starts are stored. The ends add nothing, because the loop above
            // proved that each end equals the next segment's start.
            contours.Add(new FabricationOutlineContour(
                path.Segments.Select(static segment => segment.Start).ToImmutableArray()));
        }

        var dimensionRows = dimensionsGroup.Elements().ToArray();
        if (dimensionRows.Length != declaredDimensionCount)
            throw Structure("The dimension group census disagrees with its declaration.");
        var ordered = new List<FabricationDocumentationSvgDimensionRow>(declaredDimensionCount);
        // Dimensions must be strictly ascending by Guid.CompareTo. The hash set and the ordering
        // check together refuse both repeats and out-of-order rows, so a single canonical row
        // order is accepted.
        Guid? previousDimension = null;
        var seenDimensions = new HashSet<Guid>();
        foreach (var element in dimensionRows)
        {
            var row = ParseDimension(element, context);
            if (!seenDimensions.Add(row.Source.SourceId) ||
                previousDimension is { } previous && previous.CompareTo(row.Source.SourceId) >= 0)
                throw Structure("Dimension source identities are duplicated or not in canonical order.");
            previousDimension = row.Source.SourceId;
            ordered.Add(row);
        }
        return (contours, ordered);
    }

    /// <summary>
    /// The dimension kind is read first because it decides the required attribute set. The ID and
    /// owner are derived from the canonical GUID text. Children are a description, the declared
    /// number of geometry paths, and, for every kind except Center, a trailing label group.
    /// </summary>
    private static FabricationDocumentationSvgDimensionRow ParseDimension(
        XElement element,
        ParseContext context)
    {
        RequireName(element, "g");
        // This attribute is read before the attribute census on purpose: the census cannot be
        // checked until the kind has chosen the extra names.
        var kind = ParseEnumToken<FabricationDimensionKind>(Attribute(element, "data-kind"));
        var names = new List<string>
        {
            "id", "data-owner", "data-source-id", "data-kind", "data-layer",
            "data-start-x-nm", "data-start-y-nm", "data-end-x-nm", "data-end-y-nm",
            "data-stroke-width-nm", "data-arrow-length-nm", "data-extension-offset-nm",
            "data-arrow-direction", "data-text-position-mode", "data-keep-text-aligned",
            "data-has-explicit-keep-text-aligned", "data-locked", "data-has-explicit-locked",
            "data-geometry-path-count",
        };
        // Appends the kind-specific attributes. For example, Orthogonal adds four names, Radial
        // adds one and Center adds none, so a Center row carrying a height attribute fails the
        // census.
        names.AddRange(kind switch
        {
            FabricationDimensionKind.Aligned => ["data-height-nm", "data-extension-height-nm", "data-has-explicit-height"],
            FabricationDimensionKind.Orthogonal =>
                ["data-height-nm", "data-extension-height-nm", "data-orientation", "data-has-explicit-height"],
            FabricationDimensionKind.Radial => ["data-leader-length-nm"],
            FabricationDimensionKind.Leader => ["data-text-border", "data-label-border-padding-nm"],
            FabricationDimensionKind.Center => Array.Empty<string>(),
            _ => throw Structure("The fabrication-document dimension kind is unsupported."),
        });
        RequireAttributes(element, names);
        var sourceId = ParseCanonicalGuid(Attribute(element, "data-source-id"));
        // The ID and owner are rebuilt from the parsed GUID in "D" form. ParseCanonicalGuid
        // already requires that exact spelling, so these comparisons are plain text equality.
        var id = sourceId.ToString("D", CultureInfo.InvariantCulture);
        var owner = "dimension:" + id;
        if (!string.Equals(Attribute(element, "id"), "dimension-" + id, StringComparison.Ordinal) ||
            !string.Equals(Attribute(element, "data-owner"), owner, StringComparison.Ordinal))
            throw PathRefusal("A dimension group ID or owner disagrees with its source identity.");

        var layer = ParseLayer(Attribute(element, "data-layer"));
        var start = new Vector2L(ParseCanonicalLong(Attribute(element, "data-start-x-nm")),
            ParseCanonicalLong(Attribute(element, "data-start-y-nm")));
        var end = new Vector2L(ParseCanonicalLong(Attribute(element, "data-end-x-nm")),
            ParseCanonicalLong(Attribute(element, "data-end-y-nm")));
        var style = new FabricationDimensionStyleObservation(
            ParseCanonicalLong(Attribute(element, "data-stroke-width-nm")),
            ParseCanonicalLong(Attribute(element, "data-arrow-length-nm")),
            ParseCanonicalLong(Attribute(element, "data-extension-offset-nm")),
            ParseNullableEnumToken<DimensionArrowDirection>(Attribute(element, "data-arrow-direction")),
            ParseEnumToken<DimensionTextPosition>(Attribute(element, "data-text-position-mode")),
            ParseBoolean(Attribute(element, "data-keep-text-aligned")),
            ParseBoolean(Attribute(element, "data-has-explicit-keep-text-aligned")));
        var locked = ParseBoolean(Attribute(element, "data-locked"));
        var hasLocked = ParseBoolean(Attribute(element, "data-has-explicit-locked"));
        var typeFacts = ParseDimensionTypeFacts(element, kind);
        var declaredPaths = ParseNonNegativeInt(Attribute(element, "data-geometry-path-count"));
        var rowChildren = element.Elements().ToArray();
        // Children: a description, the geometry paths, and a label unless the kind is Center. For
        // example, Aligned with 3 declared paths needs 5 children, and Center with 3 needs 4.
        var expectedChildren = 1 + declaredPaths + (kind == FabricationDimensionKind.Center ? 0 : 1);
        if (rowChildren.Length != expectedChildren)
            throw Structure("A dimension group child census disagrees with its geometry declaration.");
        RequireDescriptionElement(rowChildren[0], "Observed board-level dimension geometry and display");
        var geometryPaths = new List<FabricationDocumentationSvgPathObservation>(declaredPaths);
        for (var index = 0; index < declaredPaths; index++)
            geometryPaths.Add(ParsePath(rowChildren[index + 1], owner, null, context));

        FabricationDimensionTextObservation? text = null;
        FabricationDimensionFormatObservation? format = null;
        FabricationDocumentationSvgTextObservation? renderedText = null;
        if (kind != FabricationDimensionKind.Center)
            (text, format, renderedText) = ParseDimensionLabel(
                rowChildren[^1], sourceId, owner, context);
        return new FabricationDocumentationSvgDimensionRow(
            new FabricationDimensionObservation(sourceId, layer, locked, hasLocked, start, end,
                style, format, text, typeFacts),
            new ReadOnlyCollection<FabricationDocumentationSvgPathObservation>(geometryPaths),
            renderedText);
    }

    /// <summary>
    /// Builds the kind-specific facts from the attributes that the census in ParseDimension already
    /// required for the same kind.
    /// </summary>
    private static FabricationDimensionTypeFacts ParseDimensionTypeFacts(
        XElement element,
        FabricationDimensionKind kind) => kind switch
    {
        FabricationDimensionKind.Aligned => new FabricationAlignedDimensionFacts(
            ParseCanonicalLong(Attribute(element, "data-height-nm")),
            ParseCanonicalLong(Attribute(element, "data-extension-height-nm")),
            ParseBoolean(Attribute(element, "data-has-explicit-height"))),
        FabricationDimensionKind.Orthogonal => new FabricationOrthogonalDimensionFacts(
            ParseCanonicalLong(Attribute(element, "data-height-nm")),
            ParseCanonicalLong(Attribute(element, "data-extension-height-nm")),
            ParseCanonicalInt(Attribute(element, "data-orientation")),
            ParseBoolean(Attribute(element, "data-has-explicit-height"))),
        FabricationDimensionKind.Radial => new FabricationRadialDimensionFacts(
            ParseCanonicalLong(Attribute(element, "data-leader-length-nm"))),
        FabricationDimensionKind.Leader => ParseLeaderFacts(element),
        FabricationDimensionKind.Center => new FabricationCenterDimensionFacts(),
        _ => throw Structure("The fabrication-document dimension kind is unsupported."),
    };

    private static FabricationLeaderDimensionFacts ParseLeaderFacts(XElement element)
    {
        // Leader label padding is fixed at 500_000 nm. Any other canonical integer is refused even
        // though it would parse.
        if (ParseCanonicalLong(Attribute(element, "data-label-border-padding-nm")) != 500_000)
            throw Structure("The leader-label border padding is not the frozen v1 value.");
        return new FabricationLeaderDimensionFacts(
            ParseEnumToken<DimensionTextBorder>(Attribute(element, "data-text-border")));
    }

    /// <summary>
    /// Three presence flags are read first, because each decides whether a sealed content pair must
    /// exist. The label's ID must be "dimension-&lt;guid&gt;-label" and its owner must equal the
    /// parent's owner. Width, orientation and line-count facts are cross-checked before the text
    /// and format observations are built.
    /// </summary>
    private static (FabricationDimensionTextObservation Text,
        FabricationDimensionFormatObservation Format,
        FabricationDocumentationSvgTextObservation RenderedText) ParseDimensionLabel(
        XElement element,
        Guid dimensionId,
        string expectedOwner,
        ParseContext context)
    {
        RequireName(element, "g");
        var hasSourceAngle = ParseBoolean(Attribute(element, "data-source-angle-text-present"));
        var hasExpectedDot = ParseBoolean(Attribute(element, "data-expected-dot-present"));
        var hasExpectedComma = ParseBoolean(Attribute(element, "data-expected-comma-present"));
        var names = new List<string>
        {
            "id", "data-owner", "data-source-id", "data-source-id-keyword", "data-layer",
            "data-position-x-nm", "data-position-y-nm", "data-orientation-degrees",
            "data-has-explicit-orientation", "data-source-angle-text-present", "data-height-nm",
            "data-width-present", "data-width-nm", "data-effective-width-nm", "data-stroke-width-nm",
            "data-units", "data-effective-units", "data-units-format", "data-precision",
            "data-suppress-zeroes", "data-has-explicit-suppress-zeroes",
            "data-override-enabled", "data-measured-value-nm", "data-display-role",
            "data-is-measurement-proof", "data-shown-text-agreement",
            "data-expected-dot-present", "data-expected-comma-present",
            "data-logical-min-x-nm", "data-logical-min-y-nm", "data-logical-max-x-nm",
            "data-logical-max-y-nm", "data-collision-min-x-nm", "data-collision-min-y-nm",
            "data-collision-max-x-nm", "data-collision-max-y-nm", "data-display-line-count",
        };
        AddContentAttributeNames(names, "shown-text");
        AddContentAttributeNames(names, "prefix");
        AddContentAttributeNames(names, "suffix");
        AddContentAttributeNames(names, "override");
        // A true flag adds the base64 and hash attribute names for that content to the required
        // set. ParseOptionalContent later checks the same flag against those attributes again.
        if (hasSourceAngle)
            AddContentAttributeNames(names, "source-angle-text");
        if (hasExpectedDot)
            AddContentAttributeNames(names, "expected-dot");
        if (hasExpectedComma)
            AddContentAttributeNames(names, "expected-comma");
        RequireAttributes(element, names);
        var expectedIdText = dimensionId.ToString("D", CultureInfo.InvariantCulture);
        if (!string.Equals(Attribute(element, "id"),
                "dimension-" + expectedIdText + "-label", StringComparison.Ordinal) ||
            !string.Equals(Attribute(element, "data-owner"), expectedOwner, StringComparison.Ordinal))
            throw PathRefusal("A dimension-label group is assigned to the wrong semantic owner.");
        var sourceId = ParseCanonicalGuid(Attribute(element, "data-source-id"));
        var keyword = RequireToken(Attribute(element, "data-source-id-keyword"));
        // The label's own source ID must be the same GUID as its parent dimension's, in addition
        // to the owner check above.
        if (sourceId != dimensionId)
            throw Structure("A dimension-label source identity disagrees with its dimension owner.");
        var layer = ParseLayer(Attribute(element, "data-layer"));
        var position = new Vector2L(
            ParseCanonicalLong(Attribute(element, "data-position-x-nm")),
            ParseCanonicalLong(Attribute(element, "data-position-y-nm")));
        var orientationDegrees = ParseCanonicalDouble(Attribute(element, "data-orientation-degrees"));
        var hasOrientation = ParseBoolean(Attribute(element, "data-has-explicit-orientation"));
        var sourceAngleText = ParseOptionalContent(
            element, "source-angle-text", hasSourceAngle);
        // The orientation counts as explicit exactly when the source angle text is present; either
        // one without the other is refused.
        if (hasOrientation != hasSourceAngle)
            throw Structure("Dimension text orientation explicitness disagrees with its exact source token.");
        var height = ParseCanonicalLong(Attribute(element, "data-height-nm"));
        var hasWidth = ParseBoolean(Attribute(element, "data-width-present"));
        var width = ParseNullableLong(Attribute(element, "data-width-nm"));
        var effectiveWidth = ParseCanonicalLong(Attribute(element, "data-effective-width-nm"));
        // A width of "none" means absent, and then the effective width falls back to the height.
        // For example, with width "none" and height 1200000 the effective width must be 1200000;
        // with width 900000 it must be 900000.
        if (hasWidth != width.HasValue || effectiveWidth != (width ?? height))
            throw Structure("Dimension text width presence or effective width is inconsistent.");
        var strokeWidth = ParseCanonicalLong(Attribute(element, "data-stroke-width-nm"));
        var shownText = ParseContent(element, "shown-text");
        var units = ParseEnumToken<DimensionUnits>(Attribute(element, "data-units"));
        var effectiveUnits = ParseNullableEnumToken<DimensionUnits>(Attribute(element, "data-effective-units"));
        var unitsFormat = ParseEnumToken<DimensionUnitsFormat>(Attribute(element, "data-units-format"));
        var precision = ParseCanonicalInt(Attribute(element, "data-precision"));
        var suppressZeroes = ParseBoolean(Attribute(element, "data-suppress-zeroes"));
        var hasSuppressZeroes = ParseBoolean(Attribute(element, "data-has-explicit-suppress-zeroes"));
        var overrideEnabled = ParseBoolean(Attribute(element, "data-override-enabled"));
        var measuredNanometres = ParseNullableLong(Attribute(element, "data-measured-value-nm"));
        var displayRole = ParseEnumToken<FabricationDimensionDisplayRole>(Attribute(element, "data-display-role"));
        var isMeasurementProof = ParseBoolean(Attribute(element, "data-is-measurement-proof"));
        var agreement = ParseEnumToken<FabricationDimensionShownTextAgreement>(
            Attribute(element, "data-shown-text-agreement"));
        var prefix = ParseContent(element, "prefix");
        var suffix = ParseContent(element, "suffix");
        var overrideText = ParseContent(element, "override");
        var expectedDot = ParseOptionalContent(element, "expected-dot", hasExpectedDot);
        var expectedComma = ParseOptionalContent(element, "expected-comma", hasExpectedComma);
        var labelChildren = element.Elements().ToArray();
        // A label needs its description plus at least one path, so an empty rendering is refused.
        if (labelChildren.Length < 2)
            throw Structure("A dimension label has no visible Newstroke path geometry.");
        RequireDescriptionElement(labelChildren[0], "Exact observed dimension label rendered as bundled Newstroke paths");
        var labelPaths = new List<FabricationDocumentationSvgPathObservation>(labelChildren.Length - 1);
        for (var index = 1; index < labelChildren.Length; index++)
            labelPaths.Add(ParsePath(labelChildren[index], expectedOwner, "dimension-label", context));
        var bounds = ParseTextBounds(element);
        var declaredLines = ParsePositiveInt(Attribute(element, "data-display-line-count"));
        // The line count is the number of LF characters plus one. For example, "10.00 mm" gives 1
        // and "A\nB" gives 2; CR characters never reach here because the envelope refuses them.
        if (declaredLines != shownText.Count(static character => character == '\n') + 1)
            throw Structure("A dimension label line count disagrees with its exact shown text.");
        // Dimension labels count toward the root's visible-label total in the same way as
        // ParseText groups.
        context.LabelCount++;
        var text = new FabricationDimensionTextObservation(sourceId, keyword, layer, position,
            new Angle(orientationDegrees), hasOrientation, sourceAngleText, height, width,
            strokeWidth, shownText);
        var format = new FabricationDimensionFormatObservation(
            prefix, suffix, units, effectiveUnits, unitsFormat, precision, suppressZeroes,
            hasSuppressZeroes, overrideEnabled, overrideText, measuredNanometres, displayRole,
            isMeasurementProof, agreement, expectedDot, expectedComma);
        // The rendered text keeps the label group's own ID and the paths gathered above, in
        // document order.
        var renderedText = new FabricationDocumentationSvgTextObservation(Attribute(element, "id"),
            shownText, bounds, declaredLines, new ReadOnlyCollection<FabricationDocumentationSvgPathObservation>(labelPaths));
        return (text, format, renderedText);
    }

    /// <summary>
    /// Empty is set only when the panel declares zero included notes.
    /// </summary>
    private sealed record NotesParseResult(
        IReadOnlyList<FabricationDocumentationSvgNoteRow> Included,
        IReadOnlyList<FabricationDocumentationSvgExcludedNoteRow> Excluded,
        FabricationDocumentationSvgTextObservation Heading,
        FabricationDocumentationSvgTextObservation? Empty);

    /// <summary>
    /// Layout: a description, a border path, a heading, an empty notice only when there are zero
    /// notes, one group per included note, then the excluded-note census as the last child. Both
    /// counts must repeat the root's declarations.
    /// </summary>
    private static NotesParseResult ParseNotesPanel(
        XElement panel,
        int rootNoteCount,
        int rootExcludedCount,
        ParseContext context)
    {
        ParsePanelBounds(panel);
        var includedCount = ParseNonNegativeInt(Attribute(panel, "data-observed-item-count"));
        var excludedCount = ParseNonNegativeInt(Attribute(panel, "data-excluded-item-count"));
        if (includedCount != rootNoteCount || excludedCount != rootExcludedCount)
            throw Structure("The notes-panel censuses disagree with the root declarations.");
        var children = panel.Elements().ToArray();
        // For example, 0 notes need 5 children (description, border, heading, empty notice,
        // excluded census), and 3 notes need 4 + 3 = 7.
        var fixedChildren = includedCount == 0 ? 5 : 4;
        if (children.Length != fixedChildren + includedCount)
            throw Structure("The notes-panel child census is invalid.");
        var child = 0;
        RequireDescriptionElement(children[child++],
            "Numbered exact observed F.Fab and B.Fab board-note content; completeness is not claimed.");
        // The border is parsed only so that its path is checked, indexed and recorded in the
        // context; the returned observation is not kept.
        ParsePath(children[child++], "notes-panel", "panel-border", context);
        var heading = ParseText(children[child++], "notes-heading", "notes-panel", "heading", context);
        // The heading embeds the count. For example, 2 notes require "FABRICATION NOTES (2
        // OBSERVED)".
        if (!string.Equals(heading.Content,
                $"FABRICATION NOTES ({includedCount} OBSERVED)", StringComparison.Ordinal))
            throw Structure("The notes-panel heading disagrees with its item count.");
        FabricationDocumentationSvgTextObservation? empty = null;
        if (includedCount == 0)
        {
            empty = ParseText(children[child++], "notes-empty-census", "notes-panel", "empty-census", context);
            if (!string.Equals(empty.Content,
                    "0 OBSERVED ITEMS - COMPLETENESS NOT CLAIMED", StringComparison.Ordinal))
                throw Structure("The empty notes-panel notice is not canonical.");
        }

        var included = new List<FabricationDocumentationSvgNoteRow>(includedCount);
        var includedSourceIds = new HashSet<Guid>();
        // Rows are numbered from 1, and ParseIncludedNote checks each row's ID, owner and index
        // against this number.
        for (var row = 1; row <= includedCount; row++)
        {
            var note = ParseIncludedNote(children[child++], row, context);
            // Every included row must have a source ID, with no repeats. The same set is passed to
            // ParseExcludedNotes, so an ID also cannot appear in both the included and the
            // excluded lists.
            if (!note.Source.SourceId.HasValue || !includedSourceIds.Add(note.Source.SourceId.Value))
                throw Structure("Included fabrication-note source identities are absent or duplicated.");
            included.Add(note);
        }
        // After the loop, child points at the final element, which must be the excluded-note
        // census group.
        var excluded = ParseExcludedNotes(
            RequireGroup(children[child], "excluded-note-census", ["id", "data-item-count"]),
            excludedCount, includedSourceIds);
        return new NotesParseResult(included, excluded, heading, empty);
    }

    /// <summary>
    /// The attribute census comes first; the footprint-reference pair is required only when its
    /// presence flag is true. Then the ID, owner and index, and the plain and sealed copies of the
    /// census key, keyword and layer name, are cross-checked. Only visible, non-blank notes from
    /// the FFab or BFab layers with no footprint kind and no footprint reference are accepted.
    /// </summary>
    private static FabricationDocumentationSvgNoteRow ParseIncludedNote(
        XElement element,
        int expectedIndex,
        ParseContext context)
    {
        var names = new List<string>
        {
            "id", "data-owner", "data-row-index", "data-census-key", "data-source-id-present",
            "data-source-id", "data-source-id-keyword", "data-source-id-keyword-present",
            "data-source-kind", "data-layer", "data-layer-name", "data-visibility",
            "data-geometry-kind", "data-footprint-reference-present",
        };
        AddContentAttributeNames(names, "census-key");
        AddContentAttributeNames(names, "source-id-keyword");
        AddContentAttributeNames(names, "layer-name");
        AddContentAttributeNames(names, "geometry");
        AddContentAttributeNames(names, "content");
        // Reads the presence flag before the census because the flag decides which names are
        // expected.
        AddOptionalContentAttributeNames(element, names, "footprint-reference");
        RequireAttributes(element, names);
        RequireName(element, "g");
        var expectedId = $"note-row-{expectedIndex}";
        var expectedOwner = $"note:{expectedIndex}";
        if (!string.Equals(Attribute(element, "id"), expectedId, StringComparison.Ordinal) ||
            !string.Equals(Attribute(element, "data-owner"), expectedOwner, StringComparison.Ordinal) ||
            ParsePositiveInt(Attribute(element, "data-row-index")) != expectedIndex)
            throw PathRefusal("An included note row has an invalid index, ID, or semantic owner.");
        var censusKey = ParseContent(element, "census-key");
        // The census key appears both as a plain attribute and as sealed content, and the two
        // copies must match exactly. The source-ID presence flag must also be "true" for an
        // included row.
        if (!string.Equals(Attribute(element, "data-census-key"), censusKey, StringComparison.Ordinal) ||
            !ParseBoolean(Attribute(element, "data-source-id-present")))
            throw Structure("An included note row has inconsistent census-key or source-ID evidence.");
        var sourceId = ParseCanonicalGuid(Attribute(element, "data-source-id"));
        // Passing true requires the presence flag to say "true" as well; ParseOptionalContent
        // refuses the row if it does not.
        var keyword = ParseOptionalContent(element, "source-id-keyword", true)
            ?? throw Structure("An included note row lacks its exact source-ID keyword.");
        if (!string.Equals(Attribute(element, "data-source-id-keyword"), keyword,
                StringComparison.Ordinal))
            throw Structure("An included note row source-ID keyword copies disagree.");
        var sourceKind = ParseEnumToken<FabricationNoteSourceKind>(Attribute(element, "data-source-kind"));
        // Notes that claim a footprint or pad source kind are refused in the visible panel.
        if (sourceKind is FabricationNoteSourceKind.Footprint or FabricationNoteSourceKind.Pad)
            throw Structure("An included note row claims a footprint-owned source kind.");
        var layer = ParseLayer(Attribute(element, "data-layer"));
        if (layer is not (LayerId.FFab or LayerId.BFab))
            throw Structure("An included source note is outside the frozen F.Fab/B.Fab layer set.");
        var layerName = ParseContent(element, "layer-name");
        if (!string.Equals(Attribute(element, "data-layer-name"), layerName, StringComparison.Ordinal))
            throw Structure("An included note row layer-name copies disagree.");
        var visibility = ParseEnumToken<FabricationNoteVisibility>(Attribute(element, "data-visibility"));
        if (visibility == FabricationNoteVisibility.Hidden)
            throw Structure("A hidden source note was promoted into the visible notes panel.");
        var geometryKind = ParseEnumToken<FabricationNoteGeometryKind>(
            Attribute(element, "data-geometry-kind"));
        // The geometry is stored as sealed content; it is decoded first and then parsed against
        // the declared geometry kind.
        var geometry = ParseGeometry(ParseContent(element, "geometry"), geometryKind);
        var content = ParseContent(element, "content");
        if (string.IsNullOrWhiteSpace(content))
            throw Structure("A blank source note was promoted into the visible notes panel.");
        // The footprint reference must be declared absent for a board-level note.
        if (ParseOptionalContentFromElement(element, "footprint-reference") is not null)
            throw Structure("An included board-level note unexpectedly names a footprint owner.");
        var children = element.Elements().ToArray();
        if (children.Length != 3)
            throw Structure("An included note row does not have one description and two visible strings.");
        RequireDescriptionElement(children[0], "Exact observed fabrication-note row");
        var descriptor = ParseText(children[1], $"{expectedId}-descriptor", expectedOwner, "descriptor", context);
        var noteText = ParseText(children[2], $"{expectedId}-content", expectedOwner, "content", context);
        // The descriptor is the row index, a period and space, the decoded layer name, " | ", and
        // the source kind's enum member name as ToString spells it, not the lowercase attribute
        // token. For example, row 2 requires "2. " + layerName + " | " + that member name.
        if (!string.Equals(descriptor.Content, $"{expectedIndex}. {layerName} | {sourceKind}",
                StringComparison.Ordinal))
            throw Structure("An included note descriptor disagrees with its semantic row.");
        var observation = new FabricationNoteObservation(
            censusKey, sourceId, keyword, sourceKind, layer, layerName, content, visibility,
            geometryKind, geometry, null);
        // The row number is kept next to the observation, whose footprint reference was set to
        // null above.
        return new FabricationDocumentationSvgNoteRow(expectedIndex, observation, descriptor, noteText);
    }

    /// <summary>
    /// Excluded rows carry facts only. They have no children, so they add nothing to the path or
    /// label totals. Their source IDs join the set shared with the included rows, and each row's
    /// exclusion reasons must form a strictly ascending, counted list.
    /// </summary>
    private static ReadOnlyCollection<FabricationDocumentationSvgExcludedNoteRow> ParseExcludedNotes(
        XElement census,
        int expectedCount,
        HashSet<Guid> allSourceIds)
    {
        if (ParseNonNegativeInt(Attribute(census, "data-item-count")) != expectedCount)
            throw Structure("The excluded-note census count disagrees with the notes panel.");
        var children = census.Elements().ToArray();
        if (children.Length != expectedCount + 1)
            throw Structure("The excluded-note child census is invalid.");
        RequireDescriptionElement(children[0],
            "Pathless exact census of observed note items excluded from the visible panel");
        var rows = new List<FabricationDocumentationSvgExcludedNoteRow>(expectedCount);
        for (var rowIndex = 1; rowIndex <= expectedCount; rowIndex++)
        {
            var row = children[rowIndex];
            // Both presence flags are read before the attribute census because they decide which
            // content pairs are required.
            var keywordPresent = ParseBoolean(Attribute(row, "data-source-id-keyword-present"));
            var footprintReferencePresent = ParseBoolean(Attribute(row,
                "data-footprint-reference-present"));
            var names = new List<string>
            {
                "id", "data-owner", "data-row-index", "data-census-key",
                "data-source-id-present", "data-source-id", "data-source-id-keyword-present",
                "data-source-kind", "data-layer", "data-visibility", "data-geometry-kind",
                "data-footprint-reference-present", "data-reason-count", "data-reasons",
            };
            AddContentAttributeNames(names, "census-key");
            if (keywordPresent)
                AddContentAttributeNames(names, "source-id-keyword");
            AddContentAttributeNames(names, "layer-name");
            AddContentAttributeNames(names, "geometry");
            AddContentAttributeNames(names, "content");
            if (footprintReferencePresent)
                AddContentAttributeNames(names, "footprint-reference");
            RequireAttributes(row, names);
            RequireName(row, "g");
            // An excluded row must have no child elements and no text at all, not even whitespace,
            // because row.Value would show it.
            if (row.HasElements || !string.IsNullOrWhiteSpace(row.Value))
                throw Structure("An excluded-note row must remain pathless and childless.");
            var expectedId = $"excluded-note-row-{rowIndex}";
            var expectedOwner = $"excluded-note:{rowIndex}";
            if (!string.Equals(Attribute(row, "id"), expectedId, StringComparison.Ordinal) ||
                !string.Equals(Attribute(row, "data-owner"), expectedOwner, StringComparison.Ordinal) ||
                ParsePositiveInt(Attribute(row, "data-row-index")) != rowIndex)
                throw PathRefusal("An excluded-note row has an invalid index, ID, or semantic owner.");
            var censusKey = ParseContent(row, "census-key");
            if (!string.Equals(Attribute(row, "data-census-key"), censusKey, StringComparison.Ordinal))
                throw Structure("An excluded-note row census-key copy disagrees with its sealed value.");
            var hasSourceId = ParseBoolean(Attribute(row, "data-source-id-present"));
            var sourceId = ParseNullableGuid(Attribute(row, "data-source-id"));
            // The source ID may be "none" if the presence flag agrees. A present ID is added to
            // the set shared with the included rows, so a repeat anywhere in the notes panel is
            // refused.
            if (hasSourceId != sourceId.HasValue || (sourceId.HasValue && !allSourceIds.Add(sourceId.Value)))
                throw Structure("An excluded-note source identity is inconsistent or duplicated.");
            var keyword = ParseOptionalContent(row, "source-id-keyword", keywordPresent);
            // The keyword must be present exactly when the source ID is present.
            if (sourceId.HasValue != (keyword is not null))
                throw Structure("An excluded-note source ID and keyword have inconsistent presence.");
            var sourceKind = ParseEnumToken<FabricationNoteSourceKind>(Attribute(row, "data-source-kind"));
            var layer = ParseLayer(Attribute(row, "data-layer"));
            var layerName = ParseContent(row, "layer-name");
            var visibility = ParseEnumToken<FabricationNoteVisibility>(Attribute(row, "data-visibility"));
            var geometryKind = ParseEnumToken<FabricationNoteGeometryKind>(Attribute(row, "data-geometry-kind"));
            var geometry = ParseGeometry(ParseContent(row, "geometry"), geometryKind);
            var content = ParseContent(row, "content");
            var footprintReference = ParseOptionalContent(row, "footprint-reference",
                footprintReferencePresent);
            var reasonCount = ParsePositiveInt(Attribute(row, "data-reason-count"));
            // Reasons are comma-separated lowercase enum tokens. Sorted and distinct together mean
            // strictly ascending in the enum's declaration order, and the count must match. For
            // example, with a count of 2, "t1,t2" (t1 declared before t2) passes, while "t2,t1" or
            // "t1,t1" is refused; an empty attribute splits into one empty token and fails to
            // parse.
            var reasons = Attribute(row, "data-reasons").Split(',')
                .Select(ParseEnumToken<FabricationNoteExclusionReason>)
                .ToArray();
            if (reasons.Length != reasonCount || reasons.Distinct().Count() != reasons.Length ||
                !reasons.SequenceEqual(reasons.Order()))
                throw Structure("An excluded-note reason set is empty, duplicated, unordered, or miscounted.");
            // Unlike included rows, no layer, visibility or source-kind limits apply here; the
            // reasons hold the explanation.
            var observation = new FabricationNoteObservation(
                censusKey, sourceId, keyword, sourceKind, layer, layerName, content, visibility,
                geometryKind, geometry, footprintReference);
            rows.Add(new FabricationDocumentationSvgExcludedNoteRow(
                rowIndex, new FabricationExcludedNoteObservation(observation, [..reasons])));
        }
        return new ReadOnlyCollection<FabricationDocumentationSvgExcludedNoteRow>(rows);
    }

    /// <summary>
    /// Empty is set only when the panel declares zero metadata rows.
    /// </summary>
    private sealed record MetadataParseResult(
        IReadOnlyList<FabricationDocumentationSvgMetadataRow> Rows,
        FabricationDocumentationSvgTextObservation Heading,
        FabricationDocumentationSvgTextObservation? Empty);

    /// <summary>
    /// Follows the notes panel layout without an excluded census: a description, a border path, a
    /// heading, an optional empty notice and the rows. Each row ties its kind to one fixed source
    /// key, and a kind may appear at most once.
    /// </summary>
    private static MetadataParseResult ParseMetadataPanel(
        XElement panel,
        int rootMetadataCount,
        ParseContext context)
    {
        ParsePanelBounds(panel);
        var metadataCount = ParseNonNegativeInt(Attribute(panel, "data-observed-item-count"));
        if (metadataCount != rootMetadataCount)
            throw Structure("The metadata-panel census disagrees with the root declaration.");
        var children = panel.Elements().ToArray();
        // For example, 0 rows need 4 children and 2 rows need 3 + 2 = 5.
        var fixedChildren = metadataCount == 0 ? 4 : 3;
        if (children.Length != fixedChildren + metadataCount)
            throw Structure("The metadata-panel child census is invalid.");
        var child = 0;
        RequireDescriptionElement(children[child++],
            "Exact present observed fabrication metadata; absent values are not fabricated.");
        ParsePath(children[child++], "metadata-panel", "panel-border", context);
        var heading = ParseText(children[child++], "metadata-heading", "metadata-panel", "heading", context);
        if (!string.Equals(heading.Content,
                $"FABRICATION METADATA ({metadataCount} OBSERVED)", StringComparison.Ordinal))
            throw Structure("The metadata-panel heading disagrees with its item count.");
        FabricationDocumentationSvgTextObservation? empty = null;
        if (metadataCount == 0)
        {
            empty = ParseText(children[child++], "metadata-empty-census", "metadata-panel", "empty-census", context);
            if (!string.Equals(empty.Content,
                    "0 OBSERVED ITEMS - COMPLETENESS NOT CLAIMED", StringComparison.Ordinal))
                throw Structure("The empty metadata-panel notice is not canonical.");
        }

        var rows = new List<FabricationDocumentationSvgMetadataRow>(metadataCount);
        var seen = new HashSet<FabricationMetadataKind>();
        for (var rowIndex = 1; rowIndex <= metadataCount; rowIndex++)
        {
            var row = children[child++];
            var names = new List<string>
            {
                "id", "data-owner", "data-row-index", "data-kind", "data-source-key",
            };
            AddContentAttributeNames(names, "source-key");
            AddContentAttributeNames(names, "value");
            RequireAttributes(row, names);
            RequireName(row, "g");
            var kind = ParseEnumToken<FabricationMetadataKind>(Attribute(row, "data-kind"));
            var sourceKey = ParseContent(row, "source-key");
            // The ID and index must match the row's position, the owner must be "metadata:" plus
            // the decoded key, the plain and sealed copies of the key must agree, the key must be
            // the fixed one for the kind, and the hash set refuses a second row of the same kind.
            if (!string.Equals(Attribute(row, "id"), $"metadata-row-{rowIndex}", StringComparison.Ordinal) ||
                !string.Equals(Attribute(row, "data-owner"), $"metadata:{sourceKey}", StringComparison.Ordinal) ||
                ParsePositiveInt(Attribute(row, "data-row-index")) != rowIndex ||
                !string.Equals(Attribute(row, "data-source-key"), sourceKey, StringComparison.Ordinal) ||
                !string.Equals(sourceKey, MetadataSourceKey(kind), StringComparison.Ordinal) ||
                !seen.Add(kind))
                throw Structure("A metadata row has inconsistent identity, key, order, or ownership.");
            var value = ParseContent(row, "value");
            var rowChildren = row.Elements().ToArray();
            if (rowChildren.Length != 2)
                throw Structure("A metadata row does not contain one description and one visible string.");
            RequireDescriptionElement(rowChildren[0],
                "Exact present observed fabrication metadata row");
            // The visible string's paths carry the row's owner and the role "content".
            var text = ParseText(rowChildren[1], $"metadata-row-{rowIndex}-content",
                $"metadata:{sourceKey}", "content", context);
            rows.Add(new FabricationDocumentationSvgMetadataRow(
                rowIndex, new FabricationMetadataObservation(kind, sourceKey, value), text));
        }

        return new MetadataParseResult(rows, heading, empty);
    }

    /// <summary>
    /// A visible string group has its stable ID, sealed content, logical and collision bounds, a
    /// line count, a description, and then one or more paths, each with the given owner and role.
    /// </summary>
    private static FabricationDocumentationSvgTextObservation ParseText(
        XElement element,
        string expectedId,
        string expectedOwner,
        string expectedRole,
        ParseContext context)
    {
        var names = new List<string> { "id" };
        AddContentAttributeNames(names, "content");
        names.AddRange([
            "data-logical-min-x-nm", "data-logical-min-y-nm", "data-logical-max-x-nm",
            "data-logical-max-y-nm", "data-collision-min-x-nm", "data-collision-min-y-nm",
            "data-collision-max-x-nm", "data-collision-max-y-nm", "data-display-line-count",
        ]);
        RequireAttributes(element, names);
        RequireName(element, "g");
        if (!string.Equals(Attribute(element, "id"), expectedId, StringComparison.Ordinal))
            throw Structure("A visible text group has an unexpected stable ID.");
        var content = ParseContent(element, "content");
        var declaredLines = ParsePositiveInt(Attribute(element, "data-display-line-count"));
        // Same rule as for dimension labels: the number of LF characters plus one. For example,
        // single-line content must declare 1.
        if (declaredLines != content.Count(static character => character == '\n') + 1)
            throw Structure("A visible text group line count disagrees with its exact content.");
        var children = element.Elements().ToArray();
        if (children.Length < 2)
            throw Structure("A visible text group has no Newstroke path geometry.");
        RequireDescriptionElement(children[0], "Bundled Newstroke visible string");
        var paths = new List<FabricationDocumentationSvgPathObservation>(children.Length - 1);
        for (var index = 1; index < children.Length; index++)
            paths.Add(ParsePath(children[index], expectedOwner, expectedRole, context));
        context.LabelCount++;
        return new FabricationDocumentationSvgTextObservation(
            expectedId, content, ParseTextBounds(element), declaredLines,
            new ReadOnlyCollection<FabricationDocumentationSvgPathObservation>(paths));
    }

    /// <summary>
    /// Accepts only stroked, unfilled path elements with round caps and joins, one of three stroke
    /// tokens and a non-negative width. The owner, the role (when given) and the global index must
    /// match the caller's expectations, and the segment count must match the parsed data.
    /// </summary>
    private static FabricationDocumentationSvgPathObservation ParsePath(
        XElement element,
        string expectedOwner,
        string? expectedRole,
        ParseContext context)
    {
        RequireName(element, "path");
        RequireAttributes(element, [
            "d", "fill", "stroke", "stroke-width", "stroke-linecap", "stroke-linejoin",
            "data-owner", "data-role", "data-path-index", "data-segment-count",
        ]);
        if (element.HasElements || !string.IsNullOrWhiteSpace(element.Value))
            throw PathRefusal("A visible fabrication-document path has child or text content.");
        if (!string.Equals(Attribute(element, "fill"), "none", StringComparison.Ordinal) ||
            !string.Equals(Attribute(element, "stroke-linecap"), "round", StringComparison.Ordinal) ||
            !string.Equals(Attribute(element, "stroke-linejoin"), "round", StringComparison.Ordinal))
            throw PathRefusal("A visible fabrication-document path has unsupported presentation attributes.");
        var stroke = Attribute(element, "stroke");
        // The stroke must be one of exactly three literal color tokens; any other spelling of the
        // same color is refused.
        if (stroke is not ("#111111" or "#1565c0" or "#444444"))
            throw PathRefusal("A visible fabrication-document path has an unsupported stroke token.");
        var strokeWidth = ParseCanonicalLong(Attribute(element, "stroke-width"));
        if (strokeWidth < 0)
            throw PathRefusal("A visible fabrication-document path has a negative stroke width.");
        var owner = RequireToken(Attribute(element, "data-owner"));
        var role = RequireToken(Attribute(element, "data-role"));
        var declaredIndex = ParseNonNegativeInt(Attribute(element, "data-path-index"));
        // The declared index must equal the running counter, so data-path-index forms a 0-based
        // sequence in parse order across the whole document.
        if (!string.Equals(owner, expectedOwner, StringComparison.Ordinal) ||
            (expectedRole is not null && !string.Equals(role, expectedRole, StringComparison.Ordinal)) ||
            declaredIndex != context.PathIndex)
            throw PathRefusal("A visible path owner, role, or global index is inconsistent with its parent.");
        var segments = ParsePathData(Attribute(element, "d"));
        if (segments.Count != ParsePositiveInt(Attribute(element, "data-segment-count")))
            throw PathRefusal("A visible path segment census disagrees with its path data.");
        var path = new FabricationDocumentationSvgPathObservation(
            declaredIndex, owner, role, strokeWidth, stroke, segments);
        // Appending and incrementing together keep Paths.Count equal to PathIndex, which
        // ParseDocument checks at the end.
        context.Paths.Add(path);
        context.PathIndex++;
        return path;
    }

    /// <summary>
    /// Grammar: tokens separated by single spaces, each segment spelled exactly "M x y L x y" with
    /// its own moveto. For example, "M 0 0 L 100 0 M 100 0 L 100 50" has 12 tokens and gives 2
    /// segments; a double space makes an empty token and is refused.
    /// </summary>
    private static ReadOnlyCollection<FabricationDocumentationSvgSegment> ParsePathData(string data)
    {
        var commands = data.Split(' ');
        if (commands.Length == 0 || commands.Length % 6 != 0 || commands.Any(static token => token.Length == 0))
            throw PathRefusal("A fabrication-document path does not use the canonical segment grammar.");
        var segments = new List<FabricationDocumentationSvgSegment>(commands.Length / 6);
        for (var index = 0; index < commands.Length; index += 6)
        {
            if (commands[index] != "M" || commands[index + 3] != "L")
                throw PathRefusal("A fabrication-document path uses an unsupported drawing command.");
            var start = new Vector2L(ParseCanonicalLong(commands[index + 1]),
                ParseCanonicalLong(commands[index + 2]));
            var end = new Vector2L(ParseCanonicalLong(commands[index + 4]),
                ParseCanonicalLong(commands[index + 5]));
            // Zero-length segments are refused, so every stored segment has distinct endpoints.
            if (start == end)
                throw PathRefusal("A fabrication-document visible path contains a zero-length segment.");
            segments.Add(new FabricationDocumentationSvgSegment(start, end));
        }
        return new ReadOnlyCollection<FabricationDocumentationSvgSegment>(segments);
    }

    /// <summary>
    /// The collision envelope must fully contain the logical envelope. Each envelope is first
    /// checked on its own for non-inverted bounds.
    /// </summary>
    private static FabricationDocumentationSvgTextBounds ParseTextBounds(XElement element)
    {
        var (minX, minY, maxX, maxY) = ParseBounds(element,
            "data-logical-min-x-nm", "data-logical-min-y-nm", "data-logical-max-x-nm", "data-logical-max-y-nm");
        var (collisionMinX, collisionMinY, collisionMaxX, collisionMaxY) = ParseBounds(element,
            "data-collision-min-x-nm", "data-collision-min-y-nm",
            "data-collision-max-x-nm", "data-collision-max-y-nm");
        // For example, logical 0..100 inside collision -5..105 passes on that axis, while a
        // collision minimum of 10 above a logical minimum of 0 is refused.
        if (collisionMinX > minX || collisionMinY > minY || collisionMaxX < maxX || collisionMaxY < maxY)
            throw Structure("A visible text collision envelope does not contain its logical envelope.");
        return new FabricationDocumentationSvgTextBounds(minX, minY, maxX, maxY,
            collisionMinX, collisionMinY, collisionMaxX, collisionMaxY);
    }

    /// <summary>
    /// Checks panel geometry only; the values are not returned.
    /// </summary>
    private static void ParsePanelBounds(XElement element)
    {
        var x = ParseCanonicalLong(Attribute(element, "data-panel-x-nm"));
        var y = ParseCanonicalLong(Attribute(element, "data-panel-y-nm"));
        var width = ParseCanonicalLong(Attribute(element, "data-panel-width-nm"));
        var height = ParseCanonicalLong(Attribute(element, "data-panel-height-nm"));
        var padding = ParseCanonicalLong(Attribute(element, "data-padding-nm"));
        if (width <= 0 || height <= 0 || padding < 0)
            throw Structure("A document panel has invalid dimensions or padding.");
        // Checked addition requires x + width and y + height to fit in a long. For example, x =
        // long.MaxValue with width 1 throws OverflowException, which Read reports as
        // UnsafeOrMalformedXml rather than as a structure refusal.
        checked { _ = x + width; _ = y + height; }
    }

    /// <summary>
    /// Equal minimum and maximum values are accepted, so a zero-size box is valid; only inverted
    /// bounds are refused.
    /// </summary>
    private static (long MinX, long MinY, long MaxX, long MaxY) ParseBounds(
        XElement element,
        string minXName,
        string minYName,
        string maxXName,
        string maxYName)
    {
        var minX = ParseCanonicalLong(Attribute(element, minXName));
        var minY = ParseCanonicalLong(Attribute(element, minYName));
        var maxX = ParseCanonicalLong(Attribute(element, maxXName));
        var maxY = ParseCanonicalLong(Attribute(element, maxYName));
        if (maxX < minX || maxY < minY)
            throw Structure("A fabrication-document bounds declaration is inverted.");
        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// The viewBox must be four canonical integers separated by single spaces. The origin may be
    /// any long, including a negative one, while width and height must be positive.
    /// </summary>
    private static void ParseViewBox(string value)
    {
        var fields = value.Split(' ');
        if (fields.Length != 4 || fields.Any(static field => field.Length == 0))
            throw Structure("The fabrication-document viewBox is not canonical.");
        ParseCanonicalLong(fields[0]);
        ParseCanonicalLong(fields[1]);
        var width = ParseCanonicalLong(fields[2]);
        var height = ParseCanonicalLong(fields[3]);
        if (width <= 0 || height <= 0)
            throw Structure("The fabrication-document viewBox has non-positive dimensions.");
    }

    /// <summary>
    /// Parses "x,y" pairs separated by semicolons, then checks the point count for the kind: one
    /// for TextOrigin, two for LineSegment and at least three for Polygon. For example, "0,0;100,0"
    /// passes as LineSegment, fails as TextOrigin and fails as Polygon. Malformed coordinates are
    /// refused before the kind is looked at.
    /// </summary>
    private static ImmutableArray<Vector2L> ParseGeometry(
        string value,
        FabricationNoteGeometryKind kind)
    {
        var pairs = value.Split(';');
        var builder = ImmutableArray.CreateBuilder<Vector2L>(pairs.Length);
        foreach (var pair in pairs)
        {
            var coordinates = pair.Split(',');
            if (coordinates.Length != 2)
                throw Structure("A note geometry coordinate list is invalid.");
            builder.Add(new Vector2L(ParseCanonicalLong(coordinates[0]),
                ParseCanonicalLong(coordinates[1])));
        }

        var expectedCount = kind switch
        {
            FabricationNoteGeometryKind.TextOrigin => 1,
            FabricationNoteGeometryKind.LineSegment => 2,
            FabricationNoteGeometryKind.Polygon => 3,
            _ => throw Structure("A note geometry kind is unsupported."),
        };
        if (builder.Count != expectedCount && kind != FabricationNoteGeometryKind.Polygon)
            throw Structure("A note geometry point census disagrees with its geometry kind.");
        if (kind == FabricationNoteGeometryKind.Polygon && builder.Count < expectedCount)
            throw Structure("A note polygon has fewer than three points.");
        return builder.ToImmutable();
    }

    /// <summary>
    /// Sealed content is the base64 of UTF-8 bytes plus the lowercase hex SHA-256 of those bytes.
    /// The base64 must decode and re-encode to the same spelling, the hash must match, and the
    /// bytes must be strict UTF-8. Every failure here is InvalidContentSeal.
    /// </summary>
    private static string ParseContent(XElement element, string stem)
    {
        var base64 = Attribute(element, "data-" + stem + "-utf8-base64");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException exception)
        {
            throw Refuse(FabricationDocumentationSvgReadIssueCode.InvalidContentSeal,
                "The exact '" + stem + "' payload is not canonical base64.", exception);
        }
        // The round-trip check refuses spellings that Convert accepts but never produces, such as
        // embedded whitespace, so each payload has exactly one accepted form.
        if (!string.Equals(Convert.ToBase64String(bytes), base64, StringComparison.Ordinal))
            throw Refuse(FabricationDocumentationSvgReadIssueCode.InvalidContentSeal,
                "The exact '" + stem + "' payload uses a noncanonical base64 spelling.");
        // Convert.ToHexString returns uppercase, so it is lowered to match the lowercase hex
        // expected in the attribute.
        var expectedHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(Attribute(element, "data-" + stem + "-sha256"), expectedHash,
                StringComparison.Ordinal))
            throw Refuse(FabricationDocumentationSvgReadIssueCode.InvalidContentSeal,
                "The exact '" + stem + "' payload hash does not match its bytes.");
        try { return s_strictUtf8.GetString(bytes); }
        catch (DecoderFallbackException exception)
        {
            throw Refuse(FabricationDocumentationSvgReadIssueCode.InvalidContentSeal,
                "The exact '" + stem + "' payload is not strict UTF-8.", exception);
        }
    }

    /// <summary>
    /// Takes the expected presence from the element's own flag; callers use this form when nothing
    /// outside the element fixes the expectation.
    /// </summary>
    private static string? ParseOptionalContentFromElement(XElement element, string stem)
    {
        var present = ParseBoolean(Attribute(element, "data-" + stem + "-present"));
        return ParseOptionalContent(element, stem, present);
    }

    /// <summary>
    /// The flag must equal the caller's expectation, and the base64 and hash attributes must both
    /// exist exactly when the content is present. The result is null when the content is absent.
    /// </summary>
    private static string? ParseOptionalContent(XElement element, string stem, bool present)
    {
        if (ParseBoolean(Attribute(element, "data-" + stem + "-present")) != present)
            throw Structure("The optional '" + stem + "' presence declaration is inconsistent.");
        var hasBase64 = element.Attribute("data-" + stem + "-utf8-base64") is not null;
        var hasHash = element.Attribute("data-" + stem + "-sha256") is not null;
        if (present != hasBase64 || present != hasHash)
            throw Structure("The optional '" + stem + "' payload has incomplete presence evidence.");
        return present ? ParseContent(element, stem) : null;
    }

    /// <summary>
    /// Maps a content name to its pair of attributes. For example, "prefix" becomes
    /// "data-prefix-utf8-base64" and "data-prefix-sha256".
    /// </summary>
    private static void AddContentAttributeNames(ICollection<string> names, string stem)
    {
        names.Add("data-" + stem + "-utf8-base64");
        names.Add("data-" + stem + "-sha256");
    }

    private static void AddOptionalContentAttributeNames(
        XElement element,
        ICollection<string> names,
        string stem)
    {
        if (ParseBoolean(Attribute(element, "data-" + stem + "-present")))
            AddContentAttributeNames(names, stem);
    }

    /// <summary>
    /// Each metadata kind has one fixed source key; a metadata row's key and owner must agree with
    /// it.
    /// </summary>
    private static string MetadataSourceKey(FabricationMetadataKind kind) => kind switch
    {
        FabricationMetadataKind.CopperFinish => "copper_finish",
        FabricationMetadataKind.EdgePlating => "edge_plating",
        FabricationMetadataKind.DielectricConstraints => "dielectric_constraints",
        FabricationMetadataKind.EdgeConnector => "edge_connector",
        _ => throw Structure("A fabrication metadata kind is unsupported."),
    };

    /// <summary>
    /// Checks the element name, the exact attribute set and the literal ID. The error message names
    /// the expected ID to show which group in the fixed order failed.
    /// </summary>
    private static XElement RequireGroup(
        XElement element,
        string id,
        IReadOnlyList<string> attributes)
    {
        RequireName(element, "g");
        RequireAttributes(element, attributes);
        if (!string.Equals(Attribute(element, "id"), id, StringComparison.Ordinal))
            throw Structure("The fabrication-document group '" + id + "' is missing or out of order.");
        return element;
    }

    /// <summary>
    /// A description has no attributes, no child elements and exactly the expected text, with no
    /// surrounding whitespace.
    /// </summary>
    private static void RequireDescriptionElement(XElement element, string expected)
    {
        RequireName(element, "desc");
        RequireAttributes(element, []);
        if (element.HasElements || !string.Equals(element.Value, expected, StringComparison.Ordinal))
            throw Structure("A fabrication-document semantic description is missing or inconsistent.");
    }

    /// <summary>
    /// Compares the full expanded name, namespace included, not just the local name.
    /// </summary>
    private static void RequireName(XElement element, string localName)
    {
        if (element.Name != s_svg + localName)
            throw Structure("Expected an SVG '" + localName + "' element.");
    }

    /// <summary>
    /// Requires the element's attribute names to be exactly the expected set, with nothing missing
    /// and nothing extra, compared after ordinal sorting. Namespace declarations are skipped, so
    /// the root's xmlns never counts toward the census.
    /// </summary>
    private static void RequireAttributes(XElement element, IEnumerable<string> expectedNames)
    {
        var names = element.Attributes().Where(static attribute => !attribute.IsNamespaceDeclaration)
            .Select(static attribute => attribute.Name.LocalName).Order(StringComparer.Ordinal).ToArray();
        var expected = expectedNames.Order(StringComparer.Ordinal).ToArray();
        if (!names.AsSpan().SequenceEqual(expected.AsSpan(), StringComparer.Ordinal))
            throw Structure("The SVG '" + element.Name.LocalName + "' attribute census is not canonical.");
    }

    /// <summary>
    /// A missing attribute is refused as a structure issue rather than producing null, so callers
    /// can read attributes that decide the census before the census itself is checked.
    /// </summary>
    private static string Attribute(XElement element, string name) =>
        element.Attribute(name)?.Value ?? throw Structure(
            "A fabrication-document element lacks required attribute '" + name + "'.");
    /// <summary>
    /// A token must be non-empty, have no leading or trailing whitespace and contain no control
    /// characters.
    /// </summary>
    private static string RequireToken(string value)
    {
        if (value.Length == 0 || !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Any(char.IsControl))
            throw Structure("A fabrication-document semantic token is empty or noncanonical.");
        return value;
    }
    /// <summary>
    /// Only the exact lowercase words are accepted; "True" or "1" is refused.
    /// </summary>
    private static bool ParseBoolean(string text) => text switch
    {
        "true" => true,
        "false" => false,
        _ => throw Structure("A fabrication-document boolean token is invalid."),
    };

    /// <summary>
    /// The value must survive a round trip: parse, print with the invariant culture, and compare
    /// the text. For example, "007", "+5" and "-0" all parse, but they print as "7", "5" and "0"
    /// and are refused; values out of the long range fail to parse.
    /// </summary>
    private static long ParseCanonicalLong(string text)
    {
        if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                out var parsed) ||
            !string.Equals(parsed.ToString(CultureInfo.InvariantCulture), text, StringComparison.Ordinal))
            throw Structure("A fabrication-document integer is invalid or noncanonical.");
        return parsed;
    }

    /// <summary>
    /// Narrows a canonical long into the int range, refusing values outside it instead of
    /// truncating them.
    /// </summary>
    private static int ParseCanonicalInt(string text)
    {
        var value = ParseCanonicalLong(text);
        if (value < int.MinValue || value > int.MaxValue)
            throw Structure("A fabrication-document integer exceeds the supported range.");
        return (int)value;
    }

    private static int ParseNonNegativeInt(string text)
    {
        var value = ParseCanonicalInt(text);
        if (value < 0)
            throw Structure("A fabrication-document count must be non-negative.");
        return value;
    }

    private static int ParsePositiveInt(string text)
    {
        var value = ParseCanonicalInt(text);
        if (value <= 0)
            throw Structure("A fabrication-document count must be positive.");
        return value;
    }

    /// <summary>
    /// The literal "none" stands for an absent value; anything else must be a canonical integer.
    /// </summary>
    private static long? ParseNullableLong(string text) =>
        string.Equals(text, "none", StringComparison.Ordinal) ? null : ParseCanonicalLong(text);

    /// <summary>
    /// Only the hyphenated "D" form as ToString prints it is accepted. Because ToString prints
    /// lowercase hex, an uppercase GUID parses but fails the round-trip check.
    /// </summary>
    private static Guid ParseCanonicalGuid(string text)
    {
        if (!Guid.TryParseExact(text, "D", out var parsed) ||
            !string.Equals(parsed.ToString("D", CultureInfo.InvariantCulture), text, StringComparison.Ordinal))
            throw Structure("A fabrication-document UUID is invalid or noncanonical.");
        return parsed;
    }

    private static Guid? ParseNullableGuid(string text) =>
        string.Equals(text, "none", StringComparison.Ordinal) ? null : ParseCanonicalGuid(text);

    /// <summary>
    /// Uses a "R" round trip and refuses non-finite values. For example, "90" passes but "90.0"
    /// prints as "90" and is refused, and "NaN" or "Infinity" is refused even though it parses.
    /// </summary>
    private static double ParseCanonicalDouble(string text)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
            !double.IsFinite(parsed) ||
            !string.Equals(parsed.ToString("R", CultureInfo.InvariantCulture), text, StringComparison.Ordinal))
            throw Structure("A fabrication-document floating-point value is invalid or noncanonical.");
        return parsed;
    }

    /// <summary>
    /// Layers are written as their numeric enum values; any number that is not a defined LayerId
    /// member is refused.
    /// </summary>
    private static LayerId ParseLayer(string text)
    {
        var value = (LayerId)ParseCanonicalInt(text);
        if (!Enum.IsDefined(value))
            throw Structure("A fabrication-document layer ID is unsupported.");
        return value;
    }

    /// <summary>
    /// A token is the enum member name in lowercase. FirstOrDefault returns the default member when
    /// nothing matches, so the second comparison catches that case. For example, for a member named
    /// Aligned only "aligned" is accepted and "Aligned" is refused.
    /// </summary>
    private static T ParseEnumToken<T>(string text) where T : struct, Enum
    {
        var value = Enum.GetValues<T>().FirstOrDefault(candidate =>
            string.Equals(candidate.ToString().ToLowerInvariant(), text, StringComparison.Ordinal));
        if (!string.Equals(value.ToString().ToLowerInvariant(), text, StringComparison.Ordinal))
            throw Structure("A fabrication-document " + typeof(T).Name + " token is unsupported.");
        return value;
    }

    /// <summary>
    /// "none" yields null; any other text must be a valid token.
    /// </summary>
    private static T? ParseNullableEnumToken<T>(string text) where T : struct, Enum =>
        string.Equals(text, "none", StringComparison.Ordinal) ? null : ParseEnumToken<T>(text);

    /// <summary>
    /// An invalid result carries no observation, only the issue code and the diagnostic text.
    /// </summary>
    private static FabricationDocumentationSvgReadResult Invalid(
        FabricationDocumentationSvgReadIssueCode code,
        string diagnostic) => new(
            null,
            code,
            DetachedFabricationFileCensusGuards.RequireText(diagnostic, nameof(diagnostic)));

    /// <summary>
    /// Shortcut for the InvalidStructure code; callers throw the returned exception themselves.
    /// </summary>
    private static ReaderRefusalException Structure(string message) =>
        Refuse(FabricationDocumentationSvgReadIssueCode.InvalidStructure, message);
    /// <summary>
    /// Shortcut for InvalidPathCensusOrOwnership, used for path grammar, index and owner
    /// mismatches.
    /// </summary>
    private static ReaderRefusalException PathRefusal(string message) =>
        Refuse(FabricationDocumentationSvgReadIssueCode.InvalidPathCensusOrOwnership, message);
    private static ReaderRefusalException Refuse(
        FabricationDocumentationSvgReadIssueCode code,
        string message,
        Exception? innerException = null) => new(code, message, innerException);

    /// <summary>
    /// With throwOnInvalidBytes set, malformed byte sequences throw instead of decoding to
    /// replacement characters. This applies both to the document body and to every sealed payload.
    /// </summary>
    private static readonly UTF8Encoding s_strictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Every element must be in this namespace, and it is the only namespace the root may declare.
    /// </summary>
    private static readonly XNamespace s_svg = "http://www.w3.org/2000/svg";

    /// <summary>
    /// Mutable state for a single Read call. PathIndex and Paths advance together in ParsePath, and
    /// LabelCount advances in ParseText and ParseDimensionLabel. ParseDocument compares all three
    /// with the root's declarations.
    /// </summary>
    private sealed class ParseContext
    {
        internal int PathIndex { get; set; }
        internal int LabelCount { get; set; }
        internal List<FabricationDocumentationSvgPathObservation> Paths { get; } = [];
    }
}
