namespace TorlaVo.AI.Models;

/// <summary>One message of a chat turn: who wrote it, its text, when, and the tools the assistant
/// called while answering (null when none).</summary>
public sealed record AiChatMessage(
    ChatRole Role,
    string Content,
    DateTime Timestamp,
    IReadOnlyList<string>? ToolCalls = null);

/// <summary>A chat message as it is saved with a task and loaded back into the chat history.</summary>
public sealed class PersistedChatMessage
{
    public ChatRole Role { get; set; }
    public string Content { get; set; } = string.Empty;
    public DateTime TimestampUtc { get; set; }
}
