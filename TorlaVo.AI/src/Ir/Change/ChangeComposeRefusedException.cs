using System;
namespace TorlaVo.AI.Ir.Change;


/// <summary>
/// Thrown by an <see cref="IChangeComposer"/> when the batch cannot be satisfied
/// against the current document.
/// </summary>
public sealed class ChangeComposeRefusedException(UnableReason reason, string message) : Exception(message)
{
    /// <summary>
    /// Lets callers tell apart why composing was refused, beyond the message text.
    /// </summary>
    public UnableReason Reason { get; } = reason;
}
