namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// The stored form of an unapplied <see cref="DesignProposal"/>: the document it changes, its
/// description, the saved bytes it was prepared from, the proposed document bytes and the bytes of
/// any files it depends on (by path), so the proposal can be restored for review after a restart.
/// </summary>
public sealed record PendingDesignProposal(
  string Path,
  string Description,
  byte[]? BeforeContent,
  byte[] AfterContent,
  IReadOnlyDictionary<string, byte[]>? Dependencies = null);
