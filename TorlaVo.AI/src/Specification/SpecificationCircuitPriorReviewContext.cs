/*
 * Serializes a prior source-coverage review to a JSON tree and walks its functionChecks in order,
 * replacing a repeated requestQuote with a textPath object that points at the first check holding
 * the same text. The swap happens only when the reference is shorter than the quoted string.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Tells a bounded resume model where each exact requestQuote already appears elsewhere in the same JSON review packet,
/// avoiding duplicate quote transcription while keeping exact-text checking.
/// </summary>
internal static class SpecificationCircuitPriorReviewContext
{
    internal static JsonNode? Create(SpecificationSourceCoverageReview? review)
    {
        // A null review gives null, meaning there is no prior context.
        if (review == null)
            return null;

        JsonNode root = JsonSerializer.SerializeToNode(review,
            SpecificationCircuitAssistant.JsonOptions)!;
        // Ordinal comparison matches quotes only on exact characters, with no case or culture
        // folding.
        Dictionary<string, string> firstPathByQuote =
            new(StringComparer.Ordinal);
        JsonArray functionChecks = root["functionChecks"]!.AsArray();
        for (int checkIndex = 0; checkIndex < functionChecks.Count;
            checkIndex++)
        {
            JsonNode check = functionChecks[checkIndex]!;
            string quote = check["requestQuote"]!.GetValue<string>();
            if (firstPathByQuote.TryGetValue(quote, out string? path))
            {
                JsonObject reference = new()
                {
                    ["textPath"] = path
                };
                // A two-letter quote stays literal, because its JSON is far shorter than the path
                // object.
                if (reference.ToJsonString(SpecificationCircuitAssistant.JsonOptions).Length
                    < check["requestQuote"]!.ToJsonString(null).Length)
                {
                    check["requestQuote"] = reference;
                }
            }
            else
            {
                // Only the first occurrence is recorded, so every later duplicate points at
                // literal text rather than at another reference. The invariant culture keeps the
                // index as plain digits.
                firstPathByQuote.Add(quote,
                    string.Create(CultureInfo.InvariantCulture,
                        $"/previousReview/functionChecks/{checkIndex}/requestQuote"));
            }
        }
        return root;
    }
}
