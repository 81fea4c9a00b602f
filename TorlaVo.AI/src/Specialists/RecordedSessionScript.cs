using System.Text.Json;

namespace TorlaVo.AI.Specialists;

/// <summary>One canned tool call of a recorded turn: the tool's bare function name and its
/// arguments as a JSON object text.</summary>
public sealed record RecordedToolCall(string Tool, string ArgumentsJson);

/// <summary>
/// A recorded specialist session (version <c>"v1"</c>): the ordered user turns, each with the tools
/// it is expected to call and, for an offline replay, the model's canned tool calls and reply.
/// </summary>
public sealed class RecordedSessionScript
{
    public const string V1 = "v1";

    private RecordedSessionScript(string version, IReadOnlyList<RecordedSessionTurn> turns)
    {
        Version = version;
        Turns = turns;
    }

    public string Version { get; }
    public IReadOnlyList<RecordedSessionTurn> Turns { get; }

    /// <summary>True when every turn carries a canned reply, so no live model is needed.</summary>
    public bool IsFullyCanned => Turns.All(turn => turn.CannedReply is not null);

    public static RecordedSessionScript ParseFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new RecordedSessionScriptException($"Cannot read recorded script '{path}': {ex.Message}");
        }
        return Parse(json);
    }

    public static RecordedSessionScript Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new RecordedSessionScriptException(
                $"Recorded script is not valid JSON: {ex.Message}", ex.LineNumber, ex.BytePositionInLine, ex);
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new RecordedSessionScriptException("Recorded script must be a JSON object.");
            string? version = root.TryGetProperty("version", out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (version != V1)
                throw new RecordedSessionScriptException($"Recorded script version must be \"{V1}\", not {(version is null ? "missing" : $"\"{version}\"")}.");
            if (!root.TryGetProperty("turns", out JsonElement turnsElement) || turnsElement.ValueKind != JsonValueKind.Array)
                throw new RecordedSessionScriptException("Recorded script needs a \"turns\" array.");

            var turns = new List<RecordedSessionTurn>();
            int index = 0;
            foreach (JsonElement turn in turnsElement.EnumerateArray())
            {
                index++;
                if (turn.ValueKind != JsonValueKind.Object
                    || !turn.TryGetProperty("user", out JsonElement user) || user.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(user.GetString()))
                    throw new RecordedSessionScriptException($"Turn {index} needs a non-empty \"user\" text.");
                turns.Add(new RecordedSessionTurn(
                    user.GetString()!,
                    ReadStrings(turn, "expectedTools", index),
                    turn.TryGetProperty("cannedReply", out JsonElement reply) && reply.ValueKind == JsonValueKind.String ? reply.GetString()! : null!,
                    ReadToolCalls(turn, index)));
            }
            if (turns.Count == 0)
                throw new RecordedSessionScriptException("Recorded script has no turns.");
            return new RecordedSessionScript(version, turns);
        }
    }

    private static IReadOnlyList<string> ReadStrings(JsonElement turn, string name, int index)
    {
        if (!turn.TryGetProperty(name, out JsonElement array) || array.ValueKind == JsonValueKind.Null)
            return [];
        if (array.ValueKind != JsonValueKind.Array || array.EnumerateArray().Any(e => e.ValueKind != JsonValueKind.String))
            throw new RecordedSessionScriptException($"Turn {index}: \"{name}\" must be an array of strings.");
        return array.EnumerateArray().Select(e => e.GetString()!).ToList();
    }

    private static IReadOnlyList<RecordedToolCall> ReadToolCalls(JsonElement turn, int index)
    {
        if (!turn.TryGetProperty("cannedToolCalls", out JsonElement array) || array.ValueKind == JsonValueKind.Null)
            return [];
        if (array.ValueKind != JsonValueKind.Array)
            throw new RecordedSessionScriptException($"Turn {index}: \"cannedToolCalls\" must be an array.");
        var calls = new List<RecordedToolCall>();
        foreach (JsonElement call in array.EnumerateArray())
        {
            if (call.ValueKind != JsonValueKind.Object
                || !call.TryGetProperty("tool", out JsonElement tool) || tool.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(tool.GetString()))
                throw new RecordedSessionScriptException($"Turn {index}: each canned tool call needs a \"tool\" name.");
            string arguments = "{}";
            if (call.TryGetProperty("arguments", out JsonElement args) && args.ValueKind != JsonValueKind.Null)
            {
                if (args.ValueKind != JsonValueKind.Object)
                    throw new RecordedSessionScriptException($"Turn {index}: \"arguments\" of '{tool.GetString()}' must be an object.");
                arguments = args.GetRawText();
            }
            calls.Add(new RecordedToolCall(tool.GetString()!, arguments));
        }
        return calls;
    }
}

/// <summary>One tool call seen during a replayed turn, with the result the tool returned.</summary>
public sealed record ReplayToolCall(string Tool, string Result);

/// <summary>One replayed turn: the prompt, the reply the session gave, the tools expected and the
/// tools actually called.</summary>
public sealed record ReplayTurn(
    string User,
    string Reply,
    IReadOnlyList<string> ExpectedTools,
    IReadOnlyList<ReplayToolCall> ToolCalls);

/// <summary>The outcome of replaying a recorded session: its turns, the tokens the session spent and
/// whether every turn completed.</summary>
public sealed record ReplayResult(IReadOnlyList<ReplayTurn> Turns, long TokensSpent, bool EndedCleanly);
