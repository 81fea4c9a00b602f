using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorlaVo.AI;

/// <summary>
/// Records LLM tool-calling sessions as append-only JSONL in an SFT session
/// format, for debugging and for building fine-tuning datasets.
///
/// Opt-in via the <c>TORLAVO_RECORD_SESSIONS=1</c> environment variable,
/// writing to <c>%APPDATA%/TorlaVo/sft-sessions.jsonl</c>. When disabled,
/// the public methods are no-ops.
/// </summary>
public sealed class SftSessionRecorder
{
    /// <summary>
    /// Read once per process. Only the exact value "1" turns recording on, and changing the
    /// variable after startup has no effect.
    /// </summary>
    private static readonly bool s_enabled =
        string.Equals(Environment.GetEnvironmentVariable("TORLAVO_RECORD_SESSIONS"), "1", StringComparison.Ordinal);

    private static readonly string s_outputPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TorlaVo",
        "sft-sessions.jsonl");

    private static readonly object s_fileLock = new();

    // callId -> (functionName, argsJson, resultJson). Values are replaced as
    // calls are recorded and then attached to CompleteSession's payload.
    private readonly ConcurrentDictionary<string, (string Func, string Args, string? Result)> _calls = new();
    private readonly List<string> _callOrder = new();
    private readonly object _orderLock = new();

    /// <summary>True when session recording is enabled via environment variable.</summary>
    public static bool IsEnabled => s_enabled;

    /// <summary>
    /// Records a tool call (assistant tool_call + its result) for the current session.
    /// </summary>
    public void RecordToolCall(string callId, string funcName, string argsJson, string? resultJson)
    {
        if (!s_enabled)
        {
            return;
        }

        // Checking and adding under one lock means a callId is placed in the order list only once,
        // even when the same id is recorded again.
        lock (_orderLock)
        {
            if (!_calls.ContainsKey(callId))
            {
                _callOrder.Add(callId);
            }
        }

        _calls[callId] = (funcName, argsJson, resultJson);
    }

    /// <summary>Updates the result for a previously recorded call.</summary>
    public void UpdateToolResult(string callId, string? resultJson)
    {
        if (!s_enabled)
        {
            return;
        }

        // A result is only updated for a callId that is already recorded. An unknown id is
        // ignored.
        if (_calls.TryGetValue(callId, out var existing))
        {
            _calls[callId] = (existing.Func, existing.Args, resultJson);
        }
    }

    /// <summary>
    /// Writes the completed session as one JSONL line and resets recorder state.
    /// </summary>
    public void CompleteSession(string systemPrompt, string userMessage, string finalResponse)
    {
        // A session with no tool calls writes nothing. Its state is not cleared, because there is
        // nothing to clear.
        if (!s_enabled || _callOrder.Count == 0)
        {
            return;
        }

        var messages = new JsonArray
        {
            new JsonObject
            {
                ["role"] = "system",
                ["content"] = systemPrompt,
            },
            new JsonObject
            {
                ["role"] = "user",
                ["content"] = userMessage,
            },
        };

        // Assistant tool_calls message, then one tool message per call.
        var toolCallsArray = new JsonArray();
        // The order list is copied under the lock so the foreach loops do not walk a list that
        // another thread may be changing.
        List<string> orderSnapshot;
        lock (_orderLock)
        {
            orderSnapshot = new List<string>(_callOrder);
        }

        // Every call goes into one assistant tool_calls message, followed by one tool message per
        // call in the same order. This is the same layout as a chat transcript where all calls are
        // made in a single turn.
        foreach (var id in orderSnapshot)
        {
            if (_calls.TryGetValue(id, out var entry))
            {
                toolCallsArray.Add(new JsonObject
                {
                    ["id"] = id,
                    ["type"] = "function",
                    ["function"] = new JsonObject
                    {
                        ["name"] = entry.Func,
                        ["arguments"] = entry.Args,
                    },
                });
            }
        }

        messages.Add(new JsonObject
        {
            ["role"] = "assistant",
            ["tool_calls"] = toolCallsArray,
        });

        foreach (var id in orderSnapshot)
        {
            if (_calls.TryGetValue(id, out var entry))
            {
                messages.Add(new JsonObject
                {
                    ["role"] = "tool",
                    ["tool_call_id"] = id,
                    ["content"] = entry.Result ?? string.Empty,
                });
            }
        }

        messages.Add(new JsonObject
        {
            ["role"] = "assistant",
            ["content"] = finalResponse,
        });

        var record = new JsonObject { ["messages"] = messages };
        var line = record.ToJsonString(new JsonSerializerOptions { WriteIndented = false });

        var directory = Path.GetDirectoryName(s_outputPath)!;
        Directory.CreateDirectory(directory);

        // The static lock makes appends from all recorder instances in this process run one at a
        // time, so JSONL lines do not interleave.
        lock (s_fileLock)
        {
            File.AppendAllText(s_outputPath, line + Environment.NewLine);
        }

        // Clearing after the write gets the recorder ready for the next session. Calls recorded
        // between taking the snapshot and this point are dropped.
        _calls.Clear();
        lock (_orderLock)
        {
            _callOrder.Clear();
        }
    }
}
