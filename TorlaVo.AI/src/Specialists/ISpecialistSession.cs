using TorlaVo.AI.Models;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// A persistent, token-metered conversation with one specialist — the unit of an
/// ask-and-revise review loop. Unlike a single-turn question, a session survives across turns
/// so a reviewer can revise its impression in light of a discussion.
/// </summary>
public interface ISpecialistSession : IDisposable
{
    /// <summary>
    /// The identifier of this conversation, stable across turns.
    /// </summary>
    string SessionId { get; }

    /// <summary>False for a reviewer session, whose tools cannot edit the design.</summary>
    bool IsEditCapable { get; }

    /// <summary>This session's own cumulative token spend.</summary>
    long TokensSpent { get; }
    /// <summary>Sends one message to this specialist and returns the model's reply text.</summary>
    Task<string> SendAsync(string userMessage, CancellationToken cancellationToken = default);

    /// <summary>Streams one turn's reply text from the existing conversation.</summary>
    IAsyncEnumerable<string> StreamAsync(string userMessage, CancellationToken cancellationToken = default);

    /// <summary>Raised when this session starts invoking a tool.</summary>
    event Action<ToolCallDetail> ToolCallStarted;

    /// <summary>Raised when a tool invocation finishes (the counterpart of
    /// <see cref="ToolCallStarted"/>).</summary>
    event Action<ToolCallDetail> ToolCallCompleted;
}
