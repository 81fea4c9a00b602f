/*
 * Shrinks and restores the quoted text of answer evidence fragments inside a JSON context. Include
 * replaces a fragment's text with a textPath/start/length object that points into a user request
 * or research evidence quote held in the same context, and Resolve turns such objects back into
 * the exact substring. Both passes rebuild the same path-to-text table with Sources from the
 * context itself, so userRequests and research must be unchanged between the two calls. The
 * evidenceTextFormat marker that Include writes is what makes Resolve do any work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

internal static class SpecificationCircuitAnswerTextReferences
{
    /// <summary>
    /// Marker value that Include writes to evidenceTextFormat and that Resolve requires before it
    /// expands references.
    /// </summary>
    private const string Format = "text-references-v1";

    internal static string Include(string context)
    {
        JsonObject root = JsonNode.Parse(context)!.AsObject();
        Dictionary<string, SourceText> sources = Sources(root);
        bool changed = false;

        // Each evidence item is paired with the first source whose identifying fields all match
        // it; items with no match keep their literal fragments.
        foreach (JsonNode? item in root["evidence"]!.AsArray())
        {
            if (item is null || sources.Values.FirstOrDefault(source => Matches(item, source)) is not { } source)
            {
                continue;
            }

            foreach (JsonNode? fragment in item["fragments"]!.AsArray())
            {
                if (fragment is null)
                {
                    continue;
                }

                string quote = fragment["text"]!.GetValue<string>();
                int offset = fragment["start"]!.GetValue<int>();
                // The bound is written as offset > Length - quote.Length rather than offset +
                // length > Length, so a large offset cannot overflow the sum.
                if (offset < 0
                    || offset > source.Text.Length - quote.Length
                    || !source.Text.AsSpan(offset, quote.Length).SequenceEqual(quote))
                {
                    throw new InvalidDataException("A shared answer fragment must equal its original source slice.");
                }

                JsonObject reference = new()
                {
                    ["textPath"] = source.Path,
                    ["start"] = offset,
                    ["length"] = quote.Length
                };

                // A reference replaces the quote only when its JSON is shorter than the quote's
                // JSON string, escapes included. With compact output, a reference like
                // {"textPath":"/userRequests/0","start":12,"length":40} is over fifty characters,
                // so a plain 40-character quote stays inline. An empty quote serializes to two
                // characters and is never replaced.
                if (reference.ToJsonString(SpecificationCircuitAssistant.JsonOptions).Length
                    < JsonSerializer.Serialize(quote, SpecificationCircuitAssistant.JsonOptions).Length)
                {
                    fragment["text"] = reference;
                    changed = true;
                }
            }
        }

        // When nothing was replaced, the input string is returned as is and no format marker is
        // added, so Resolve will pass it through untouched.
        if (!changed)
        {
            return context;
        }

        root["evidenceTextFormat"] = Format;
        return root.ToJsonString(SpecificationCircuitAssistant.JsonOptions);
    }

    /// <summary>
    /// Contexts without the marker are returned unchanged; a marker with any other value is
    /// rejected rather than guessed at.
    /// </summary>
    internal static JsonElement Resolve(JsonElement context)
    {
        if (!context.TryGetProperty("evidenceTextFormat", out JsonElement format))
        {
            return context;
        }

        if (format.ValueKind != JsonValueKind.String || format.GetString() != Format)
        {
            throw new InvalidDataException("The answer evidence text-reference format is unsupported.");
        }

        JsonObject root = JsonNode.Parse(context.GetRawText())!.AsObject();
        Dictionary<string, SourceText> sources = Sources(root);

        foreach (JsonNode? item in root["evidence"]!.AsArray())
        {
            foreach (JsonNode? fragmentNode in item!["fragments"]!.AsArray())
            {
                // Fragments whose text is still a plain string were not replaced by Include and
                // are left alone.
                if (fragmentNode!["text"] is not JsonObject fragment)
                {
                    continue;
                }

                // A reference must have exactly three properties and name a known source that
                // matches its evidence item. Its start must equal the fragment's own start, as
                // Include wrote it. The slice must lie within the text, be 1 to 1500 characters
                // long, and have neither end split a surrogate pair or a CR LF pair.
                if (fragment.Count != 3
                    || fragment["textPath"] is not JsonValue pathNode
                    || !pathNode.TryGetValue(out string? path)
                    || path is null
                    || !sources.TryGetValue(path, out SourceText? source)
                    || !Matches(item, source)
                    || fragment["start"] is not JsonValue startNode
                    || !startNode.TryGetValue(out int start)
                    || fragment["length"] is not JsonValue lengthNode
                    || !lengthNode.TryGetValue(out int length)
                    || start < 0
                    || length is < 1 or > 1500
                    || start > source.Text.Length - length
                    || fragmentNode["start"] is not JsonValue beforeStart
                    || !beforeStart.TryGetValue(out int beforeOffset)
                    || beforeOffset != start
                    || SplitsText(source.Text, start)
                    || SplitsText(source.Text, start + length))
                {
                    throw new InvalidDataException("An answer text reference must identify its exact source, page and contiguous fragment slice.");
                }

                fragmentNode["text"] = source.Text.Substring(start, length);
            }
        }

        // The marker is removed so the returned element has the same shape as a context that never
        // held references.
        root.Remove("evidenceTextFormat");
        return JsonSerializer.SerializeToElement(root, SpecificationCircuitAssistant.JsonOptions);
    }

    /// <summary>
    /// An item matches a source only when kind, hash, textHash, textLength and page agree,
    /// imageHash is absent and the source objects are deeply equal. For a user request the page and
    /// source are null, so the item must carry neither.
    /// </summary>
    private static bool Matches(JsonNode item, SourceText source)
    {
        return TextIs(item["kind"], source.Kind)
            && TextIs(item["hash"], source.Hash)
            && TextIs(item["textHash"], source.TextHash)
            && IntegerIs(item["textLength"], source.Text.Length)
            && IntegerIs(item["page"], source.Page)
            && item["imageHash"] is null
            && JsonNode.DeepEquals(item["source"], source.Source);
    }

    private static bool TextIs(JsonNode? node, string expected)
    {
        return node is JsonValue value && value.TryGetValue(out string? text) && text == expected;
    }

    /// <summary>
    /// A null expectation requires the node to be missing or JSON null; otherwise the node must
    /// read as an int equal to it.
    /// </summary>
    private static bool IntegerIs(JsonNode? node, int? expected)
    {
        return expected is { } value
            ? node is JsonValue { } jsonValue && jsonValue.TryGetValue(out int actual) && actual == value
            : node is null;
    }

    /// <summary>
    /// True only for a boundary strictly inside the text that falls between two halves of one pair.
    /// For "a\r\nb", offset 2 lies between '\r' and '\n' and returns true, while offsets 0 and 4
    /// are ends and return false.
    /// </summary>
    private static bool SplitsText(string text, int offset)
    {
        return offset > 0
            && offset < text.Length
            && ((char.IsHighSurrogate(text[offset - 1]) && char.IsLowSurrogate(text[offset]))
                || (text[offset - 1] == '\r' && text[offset] == '\n'));
    }

    /// <summary>
    /// Keys are JSON-pointer-style paths, so each entry is addressed by where its text sits in the
    /// context, for example /userRequests/1 or /research/roles/0/functions/2/evidence/0/quote.
    /// </summary>
    private static Dictionary<string, SourceText> Sources(JsonObject context)
    {
        Dictionary<string, SourceText> sources = new(StringComparer.Ordinal);

        if (context["userRequests"] is JsonArray requests)
        {
            for (int index = 0; index < requests.Count; index++)
            {
                // Every request entry must be a string; one non-string entry fails the whole call
                // instead of shifting later indexes.
                if (requests[index] is not JsonValue request
                    || !request.TryGetValue(out string? text)
                    || text is null)
                {
                    throw new InvalidDataException("An answer text reference requires the original user request string.");
                }

                string path = string.Create(
                    CultureInfo.InvariantCulture,
                    $"/userRequests/{index}");
                // For a user request the hash and the text hash are the same value, since the
                // request text is the whole source.
                string hash = ComputeHash(text);
                sources.Add(path, new SourceText(path, "user-request", hash, text, hash, null, null));
            }
        }

        if (context["research"] is not JsonObject rawResearch)
        {
            return sources;
        }

        // The typed research model supplies page hash, quote, source and page, while the raw JSON
        // is walked by the same indexes to build paths and to check that a quote string is
        // present.
        SpecificationCircuitResearch research = SpecificationCircuitResearchContext.Read(
            JsonSerializer.SerializeToElement(rawResearch));

        for (int roleIndex = 0; roleIndex < research.Roles.Count; roleIndex++)
        {
            SpecificationResearchRole role = research.Roles[roleIndex];
            JsonNode? rawRole = rawResearch["roles"]![roleIndex];
            string rolePath = $"/research/roles/{roleIndex}";
            // Roles without evidence or functions are treated as empty lists, so they add no
            // entries.
            Add(role.Evidence ?? [], rawRole!, rolePath);

            for (int functionIndex = 0; functionIndex < (role.Functions?.Count ?? 0); functionIndex++)
            {
                Add(
                    role.Functions![functionIndex].Evidence,
                    rawRole!["functions"]![functionIndex]!,
                    $"{rolePath}/functions/{functionIndex}");
            }
        }

        return sources;

        void Add(
            IReadOnlyList<SpecificationResearchEvidence> evidence,
            JsonNode raw,
            string ownerPath)
        {
            for (int index = 0; index < evidence.Count; index++)
            {
                // Only evidence entries whose raw quote is a JSON string become sources; the text
                // stored is the typed item's Quote.
                if (raw["evidence"]![index]!["quote"] is JsonValue quoteNode && quoteNode.TryGetValue(out string? quote))
                {
                    SpecificationResearchEvidence item = evidence[index];
                    string path = string.Create(
                        CultureInfo.InvariantCulture,
                        $"{ownerPath}/evidence/{index}/quote");
                    sources.Add(path, new SourceText(
                        path,
                        "document-page",
                        item.PageHash,
                        item.Quote,
                        ComputeHash(item.Quote),
                        JsonSerializer.SerializeToNode(item.Source, SpecificationCircuitAssistant.JsonOptions),
                        item.Page));
                }
            }
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the text and uses the string form of the result, which Matches
    /// compares with an item's textHash or hash.
    /// </summary>
    private static string ComputeHash(string text)
    {
        return ArtifactHash.Compute(System.Text.Encoding.UTF8.GetBytes(text)).ToString();
    }

    /// <summary>
    /// Hash identifies the whole source (the page hash for document pages), while TextHash covers
    /// only Text.
    /// </summary>
    private sealed record SourceText(
        string Path,
        string Kind,
        string Hash,
        string Text,
        string TextHash,
        JsonNode? Source,
        int? Page);
}
