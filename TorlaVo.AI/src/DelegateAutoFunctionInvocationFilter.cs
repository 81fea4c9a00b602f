using System.Diagnostics;
using System.Text.Json;
using Microsoft.SemanticKernel;
using TorlaVo.AI.Models;
using TorlaVo.AI.Orchestration;
using Serilog;

namespace TorlaVo.AI;

/// <summary>
/// An <see cref="IAutoFunctionInvocationFilter"/> backed by simple delegates.
/// Fires <see cref="onStarted"/> before and <see cref="onCompleted"/> after each
/// plugin function call, populating a <see cref="ToolCallDetail"/> record.
/// </summary>
internal sealed class DelegateAutoFunctionInvocationFilter : IAutoFunctionInvocationFilter
{
    private readonly Action<ToolCallDetail> onStarted;
    private readonly Action<ToolCallDetail> onCompleted;
    private readonly Func<ToolCallDetail, CancellationToken, Task<AgentToolInvocationDecision>>? authorize;
    // (id, name, argsJson, result)
    private readonly Action<string, string, string, string?>? onToolCall;
    private int _callCounter;
    private static readonly Serilog.ILogger s_toolLog = Log.ForContext("SourceContext", "AI.ToolCall");

    public DelegateAutoFunctionInvocationFilter(
        Action<ToolCallDetail> onStarted,
        Action<ToolCallDetail> onCompleted,
        Func<ToolCallDetail, CancellationToken, Task<AgentToolInvocationDecision>>? authorize = null,
        Action<string, string, string, string?>? onToolCall = null)
    {
        this.onStarted = onStarted;
        this.onCompleted = onCompleted;
        this.authorize = authorize;
        this.onToolCall = onToolCall;
    }

    public async Task OnAutoFunctionInvocationAsync(
        AutoFunctionInvocationContext context,
        Func<AutoFunctionInvocationContext, Task> next)
    {
        var detail = new ToolCallDetail
        {
            FunctionName = context.Function.Name,
            Arguments = CaptureArguments(context),
        };

        if (authorize is not null)
        {
            // An authorize callback can intercept tool calls. Unlike a filter
            // exception, a declined call resolves cleanly: the tool result carries
            // the outcome back to the model, and Terminate ends the agent's
            // auto-invocation loop when the decision is Stop.
            var decision = await authorize(detail, context.CancellationToken).ConfigureAwait(false);
            if (decision != AgentToolInvocationDecision.Allow)
            {
                var reason = decision == AgentToolInvocationDecision.Stop
                    ? "stopped by task budget or safety policy"
                    : "declined by the user";
                // A declined call never ran, so its duration is zero and it counts as failed. It
                // is still reported through onCompleted and RecordToolCall but never through
                // onStarted.
                detail.Duration = TimeSpan.Zero;
                detail.Succeeded = false;
                detail.Result = $"Tool '{detail.FunctionName}' was {reason}.";
                context.Result = new FunctionResult(context.Function, detail.Result);
                context.Terminate = decision == AgentToolInvocationDecision.Stop;
                onCompleted(detail);
                RecordToolCall(detail);
                return;
            }
        }

        s_toolLog.Information("Tool call start: {FunctionName}({Args})",
            context.Function.Name, FormatArgsShort(detail.Arguments));
        // onStarted is called only for calls that get past authorization.
        onStarted?.Invoke(detail);

        var sw = Stopwatch.StartNew();
        await next(context);
        sw.Stop();

        detail.Duration = sw.Elapsed;
        detail.Result = context.Result?.ToString();

        // Builds a one-line log excerpt of at most 400 characters plus an ellipsis, with CR and LF
        // replaced by spaces so each log entry stays on a single line.
        var firstLine = detail.Result is { Length: > 0 } resultText
            ? (resultText.Length > 400 ? resultText[..400] + "…" : resultText).Replace('\n', ' ').Replace('\r', ' ')
            : string.Empty;
        s_toolLog.Information("Tool call end: {FunctionName} ({DurationMs}ms, {ResultChars} chars) {ResultExcerpt}",
            context.Function.Name, (int)sw.Elapsed.TotalMilliseconds, detail.Result?.Length ?? 0, firstLine);

        // Truncate verbose tool results to fit in context window
        var rawResult = context.Result?.ToString();
        if (rawResult is not null)
        {
            var truncated = TokenBudget.TruncateToolResult(rawResult, context.Function.Name);
            // A new FunctionResult is built only when TruncateToolResult hands back a different
            // string instance, which leaves results that need no shortening untouched.
            if (!ReferenceEquals(truncated, rawResult))
            {
                context.Result = new FunctionResult(context.Function, truncated);
            }
        }

        onCompleted(detail);
        RecordToolCall(detail);
    }

    /// <summary>
    /// Reports the completed tool invocation (if a tool-call callback is set)
    /// with a generated call id, the function name, the serialized arguments
    /// and the result. Calls are reported in execution order.
    /// </summary>
    private void RecordToolCall(ToolCallDetail detail)
    {
        if (onToolCall is null)
        {
            return;
        }

        // Interlocked keeps ids unique if calls overlap. Numbering starts at 1 for each filter
        // instance, giving "c1", "c2" and so on.
        var id = $"c{Interlocked.Increment(ref _callCounter)}";
        var argsJson = JsonSerializer.Serialize(detail.Arguments);
        onToolCall(id, detail.FunctionName, argsJson, detail.Result);
    }

    private static string FormatArgsShort(Dictionary<string, string> args)
    {
        if (args.Count == 0) return string.Empty;
        var parts = args.Select(kvp =>
        {
            var value = kvp.Value ?? string.Empty;
            // Long values are cut to 37 characters plus "...", which keeps each shown value at
            // exactly 40 characters.
            if (value.Length > 40) value = value[..37] + "...";
            return $"{kvp.Key}={value}";
        });
        return string.Join(", ", parts);
    }

    private static Dictionary<string, string> CaptureArguments(AutoFunctionInvocationContext context)
    {
        var dict = new Dictionary<string, string>();
        try
        {
            var kernelArgs = context.Arguments;
            if (kernelArgs is not null)
            {
                foreach (var kvp in kernelArgs)
                {
                    // Null argument values are recorded as the literal "(null)", so the dictionary
                    // never holds null.
                    dict[kvp.Key] = kvp.Value?.ToString() ?? "(null)";
                }
            }
        }
        catch
        {
            // Defensive: never throw from capturing diagnostics.
        }
        return dict;
    }
}
