using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Lets the source reviewer choose a quotation of the user's request by index instead of retyping
/// it: the context lists contiguous ranges of latestUserRequest and priorRequests, the review
/// schema offers only those indexes as requestQuoteIndex, and the reply's indexes are replaced by
/// the exact text before it is read.
/// </summary>
internal static class SpecificationSourceRequestSelections
{
    const int MaximumQuote = 1000;
    const int MaximumSelections = 256;

    /// <summary>One selectable range: its index, the JSON pointer of the full request text, and the range in it.</summary>
    internal sealed record Selection(int Index, string TextPath, int Start, int Length, string Text);

    /// <summary>Adds requestQuoteSelections to a review context built with latestUserRequest and priorRequests.</summary>
    internal static string Include(string context)
    {
        var root = JsonNode.Parse(context)!.AsObject();
        var texts = new List<(string Path, string Text)>();
        if (root["latestUserRequest"] is JsonValue latest && latest.TryGetValue<string>(out var latestText))
            texts.Add(("/latestUserRequest", latestText));
        if (root["priorRequests"] is JsonArray prior)
            for (var index = 0; index < prior.Count; index++)
                if (prior[index] is JsonValue value && value.TryGetValue<string>(out var text))
                    texts.Add((string.Create(CultureInfo.InvariantCulture, $"/priorRequests/{index}"), text));
        var selections = new JsonArray();
        var seen = new HashSet<(string, int, int)>();
        foreach (var (path, text) in texts)
            foreach (var (start, length) in Ranges(text))
                if (selections.Count < MaximumSelections && seen.Add((path, start, length)))
                    selections.Add(new JsonObject
                    {
                        ["index"] = selections.Count, ["textPath"] = path, ["start"] = start, ["length"] = length
                    });
        root["requestQuoteSelections"] = selections;
        return root.ToJsonString();
    }

    /// <summary>Reads the selections of a final context and the exact text each one names.</summary>
    internal static IReadOnlyList<Selection> ReadCatalog(JsonElement context)
    {
        if (!context.TryGetProperty("requestQuoteSelections", out var selections) || selections.ValueKind != JsonValueKind.Array)
            return [];
        var catalog = new List<Selection>();
        foreach (var item in selections.EnumerateArray())
        {
            var path = item.GetProperty("textPath").GetString()!;
            var start = item.GetProperty("start").GetInt32();
            var length = item.GetProperty("length").GetInt32();
            var text = Text(context, path);
            if (item.GetProperty("index").GetInt32() != catalog.Count || start < 0 || length < 1 || start + length > text.Length)
                throw new InvalidDataException("The request quotation catalog does not match its request text.");
            catalog.Add(new(catalog.Count, path, start, length, text.Substring(start, length)));
        }
        return catalog;
    }

    /// <summary>
    /// Replaces requestQuote in function checks and gaps with requestQuoteIndex: an index of the
    /// catalog, or null for a check outside the request. Without selections the schema is unchanged.
    /// </summary>
    internal static string CreateSchema(string schema, IReadOnlyList<Selection> catalog)
    {
        if (catalog.Count == 0) return schema;
        var root = JsonNode.Parse(schema)!.AsObject();
        var properties = root["properties"]!;
        foreach (var (name, nullable) in new[] { ("functionChecks", true), ("functionGaps", false) })
        {
            var items = properties[name]?["items"];
            if (items is null) continue;
            foreach (var item in items["anyOf"] is JsonArray branches ? [.. branches] : new[] { items })
            {
                var fields = item!["properties"]!.AsObject();
                fields.Remove("requestQuote");
                var indexes = new JsonArray([.. catalog.Select(selection => (JsonNode?)JsonValue.Create(selection.Index))]);
                if (nullable) indexes.Add(null);
                fields["requestQuoteIndex"] = new JsonObject
                {
                    ["type"] = nullable ? new JsonArray("integer", "null") : (JsonNode)"integer",
                    ["enum"] = indexes
                };
                var required = item["required"]!.AsArray();
                var position = required.Select(value => value!.GetValue<string>()).ToList().IndexOf("requestQuote");
                if (position >= 0) required[position] = "requestQuoteIndex";
            }
        }
        return root.ToJsonString();
    }

    /// <summary>
    /// Turns a reply's requestQuoteIndex values back into the exact requestQuote text of the
    /// request's catalog; null gives the empty quote of an outside-request check.
    /// </summary>
    internal static string Resolve(string content, SpecificationIntakeRequest request)
    {
        using var context = JsonDocument.Parse(request.ContextJson);
        var catalog = ReadCatalog(context.RootElement);
        var root = JsonNode.Parse(content, documentOptions: new JsonDocumentOptions { MaxDepth = 24 });
        if (root is not JsonObject reply) return content;
        foreach (var name in new[] { "functionChecks", "functionGaps" })
        {
            if (reply[name] is not JsonArray items) continue;
            foreach (var item in items.OfType<JsonObject>())
            {
                if (!item.TryGetPropertyValue("requestQuoteIndex", out var selected)) continue;
                if (item.ContainsKey("requestQuote"))
                    throw new InvalidDataException("Select requestQuoteIndex instead of writing requestQuote.");
                item.Remove("requestQuoteIndex");
                item["requestQuote"] = selected is null ? ""
                    : selected is JsonValue value && value.TryGetValue<int>(out var index) && index >= 0 && index < catalog.Count
                        ? catalog[index].Text
                        : throw new InvalidDataException("requestQuoteIndex must select one of the supplied requestQuoteSelections.");
            }
        }
        return reply.ToJsonString();
    }

    static string Text(JsonElement context, string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var value = context.GetProperty(parts[0]);
        if (parts.Length > 1) value = value[int.Parse(parts[1], CultureInfo.InvariantCulture)];
        return value.GetString() ?? throw new InvalidDataException("A request quotation names no request text.");
    }

    /// <summary>
    /// The whole request when it fits a quote, then its sentences and clauses (split at line
    /// breaks, ';' and sentence ends), each trimmed and cut to at most 1000 characters.
    /// </summary>
    static IEnumerable<(int Start, int Length)> Ranges(string text)
    {
        if (text.Trim().Length is > 0 and <= MaximumQuote)
            yield return Trim(text, 0, text.Length);
        var start = 0;
        for (var index = 0; index <= text.Length; index++)
        {
            var end = index == text.Length || text[index] is '\n' or '\r' or ';' ||
                text[index] is '.' or '!' or '?' && (index + 1 == text.Length || char.IsWhiteSpace(text[index + 1]));
            if (!end) continue;
            var stop = index < text.Length && text[index] is '.' or '!' or '?' ? index + 1 : index;
            for (var piece = start; piece < stop; piece += MaximumQuote)
            {
                var range = Trim(text, piece, Math.Min(stop, piece + MaximumQuote));
                if (range.Length > 0) yield return range;
            }
            start = index + 1;
        }
    }

    static (int Start, int Length) Trim(string text, int start, int end)
    {
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        return (start, end - start);
    }
}
