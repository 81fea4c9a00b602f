/*
 * Turns the exact bytes of an assembly-drawing SVG into a population document holding the board
 * side, one observation per reference group and the references listed under DnpMarks. Otherwise it
 * returns a result that carries only a diagnostic. Read checks the byte envelope first and then
 * loads the XML with DTDs prohibited. The svg root must have exactly one direct title, exactly one
 * direct g whose id is References, and at most one direct g whose id is DnpMarks. Every element
 * match needs both the local name and the SVG namespace. The first failing check ends the read
 * with its message.
 */
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Linq;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Production;

/// <summary>
/// Internal exact-byte reader for a canonical assembly-drawing SVG. It checks the byte envelope,
/// then reads the board side, the reference groups and the optional DNP marks.
/// </summary>
internal static class AssemblySvgPopulationReader
{
    /// <summary>
    /// An element only matches when it is in this namespace, so an svg root with no default
    /// namespace fails the root check.
    /// </summary>
    private const string SvgNamespace = "http://www.w3.org/2000/svg";

    /// <summary>
    /// On success the result has a document and a null diagnostic, and on the first failure it has
    /// a null document and a diagnostic. Checks run in this order: envelope, XML parse, root,
    /// title, References, DnpMarks.
    /// </summary>
    internal static AssemblySvgPopulationReadResult Read(ReadOnlySpan<byte> exactBytes)
    {
        if (!AssemblyExportFixtureCsv.HasCanonicalEnvelope(exactBytes))
            return Invalid("Assembly SVG bytes are not strict UTF-8 without BOM using LF-only terminated records.");

        XDocument document;
        try
        {
            using MemoryStream stream = new(exactBytes.ToArray(), writable: false);
            // With DtdProcessing.Prohibit a DOCTYPE makes the reader throw an XmlException, which
            // the catch below turns into a diagnostic, and a null resolver means no external
            // resources are fetched.
            XmlReaderSettings settings = new()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };
            using XmlReader reader = XmlReader.Create(stream, settings);
            // PreserveWhitespace keeps whitespace-only text nodes, so the desc values passed on
            // below include them as written.
            document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            return Invalid("Assembly SVG is not safe, well-formed XML.");
        }

        XElement? root = document.Root;
        if (root is null || !IsSvgElement(root, "svg"))
            return Invalid("Assembly SVG has no canonical SVG root.");

        // Only direct children of the root count, so both zero titles and two titles fail, and so
        // does a title nested deeper.
        XElement[] titles = [.. root.Elements().Where(element => IsSvgElement(element, "title"))];
        if (titles.Length != 1 || !TryReadSide(titles[0].Value, out BoardSide side))
            return Invalid("Assembly SVG has no unique canonical side title.");

        // The id is compared ordinally, so a g with id "references" is not found.
        XElement[] referenceRoots =
        [
            .. root.Elements().Where(element => IsSvgElement(element, "g")
                && string.Equals((string?)element.Attribute("id"), "References", StringComparison.Ordinal)),
        ];
        if (referenceRoots.Length != 1)
            return Invalid("Assembly SVG has no unique References group.");

        // TryReadReferences always sets a non-null diagnostic when it returns false, which is why
        // the null-forgiving operator is used.
        if (!TryReadReferences(referenceRoots[0], out IReadOnlyList<AssemblySvgReferenceObservation> references,
            out string? diagnostic))
        {
            return Invalid(diagnostic!);
        }

        XElement[] dnpRoots =
        [
            .. root.Elements().Where(element => IsSvgElement(element, "g")
                && string.Equals((string?)element.Attribute("id"), "DnpMarks", StringComparison.Ordinal)),
        ];
        // The DnpMarks group is optional, but a second one is rejected.
        if (dnpRoots.Length > 1)
            return Invalid("Assembly SVG has more than one DnpMarks group.");

        IReadOnlyList<string>? marksWithoutReference = null;
        if (dnpRoots.Length == 1 && !TryReadDnpMarks(dnpRoots[0], out marksWithoutReference, out diagnostic))
            return Invalid(diagnostic!);

        // When there is no DnpMarks group the list is still null here, and the empty collection
        // replaces it.
        return new AssemblySvgPopulationReadResult(
            new AssemblySvgPopulationDocument(side, references, marksWithoutReference ?? []), null);
    }

    /// <summary>
    /// Every direct child must be an SVG g. Each g needs a non-empty data-reference, a data-dnp
    /// that reads as a boolean, exactly one desc, at least one path and no other kind of element.
    /// </summary>
    private static bool TryReadReferences(
        XElement container,
        out IReadOnlyList<AssemblySvgReferenceObservation> references,
        out string? diagnostic)
    {
        references = null!;
        diagnostic = null;
        XElement[] children = [.. container.Elements()];
        if (children.Any(element => !IsSvgElement(element, "g")))
        {
            diagnostic = "References contains a direct child that is not a reference group.";
            return false;
        }

        List<AssemblySvgReferenceObservation> parsed = new(children.Length);
        foreach (XElement group in children)
        {
            string? reference = (string?)group.Attribute("data-reference");
            string? dnp = (string?)group.Attribute("data-dnp");
            XElement[] childElements = [.. group.Elements()];
            XElement[] descriptions =
            [
                .. childElements.Where(element => IsSvgElement(element, "desc")),
            ];
            bool isDnp;
            // For example, a group with one desc, two paths and data-dnp="True" fails, because
            // TryReadBoolean is case-sensitive.
            if (string.IsNullOrEmpty(reference) || descriptions.Length != 1
                || !TryReadBoolean(dnp, out isDnp) || childElements.All(element => !IsSvgElement(element, "path"))
                || childElements.Any(element => !IsSvgElement(element, "desc") &&
                    !IsSvgElement(element, "path")))
            {
                diagnostic = "A reference group has invalid identity, DNP state, description, or stroke geometry.";
                return false;
            }

            parsed.Add(new AssemblySvgReferenceObservation(reference, descriptions[0].Value, isDnp));
        }

        // Uniqueness ignores case, so R1 and r1 give one distinct value against a count of two,
        // and the read fails.
        if (parsed.Select(reference => reference.Reference).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            parsed.Count)
        {
            diagnostic = "Assembly SVG references are not unique ignoring case.";
            return false;
        }

        // The list is handed out inside a ReadOnlyCollection wrapper, not as the List itself.
        references = new ReadOnlyCollection<AssemblySvgReferenceObservation>(parsed);
        return true;
    }

    /// <summary>
    /// Each mark group needs a non-empty data-reference and exactly two element children, and both
    /// must be SVG line elements. These references are not compared with the References group here.
    /// </summary>
    private static bool TryReadDnpMarks(
        XElement container,
        out IReadOnlyList<string> references,
        out string? diagnostic)
    {
        references = null!;
        diagnostic = null;
        XElement[] children = [.. container.Elements()];
        if (children.Any(element => !IsSvgElement(element, "g")))
        {
            diagnostic = "DnpMarks contains a direct child that is not a component mark group.";
            return false;
        }

        List<string> parsed = new(children.Length);
        foreach (XElement group in children)
        {
            string? reference = (string?)group.Attribute("data-reference");
            XElement[] lines = [.. group.Elements()];
            if (string.IsNullOrEmpty(reference) || lines.Length != 2 ||
                lines.Any(element => !IsSvgElement(element, "line")))
            {
                diagnostic = "A DNP mark group has invalid identity or does not contain exactly two cross lines.";
                return false;
            }

            parsed.Add(reference);
        }

        // This uses the same case-insensitive uniqueness rule as the reference groups.
        if (parsed.Distinct(StringComparer.OrdinalIgnoreCase).Count() != parsed.Count)
        {
            diagnostic = "Assembly SVG DNP marks are not unique ignoring case.";
            return false;
        }

        references = new ReadOnlyCollection<string>(parsed);
        return true;
    }

    /// <summary>
    /// Only the two exact title strings are accepted. Top is assigned on failure only because an
    /// out parameter must be set, and callers act on the return value.
    /// </summary>
    private static bool TryReadSide(string value, out BoardSide side)
    {
        side = value switch
        {
            "Front Assembly Drawing" => BoardSide.Top,
            "Back Assembly Drawing" => BoardSide.Bottom,
            _ => BoardSide.Top,
        };
        return value is "Front Assembly Drawing" or "Back Assembly Drawing";
    }

    /// <summary>
    /// Only the exact lowercase strings are accepted, so null, "", "True" and "1" all return false,
    /// and result is true only for "true".
    /// </summary>
    private static bool TryReadBoolean(string? value, out bool result)
    {
        result = string.Equals(value, "true", StringComparison.Ordinal);
        return result || string.Equals(value, "false", StringComparison.Ordinal);
    }

    /// <summary>
    /// The local name and the namespace are both compared ordinally.
    /// </summary>
    private static bool IsSvgElement(XElement element, string localName)
        => string.Equals(element.Name.LocalName, localName, StringComparison.Ordinal)
            && string.Equals(element.Name.NamespaceName, SvgNamespace, StringComparison.Ordinal);

    private static AssemblySvgPopulationReadResult Invalid(string diagnostic)
        => new(null, AssemblyExportFixtureContractGuards.RequireText(diagnostic, nameof(diagnostic), false));
}
