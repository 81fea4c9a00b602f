/*
 * Validates a drill-map SVG byte payload against one exact canonical form. It returns either a
 * typed observation of its drill files, tools and hits, or an invalid result carrying a
 * diagnostic. Read checks the byte envelope and the root identity, then walks the drill-hits group
 * down through ParseFile, ParseTool and ParseHit. Each level checks its children against declared
 * counts, IDs and a rebuilt desc text before building its record. One HashSet of source item GUIDs
 * is threaded through every level, so a source drill identity can appear only once in the whole
 * document. ValidateLegend runs last because it compares the visible legend against the files
 * already parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Export;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.AI.Ir.Production;

internal static class DrillMapPopulationReader
{
    /// <summary>
    /// Scale between the nanometre integers stored in attributes and the millimetre text in
    /// descriptions; for example, 800000 nm divided by this and formatted F3 gives "0.800".
    /// </summary>
    private const long NanometersPerMillimeter = 1_000_000;

    /// <summary>
    /// Returns a result whose observation is non-null only when every check passes. A failing check
    /// throws, and the catch below turns the listed exception types into an invalid result.
    /// Exceptions of other types are not caught here.
    /// </summary>
    internal static DrillMapPopulationReadResult Read(ReadOnlyMemory<byte> exactBytes)
    {
        // Copies the input so the same bytes are both decoded and hashed into the observation.
        var bytes = exactBytes.ToArray();
        try
        {
            // A payload that starts with a UTF-8 BOM is rejected outright. The strict decoder
            // would otherwise carry the BOM into the text, ahead of the XML declaration.
            if (bytes.Length == 0 ||
                bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble))
            {
                return Invalid("The drill-map payload is empty or begins with a UTF-8 byte-order mark.");
            }

            // The encoding is built with throwOnInvalidBytes, so malformed UTF-8 throws
            // DecoderFallbackException, which the catch filter handles.
            string text = s_strictUtf8.GetString(bytes);
            // Canonical envelope: no carriage returns, exactly one trailing LF (ending in "\n\n"
            // is rejected), and this exact declaration line first, so a CRLF or single-quoted
            // variant is refused.
            if (text.Contains('\r') ||
                !text.EndsWith('\n') ||
                text.EndsWith("\n\n", StringComparison.Ordinal) ||
                !text.StartsWith(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n",
                    StringComparison.Ordinal))
            {
                return Invalid(
                    "The drill-map payload does not have the canonical UTF-8/LF XML envelope.");
            }

            // DTDs are prohibited and no resolver is set, so no external or inline DTD is
            // processed; a DOCTYPE makes the reader throw XmlException.
            XmlReaderSettings settings = new()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };
            // PreserveWhitespace keeps text nodes as written, so the desc values later compared
            // with Ordinal equality are not normalised.
            XDocument document;
            using (StringReader stringReader = new(text))
            using (XmlReader reader = XmlReader.Create(stringReader, settings))
                document = XDocument.Load(
                    reader,
                    LoadOptions.PreserveWhitespace);
            // Rejects any document type node that reaches the loaded tree.
            if (document.DocumentType is not null)
            {
                throw new FormatException(
                    "A canonical drill map cannot contain a document type.");
            }

            XElement root = document.Root ??
                throw new FormatException("The drill-map SVG has no root element.");
            // The root must be an SVG-namespace svg element whose six identity attributes match
            // these literals exactly. A missing attribute throws from Attribute rather than
            // failing the comparison.
            if (root.Name != s_svg + "svg" ||
                !string.Equals(Attribute(root, "data-schema-id"),
                    "torlavo.drill-map", StringComparison.Ordinal) ||
                !string.Equals(Attribute(root, "data-schema-version"), "1",
                    StringComparison.Ordinal) ||
                !string.Equals(Attribute(root, "data-producer-id"),
                    "TorlaVo.Core.Export.DrillMapDocumentExporter",
                    StringComparison.Ordinal) ||
                !string.Equals(Attribute(root, "data-producer-version"), "1",
                    StringComparison.Ordinal) ||
                !string.Equals(Attribute(root, "data-coordinate-transform"),
                    "origin-subtracted-y-negated", StringComparison.Ordinal) ||
                !string.Equals(Attribute(root, "data-authorizes-fabrication-release"),
                    "false", StringComparison.Ordinal))
            {
                throw new FormatException(
                    "The drill-map schema, producer, transform, or authority identity is unsupported.");
            }
            // Searches every descendant, not just direct children, so a text element anywhere
            // rejects the map.
            if (document.Descendants(s_svg + "text").Any())
            {
                throw new FormatException(
                    "The canonical drill map must use paths rather than host-font SVG text.");
            }

            // Origin values must be canonical integers; ParseHit uses them to check every plotted
            // coordinate.
            long originX = ParseCanonicalLong(Attribute(root, "data-origin-x-nm"));
            long originY = ParseCanonicalLong(Attribute(root, "data-origin-y-nm"));
            // Only one direct child group with this id is allowed, and it must contain at least
            // one direct SVG path.
            XElement outline = SingleDirectGroup(root, "board-outline");
            if (!outline.Elements(s_svg + "path").Any())
            {
                throw new FormatException("The drill map has no visible board-outline path.");
            }

            XElement holes = SingleDirectGroup(root, "drill-hits");
            // Each direct g child of drill-hits is parsed as one file in document order. The
            // shared sourceIds set spans all files, tools and hits.
            List<DrillMapFileObservation> files = [];
            HashSet<Guid> sourceIds = [];
            foreach (XElement fileElement in holes.Elements(s_svg + "g"))
                files.Add(ParseFile(
                    fileElement, originX, originY, sourceIds));
            // File suffixes must be unique under ordinal comparison, so suffixes differing only in
            // case count as distinct.
            if (files.Select(file => file.Suffix)
                    .Distinct(StringComparer.Ordinal).Count() != files.Count)
            {
                throw new FormatException("The drill map contains duplicate file roles.");
            }

            // Runs after every file is parsed because the expected legend labels are built from
            // the parsed files.
            ValidateLegend(root, files);
            // Success carries the hash of the exact input bytes, the origin and the files; the
            // diagnostic is null.
            return new DrillMapPopulationReadResult(
                new DrillMapPopulationObservation(
                    ArtifactHash.Compute(bytes), originX, originY, files),
                Diagnostic: null);
        }
        catch (Exception exception) when (
            exception is DecoderFallbackException or XmlException
                or FormatException or InvalidOperationException or ArgumentException
                or OverflowException)
        {
            // The exception type name is appended, for example "(OverflowException)" when a
            // checked coordinate subtraction overflows.
            return Invalid(
                "The drill-map payload is invalid or noncanonical (" +
                exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Parses one drill file group. Its direct g children are tools; other SVG children are not
    /// inspected here.
    /// </summary>
    private static DrillMapFileObservation ParseFile(
        XElement element,
        long originX,
        long originY,
        HashSet<Guid> sourceIds)
    {
        // The suffix is validated by the shared portable-segment guard before being used to build
        // the expected group ID, such as "drill-file-" + suffix.
        string suffix = DetachedFabricationFileCensusGuards.RequirePortableSegment(
            Attribute(element, "data-suffix"), "data-suffix");
        if (!string.Equals(Attribute(element, "id"), "drill-file-" + suffix,
                StringComparison.Ordinal))
        {
            throw new FormatException("A drill-map file group has an inconsistent ID.");
        }

        DrillProgramPlating plating = ParsePlating(
            Attribute(element, "data-plating"));
        DrillProgramProcess process = ParseProcess(
            Attribute(element, "data-process"));
        LayerId startLayer = ParseEnum<LayerId>(
            Attribute(element, "data-start-layer"));
        LayerId endLayer = ParseEnum<LayerId>(
            Attribute(element, "data-end-layer"));
        // Both counts may be zero and are checked against the parsed tools below, not trusted.
        int toolCount = ParseNonNegativeInt(Attribute(element, "data-tool-count"));
        int declaredHitCount = ParseNonNegativeInt(
            Attribute(element, "data-hit-count"));
        List<DrillMapToolObservation> tools = [];
        // Tools are parsed in document order; ParseTool checks each tool's own ID against this
        // file's suffix.
        foreach (XElement toolElement in element.Elements(s_svg + "g"))
            tools.Add(ParseTool(toolElement, suffix, originX, originY, sourceIds));
        // The tool count and the summed hit count must match the declarations, and tool numbers
        // must run 1, 2, 3… in document order; for example, tools numbered T1, T3 fail at index 1,
        // which expects 2.
        if (tools.Count != toolCount ||
            tools.Sum(tool => tool.Hits.Count) != declaredHitCount ||
            tools.Select((tool, index) => new { tool, index })
                .Any(entry => entry.tool.Number != entry.index + 1))
        {
            throw new FormatException(
                "A drill-map file tool or hit census disagrees with its declarations.");
        }

        // Layers print as their enum names. For a file "a" with 2 tools and 5 hits, the expected
        // text has the form "a, plated, through, X to Y, 2 tools, 5 hits".
        string expectedDescription =
            FormattableString.Invariant(
                $"{suffix}, {FormatPlating(plating)}, {FormatProcess(process)}, {startLayer} to {endLayer}, {tools.Count} tools, {declaredHitCount} hits");
        RequireDescription(element, expectedDescription);
        return new DrillMapFileObservation(
            suffix, plating, process, startLayer, endLayer, tools);
    }

    /// <summary>
    /// Parses one tool group. Every direct g child must be a drill-hit; its ID must embed both the
    /// file suffix and the tool number.
    /// </summary>
    private static DrillMapToolObservation ParseTool(
        XElement element,
        string fileSuffix,
        long originX,
        long originY,
        HashSet<Guid> sourceIds)
    {
        int toolNumber = ParseToolNumber(Attribute(element, "data-tool"));
        if (!string.Equals(Attribute(element, "id"),
                $"drill-file-{fileSuffix}-tool-{toolNumber}", StringComparison.Ordinal))
        {
            throw new FormatException("A drill-map tool group has an inconsistent ID.");
        }

        // The diameter must be a positive canonical integer; every hit under this tool must repeat
        // it exactly.
        long toolDiameter = ParsePositiveLong(Attribute(element, "data-diameter-nm"));
        DrillProgramFunction toolFunction = ParseFunction(
            Attribute(element, "data-function"));
        List<DrillMapHitObservation> hits = [];
        foreach (XElement hitElement in element.Elements(s_svg + "g"))
        {
            if (!string.Equals(Attribute(hitElement, "class"), "drill-hit",
                    StringComparison.Ordinal))
            {
                throw new FormatException(
                    "A drill-map tool contains an unsupported child group.");
            }
            hits.Add(ParseHit(
                hitElement, fileSuffix, toolNumber, toolDiameter, toolFunction,
                originX, originY, sourceIds));
        }
        // Hit indices must equal their one-based position, so indices 1, 2, 4 fail at offset 2. An
        // empty tool passes this check.
        if (hits.Select(hit => hit.Index).Where(
                (index, offset) => index != offset + 1).Any())
        {
            throw new FormatException(
                "Drill-map hit indices must be contiguous and one-based within each tool.");
        }

        // Decimal division keeps the F3 text exact; for example, 1234567 nm gives 1.234567 and
        // prints as "1.235".
        decimal diameterMm = (decimal)toolDiameter / NanometersPerMillimeter;
        string expectedDescription =
            FormattableString.Invariant(
                $"T{toolNumber}, {diameterMm:F3} mm, {FormatFunction(toolFunction)}, {hits.Count} hits");
        RequireDescription(element, expectedDescription);
        return new DrillMapToolObservation(
            toolNumber, toolDiameter, toolFunction, hits);
    }

    /// <summary>
    /// Parses one hit. It requires consistency with its parent file and tool, the declared
    /// coordinate transform, a shape-specific slot census and an exact description.
    /// </summary>
    private static DrillMapHitObservation ParseHit(
        XElement element,
        string fileSuffix,
        int toolNumber,
        long toolDiameter,
        DrillProgramFunction toolFunction,
        long originX,
        long originY,
        HashSet<Guid> sourceIds)
    {
        // The hit repeats its parent's file suffix and tool identity. A mismatch means the hit is
        // placed under the wrong group.
        if (!string.Equals(Attribute(element, "data-file"), fileSuffix,
                StringComparison.Ordinal) ||
            ParseToolNumber(Attribute(element, "data-tool")) != toolNumber)
        {
            throw new FormatException("A drill-map hit names the wrong parent file or tool.");
        }

        int hitIndex = ParsePositiveInt(Attribute(element, "data-hit-index"));
        DrillProgramFunction function = ParseFunction(
            Attribute(element, "data-source-kind"));
        if (function != toolFunction)
        {
            throw new FormatException(
                "A drill-map hit function disagrees with its tool.");
        }

        PadDrillShape shape = ParseShape(Attribute(element, "data-shape"));
        long diameter = ParsePositiveLong(Attribute(element, "data-diameter-nm"));
        long majorDimension = ParsePositiveLong(
            Attribute(element, "data-major-dimension-nm"));
        // Circle hits need a major dimension equal to the diameter; oblong hits need one strictly
        // larger. Both must equal the tool diameter.
        if (diameter != toolDiameter ||
            (shape == PadDrillShape.Circle && majorDimension != diameter) ||
            (shape == PadDrillShape.Oblong && majorDimension <= diameter))
        {
            throw new FormatException(
                "A drill-map hit diameter or major dimension is inconsistent.");
        }

        Guid sourceItemId = ParseCanonicalGuid(
            Attribute(element, "data-source-item-id"));
        // HashSet.Add returns false for a GUID seen anywhere earlier in the document, across files
        // and tools.
        if (!sourceIds.Add(sourceItemId))
            throw new FormatException("The drill map duplicates a source drill identity.");

        long sourceX = ParseCanonicalLong(Attribute(element, "data-source-x-nm"));
        long sourceY = ParseCanonicalLong(Attribute(element, "data-source-y-nm"));
        long plotX = ParseCanonicalLong(Attribute(element, "data-plot-x-nm"));
        long plotY = ParseCanonicalLong(Attribute(element, "data-plot-y-nm"));
        // The checked block makes an overflowing subtraction throw OverflowException instead of
        // wrapping, and Read converts it to a diagnostic.
        checked
        {
            // Plot is source minus origin, with Y negated. For example, origin (1000, 2000) and
            // source (1500, 2500) must plot at (500, -500).
            if (plotX != sourceX - originX || plotY != -(sourceY - originY))
            {
                throw new FormatException(
                    "A drill-map hit does not obey its declared coordinate transform.");
            }
        }

        Guid? sourceOwnerId = null;
        string? sourceOwnerReference = null;
        string? sourcePadNumber = null;
        ViaType? viaType = null;
        LayerId? startLayer = null;
        LayerId? endLayer = null;
        // Component hits need owner ID, reference and pad number, and must not carry via
        // attributes. Via hits need via type and layer span, and must not carry owner attributes.
        // The owner ID is not added to sourceIds, so many hits may share one owner.
        if (function == DrillProgramFunction.Component)
        {
            sourceOwnerId = ParseCanonicalGuid(
                Attribute(element, "data-source-owner-id"));
            sourceOwnerReference = Attribute(element, "data-source-owner-reference");
            sourcePadNumber = Attribute(element, "data-source-pad-number");
            if (HasAnyAttribute(element, "data-via-type", "data-start-layer",
                    "data-end-layer"))
            {
                throw new FormatException(
                    "A component drill-map hit has incomplete or conflicting source ownership.");
            }
        }
        else
        {
            viaType = ParseEnum<ViaType>(Attribute(element, "data-via-type"));
            startLayer = ParseEnum<LayerId>(Attribute(element, "data-start-layer"));
            endLayer = ParseEnum<LayerId>(Attribute(element, "data-end-layer"));
            if (HasAnyAttribute(element, "data-source-owner-id",
                    "data-source-owner-reference", "data-source-pad-number"))
            {
                throw new FormatException(
                    "A via drill-map hit unexpectedly names a component owner.");
            }
        }

        // Each slot coordinate is optional, but any that is present must be a canonical integer.
        long? slotStartX = OptionalLong(element, "data-slot-start-x-nm");
        long? slotStartY = OptionalLong(element, "data-slot-start-y-nm");
        long? slotEndX = OptionalLong(element, "data-slot-end-x-nm");
        long? slotEndY = OptionalLong(element, "data-slot-end-y-nm");
        bool hasSlot = slotStartX.HasValue && slotStartY.HasValue &&
                       slotEndX.HasValue && slotEndY.HasValue;
        bool hasPartialSlot = slotStartX.HasValue || slotStartY.HasValue ||
                              slotEndX.HasValue || slotEndY.HasValue;
        // Parsed as (shape is Oblong) != hasSlot, so oblongs need all four endpoints and circles
        // need none. Any partial set of endpoints fails either way.
        if (shape == PadDrillShape.Oblong != hasSlot || (hasPartialSlot && !hasSlot))
        {
            throw new FormatException(
                "A drill-map slot endpoint census is incomplete or conflicts with its shape.");
        }
        if (hasSlot)
        {
            checked
            {
                // The slot endpoints are in plot space, and their midpoint must be the hit's plot
                // centre. For example, plot (0, 0) accepts start (-200, 0) and end (200, 0). A
                // zero-length slot is refused.
                if (slotStartX!.Value + slotEndX!.Value != 2 * plotX ||
                    slotStartY!.Value + slotEndY!.Value != 2 * plotY ||
                    (slotStartX == slotEndX && slotStartY == slotEndY))
                {
                    throw new FormatException(
                        "A drill-map slot centerline is inconsistent with its hit center.");
                }
            }
        }

        // Visible geometry census: two direct paths for an oblong and one for a circle.
        var paths = element.Elements(s_svg + "path").ToArray();
        if (paths.Length != (shape == PadDrillShape.Oblong ? 2 : 1))
        {
            throw new FormatException(
                "A drill-map hit does not have the required visible path census.");
        }

        // For example, via hit 3 of T2 at plot (500, -500) must read "via T2 hit 3 at (500, -500)
        // nm".
        string expectedDescription =
            FormattableString.Invariant(
                $"{FormatFunction(function)} T{toolNumber} hit {hitIndex} at ({plotX}, {plotY}) nm");
        RequireDescription(element, expectedDescription);
        return new DrillMapHitObservation(
            hitIndex, function, shape, diameter, majorDimension, sourceItemId,
            sourceX, sourceY, plotX, plotY, sourceOwnerId, sourceOwnerReference,
            sourcePadNumber, viaType, startLayer, endLayer, slotStartX,
            slotStartY, slotEndX, slotEndY);
    }

    /// <summary>
    /// Checks the legend group's direct g children. All tool symbols come first, one per parsed
    /// tool across all files; then come labels equal, in order, to the sequence from
    /// BuildLegendLabels.
    /// </summary>
    private static void ValidateLegend(
        XElement root, IReadOnlyList<DrillMapFileObservation> files)
    {
        var tools = SingleDirectGroup(root, "drill-legend").Elements(s_svg + "g")
            .ToArray();
        var classes = tools.Select(element => Attribute(element, "class")).ToArray();
        // Each legend child must have a class attribute. Any value other than the two allowed
        // classes rejects the map.
        if (classes.Any(value => value != "legend-tool-symbol" &&
                                 value != "legend-label"))
        {
            throw new FormatException(
                "The visible drill-map legend contains an unsupported group.");
        }

        int symbolCount = classes.Count(value => value == "legend-tool-symbol");
        int expectedCount = files.Sum(file => file.Tools.Count);
        // With 3 tools in total, the first 3 children must be symbols, each with exactly one
        // direct path, and the rest must be labels. Symbols are checked only by count and
        // position, not tied to specific tools.
        if (symbolCount != expectedCount ||
            !classes.Take(symbolCount).All(value => value == "legend-tool-symbol") ||
            !classes.Skip(symbolCount).All(value => value == "legend-label") ||
            tools.Take(symbolCount).Any(element =>
                element.Elements(s_svg + "path").Count() != 1))
        {
            throw new FormatException(
                "The visible drill-map tool-symbol census disagrees with the semantic tools.");
        }

        // Description requires exactly one desc per label, so a label without one throws here
        // before the sequence comparison.
        var actualLabels = tools.Skip(symbolCount).Select(Description).ToArray();
        var expectedLabels = files.SelectMany(BuildLegendLabels).ToArray();
        if (!actualLabels.AsSpan().SequenceEqual(expectedLabels, StringComparer.Ordinal))
        {
            throw new FormatException(
                "The visible drill-map legend disagrees with file, tool, count, or span semantics.");
        }
        if (tools.Skip(symbolCount).Any(element =>
                !element.Elements(s_svg + "path").Any()))
        {
            throw new FormatException(
                "A visible drill-map legend label has no path geometry.");
        }
    }

    /// <summary>
    /// Yields one file label followed by one label per tool, in file and tool order; ValidateLegend
    /// expects the visible labels in the same order.
    /// </summary>
    private static IEnumerable<string> BuildLegendLabels(DrillMapFileObservation file)
    {
        yield return FormattableString.Invariant(
            $"{file.Suffix}: {FormatPlating(file.Plating)}, {FormatProcess(file.Process)}, {file.StartLayer} to {file.EndLayer}, {file.HitCount} hits");
        foreach (var tool in file.Tools)
        {
            // For example, tool 1 of 800000 nm with four round via hits gives "T1: 0.800 mm, via,
            // round, 4 hits".
            yield return FormattableString.Invariant(
                $"T{tool.Number}: {(decimal)tool.DiameterNm / NanometersPerMillimeter:F3} mm, {FormatFunction(tool.Function)}, {FormatGeometry(tool)}, {tool.Hits.Count} hits");
        }
    }

    /// <summary>
    /// Builds the shape text for a tool from its hits. Oblong sizes print as major x diameter, for
    /// example "2.000x0.800 mm slot"; duplicates are collapsed and sorted ordinally, and joined
    /// with " / ".
    /// </summary>
    private static string FormatGeometry(DrillMapToolObservation tool)
    {
        string[] slots = tool.Hits
            .Where(hit => hit.Shape == PadDrillShape.Oblong)
            .Select(hit => FormattableString.Invariant(
                $"{(decimal)hit.MajorDimensionNm / NanometersPerMillimeter:F3}x{(decimal)hit.DiameterNm / NanometersPerMillimeter:F3} mm slot"))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        bool hasRound = tool.Hits.Any(hit => hit.Shape == PadDrillShape.Circle);
        // A tool with no oblong hits, including one with no hits at all, reports "round".
        if (slots.Length == 0)
            return "round";
        string slotText = string.Join(" / ", slots);
        // Mixed tools put "round" first, for example "round / 2.000x0.800 mm slot".
        return hasRound ? "round / " + slotText : slotText;
    }

    /// <summary>
    /// Looks only at direct g children of the parent, so a matching group nested deeper is not
    /// found and does not count.
    /// </summary>
    private static XElement SingleDirectGroup(XElement parent, string id)
    {
        var groups = parent.Elements(s_svg + "g")
            .Where(element => string.Equals(
                (string?)element.Attribute("id"), id, StringComparison.Ordinal))
            .ToArray();
        if (groups.Length != 1)
        {
            throw new FormatException(
                $"The drill map requires exactly one '{id}' group.");
        }
        return groups[0];
    }

    /// <summary>
    /// Required attribute lookup; an absent attribute throws, but an empty value is returned as is.
    /// </summary>
    private static string Attribute(XElement element, string name) =>
        (string?)element.Attribute(name) ??
        throw new FormatException(
            $"The drill-map element lacks required attribute '{name}'.");

    /// <summary>
    /// Used to forbid attributes that belong to the other hit function.
    /// </summary>
    private static bool HasAnyAttribute(XElement element, params string[] names) =>
        names.Any(name => element.Attribute(name) is not null);

    private static void RequireDescription(XElement element, string expected)
    {
        if (!string.Equals(Description(element), expected, StringComparison.Ordinal))
        {
            throw new FormatException(
                "A drill-map semantic description disagrees with its attributes.");
        }
    }

    /// <summary>
    /// Exactly one direct desc child is required. Its Value concatenates all descendant text of
    /// that element.
    /// </summary>
    private static string Description(XElement element)
    {
        var descriptions = element.Elements(s_svg + "desc").ToArray();
        if (descriptions.Length != 1)
        {
            throw new FormatException(
                "A drill-map semantic group requires exactly one description.");
        }
        return descriptions[0].Value;
    }

    /// <summary>
    /// An absent attribute yields null; a present one must still be canonical.
    /// </summary>
    private static long? OptionalLong(XElement element, string name)
    {
        var attribute = element.Attribute(name);
        return attribute is null ? null : ParseCanonicalLong(attribute.Value);
    }

    private static long ParsePositiveLong(string text)
    {
        long value = ParseCanonicalLong(text);
        if (value <= 0)
            throw new FormatException("A drill-map value must be positive.");
        return value;
    }

    /// <summary>
    /// The round-trip comparison accepts only text that long formats back identically. "007", "+5",
    /// "-0" and padded values fail; out-of-range text fails TryParse.
    /// </summary>
    private static long ParseCanonicalLong(string text)
    {
        if (!long.TryParse(text, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out long value) ||
            !string.Equals(
                value.ToString(CultureInfo.InvariantCulture), text,
                StringComparison.Ordinal))
        {
            throw new FormatException("A drill-map integer is invalid or noncanonical.");
        }
        return value;
    }

    /// <summary>
    /// Positive and within int range, so 0 and 2147483648 are both rejected.
    /// </summary>
    private static int ParsePositiveInt(string text)
    {
        long value = ParsePositiveLong(text);
        if (value > int.MaxValue)
            throw new FormatException("A drill-map integer exceeds the supported range.");
        return (int)value;
    }

    /// <summary>
    /// Zero is allowed here, unlike ParsePositiveInt, because files may declare zero tools or hits.
    /// </summary>
    private static int ParseNonNegativeInt(string text)
    {
        long value = ParseCanonicalLong(text);
        if (value < 0 || value > int.MaxValue)
            throw new FormatException("A drill-map count exceeds the supported range.");
        return (int)value;
    }

    /// <summary>
    /// Accepts "T" followed by a canonical positive integer: "T3" gives 3, while "T0", "T03", "t3"
    /// and "T" fail.
    /// </summary>
    private static int ParseToolNumber(string text)
    {
        if (text.Length < 2 || text[0] != 'T')
            throw new FormatException("A drill-map tool identity is invalid.");
        return ParsePositiveInt(text[1..]);
    }

    /// <summary>
    /// Requires the hyphenated 36-character "D" form. Because Guid formats in lowercase, an
    /// uppercase GUID fails the round trip.
    /// </summary>
    private static Guid ParseCanonicalGuid(string text)
    {
        if (!Guid.TryParseExact(text, "D", out Guid value) ||
            !string.Equals(value.ToString("D"), text, StringComparison.Ordinal))
        {
            throw new FormatException("A drill-map UUID is invalid or noncanonical.");
        }
        return value;
    }

    /// <summary>
    /// TryParse would also accept numeric or comma-joined text. IsDefined and the exact round trip
    /// to the member name limit input to a single defined name with exact casing.
    /// </summary>
    private static T ParseEnum<T>(string text) where T : struct, Enum
    {
        if (!Enum.TryParse(text, ignoreCase: false, out T value) ||
            !Enum.IsDefined(value) || !string.Equals(value.ToString(), text, StringComparison.Ordinal))
        {
            throw new FormatException(
                $"A drill-map {typeof(T).Name} value is unsupported.");
        }
        return value;
    }

    /// <summary>
    /// These switches accept only exact lowercase tokens; the Format methods below map back to the
    /// same tokens when rebuilding descriptions.
    /// </summary>
    private static DrillProgramPlating ParsePlating(string text) => text switch
    {
        "plated" => DrillProgramPlating.Plated,
        "non-plated" => DrillProgramPlating.NonPlated,
        _ => throw new FormatException("A drill-map plating value is unsupported."),
    };

    private static DrillProgramProcess ParseProcess(string text) => text switch
    {
        "through" => DrillProgramProcess.Through,
        "blind-buried" => DrillProgramProcess.BlindBuried,
        "microvia" => DrillProgramProcess.Microvia,
        "legacy-mixed-non-through" => DrillProgramProcess.LegacyMixedNonThrough,
        _ => throw new FormatException("A drill-map process value is unsupported."),
    };

    private static DrillProgramFunction ParseFunction(string text) => text switch
    {
        "component" => DrillProgramFunction.Component,
        "via" => DrillProgramFunction.Via,
        _ => throw new FormatException("A drill-map source function is unsupported."),
    };

    private static PadDrillShape ParseShape(string text) => text switch
    {
        "circle" => PadDrillShape.Circle,
        "oblong" => PadDrillShape.Oblong,
        _ => throw new FormatException("A drill-map hit shape is unsupported."),
    };

    /// <summary>
    /// An undefined enum value throws ArgumentOutOfRangeException, which Read catches as an
    /// ArgumentException.
    /// </summary>
    private static string FormatPlating(DrillProgramPlating plating) => plating switch
    {
        DrillProgramPlating.Plated => "plated",
        DrillProgramPlating.NonPlated => "non-plated",
        _ => throw new ArgumentOutOfRangeException(nameof(plating)),
    };

    private static string FormatProcess(DrillProgramProcess process) => process switch
    {
        DrillProgramProcess.Through => "through",
        DrillProgramProcess.BlindBuried => "blind-buried",
        DrillProgramProcess.Microvia => "microvia",
        DrillProgramProcess.LegacyMixedNonThrough => "legacy-mixed-non-through",
        _ => throw new ArgumentOutOfRangeException(nameof(process)),
    };

    private static string FormatFunction(DrillProgramFunction function) => function switch
    {
        DrillProgramFunction.Component => "component",
        DrillProgramFunction.Via => "via",
        _ => throw new ArgumentOutOfRangeException(nameof(function)),
    };

    /// <summary>
    /// Builds the failure result: no observation, and the diagnostic passed through the shared text
    /// guard.
    /// </summary>
    private static DrillMapPopulationReadResult Invalid(string diagnostic) =>
        new(Observation: null,
            DetachedFabricationFileCensusGuards.RequireText(
                diagnostic, nameof(diagnostic)));

    /// <summary>
    /// Every element lookup in this reader is qualified with this namespace, so elements in any
    /// other namespace are not matched by these queries.
    /// </summary>
    private static readonly XNamespace s_svg = "http://www.w3.org/2000/svg";
    /// <summary>
    /// throwOnInvalidBytes makes decoding fail on malformed UTF-8 instead of substituting
    /// replacement characters.
    /// </summary>
    private static readonly UTF8Encoding s_strictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
