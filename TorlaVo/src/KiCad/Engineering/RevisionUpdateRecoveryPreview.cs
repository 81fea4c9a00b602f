namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// One saved document of a revision-update transaction: its hash before and after the update, and
/// its hash on disk now (null when the file is missing).
/// </summary>
public sealed record RevisionUpdateRecoveryFile(string RelativePath, string BeforeSha256, string AfterSha256, string? CurrentSha256);

/// <summary>
/// A recorded revision-update transaction as found in the private recovery directory. State is
/// prepared (writing may have been interrupted), committed, rolled_back or recovered.
/// </summary>
public sealed record RevisionUpdateRecoveryPreview(
  Guid TransactionId,
  string State,
  DateTimeOffset CreatedAt,
  IReadOnlyList<RevisionUpdateRecoveryFile> Files,
  string RecoveryDirectory);
