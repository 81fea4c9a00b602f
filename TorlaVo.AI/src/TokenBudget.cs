using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace TorlaVo.AI;

/// <summary>
/// Manages token budget for the agent's conversation history.
/// Estimates token counts from text length and trims old messages when approaching limits.
/// </summary>
public static class TokenBudget
{
    private static readonly Serilog.ILogger s_log = Serilog.Log.Logger.ForContext(typeof(TokenBudget));

    // Conservative estimate: ~3.5 chars per token (English text with markdown)
    private const double CharsPerToken = 3.5;

    /// <summary>Default max input tokens for conversation history.</summary>
    public const int DefaultMaxInputTokens = 80_000;

    /// <summary>Max chars for a single tool result before truncation.</summary>
    public const int MaxToolResultChars = 2_000;

    /// <summary>Per-tool char limits override. Default is MaxToolResultChars.</summary>
    private static readonly Dictionary<string, int> s_perToolMaxChars = new()
    {
        ["fetch_reference_block"] = 8_000,
        ["find_reference_blocks"] = 4_000,
    };

    /// <summary>Max chars for pre-agent context injection (selection + highlights).</summary>
    public const int MaxContextInjectionChars = 4_000;

    // ========================================================================
    // Attachment budget
    // ========================================================================

    /// <summary>Max attachments per user message (images + PDF combined).</summary>
    public const int MaxAttachments = 3;

    /// <summary>Max total chars across all extracted-text attachments in one message.</summary>
    public const int MaxTotalAttachmentChars = 12_000;

    /// <summary>
    /// Estimates token count for a string using character-based heuristic.
    /// </summary>
    public static int EstimateTokens(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Casting truncates toward zero, so text of one to three characters estimates as 0 tokens
        // and 10 characters as 2.
        return (int)(text.Length / CharsPerToken);
    }

    /// <summary>
    /// Estimates total tokens across all messages in the conversation history.
    /// Walks all ChatMessageContent items, counting both text content and function call/result text.
    /// </summary>
    public static int EstimateTokens(ChatHistory history)
    {
        int totalChars = 0;
        foreach (var message in history)
        {
            totalChars += message.Content?.Length ?? 0;

            // Count function call content (name + arguments) and result content
            foreach (var item in message.Items)
            {
                if (item is Microsoft.SemanticKernel.FunctionCallContent funcCall)
                {
                    totalChars += funcCall.FunctionName?.Length ?? 0;
                    if (funcCall.Arguments != null)
                    {
                        foreach (var arg in funcCall.Arguments)
                        {
                            // The extra 10 per argument approximates quoting and separators; for
                            // example, key "net" with value "GND" adds 3 + 3 + 10 = 16 chars.
                            totalChars += (arg.Key?.Length ?? 0) + (arg.Value?.ToString()?.Length ?? 0) + 10;
                        }
                    }
                }
                else if (item is Microsoft.SemanticKernel.FunctionResultContent funcResult)
                {
                    totalChars += funcResult.Result?.ToString()?.Length ?? 0;
                }
            }
        }
        // Dividing only after summing all messages avoids the rounding loss of truncating each
        // one; 7,000 chars gives 2,000 tokens.
        return (int)(totalChars / CharsPerToken);
    }

    /// <summary>
    /// Estimates token count for the kernel's plugin function declarations (schemas sent to API).
    /// </summary>
    public static int EstimatePluginTokens(Kernel kernel)
    {
        int totalChars = 0;
        foreach (var plugin in kernel.Plugins)
        {
            foreach (var func in plugin)
            {
                totalChars += func.Name?.Length ?? 0;
                totalChars += func.Description?.Length ?? 0;
                foreach (var param in func.Metadata.Parameters)
                {
                    totalChars += param.Name?.Length ?? 0;
                    totalChars += param.Description?.Length ?? 0;
                    totalChars += 30; // JSON schema overhead per param
                }
                totalChars += 20; // function envelope overhead
            }
        }
        // With 30 chars per parameter and 20 per function, a function with no name, description or
        // parameters still counts as 20 / 3.5 = 5 tokens.
        return (int)(totalChars / CharsPerToken);
    }

    /// <summary>
    /// Trims oldest messages from conversation history until estimated tokens are within budget.
    /// Preserves the first setup message and keeps at least 3 messages.
    /// </summary>
    /// <param name="history">The chat history to trim (modified in place).</param>
    /// <param name="maxTokens">Maximum estimated input tokens to allow.</param>
    /// <returns>Number of messages removed.</returns>
    public static int TrimHistory(ChatHistory history, int maxTokens = DefaultMaxInputTokens)
    {
        int removed = 0;
        // Counted once up front and then reduced per removal, so the history is not rescanned on
        // every pass.
        int currentTokens = EstimateTokens(history);

        // Never remove message[0] (setup/system) or the last message (latest user request).
        // Remove from index 1 (oldest exchange) until within budget, with no tool results left at the
        // front without their call, or only 3 messages remain.
        while (history.Count > 3 && (currentTokens > maxTokens
            || (removed > 0 && history[1].Items.Any(i => i is Microsoft.SemanticKernel.FunctionResultContent))))
        {
            // Remove oldest message after the setup message
            var removedMsg = history[1];
            int freedChars = removedMsg.Content?.Length ?? 0;
            foreach (var item in removedMsg.Items)
            {
                if (item is Microsoft.SemanticKernel.FunctionResultContent fr)
                    freedChars += fr.Result?.ToString()?.Length ?? 0;
            }
            // Index 1 is always the oldest message after the first, so repeated removal walks
            // forward through the history while message 0 stays put.
            history.RemoveAt(1);
            removed++;
            // The subtraction counts message text and function results but not function-call names
            // or arguments, so the running estimate can sit above a fresh EstimateTokens and the
            // loop may remove more messages than strictly needed.
            currentTokens -= (int)(freedChars / CharsPerToken);
        }

        if (removed > 0)
        {
            s_log.Information("Trimmed {Count} messages from history, estimated {Tokens} tokens remaining",
                removed, currentTokens);
        }

        return removed;
    }

    /// <summary>
    /// Truncates a tool result string to a maximum character length with a clear indicator.
    /// Uses per-tool limits for knowledge base tools, falls back to MaxToolResultChars (2000).
    /// </summary>
    public static string TruncateToolResult(string result, string functionName = null)
    {
        // A null result comes back as an empty string and an empty result comes back unchanged, so
        // callers never receive null.
        if (string.IsNullOrEmpty(result)) return result ?? string.Empty;

        // A null or unlisted function name falls back to the 2,000-char default; lookup in the
        // dictionary is case-sensitive.
        int limit = functionName != null && s_perToolMaxChars.TryGetValue(functionName, out int perToolLimit)
            ? perToolLimit
            : MaxToolResultChars;

        if (result.Length <= limit) return result;

        // The marker is appended after the cut, so output can exceed the limit; a 10,000-char
        // result at limit 2,000 keeps 2,000 chars plus "[truncated, 10,000 chars total]",
        // formatted with the current culture's separators.
        return string.Concat(result.AsSpan(0, limit), $"\n... [truncated, {result.Length:N0} chars total]");
    }
}
