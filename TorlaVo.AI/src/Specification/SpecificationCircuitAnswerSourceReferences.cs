/*
 * Shrinks a JSON answer context by moving each object-valued evidence "source" into a shared
 * "evidenceSources" array and leaving only its index behind, and rebuilds the full sources on
 * read. Include keeps the compact form only when its text is shorter. Resolve accepts either form,
 * chosen by the format marker, and strips the catalogue fields from its result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorlaVo.AI.Specification;

internal static class SpecificationCircuitAnswerSourceReferences
{
    private const string Format = "source-index-v1";

    // Stable metadata is catalogued once and referenced by integer.
    internal static string Include(string context)
    {
        JsonObject root = JsonNode.Parse(context)!.AsObject();
        var sources = new JsonArray();
        var indexes = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (JsonNode? node in root["evidence"]!.AsArray())
        {
            if (node!["source"] is not JsonObject source) continue;
            // Sources count as duplicates only when their serialized text matches exactly, so a
            // difference in property order makes a separate entry.
            string key = source.ToJsonString(SpecificationCircuitAssistant.JsonOptions);
            if (!indexes.TryGetValue(key, out int index))
            {
                // Indexes follow first appearance, so sources A, B, A become 0, 1, 0.
                index = sources.Count;
                indexes.Add(key, index);
                sources.Add(source.DeepClone());
            }

            node["source"] = new JsonObject { ["sourceIndex"] = index };
        }

        if (sources.Count == 0) return context;

        root["evidenceSources"] = sources;
        root["evidenceSourceFormat"] = Format;
        string optimized = root.ToJsonString(SpecificationCircuitAssistant.JsonOptions);
        // When compaction saves nothing, the full form is returned, and Resolve passes it through
        // unchanged.
        return optimized.Length < context.Length ? optimized : context;
    }

    internal static JsonElement Resolve(JsonElement context)
    {
        if (!context.TryGetProperty("evidenceSourceFormat", out JsonElement format)) return context;
        if (format.ValueKind != JsonValueKind.String || format.GetString() != Format)
            throw new InvalidDataException("The answer evidence source-reference format is unsupported.");

        JsonObject root = JsonNode.Parse(context.GetRawText())!.AsObject();
        if (root["evidenceSources"] is not JsonArray sources ||
            sources.Count == 0 ||
            sources.Any(source => source is not JsonObject || source["sourceIndex"] is not null))
            throw new InvalidDataException("The answer evidence requires its complete source metadata catalogue.");

        // The result is discarded, so this only validates each entry against the source document
        // type, throwing on failure.
        foreach (JsonNode? source in sources)
            JsonSerializer.Deserialize<TorlaVo.Specification.SpecificationDocumentSource>(source!, SpecificationCircuitAssistant.JsonOptions);

        foreach (JsonNode? node in root["evidence"]!.AsArray())
        {
            // Any non-null source must be a lone in-range index, such as 2 with a three-entry
            // catalogue.
            if (node!["source"] is null) continue;
            if (node["source"] is not JsonObject reference ||
                reference.Count != 1 ||
                reference["sourceIndex"] is not JsonValue value ||
                !value.TryGetValue<int>(out int index) ||
                index < 0 ||
                index >= sources.Count)
                throw new InvalidDataException("An answer evidence source reference must identify a retained catalogue entry.");

            // Cloning gives each evidence item its own copy, because a JsonNode can have only one
            // parent.
            node["source"] = sources[index]!.DeepClone();
        }

        root.Remove("evidenceSources");
        root.Remove("evidenceSourceFormat");
        return JsonSerializer.SerializeToElement(root, SpecificationCircuitAssistant.JsonOptions);
    }
}
