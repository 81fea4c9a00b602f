using System.Security.Cryptography;
using System.Text.Json;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// Writes the documents of a reviewed revision update as one transaction. The original bytes and
/// a manifest are saved in a private recovery directory before any design file is written; a
/// document whose saved bytes no longer match the reviewed snapshot stops the transaction, and a
/// failure part way restores the files already written. A recorded transaction can later be
/// inspected and its original bytes restored.
/// </summary>
public sealed class RevisionUpdateFileTransaction(string privateRecoveryDirectory)
{
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
  // Each transaction is <root>/<id:N>/transaction.json, where the task's recovery store looks for it.
  private readonly string _root = Path.GetFullPath(privateRecoveryDirectory);

  private sealed record Manifest(int SchemaVersion, Guid TransactionId, string State, DateTimeOffset CreatedAt, IReadOnlyList<ManifestFile> Files);
  private sealed record ManifestFile(string RelativePath, string BeforeSha256, string AfterSha256);

  public async Task<RevisionUpdateWriteReceipt> ApplyAsync(string workspacePath, IReadOnlyList<DesignSnapshot> closure,
    IReadOnlyList<DesignProposal> documents, Func<CancellationToken, Task> guard, CancellationToken cancellationToken, Guid transactionId)
  {
    if (documents.Count == 0) throw new PluginException("The revision update changes no saved document.");
    var files = new List<(string Path, DesignProposal Document)>();
    foreach (var document in documents)
    {
      var captured = closure.SingleOrDefault(snapshot => Files.SamePath(snapshot.Path, document.Before.Path));
      if (captured is null || captured.ContentHash != document.Before.ContentHash)
        throw new PluginException("A revision-update document is not part of the reviewed saved hierarchy.");
      var path = Files.Within(workspacePath, Path.GetRelativePath(workspacePath, document.Before.Path));
      if (await HashAsync(path, cancellationToken).ConfigureAwait(false) != document.Before.ContentHash)
        throw new PluginException("A saved document changed after the revision update was reviewed. Prepare the update again.");
      files.Add((path, document));
    }
    var directory = TransactionDirectory(transactionId);
    Directory.CreateDirectory(Path.Combine(directory, "original"));
    var manifest = new Manifest(1, transactionId, "prepared", DateTimeOffset.UtcNow, files.Select(file =>
      new ManifestFile(Relative(workspacePath, file.Path), file.Document.Before.ContentHash, file.Document.After.ContentHash)).ToArray());
    for (var index = 0; index < files.Count; index++)
      await File.WriteAllBytesAsync(Path.Combine(directory, "original", index.ToString()), files[index].Document.Before.GetCapturedBytes(), cancellationToken).ConfigureAwait(false);
    await SaveAsync(directory, manifest, cancellationToken).ConfigureAwait(false);
    await guard(cancellationToken).ConfigureAwait(false);
    // From the first write on, cancellation is no longer honoured: the set is finished or rolled back.
    var written = 0;
    try
    {
      for (; written < files.Count; written++)
        await ReplaceAsync(files[written].Path, files[written].Document.After.GetCapturedBytes()).ConfigureAwait(false);
    }
    catch
    {
      for (var index = 0; index < written; index++)
        await ReplaceAsync(files[index].Path, await File.ReadAllBytesAsync(Path.Combine(directory, "original", index.ToString())).ConfigureAwait(false)).ConfigureAwait(false);
      await SaveAsync(directory, manifest with { State = "rolled_back" }, CancellationToken.None).ConfigureAwait(false);
      throw;
    }
    await SaveAsync(directory, manifest with { State = "committed" }, CancellationToken.None).ConfigureAwait(false);
    return new RevisionUpdateWriteReceipt(transactionId, manifest.Files.Select(file => file.RelativePath).ToArray(), directory);
  }

  /// <summary>
  /// Reads a recorded transaction and the current hash of each of its documents. With
  /// <paramref name="readAssets"/> the retained original bytes are read and checked against their
  /// recorded hashes, so a damaged recovery copy is found before it is needed.
  /// </summary>
  public async Task<RevisionUpdateRecoveryPreview> InspectRecoveryAsync(string workspacePath, Guid transactionId,
    CancellationToken cancellationToken, bool readAssets = false)
  {
    var directory = TransactionDirectory(transactionId);
    var manifest = await LoadAsync(directory, transactionId, cancellationToken).ConfigureAwait(false);
    var files = new List<RevisionUpdateRecoveryFile>();
    for (var index = 0; index < manifest.Files.Count; index++)
    {
      var file = manifest.Files[index];
      if (readAssets && await HashAsync(Path.Combine(directory, "original", index.ToString()), cancellationToken).ConfigureAwait(false) != file.BeforeSha256)
        throw new PluginException("The retained original of " + file.RelativePath + " is missing or damaged.");
      files.Add(new RevisionUpdateRecoveryFile(file.RelativePath, file.BeforeSha256, file.AfterSha256,
        await HashAsync(Files.Within(workspacePath, file.RelativePath), cancellationToken).ConfigureAwait(false)));
    }
    return new RevisionUpdateRecoveryPreview(transactionId, manifest.State, manifest.CreatedAt, files, directory);
  }

  /// <summary>
  /// Restores the original bytes of every document of a recorded transaction. Each document must
  /// still hold either its original or its updated bytes; a committed transaction is restored only
  /// with <paramref name="restoreCommittedRevision"/>.
  /// </summary>
  public async Task<RevisionUpdateWriteReceipt> RecoverAsync(string workspacePath, Guid transactionId,
    Func<CancellationToken, Task> guard, CancellationToken cancellationToken, bool restoreCommittedRevision = false)
  {
    var preview = await InspectRecoveryAsync(workspacePath, transactionId, cancellationToken, readAssets: true).ConfigureAwait(false);
    if (preview.State == "committed" && !restoreCommittedRevision)
      throw new PluginException("This saved update already committed. Explicitly choose to restore the previous saved revision.");
    if (preview.State is "recovered" or "rolled_back")
      throw new PluginException("This transaction's original design bytes are already restored.");
    if (preview.Files.Any(file => file.CurrentSha256 != file.BeforeSha256 && file.CurrentSha256 != file.AfterSha256))
      throw new PluginException("A saved document changed after this transaction. Review it in Git before restoring.");
    await guard(cancellationToken).ConfigureAwait(false);
    for (var index = 0; index < preview.Files.Count; index++)
      await ReplaceAsync(Files.Within(workspacePath, preview.Files[index].RelativePath),
        await File.ReadAllBytesAsync(Path.Combine(preview.RecoveryDirectory, "original", index.ToString()), CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(false);
    var manifest = await LoadAsync(preview.RecoveryDirectory, transactionId, CancellationToken.None).ConfigureAwait(false);
    await SaveAsync(preview.RecoveryDirectory, manifest with { State = "recovered" }, CancellationToken.None).ConfigureAwait(false);
    return new RevisionUpdateWriteReceipt(transactionId, preview.Files.Select(file => file.RelativePath).ToArray(), preview.RecoveryDirectory);
  }

  /// <summary>Copies the retained originals under <paramref name="directory"/>/original/ by their workspace paths, for review.</summary>
  public async Task ExportRecoveryReviewAsync(RevisionUpdateRecoveryPreview preview, string directory, CancellationToken cancellationToken)
  {
    for (var index = 0; index < preview.Files.Count; index++)
    {
      var target = Files.Within(Path.Combine(directory, "original"), preview.Files[index].RelativePath);
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      await File.WriteAllBytesAsync(target, await File.ReadAllBytesAsync(
        Path.Combine(preview.RecoveryDirectory, "original", index.ToString()), cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
    }
  }

  private string TransactionDirectory(Guid transactionId) => Path.Combine(_root, transactionId.ToString("N"));

  private static string Relative(string workspacePath, string path) => Path.GetRelativePath(workspacePath, path).Replace('\\', '/');

  private static async Task<string?> HashAsync(string path, CancellationToken cancellationToken) =>
    File.Exists(path) ? Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false))) : null;

  /// <summary>Writes beside the target, then moves over it, so a reader never sees a half-written document.</summary>
  private static async Task ReplaceAsync(string path, byte[] bytes)
  {
    var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    await File.WriteAllBytesAsync(temporary, bytes).ConfigureAwait(false);
    File.Move(temporary, path, overwrite: true);
  }

  private static async Task SaveAsync(string directory, Manifest manifest, CancellationToken cancellationToken)
  {
    var path = Path.Combine(directory, "transaction.json");
    await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(manifest, Json), cancellationToken).ConfigureAwait(false);
    File.Move(path + ".tmp", path, overwrite: true);
  }

  private static async Task<Manifest> LoadAsync(string directory, Guid transactionId, CancellationToken cancellationToken)
  {
    try
    {
      var manifest = JsonSerializer.Deserialize<Manifest>(await File.ReadAllBytesAsync(Path.Combine(directory, "transaction.json"), cancellationToken).ConfigureAwait(false), Json);
      return manifest is { SchemaVersion: 1 } && manifest.TransactionId == transactionId ? manifest
        : throw new PluginException("The recovery record of this transaction is invalid.");
    }
    catch (Exception exception) when (exception is IOException or JsonException)
    {
      throw new PluginException("The recovery record of this transaction is unavailable or invalid.");
    }
  }
}
