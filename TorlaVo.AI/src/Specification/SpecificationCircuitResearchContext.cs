/*
 * Compacts a serialized research object by replacing repeated evidence sources, quotations,
 * candidate hashes and request quotations with small references to their first occurrence, and
 * expands those references back. Create serializes the research, walks every citation through
 * Evidence in a fixed role, function and citation order, and keeps the first copy of each value
 * literal. Expand walks the same order, so a reference can only resolve to a path already seen; it
 * rejects unknown markers and dangling references. Read expands and then deserializes and
 * validates, and Matches compares the expanded context with research by their serialized text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>Represents each shared specification once without changing research evidence.</summary>
internal static class SpecificationCircuitResearchContext
{
    /// <summary>
    /// Marker values that Create writes to sourceFormat. Source references resolve under any of
    /// them, quote references need EvidenceFormat or ResearchFormat, and candidate-index and
    /// request references need ResearchFormat.
    /// </summary>
    private const string SourceFormat = "source-references-v1";
    private const string EvidenceFormat = "evidence-references-v1";
    private const string ResearchFormat = "research-references-v1";
    /// <summary>Creates a research context without changing its exact provenance.</summary>
    internal static JsonNode? Create(SpecificationCircuitResearch? research)
    {
        // Null research produces a null context with no marker.
        if (research is null)
        {
            return null;
        }
        // The assistant's shared JSON options are used here and in Expand, so property names and
        // the paths built from them agree in both directions.
        var node = JsonSerializer.SerializeToNode(research, SpecificationCircuitAssistant.JsonOptions)!.AsObject();
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        // Quotations are keyed by page hash, start offset and text together, so the same words at
        // another page or offset stay literal.
        var quotes = new Dictionary<(string Page, int Start, string Text), string>();
        var sharedSource = false;
        var sharedQuote = false;
        var sharedCandidate = false;
        // Citations arrive with paths such as /research/roles/0/functions/1/evidence/2; the first
        // occurrence of each value is recorded under that path and later duplicates point back to
        // it.
        foreach (var entry in Evidence(node))
        {
            var evidence = entry.Evidence;
            var path = entry.Path;
            var role = entry.Role;
            if (role["candidates"] is JsonArray candidates
                && evidence["candidateHash"] is JsonValue candidate
                && candidate.TryGetValue<string>(out var candidateHash))
            {
                // The hash becomes an index only when exactly one candidate in the same role has
                // that factHash. With candidates [{factHash:"a"},{factHash:"b"}] and candidateHash
                // "b", it becomes 1; zero or two matches leave the string in place.
                var matches = candidates.Select((item, index) => (Item: item, Index: index)).Where(item =>
                    item.Item?["factHash"]?.GetValue<string>() == candidateHash).ToArray();
                if (matches.Length == 1)
                {
                    evidence["candidateHash"] = JsonValue.Create(matches[0].Index);
                    sharedCandidate = true;
                }
            }

            // Sources are compared by their exact serialized text with ordinal comparison.
            var source = evidence["source"]!.ToJsonString(SpecificationCircuitAssistant.JsonOptions);
            if (sources.TryGetValue(source, out var sourcePath))
            {
                // The reference object holds only sourcePath, because Expand rejects a reference
                // with any other property.
                evidence["source"] = new JsonObject { ["sourcePath"] = sourcePath };
                sharedSource = true;
            }
            else
            {
                // Only literal sources are recorded, so every reference names a complete source
                // and never another reference.
                sources.Add(source, path + "/source");
            }

            // PageHash and Start throw InvalidDataException when the citation lacks a page
            // identity or offset.
            var quote = (PageHash(evidence), Start(evidence), evidence["quote"]!.GetValue<string>());
            if (quotes.TryGetValue(quote, out var quotePath))
            {
                evidence["quote"] = new JsonObject { ["textPath"] = quotePath };
                sharedQuote = true;
            }
            else
            {
                quotes.Add(quote, path + "/quote");
            }
        }

        // Request quotations are shared per role in a separate pass after all citations.
        var sharedRequest = ReferenceRequests(node);
        // Candidate indexes and request references are resolved only under ResearchFormat, so
        // either forces it. Otherwise quote sharing needs EvidenceFormat and source-only sharing
        // uses SourceFormat. With no sharing, no marker is written and Expand returns the context
        // unchanged.
        if (sharedCandidate || sharedRequest)
        {
            node["sourceFormat"] = ResearchFormat;
        }
        else if (sharedSource || sharedQuote)
        {
            node["sourceFormat"] = sharedQuote ? EvidenceFormat : SourceFormat;
        }

        return node;
    }
    /// <summary>Reads a research context while preserving every token, offset and character in its quotation.</summary>
    internal static SpecificationCircuitResearch? Read(JsonElement research) => ReadExpanded(Expand(research));
    /// <summary>Compares a shared context with research by its serialized tokens rather than whitespace.</summary>
    internal static bool Matches(JsonElement context, SpecificationCircuitResearch research) =>
        JsonSerializer.Serialize(research, SpecificationCircuitAssistant.JsonOptions) ==
        JsonSerializer.Serialize(context.ValueKind == JsonValueKind.Null ? context : Expand(context), SpecificationCircuitAssistant.JsonOptions);
    /// <summary>Expands a validated shared context; accepts the earlier complete encoding for compatibility.</summary>
    internal static JsonElement Expand(JsonElement research)
    {
        // A context without a marker is treated as the complete encoding and returned as it is.
        if (!research.TryGetProperty("sourceFormat", out var marker))
        {
            return research;
        }
        if (marker.ValueKind is not JsonValueKind.String ||
            marker.GetString() is not (SourceFormat or EvidenceFormat or ResearchFormat))
        {
            throw new InvalidDataException("The research source-reference format is unsupported.");
        }
        var evidenceOnly = marker.GetString() is EvidenceFormat or ResearchFormat;
        var resultOnly = marker.GetString() == ResearchFormat;
        // The element is reparsed into a mutable node because references are replaced in place.
        var node = JsonNode.Parse(research.GetRawText())!.AsObject();
        if (resultOnly)
        {
            // Request quotations are expanded before citations; the two kinds of reference are
            // independent of each other.
            ExpandRequests(node);
        }

        // Both dictionaries hold only entries seen earlier in traversal, so a reference to a later
        // path fails lookup and throws.
        var sources = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var quotes = new Dictionary<string, (string Page, int Start, string Text)>(StringComparer.Ordinal);
        foreach (var entry in Evidence(node))
        {
            var evidence = entry.Evidence;
            var path = entry.Path;
            var role = entry.Role;
            // An integer candidateHash is read as an index only under ResearchFormat; under other
            // markers the value is left as it is.
            if (resultOnly &&
                evidence["candidateHash"] is JsonValue candidateReference &&
                candidateReference.TryGetValue<int>(out var index))
            {
                // The index must fall inside the same role's candidates, and that candidate must
                // carry a non-empty string factHash.
                var candidates = role["candidates"] as JsonArray;
                if (candidates is null || index < 0 || index >= candidates.Count ||
                    candidates[index]?["factHash"] is not JsonValue hashValue ||
                    !hashValue.TryGetValue<string>(out var expectedHash) || string.IsNullOrEmpty(expectedHash))
                {
                    throw new InvalidDataException("A candidate hash reference must identify a literal candidate hash in the same role.");
                }

                evidence["candidateHash"] = expectedHash;
            }

            if (evidence["source"] is not JsonObject source)
            {
                throw new InvalidDataException("A research source must contain exact metadata or an earlier source reference.");
            }
            if (source.TryGetPropertyValue("sourcePath", out var sourcePathNode))
            {
                if (source.Count != 1 || sourcePathNode is not JsonValue sourceReference ||
                    !sourceReference.TryGetValue<string>(out var sourcePath) || sourcePath is null ||
                    !sources.TryGetValue(sourcePath, out var expandedSource))
                {
                    throw new InvalidDataException("A research source reference must identify an earlier complete source in this request.");
                }

                // A JsonNode can have only one parent, so the stored source is cloned before it is
                // attached to a second citation.
                evidence["source"] = expandedSource.DeepClone();
            }
            else
            {
                // The source is stored under this citation's path for later references.
                sources.Add(path + "/source", source);
            }

            // A literal quotation is recorded with its page and offset and needs no further
            // checks.
            if (evidence["quote"] is JsonValue quoteValue && quoteValue.TryGetValue<string>(out var quoteText) && quoteText is not null)
            {
                quotes.Add(path + "/quote", (PageHash(evidence), Start(evidence), quoteText));
                continue;
            }

            // A quote reference is accepted only under EvidenceFormat or ResearchFormat, as a
            // single-property object whose textPath names an earlier literal from the same page
            // hash and start offset.
            if (!evidenceOnly || evidence["quote"] is not JsonObject quote || quote.Count != 1 ||
                quote["textPath"] is not JsonValue quoteReference || !quoteReference.TryGetValue<string>(out var reference) ||
                reference is null || !quotes.TryGetValue(reference, out var expanded) ||
                expanded.Page != PageHash(evidence) || expanded.Start != Start(evidence))
            {
                throw new InvalidDataException("A research quotation reference must identify earlier exact text from the same page and offset.");
            }

            evidence["quote"] = expanded.Text;
        }

        // Removing the marker returns the same shape that Create serialized before compaction.
        node.Remove("sourceFormat");
        return JsonSerializer.SerializeToElement(node, SpecificationCircuitAssistant.JsonOptions);
    }
    private static string PageHash(JsonObject evidence) =>
        evidence["pageHash"]?.GetValue<string>() ?? throw new InvalidDataException("The research quotation's page identity is missing.");
    private static int Start(JsonObject evidence) =>
        (evidence["start"] ?? throw new InvalidDataException("The research quotation's offset is missing.")).GetValue<int>();
    /// <summary>
    /// Request quotations are deduplicated by text alone across roles. A duplicate becomes a
    /// reference only when that is shorter once serialized: a literal "ab" takes four characters,
    /// far fewer than {"textPath":"/research/roles/0/requestQuote"}, so it stays literal. Returns
    /// whether any reference was written.
    /// </summary>
    private static bool ReferenceRequests(JsonObject research)
    {
        var examples = new Dictionary<string, string>(StringComparer.Ordinal);
        var shared = false;
        foreach (var item in Roles(research))
        {
            var role = item.Role;
            var path = item.Path;
            if (role["requestQuote"] is JsonValue requestValue &&
                requestValue.TryGetValue<string>(out var example) && example is not null)
            {
                if (examples.TryGetValue(example, out var firstPath))
                {
                    var reference = new JsonObject { ["textPath"] = firstPath };
                    if (reference.ToJsonString(SpecificationCircuitAssistant.JsonOptions).Length <
                        requestValue.ToJsonString(SpecificationCircuitAssistant.JsonOptions).Length)
                    {
                        role["requestQuote"] = reference;
                        shared = true;
                    }
                }
                else
                {
                    examples.Add(example, path + "/requestQuote");
                }
            }
        }
        return shared;
    }
    /// <summary>
    /// Under ResearchFormat every role must hold requestQuote as either a literal string or a
    /// reference to an earlier literal; a missing value throws.
    /// </summary>
    private static void ExpandRequests(JsonObject research)
    {
        var examples = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in Roles(research))
        {
            var role = item.Role;
            var path = item.Path;
            if (role["requestQuote"] is JsonValue value && value.TryGetValue<string>(out var example) && example is not null)
            {
                examples.Add(path + "/requestQuote", example);
                continue;
            }

            if (role["requestQuote"] is not JsonObject reference || reference.Count != 1 ||
                reference["textPath"] is not JsonValue referenceValue || !referenceValue.TryGetValue<string>(out var referencePath) ||
                referencePath is null || !examples.TryGetValue(referencePath, out var expanded))
            {
                throw new InvalidDataException("A research request quotation reference must identify an earlier literal request quotation in this research.");
            }

            role["requestQuote"] = expanded;
        }
    }
    /// <summary>
    /// Yields each role with its path and throws when roles are missing or an entry is not an
    /// object. Paths use the invariant culture so indexes format the same everywhere.
    /// </summary>
    private static IEnumerable<(JsonObject Role, string Path)> Roles(JsonObject research)
    {
        if (research["roles"] is not JsonArray roles)
        {
            throw new InvalidDataException("The research roles are missing.");
        }
        for (var index = 0; index < roles.Count; index++)
        {
            if (roles[index] is not JsonObject role)
            {
                throw new InvalidDataException("A research role is invalid.");
            }

            yield return (role, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"/research/roles/{index}"));
        }
    }
    /// <summary>
    /// A JSON null deserializes to null and throws here, so a successful result is never null. The
    /// model's own Validate runs before it is returned.
    /// </summary>
    private static SpecificationCircuitResearch? ReadExpanded(JsonElement research)
    {
        var deserialized = JsonSerializer.Deserialize<SpecificationCircuitResearch>(
            research,
            SpecificationCircuitAssistant.JsonOptions);
        if (deserialized is null)
        {
            throw new InvalidDataException("The research context is missing.");
        }
        deserialized.Validate();
        return deserialized;
    }
    /// <summary>
    /// Within each role, the role's own citations come before those of its functions, in array
    /// order. The owning role is yielded with each citation so candidate lookups use that role's
    /// candidates.
    /// </summary>
    private static IEnumerable<(JsonObject Evidence, string Path, JsonObject Role)> Evidence(JsonObject research)
    {
        if (research["roles"] is not JsonArray roles)
        {
            throw new InvalidDataException("The research roles are missing.");
        }
        for (var roleIndex = 0; roleIndex < roles.Count; roleIndex++)
        {
            if (roles[roleIndex] is not JsonObject role)
            {
                throw new InvalidDataException("A research role is invalid.");
            }
            var rolePath = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"/research/roles/{roleIndex}");
            foreach (var item in Entries(role, rolePath))
            {
                yield return (item.Evidence, item.Path, role);
            }
            // A role without a functions array contributes only its own citations.
            if (role["functions"] is not JsonArray functions)
            {
                continue;
            }
            for (var functionIndex = 0; functionIndex < functions.Count; functionIndex++)
            {
                if (functions[functionIndex] is not JsonObject function)
                {
                    throw new InvalidDataException("A research function is invalid.");
                }
                foreach (var item in Entries(
                    function,
                    rolePath + string.Create(System.Globalization.CultureInfo.InvariantCulture, $"/functions/{functionIndex}")))
                {
                    yield return (item.Evidence, item.Path, role);
                }
            }
        }
    }
    /// <summary>
    /// An owner without an evidence array yields nothing, but any entry that is not an object
    /// throws.
    /// </summary>
    private static IEnumerable<(JsonObject Evidence, string Path)> Entries(JsonObject owner, string path)
    {
        if (owner["evidence"] is not JsonArray evidence)
        {
            yield break;
        }
        for (var index = 0; index < evidence.Count; index++)
        {
            if (evidence[index] is not JsonObject item)
            {
                throw new InvalidDataException("A research citation is invalid.");
            }
            yield return (item, path + string.Create(System.Globalization.CultureInfo.InvariantCulture, $"/evidence/{index}"));
        }
    }
}
