namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// What one committed revision-update (or recovery) file transaction wrote: its id, the saved
/// documents it changed, and the private directory that holds the original bytes for recovery.
/// </summary>
public sealed record RevisionUpdateWriteReceipt(
    Guid TransactionId,
    IReadOnlyList<string> ChangedFiles,
    string RecoveryDirectory);
