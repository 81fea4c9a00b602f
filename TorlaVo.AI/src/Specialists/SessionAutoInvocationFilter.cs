using System.Globalization;
using System.Text.Json;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using TorlaVo.AI.Telemetry;

namespace TorlaVo.AI.Specialists;

// The session loop's model-round gate: account the round the model already CHOSE
// (tool_calls) through the same ledger + transcript seams the chokepoint uses, and — before
// another model call is spent — stop a loop that would overrun the session budget, leaving
// an exhaustion message armed for the session to pick up.
internal sealed class SessionBudgetStop
{
    /// <summary>
    /// Null means not armed; only the first message armed survives until it is consumed.
    /// </summary>
    private string? _message;
    internal bool IsArmed => _message is not null;
    internal void Arm(string message)
    {
        // ??= keeps the earliest exhaustion message if Arm is called again before Consume.
        _message ??= message;
    }

    /// <summary>
    /// Reading clears the stop, so a message is delivered once and the next loop starts unarmed.
    /// </summary>
    internal string? Consume()
    {
        var message = _message;
        _message = null;
        return message;
    }
}

internal sealed class SessionAutoInvocationFilter : IAutoFunctionInvocationFilter
{
    private readonly TokenLedger _ledger;
    private readonly LlmTranscriptRecorder? _recorder;
    private readonly string _specialistId;
    private readonly string _route;
    private readonly int _maxTokens;
    private readonly SessionBudgetStop _budgetStop;

    internal SessionAutoInvocationFilter(
        TokenLedger ledger,
        LlmTranscriptRecorder? recorder,
        string specialistId,
        string route,
        int maxTokens,
        SessionBudgetStop budgetStop)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _recorder = recorder;
        _specialistId = specialistId ?? throw new ArgumentNullException(nameof(specialistId));
        _route = route ?? throw new ArgumentNullException(nameof(route));
        _maxTokens = maxTokens;
        _budgetStop = budgetStop ?? throw new ArgumentNullException(nameof(budgetStop));
    }

    public async Task OnAutoFunctionInvocationAsync(
        AutoFunctionInvocationContext context,
        Func<AutoFunctionInvocationContext, Task> next)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(next);

        // The filter runs once per function call the model requested.
        //
        // FunctionSequenceIndex == 0 (the first call of a model round): account the round's
        // response exactly once, then check whether the session can afford another model call.
        // If it cannot, arm the budget stop and terminate the loop before the call runs.
        //
        // FunctionSequenceIndex > 0 (later calls of the same round): once the stop is armed,
        // terminate as well.
        if (context.FunctionSequenceIndex == 0)
        {
            // Accounting runs before the budget check, so the round just returned is already in
            // the ledger when affordability is judged.
            await AccountCompletedRoundAsync(context).ConfigureAwait(false);
            if (TryArmBudgetStop(context))
            {
                // Terminating here skips the requested function and ends the auto-invocation loop
                // before any further model call.
                context.Terminate = true;
                return;
            }
        }
        else if (_budgetStop.IsArmed)
        {
            // Once the first call armed the stop, later calls in the same round are cut off too,
            // so no tool from an unaffordable round runs.
            context.Terminate = true;
            return;
        }

        await next(context).ConfigureAwait(false);
    }

    private async Task AccountCompletedRoundAsync(AutoFunctionInvocationContext context)
    {
        var roundMessage = context.ChatMessageContent;
        // Prompt side = everything the model was shown for THIS round (the history without the
        // round's own response message). The response is the round's message content,
        // serialized with its own tool calls.
        var prompt = RecordingChatCompletionService.SerializeMessages(
            context.ChatHistory.Where(m => !ReferenceEquals(m, roundMessage)));
        var response = SerializeToolCallMessage(roundMessage);
        // The session transcript carries every round the model actually saw and emitted.
        await RecordingChatCompletionService.CaptureTranscriptAsync(_recorder, _specialistId, prompt, response).ConfigureAwait(false);

        var (inputTokens, outputTokens, fromResponse) =
            RecordingChatCompletionService.ExtractTokens(prompt, response, [roundMessage]);
        // Duration is zero because the round's timing is not measured in this filter.
        _ledger.Record(new LlmCallUsage(_route, "specialist-session", inputTokens, outputTokens, !fromResponse, TimeSpan.Zero));
    }

    private bool TryArmBudgetStop(AutoFunctionInvocationContext context)
    {
        // Estimated cost is history length in characters / 4 plus the completion cap, e.g. 4000
        // characters with a cap of 512 gives 1000 + 512 = 1512.
        long plannedCost = RecordingChatCompletionService.SerializeMessages(context.ChatHistory).Length / 4 + _maxTokens;
        if (_ledger.CanSpend("specialist-session", plannedCost))
        {
            return false;
        }

        // The message is built from the same plannedCost that failed CanSpend, so it reports the
        // figure that was refused.
        _budgetStop.Arm(RecordingChatCompletionService.BuildExhaustionMessage(_ledger, plannedCost));
        return true;
    }

    // Assistant text + tool calls (plugin, function and arguments as invariant strings).
    private static string SerializeToolCallMessage(ChatMessageContent message)
    {
        var toolCalls = message.Items.OfType<FunctionCallContent>().Select(
            fc => new
            {
                plugin = fc.PluginName,
                function = fc.FunctionName,
                arguments = fc.Arguments?.ToDictionary(
                    kv => kv.Key,
                    kv => Convert.ToString(kv.Value, CultureInfo.InvariantCulture)),
            });
        return JsonSerializer.Serialize(new { text = message.Content ?? string.Empty, toolCalls }, s_json);
    }

    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = false };
}
