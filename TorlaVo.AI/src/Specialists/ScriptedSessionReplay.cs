using System.Text.Json;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using TorlaVo.AI.Models;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// Replays a recorded user-turn sequence through a <see cref="SpecialistSession"/>
/// end-to-end with the LLM replaced by a canned
/// <see cref="ScriptedChatCompletionHandler"/>.
/// </summary>
/// <remarks>
/// <para>The canned completion sequence mirrors the auto-function loop's own shape: an optional
/// tool-call completion naming every <see cref="RecordedSessionTurn.CannedToolCalls"/> entry
/// — which SK dispatches to the session's real plugin functions, feeding each call's
/// real return value back into the loop — followed by a final stop completion carrying the
/// turn's <see cref="RecordedSessionTurn.CannedReply"/>.</para>
/// <para>Tool HANDLER coverage (arguments marshalled, exceptions contained, settings gate, data
/// delimiting) stays the plugins' own tests' job and is explicitly NOT re-proved here.</para>
/// </remarks>
internal static class ScriptedSessionReplay
{
    // The separator SK's OpenAI connector uses to join plugin and function names.
    private const string Separator = "-";

    /// <summary>
    /// Replays <paramref name="script"/> (parsed from a .session.jsonl corpus fixture) through a
    /// real <see cref="SpecialistSession"/> driven by a <see cref="ScriptedChatCompletionHandler"/>,
    /// once per recorded user turn, and returns the transcript + per-turn records + spend for
    /// the caller to assert on.
    /// </summary>
    /// <param name="definition">The specialist definition under test.</param>
    /// <param name="pluginFactory">The specialist's tool plugins (real handlers, wired to fixture
    /// closures).</param>
    /// <param name="script">A FULLY-canned script — every turn must carry a
    /// <see cref="RecordedSessionTurn.CannedReply"/>, because the whole point is an
    /// offline replay (see <see cref="RecordedSessionScript.IsFullyCanned"/>).</param>
    public static async Task<ReplayResult> RunAsync(
        SpecialistDefinition definition,
        Func<IReadOnlyList<object>> pluginFactory,
        RecordedSessionScript script,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(pluginFactory);
        ArgumentNullException.ThrowIfNull(script);
        if (!script.IsFullyCanned)
        {
            throw new InvalidOperationException(
                "ScriptedSessionReplay requires a fully-canned script (every turn needs a cannedReply).");
        }

        // The handler answers HTTP requests from a queue, so every completion for every turn must
        // be enqueued before the first SendAsync.
        var handler = new ScriptedChatCompletionHandler();
        using var http = new HttpClient(handler);
        var connector = new OpenAIChatCompletionService(
            modelId: "gpt-recorded", apiKey: "sk-recorded-offline", httpClient: http);
        // The plugin factory gives real tool handlers; only the HTTP transport under the connector
        // is canned.
        var host = new SpecialistHost(definition, pluginFactory, new(), connector);
        using var session = host.StartSession();

        // Qualified names come from the live session kernel, so they match exactly what SK will
        // dispatch against.
        var qualifiedNames = BuildQualifiedNameMap(session.Kernel);
        // The queue order must match the order of model calls across all turns: an optional
        // tool-call completion, then one stop completion per turn.
        EnqueueScriptedCompletions(handler, script, qualifiedNames);

        // One list is reused across turns and cleared per turn; each ReplayTurn gets its own copy
        // through ToList.
        var currentTurn = new List<ReplayToolCall>();
        // A null tool result is recorded as an empty string, so assertions never see null.
        void CaptureToolCall(ToolCallDetail detail) => currentTurn.Add(new ReplayToolCall(detail.FunctionName, detail.Result ?? string.Empty));
        session.ToolCallCompleted += CaptureToolCall;
        var endedCleanly = true;
        List<ReplayTurn> turns;
        try
        {
            turns = new List<ReplayTurn>(script.Turns.Count);
            foreach (var turn in script.Turns)
            {
                currentTurn.Clear();
                string transcript;
                try
                {
                    transcript = await session.SendAsync(turn.User, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    endedCleanly = false;
                    turns.Add(new ReplayTurn(turn.User, string.Empty, turn.ExpectedTools, currentTurn.ToList()));
                    break;
                }

                turns.Add(new ReplayTurn(turn.User, transcript, turn.ExpectedTools, currentTurn.ToList()));
            }
        }
        finally
        {
            // Unsubscribing in finally ensures the handler is not left attached to the session if
            // the loop throws before it is disposed.
            session.ToolCallCompleted -= CaptureToolCall;
        }
        // TokensSpent is read while the session is still in scope, before the using disposes it.
        return new ReplayResult(turns, session.TokensSpent, endedCleanly);
    }

    // SK auto-function-calling dispatches a finish_reason=tool_calls response by the
    // fully-qualified, separator-joined "{plugin}-{function}" name. Map each of the session's
    // own kernel functions from its bare name to that qualified name, so canned tool calls can
    // name tools as recorded; the first plugin to claim a bare name wins.
    private static Dictionary<string, string> BuildQualifiedNameMap(Kernel kernel)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (plugin, function) in kernel.Plugins.SelectMany(plugin => plugin.Select(f => (plugin, f))))
        {
            // TryAdd keeps the first plugin's mapping; a later duplicate bare name is ignored
            // rather than throwing.
            map.TryAdd(function.Name, plugin.Name + Separator + function.Name);
        }
        return map;
    }

    private static void EnqueueScriptedCompletions(
        ScriptedChatCompletionHandler handler,
        RecordedSessionScript script,
        IReadOnlyDictionary<string, string> qualifiedNames)
    {
        for (var turnIndex = 0; turnIndex < script.Turns.Count; turnIndex++)
        {
            var turn = script.Turns[turnIndex];
            // A turn with no canned tool calls gets only the stop completion, so the model answers
            // directly.
            if (turn.CannedToolCalls.Count > 0)
            {
                handler.Enqueue(BuildToolCallCompletion(turn.CannedToolCalls, qualifiedNames, turnIndex));
            }
            // A null CannedReply becomes empty content; IsFullyCanned has already been checked in
            // RunAsync.
            handler.Enqueue(BuildFinalCompletion(turn.CannedReply ?? string.Empty));
        }
    }

    private static string BuildToolCallCompletion(
        IReadOnlyList<RecordedToolCall> toolCalls,
        IReadOnlyDictionary<string, string> qualifiedNames,
        int turnIndex)
    {
        var toolCallPayloads = new object[toolCalls.Count];
        for (var position = 0; position < toolCalls.Count; position++)
        {
            var toolCall = toolCalls[position];
            // A name not found in the map is sent as recorded, so a name that is already qualified
            // still passes through.
            var functionName = qualifiedNames.TryGetValue(toolCall.Tool, out var qualified)
                ? qualified
                : toolCall.Tool;
            // Call ids are unique across the script, e.g. the second call of turn 3 is "call_3_1".
            toolCallPayloads[position] = new
            {
                id = $"call_{turnIndex}_{position}",
                type = "function",
                function = new
                {
                    name = functionName,
                    arguments = toolCall.ArgumentsJson,
                },
            };
        }

        var payload = new
        {
            id = $"chatcmpl-tools-{turnIndex}",
            @object = "chat.completion",
            created = 1_700_000_000,
            model = "gpt-recorded",
            choices = new[]
            {
                new
                {
                    // Each tool round reports 120 total tokens and each final reply 80, so a turn
                    // with tool calls reports 200 and a turn without reports 80.
                    index = 0,
                    finish_reason = "tool_calls",
                    message = new
                    {
                        role = "assistant",
                        content = (string?)null,
                        tool_calls = toolCallPayloads,
                    },
                },
            },
            usage = new { prompt_tokens = 96, completion_tokens = 24, total_tokens = 120 },
        };
        // ArgumentsJson is embedded as a JSON string value, the same shape the OpenAI API uses for
        // function arguments.
        return JsonSerializer.Serialize(payload, s_json);
    }

    private static string BuildFinalCompletion(string text)
    {
        var payload = new
        {
            id = "chatcmpl-final",
            @object = "chat.completion",
            created = 1_700_000_000,
            model = "gpt-recorded",
            choices = new[]
            {
                new
                {
                    index = 0,
                    finish_reason = "stop",
                    message = new { role = "assistant", content = text },
                },
            },
            usage = new { prompt_tokens = 64, completion_tokens = 16, total_tokens = 80 },
        };
        return JsonSerializer.Serialize(payload, s_json);
    }

    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = false };
}
