using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using TorlaVo.AI.Gateway;

namespace TorlaVo.AI.Telemetry;

/// <summary>
/// The accounting chokepoint of a specialist session: a chat-completion service that refuses a call
/// the session budget cannot afford, and records every answered call in the token ledger and the
/// session transcript. Rounds the auto-invocation loop answers with tool calls are accounted by
/// the session's invocation filter through the same helpers.
/// </summary>
internal sealed class RecordingChatCompletionService : IChatCompletionService
{
    private const string Stage = "specialist-session";
    private readonly IChatCompletionService _inner;
    private readonly TokenLedger _ledger;
    private readonly LlmTranscriptRecorder? _recorder;
    private readonly string _caller;
    private readonly string _route;

    public RecordingChatCompletionService(IChatCompletionService inner, TokenLedger ledger,
        LlmTranscriptRecorder? recorder, string caller, string route)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _recorder = recorder;
        _caller = caller;
        _route = route;
    }

    public IReadOnlyDictionary<string, object?> Attributes => _inner.Attributes;

    public async Task<IReadOnlyList<ChatMessageContent>> GetChatMessageContentsAsync(ChatHistory chatHistory,
        PromptExecutionSettings? executionSettings = null, Kernel? kernel = null, CancellationToken cancellationToken = default)
    {
        EnsureAffordable(chatHistory, executionSettings);
        var started = DateTime.UtcNow;
        var results = await _inner.GetChatMessageContentsAsync(chatHistory, executionSettings, kernel, cancellationToken).ConfigureAwait(false);
        await AccountAsync(chatHistory, string.Concat(results.Select(r => r.Content)), results, DateTime.UtcNow - started).ConfigureAwait(false);
        return results;
    }

    public async IAsyncEnumerable<StreamingChatMessageContent> GetStreamingChatMessageContentsAsync(ChatHistory chatHistory,
        PromptExecutionSettings? executionSettings = null, Kernel? kernel = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        EnsureAffordable(chatHistory, executionSettings);
        var started = DateTime.UtcNow;
        var text = new StringBuilder();
        await foreach (var chunk in _inner.GetStreamingChatMessageContentsAsync(chatHistory, executionSettings, kernel, cancellationToken).ConfigureAwait(false))
        {
            text.Append(chunk.Content);
            yield return chunk;
        }
        await AccountAsync(chatHistory, text.ToString(), [], DateTime.UtcNow - started).ConfigureAwait(false);
    }

    private void EnsureAffordable(ChatHistory history, PromptExecutionSettings? settings)
    {
        long planned = SerializeMessages(history).Length / 4 + MaxTokens(settings);
        if (!_ledger.CanSpend(Stage, planned))
            throw new LlmBudgetExhaustedException(BuildExhaustionMessage(_ledger, planned));
    }

    private async Task AccountAsync(ChatHistory history, string responseText, IReadOnlyList<ChatMessageContent> responses, TimeSpan duration)
    {
        string prompt = SerializeMessages(history);
        string response = JsonSerializer.Serialize(new { text = responseText });
        await CaptureTranscriptAsync(_recorder, _caller, prompt, response).ConfigureAwait(false);
        var (input, output, fromResponse) = ExtractTokens(prompt, response, responses);
        _ledger.Record(new LlmCallUsage(_route, Stage, input, output, !fromResponse, duration));
    }

    internal static int MaxTokens(PromptExecutionSettings? settings)
        => settings is OpenAIPromptExecutionSettings { MaxTokens: { } max } ? max : 4096;

    /// <summary>The messages as compact JSON: role, text, and any tool calls or tool results.</summary>
    internal static string SerializeMessages(IEnumerable<ChatMessageContent> messages)
    {
        var rows = messages.Select(m => new
        {
            role = m.Role.Label,
            content = m.Content ?? string.Empty,
            toolCalls = m.Items.OfType<FunctionCallContent>().Select(c => c.PluginName + "-" + c.FunctionName).ToArray(),
            toolResults = m.Items.OfType<FunctionResultContent>().Select(r => r.Result?.ToString() ?? string.Empty).ToArray(),
        });
        return JsonSerializer.Serialize(rows);
    }

    /// <summary>Appends one call to the session transcript; no recorder means no transcript.</summary>
    internal static Task CaptureTranscriptAsync(LlmTranscriptRecorder? recorder, string caller, string prompt, string response)
        => recorder is null ? Task.CompletedTask : recorder.AppendAsync(caller, prompt, response);

    /// <summary>
    /// The call's token counts: the usage the model reported on the response when there is one,
    /// otherwise an estimate of a quarter token per character of prompt and response.
    /// </summary>
    internal static (int InputTokens, int OutputTokens, bool FromResponse) ExtractTokens(
        string prompt, string response, IReadOnlyList<ChatMessageContent> responses)
    {
        foreach (var message in responses)
        {
            if (message.Metadata?.TryGetValue("Usage", out object? usage) == true
                && usage is OpenAI.Chat.ChatTokenUsage tokens)
                return (tokens.InputTokenCount, tokens.OutputTokenCount, true);
        }
        return (prompt.Length / 4, response.Length / 4, false);
    }

    internal static string BuildExhaustionMessage(TokenLedger ledger, long plannedCost)
        => $"Session token budget exhausted: another model call needs ~{plannedCost} tokens but only " +
           $"{ledger.RemainingTokens} of {ledger.BudgetTokens} remain. Start a new session to continue.";
}
