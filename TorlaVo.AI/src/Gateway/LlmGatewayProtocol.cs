namespace TorlaVo.AI.Gateway;

/// <summary>
/// Request limits shared by callers of the gateway: the token estimate a prompt is checked
/// against before it is sent, and the deadline of one request.
/// </summary>
public static class LlmGatewayProtocol
{
    /// <summary>The largest prompt, in estimated tokens, one gateway request may carry.</summary>
    public const int MaximumPromptTokens = 120_000;

    /// <summary>How long one request may run before it is cancelled.</summary>
    public static readonly TimeSpan RequestDeadline = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Estimates <paramref name="prompt"/>'s tokens at four characters each, rounded up. False
    /// when the prompt is empty or the estimate exceeds <see cref="MaximumPromptTokens"/>, so the
    /// request must not be sent.
    /// </summary>
    public static bool TryEstimateTokens(string? prompt, out int estimate)
    {
        estimate = string.IsNullOrEmpty(prompt) ? 0 : (int)((prompt.Length + 3L) / 4);
        return estimate is > 0 and <= MaximumPromptTokens;
    }

    /// <summary>
    /// A cancellation source linked to <paramref name="cancellationToken"/> that also fires after
    /// <see cref="RequestDeadline"/>. The caller disposes it.
    /// </summary>
    public static CancellationTokenSource CreateRequestCancellation(CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(RequestDeadline);
        return source;
    }
}
