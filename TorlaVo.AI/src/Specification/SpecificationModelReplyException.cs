using OpenAI.Chat;

namespace TorlaVo.AI.Specification;

/// <summary>
/// A model reply that cannot be used as a specification reply, with the reply's length, its
/// finish reason and the token usage reported for it.
/// </summary>
public sealed class SpecificationModelReplyException(
    string message, int contentLength, string? finishReason, ChatTokenUsage? usage)
    : InvalidOperationException(message)
{
    public int ContentLength { get; } = contentLength;
    public string? FinishReason { get; } = finishReason;
    public ChatTokenUsage? Usage { get; } = usage;
}
