/*
 * Defines an IOException that carries a revision update write receipt alongside the underlying
 * failure.
 */
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Reuses the inner exception's message as its own.
/// </summary>
public sealed class RevisionUpdateAcknowledgementException(RevisionUpdateWriteReceipt receipt, Exception inner) : IOException(inner.Message, inner) { public RevisionUpdateWriteReceipt Receipt { get; } = receipt; }
