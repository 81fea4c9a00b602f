// Stand-in for the model's structured circuit-research replies (response_format json_schema named
// torlavo_circuit_exploration_*), which the specification circuit assistant asks the model route for.
// The reply is computed from the request's context by plain rules of the research protocol: with no
// page read yet it asks to read page 1 of the first captured document; once pages are read it takes,
// for the latest user message, the passage sharing the most words with it, cites it for the first
// inspected symbol as one research role with one function, and quotes it in its message. A source
// review (torlavo_source_coverage_*) finds the research covered; the answer view (a context with
// the research overview and its evidence) quotes the read page's evidence line sharing the most words with the question.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorlaVo.CloudStub;

public static partial class Models
{
    /// <summary>The reply text of a circuit-research request, or null for any other request.</summary>
    private static string? CircuitReply(JsonNode request, JsonArray messages)
    {
        if (request["response_format"]?["json_schema"] is not JsonObject format || (string?)format["name"] is not { } name ||
            !name.StartsWith("torlavo_circuit_exploration_", StringComparison.Ordinal) && !name.StartsWith("torlavo_source_coverage_", StringComparison.Ordinal))
            return null;
        var user = messages.LastOrDefault(message => (string?)message?["role"] == "user");
        var text = user?["content"] is JsonArray parts ? Text(parts.FirstOrDefault(part => (string?)part?["type"] == "text")?["text"]) : Text(user?["content"]);
        JsonObject context;
        try { context = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { context = new JsonObject(); }
        var question = (string?)context["latestUserMessage"] ?? (string?)context["latestUserRequest"] ?? "";
        var words = Words(question);

        // A source review finds the research covered: it names what it reviewed and asks for nothing.
        if (name.StartsWith("torlavo_source_coverage_", StringComparison.Ordinal))
        {
            var roles = (context["research"]?["roles"] as JsonArray)?.Count ?? 0;
            var read = (context["readPageIndex"] as JsonArray)?.Count ?? 0;
            return new JsonObject
            {
                ["outcome"] = "covered", ["message"] = $"Reviewed {roles} research role(s) against {read} read page(s) for: {question}",
                ["questions"] = new JsonArray(), ["lookups"] = new JsonArray(), ["functionGaps"] = new JsonArray(), ["functionChecks"] = new JsonArray()
            }.ToJsonString();
        }
        // The answer view quotes the evidence line sharing the most words with the question.
        if (context["researchIsOverview"] is not null && context["evidence"] is JsonArray retained)
        {
            var catalogue = context["evidenceSources"] as JsonArray ?? [];
            string? Title(JsonObject item) => (string?)(item["source"]?["sourceIndex"] is JsonNode index && (int)index < catalogue.Count
                ? catalogue[(int)index]?["title"] : item["source"]?["title"]);
            var line = retained.OfType<JsonObject>().Where(item => (string?)item["kind"] == "document-page")
                .SelectMany(item => (item["fragments"] as JsonArray ?? []).OfType<JsonObject>().SelectMany(fragment => ((string?)fragment["text"] ?? "").Split('\n'))
                    .Select(text => (Item: item, Text: text.Trim())))
                .Select(candidate => (candidate.Item, candidate.Text, Shared: Words(candidate.Text).Intersect(words).Count()))
                .Where(candidate => candidate.Shared > 0).OrderByDescending(candidate => candidate.Shared).FirstOrDefault();
            var answer = new JsonObject
            {
                ["message"] = line.Item is null ? $"You asked: {question}\nNo retained evidence shares a word with the question."
                    : $"You asked: {question}\nPage {(int?)line.Item["page"]} of {Title(line.Item)} says: \"{line.Text}\"",
                ["questions"] = new JsonArray(), ["lookups"] = new JsonArray(), ["setup"] = null, ["research"] = null
            };
            if (format["schema"] is JsonObject answerSchema && answerSchema["required"] is JsonArray answerFields && answerFields.Any(field => (string?)field == "visualObservations"))
                answer["visualObservations"] = new JsonArray();
            return answer.ToJsonString();
        }
        var requests = (context["sourceRequests"] as JsonArray ?? []).Select(item => (string?)item).ToList();
        var documents = context["capturedDocuments"] as JsonArray ?? [];
        var pages = (context["inspectedPages"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var symbols = (context["inspectedSymbols"] as JsonArray ?? []).OfType<JsonObject>().ToList();

        var reply = new JsonObject
        {
            ["message"] = "", ["questions"] = new JsonArray(), ["lookups"] = new JsonArray(), ["setup"] = null,
            ["research"] = new JsonObject { ["roles"] = new JsonArray() }
        };
        if (format["schema"] is JsonObject schema && schema["required"] is JsonArray required && required.Any(field => (string?)field == "visualObservations"))
            reply["visualObservations"] = new JsonArray();

        // The passage of a read page that shares the most words with the question (the first on a tie).
        var best = pages.SelectMany(page => (page["passages"] as JsonArray ?? []).OfType<JsonObject>().Select(passage => (Page: page, Passage: passage)))
            .Select(item => (item.Page, item.Passage, Shared: Words((string?)item.Passage["text"] ?? "").Intersect(words).ToList()))
            .Where(item => item.Shared.Count > 0)
            .OrderByDescending(item => item.Shared.Count).FirstOrDefault();
        if (best.Page is null)
        {
            var source = documents.OfType<JsonObject>().FirstOrDefault();
            if (pages.Count == 0 && source is not null)
            {
                reply["message"] = $"You asked: {question}\nReading page 1 of {(string?)source["title"]} first.";
                reply["lookups"] = new JsonArray(new JsonObject { ["kind"] = "document-page", ["sourceHash"] = (string?)source["hash"], ["page"] = 1 });
            }
            else
                reply["message"] = $"You asked: {question}\nNo read passage shares a word with the question ({pages.Count} page(s) read, {documents.Count} captured document(s)).";
            return reply.ToJsonString();
        }

        var quote = (string?)best.Passage["text"] ?? "";
        var title = (string?)best.Page["source"]?["title"] ?? "";
        var page = (int?)best.Page["page"] ?? 1;
        var cited = $"Page {page} of {title} says: \"{quote}\"";
        reply["message"] = $"You asked: {question}\n{cited}" +
            (symbols.Count == 0 ? "" : $"\nCompared for {(string?)symbols[0]["library"]}:{(string?)symbols[0]["name"]}.");
        var openIssues = new JsonArray($"Only page {page} of {title} was compared with the request.");
        var evidence = new JsonArray();
        if (symbols.Count > 0)
            evidence.Add(new JsonObject
            {
                ["candidate"] = 0, ["pageRef"] = (string?)best.Page["pageRef"], ["excerptIndex"] = (int?)best.Passage["excerptIndex"] ?? 0,
                ["relationship"] = "context-only",
                ["interpretation"] = "The passage shares the words " + string.Join(", ", best.Shared) + " with the request.",
                ["conditions"] = new JsonArray($"As read on page {page} of {title}.")
            });
        var need = question.Length <= 300 ? question : question[..300];
        reply["research"] = new JsonObject
        {
            ["roles"] = new JsonArray(new JsonObject
            {
                ["id"] = "request", ["need"] = need, ["requestIndex"] = Math.Max(0, requests.IndexOf(question)),
                ["candidates"] = symbols.Count == 0 ? new JsonArray() : new JsonArray(0),
                ["openIssues"] = openIssues.DeepClone(), ["nextSearches"] = new JsonArray(), ["evidence"] = new JsonArray(),
                ["functions"] = new JsonArray(new JsonObject
                {
                    ["id"] = "asked", ["need"] = need, ["openIssues"] = openIssues, ["evidence"] = evidence, ["nextReads"] = new JsonArray()
                })
            })
        };
        return reply.ToJsonString();
    }

    private static HashSet<string> Words(string text) =>
        text.Split(text.Where(character => !char.IsLetterOrDigit(character)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length >= 3).Select(word => word.ToLowerInvariant()).ToHashSet();
}
