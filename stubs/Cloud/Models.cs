// Stand-in for the TorlaVo cloud's model route, an OpenAI-compatible chat completion API at
// {api_url}/v1 (no model can be had here). Its answer is computed from the request by plain rules:
// after a tool result it sums that result up; a last user message that spells out a tool call (an
// offered tool's name followed by a JSON object) gets that call; a required tool choice with no
// spelled call gets the named or the first argument-free offered tool; otherwise it quotes the
// last user message, says what came with it and names the tools offered. A circuit-research request (a
// torlavo_circuit_exploration_* response schema) is answered by the rules in ModelsCircuit.cs, the
// quality-iteration loop's review and planning prompts by those in ModelsReview.cs. Streaming (SSE chunks and
// [DONE]) and plain replies; token usage is counted from the text (a token per four characters).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorlaVo.CloudStub;

public static partial class Models
{
    /// <summary>The model the program asks for; the route answers every model name alike.</summary>
    public const string Route = "pcb-assist-lite";

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/ai/models", (HttpContext context, CloudData data) =>
            Account.Guard(context, data) ?? Results.Json(new[] { new { id = Route, name = Route } }));
        // Lists one model only and gives the entry no created time, where the OpenAI list API
        // returns every model open to the key, each with a created time.
        app.MapGet("/v1/models", (HttpContext context, CloudData data) => Denied(context, data)
            ?? Results.Json(new { @object = "list", data = new[] { new { id = Route, @object = "model", owned_by = "torlavo" } } }));
        app.MapPost("/v1/chat/completions", ChatAsync);
    }

    private static IResult? Denied(HttpContext context, CloudData data) => Account.Authorized(context, data) ? null
        : Results.Json(new { error = new { message = "The API key is missing or not valid.", type = "invalid_request_error", code = "invalid_api_key" } }, statusCode: 401);

    private static IResult Invalid(string message) =>
        Results.Json(new { error = new { message, type = "invalid_request_error", code = "invalid_request" } }, statusCode: 400);

    private sealed record ToolCall(string Name, string Arguments);

    private sealed record Reply(string? Text, IReadOnlyList<ToolCall> Calls);

    private static async Task ChatAsync(HttpContext context, CloudData data)
    {
        if (Denied(context, data) is { } denied) { await denied.ExecuteAsync(context); return; }
        JsonNode? request;
        try { request = await JsonNode.ParseAsync(context.Request.Body); }
        catch (JsonException) { request = null; }
        if (request?["messages"] is not JsonArray { Count: > 0 } messages)
        {
            await Invalid("messages must be a non-empty array.").ExecuteAsync(context);
            return;
        }
        var tools = (request["tools"] as JsonArray ?? [])
            .Select(tool => tool?["function"]).OfType<JsonObject>()
            .Select(function => (Name: (string?)function["name"] ?? "", Parameters: function["parameters"] as JsonObject))
            .Where(tool => tool.Name.Length > 0).ToList();
        // Sampling and length parameters such as temperature, max_tokens, n and stop are never
        // read, so a reply is never cut short and always has one choice, where the OpenAI API
        // honours them.
        var reply = (CircuitReply(request, messages) ?? ReviewReply(messages)) is { } structured ? new Reply(structured, []) : Answer(messages, tools, request["tool_choice"]);
        // Any model name is answered and echoed back as sent, where the OpenAI API refuses a model
        // it does not have.
        var model = (string?)request["model"] ?? Route;
        var id = "chatcmpl-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Counts only each message's content text and the tools JSON, rounded up (a 5-character
        // message counts 2), with none of the per-message overhead or earlier assistant tool calls
        // a real tokenizer would count.
        var promptTokens = messages.Sum(message => Tokens(Text(message?["content"]))) + Tokens(request["tools"]?.ToJsonString());
        var completionTokens = Tokens(reply.Text) + reply.Calls.Sum(call => Tokens(call.Name) + Tokens(call.Arguments));
        var usage = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens };
        var finish = reply.Calls.Count > 0 ? "tool_calls" : "stop";
        var calls = new JsonArray(reply.Calls.Select((call, index) => (JsonNode)new JsonObject
        {
            ["index"] = index, ["id"] = "call_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = call.Name, ["arguments"] = call.Arguments }
        }).ToArray());

        if ((bool?)request["stream"] != true)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = reply.Text };
            if (calls.Count > 0) message["tool_calls"] = calls;
            await Results.Json(new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
                ["usage"] = usage
            }).ExecuteAsync(context);
            return;
        }

        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
        async Task Send(JsonObject delta, string? finishReason, JsonObject? usageChunk = null, bool noChoice = false)
        {
            var chunk = new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
                ["choices"] = noChoice ? new JsonArray() : new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason })
            };
            if (usageChunk is not null) chunk["usage"] = usageChunk;
            await context.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n");
            await context.Response.Body.FlushAsync();
        }
        await Send(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null);
        // Splits before each space, so "Hello big world" goes out as "Hello", " big", " world",
        // not token by token as the OpenAI API streams.
        foreach (var piece in Pieces(reply.Text ?? "")) await Send(new JsonObject { ["content"] = piece }, null);
        // Each call goes out whole in one chunk, arguments included, where the OpenAI API streams
        // a call's arguments in fragments over several chunks.
        if (calls.Count > 0) await Send(new JsonObject { ["tool_calls"] = calls.DeepClone() }, null);
        await Send(new JsonObject(), finish);
        // Only this last chunk carries usage; earlier chunks omit the field, where the OpenAI API
        // sends it as null on them when include_usage is set.
        if ((bool?)request["stream_options"]?["include_usage"] == true) await Send(new JsonObject(), null, usage, noChoice: true);
        await context.Response.WriteAsync("data: [DONE]\n\n");
    }

    /// <summary>
    /// The reply the rules give for this request.
    /// </summary>
    private static Reply Answer(JsonArray messages, List<(string Name, JsonObject? Parameters)> tools, JsonNode? toolChoice)
    {
        var last = messages[^1]!;
        if ((string?)last["role"] == "tool")
        {
            // The tool results at the end of the conversation, each named by the call it answers.
            var results = messages.Reverse().TakeWhile(message => (string?)message?["role"] == "tool").Reverse().ToList();
            var names = messages.SelectMany(message => message?["tool_calls"] as JsonArray ?? [])
                .Where(call => call?["id"] is not null)
                .GroupBy(call => (string)call!["id"]!).ToDictionary(group => group.Key, group => (string?)group.First()!["function"]?["name"] ?? "tool");
            return new Reply(string.Join("\n\n", results.Select(result =>
                $"`{names.GetValueOrDefault((string?)result!["tool_call_id"] ?? "", "tool")}` returned {Summary(Text(result["content"]))}.")), []);
        }

        var user = messages.LastOrDefault(message => (string?)message?["role"] == "user");
        var typed = user?["content"] is JsonArray parts ? Text(parts.FirstOrDefault(part => (string?)part?["type"] == "text")?["text"]) : Text(user?["content"]);
        var sections = Sections(typed);
        var request = sections.FirstOrDefault(section => section.Label == "USER REQUEST").Body ?? typed;
        var choice = toolChoice switch
        {
            JsonValue value when value.TryGetValue<string>(out var named) => named,
            JsonObject named => (string?)named["function"]?["name"],
            _ => null
        };
        // At most one call is returned, the one spelled earliest in the text, where the OpenAI API
        // can return several tool calls in one reply.
        if (choice != "none" && Spelled(request, tools) is { } spelled) return new Reply(null, [spelled]);
        // When no offered tool qualifies, a "required" choice ends in a text reply with no call,
        // where the OpenAI API always returns a tool call for it.
        if (choice is not (null or "auto" or "none"))
        {
            var forced = tools.FirstOrDefault(tool => tool.Name == choice);
            if (forced.Name is null)
                forced = tools.FirstOrDefault(tool => tool.Parameters?["required"] is not JsonArray { Count: > 0 });
            if (forced.Name is not null) return new Reply(null, [new ToolCall(forced.Name, "{}")]);
        }

        var answer = new StringBuilder("You asked:\n");
        foreach (var line in request.Trim().Split('\n')) answer.Append("> ").Append(line.TrimEnd()).Append('\n');
        answer.Append('\n');
        foreach (var (label, body) in sections.Where(section => section.Label != "USER REQUEST"))
            answer.Append($"- {Capitalized(label)}: {Described(body)}\n");
        if (user?["content"] is JsonArray items)
        {
            foreach (var image in items.Where(part => (string?)part?["type"] == "image_url"))
                answer.Append("- an image: ").Append(ImageNote((string?)image!["image_url"]?["url"] ?? "")).Append('\n');
            foreach (var part in items.Where(part => (string?)part?["type"] == "text").Skip(1))
                answer.Append("- attached text: ").Append(Described(Text(part!["text"]))).Append('\n');
        }
        var earlier = messages.Count(message => (string?)message?["role"] is "user" or "assistant") - 1;
        answer.Append($"\nThis conversation holds {earlier} earlier message(s) and a system prompt of {messages.Where(m => (string?)m?["role"] == "system").Sum(m => Text(m!["content"]).Length)} characters. ");
        answer.Append(tools.Count == 0 ? "No tools were offered."
            : "Tools offered: " + string.Join(", ", tools.Select(tool => "`" + tool.Name + "`")) + ". Write a tool's name followed by its JSON arguments to have it called.");
        return new Reply(answer.ToString(), []);
    }

    /// <summary>
    /// The labelled sections of a message ("LABEL (note):" on a line of its own, then its text).
    /// </summary>
    private static List<(string Label, string Body)> Sections(string text)
    {
        var sections = new List<(string Label, StringBuilder Body)>();
        foreach (var line in text.Split('\n'))
        {
            var header = SectionHeader().Match(line.Trim());
            if (header.Success) sections.Add((header.Groups[1].Value.Trim(), new StringBuilder()));
            else if (sections.Count > 0) sections[^1].Body.Append(line).Append('\n');
        }
        return sections.Select(section => (section.Label, section.Body.ToString().Trim())).ToList();
    }

    [GeneratedRegex(@"^([A-Z][A-Z0-9 ]+?)\s*(\([^)]*\))?:$")]
    private static partial Regex SectionHeader();

    private static string Capitalized(string label) => label[..1] + label[1..].ToLowerInvariant();

    /// <summary>
    /// A JSON list by its entries' names (else first text values), JSON by its size, text by its first line.
    /// </summary>
    private static string Described(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Array)
                return document.RootElement.GetArrayLength() + " item(s): " + string.Join(", ", document.RootElement.EnumerateArray().Select(item =>
                    item.ValueKind == JsonValueKind.Object && item.EnumerateObject().Where(member => member.Value.ValueKind == JsonValueKind.String)
                        .OrderBy(member => member.Name.Equals("name", StringComparison.OrdinalIgnoreCase) ? 0 : 1).FirstOrDefault() is { Value.ValueKind: JsonValueKind.String } first
                        ? Short(first.Value.GetString()!) : Short(item.GetRawText())));
            return $"JSON of {body.Length} characters";
        }
        catch (JsonException) { return $"{body.Length} characters beginning `{FirstLine(body)}`"; }
    }

    /// <summary>
    /// The first offered tool named in text (by full name, or by the part after its plugin prefix)
    /// that a JSON object follows.
    /// </summary>
    private static ToolCall? Spelled(string text, List<(string Name, JsonObject? Parameters)> tools)
    {
        ToolCall? found = null;
        var at = int.MaxValue;
        foreach (var (name, _) in tools)
            foreach (var spelling in new[] { name, name[(name.LastIndexOf('-') + 1)..] }.Distinct())
            {
                var index = text.IndexOf(spelling, StringComparison.Ordinal);
                if (index < 0 || index >= at || index > 0 && (char.IsLetterOrDigit(text[index - 1]) || text[index - 1] is '_' or '-')) continue;
                var brace = text.IndexOf('{', index + spelling.Length);
                if (brace < 0) continue;
                var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text[brace..]));
                if (!JsonDocument.TryParseValue(ref reader, out var document)) continue;
                using (document)
                    if (document.RootElement.ValueKind == JsonValueKind.Object)
                        (found, at) = (new ToolCall(name, document.RootElement.GetRawText()), index);
            }
        return found;
    }

    /// <summary>
    /// A JSON object by its members (values shortened), an array by its length, text by its start.
    /// </summary>
    private static string Summary(string content)
    {
        try
        {
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
                return "an object with " + string.Join("; ", root.EnumerateObject().Take(12).Select(member => member.Name + ": " + member.Value.ValueKind switch
                {
                    JsonValueKind.Array => member.Value.GetArrayLength() + " entries" + (member.Value.GetArrayLength() == 0 ? "" : " (" + string.Join(", ",
                        member.Value.EnumerateArray().Take(5).Select(item => item.ValueKind == JsonValueKind.Object
                            ? string.Join(" ", item.EnumerateObject().Where(inner => inner.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False).Take(3).Select(inner => inner.Name + "=" + Short(inner.Value.ToString())))
                            : Short(item.ToString()))) + ")"),
                    JsonValueKind.Object => "{" + string.Join(", ", member.Value.EnumerateObject().Take(6).Select(inner => inner.Name)) + "}",
                    JsonValueKind.String => Short(member.Value.GetString()!),
                    _ => member.Value.GetRawText()
                }));
            if (root.ValueKind == JsonValueKind.Array) return "a list of " + root.GetArrayLength() + " entries";
        }
        catch (JsonException) { }
        return content.Length == 0 ? "nothing" : $"{content.Length} characters: {Short(content)}";
    }

    private static string Short(string text)
    {
        var flat = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Replace("?", "");
        return flat.Length <= 120 ? flat : flat[..120] + "…";
    }

    private static string FirstLine(string text) => Short(text.Split('\n').FirstOrDefault(line => line.Trim().Length > 0) ?? "").Replace("`", "'");

    private static string ImageNote(string url)
    {
        var comma = url.IndexOf(";base64,", StringComparison.Ordinal);
        if (!url.StartsWith("data:", StringComparison.Ordinal) || comma < 0) return "linked at " + Short(url);
        var payload = url.Length - comma - 8;
        return $"{url[5..comma]}, {payload / 4 * 3 - (url.EndsWith("==") ? 2 : url.EndsWith('=') ? 1 : 0)} bytes";
    }

    /// <summary>
    /// A message's text: a string, or its text parts joined.
    /// </summary>
    private static string Text(JsonNode? content) => content switch
    {
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        JsonArray parts => string.Join("\n", parts.Where(part => (string?)part?["type"] == "text").Select(part => (string?)part!["text"] ?? "")),
        _ => ""
    };

    private static int Tokens(string? text) => string.IsNullOrEmpty(text) ? 0 : (text.Length + 3) / 4;

    /// <summary>
    /// The text in word-sized stream pieces.
    /// </summary>
    private static IEnumerable<string> Pieces(string text)
    {
        for (int start = 0, next; start < text.Length; start = next)
        {
            next = text.IndexOf(' ', start + 1);
            next = next < 0 ? text.Length : next;
            yield return text[start..next];
        }
    }
}
