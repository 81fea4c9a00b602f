/*
 * Keeps at most one pending specification transfer on disk for each pair of local directory and
 * remote target, under a directory named from a hash of that pair. A caller holds the stream from
 * Acquire as an exclusive lock. PublishAsync stages a transfer, ReadAsync verifies and reports it,
 * AcceptAsync marks it accepted, and ArchiveAsync moves it to completed or unresolved.
 * RequireAsync ties accept and archive to the review hash the caller last saw, so both fail if the
 * retained files changed since.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification.Transport;

namespace TorlaVo.AI.Specification;

internal sealed class SpecificationTransferJournal
{
    private readonly string _directory;
    private readonly string _local;
    private readonly SpecificationRemoteTarget _target;
    public SpecificationTransferJournal(string root, string localDirectory, SpecificationRemoteTarget target)
    {
        _local = Path.TrimEndingDirectorySeparator(Path.GetFullPath(localDirectory));
        _target = target;
        // On Windows the path is upper-cased before hashing, so differently cased spellings of one
        // directory share a journal; this matches the case-insensitive comparison in ReadAsync.
        string local = OperatingSystem.IsWindows() ? _local.ToUpperInvariant() : _local;
        _directory = Path.Combine(
            Path.GetFullPath(root),
            "specification-transfers",
            CanonicalDesignJson.ComputeHash(new { local, target }).ToString()[7..]);
    }
    public string PendingPath => Path.Combine(_directory, "pending");
    public FileStream Acquire()
    {
        CheckPath(_directory);
        Directory.CreateDirectory(_directory);
        string lockPath = Path.Combine(_directory, "session.lock");
        CheckPath(lockPath);
        // FileShare.None makes the returned stream exclusive, so another open of the lock file
        // fails with an IOException until this stream is disposed.
        return new(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public async Task<(SpecificationTransferReview Review, SpecificationTransferEnvelope Envelope)?> ReadAsync(CancellationToken token)
    {
        CheckPath(PendingPath);
        if (!Directory.Exists(PendingPath)) return null;
        string contextPath = Path.Combine(PendingPath, "context.json");
        CheckPath(contextPath);
        // The context file is capped at 131072 bytes before its text is read into memory.
        if (new FileInfo(contextPath).Length > 131072) throw new InvalidDataException("Transfer context exceeds its limit.");
        SpecificationTransferContext context = CanonicalDesignJson.Deserialize<SpecificationTransferContext>(
            await File.ReadAllTextAsync(contextPath, new System.Text.UTF8Encoding(false, true), token));
        // The context must match this journal's target and local directory, carry a non-empty
        // operation ID, and name exactly "upload" or "download".
        if (context.Schema != "torlavo.specification.transfer-review.v1" || context.Target != _target
            || !string.Equals(context.LocalDirectory, _local, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            || context.OperationId == Guid.Empty || context.Direction is not ("upload" or "download"))
        {
            throw new InvalidDataException("The pending transfer belongs to another project or has invalid context.");
        }
        if (context.ExpectedLocalTip is not null) SpecificationRemoteProtocol.ValidateCommit(context.ExpectedLocalTip);
        if (context.ExpectedLocalTree is not null && !ArtifactHash.TryParse(context.ExpectedLocalTree, out _))
            throw new InvalidDataException("Invalid local draft fingerprint in pending transfer.");
        string transferPath = Path.Combine(PendingPath, "transfer.bin");
        CheckPath(transferPath);
        await using FileStream stream = new(transferPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Oversized transfer files are rejected before any header parsing.
        if (stream.Length > 83886084L)
            throw new SpecificationPayloadTooLargeException();
        SpecificationTransferHeader header = await SpecificationTransferProtocol.ReadHeaderAsync(stream, token);
        // The header must hash to the value recorded in the context and match the target's project
        // and workflow. Upload pairs with kind "import" and download with "export", and only
        // uploads must also share the operation ID.
        if (CanonicalDesignJson.ComputeHash(header) != context.HeaderHash || header.ProjectId != _target.ProjectId
            || header.Manifest.WorkflowId != _target.WorkflowId || header.Kind != (context.Direction == "upload" ? "import" : "export")
            || (context.Direction == "upload" && header.OperationId != context.OperationId))
        {
            throw new InvalidDataException("The transfer bytes differ from their retained review context.");
        }
        SpecificationTransferEnvelope envelope = await SpecificationTransferProtocol.ReadBundleAsync(stream, header, token);
        // The hash of the whole context identifies what was reviewed; AcceptAsync writes it and
        // RequireAsync compares callers against it.
        ArtifactHash reviewHash = CanonicalDesignJson.ComputeHash(context);
        string acceptancePath = Path.Combine(PendingPath, "accepted");
        CheckPath(acceptancePath);
        bool accepted = File.Exists(acceptancePath);
        if (accepted)
        {
            // The acceptance marker must hold exactly the current review hash text. The 128-byte
            // cap bounds the read, and a mismatch means the context changed after acceptance.
            if (new FileInfo(acceptancePath).Length > 128 || await File.ReadAllTextAsync(acceptancePath, token) != reviewHash.ToString())
                throw new InvalidDataException("The accepted transfer identity changed. Retained files need inspection.");
        }
        return (new(context, header.Manifest, reviewHash, accepted, header.ActorId, header.ExpectedCommit), envelope);
    }
    public async Task PublishAsync(SpecificationTransferContext context, SpecificationTransferEnvelope envelope, CancellationToken token)
    {
        // Only one pending transfer may exist; it must be archived before another is published.
        if (Directory.Exists(PendingPath)) throw new InvalidOperationException("Review, retry or archive the pending transfer first.");
        // Files are written into a uniquely named staging directory and renamed into place, so a
        // partially written transfer never appears as pending.
        string stage = Path.Combine(_directory, "preparing-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        await WriteDurableAsync(Path.Combine(stage, "context.json"), CanonicalDesignJson.SerializeToUtf8Bytes(context), token);
        await using (FileStream stream = new(
                         Path.Combine(stage, "transfer.bin"),
                         FileMode.CreateNew,
                         FileAccess.Write,
                         FileShare.None))
        {
            await SpecificationTransferProtocol.WriteAsync(stream, envelope.Header, envelope.Bundle, token);
            // Flush(true) forces the bytes to disk before the directory is renamed.
            stream.Flush(true);
        }
        // Checking cancellation before the move leaves a cancelled publish as a stray staging
        // directory rather than a pending transfer.
        token.ThrowIfCancellationRequested();
        Directory.Move(stage, PendingPath);
    }
    public async Task AcceptAsync(ArtifactHash expected, CancellationToken token)
    {
        // Accepting an already accepted transfer is a no-op, though the hash is still verified
        // first.
        if ((await RequireAsync(expected, token)).Review.Accepted) return;
        string temp = Path.Combine(PendingPath, "accepted.tmp");
        CheckPath(temp);
        await WriteDurableAsync(temp, System.Text.Encoding.UTF8.GetBytes(expected.ToString()), token);
        // Writing to a temporary file and renaming it means "accepted" never exists with partial
        // contents.
        File.Move(temp, Path.Combine(PendingPath, "accepted"));
    }
    public async Task<string> ArchiveAsync(ArtifactHash expected, bool completed, CancellationToken token)
    {
        var (review, _) = await RequireAsync(expected, token);
        string parent = Path.Combine(_directory, completed ? "completed" : "unresolved");
        CheckPath(parent);
        Directory.CreateDirectory(parent);
        // Archives are keyed by operation ID; Directory.Move throws if that destination already
        // exists.
        string destination = Path.Combine(parent, review.Context.OperationId.ToString("N"));
        CheckPath(destination);
        Directory.Move(PendingPath, destination);
        return destination;
    }
    public async Task<(SpecificationTransferReview Review, SpecificationTransferEnvelope Envelope)> RequireAsync(ArtifactHash expected, CancellationToken token)
    {
        (SpecificationTransferReview Review, SpecificationTransferEnvelope Envelope) pending = await ReadAsync(token)
            ?? throw new InvalidOperationException("No pending transfer was found.");
        // For example, if context.json was replaced after the caller reviewed it, its recomputed
        // hash differs here and the stale review cannot be acted on.
        if (pending.Review.ReviewHash != expected)
            throw new InvalidOperationException("The pending transfer changed. Reopen and review it again.");
        return pending;
    }
    private static async Task WriteDurableAsync(string path, byte[] bytes, CancellationToken token)
    {
        await using FileStream stream = new(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await stream.WriteAsync(bytes, token);
        stream.Flush(true);
    }
    private static void CheckPath(string path)
    {
        // The loop walks from the path up through every parent directory to the root, rejecting
        // any reparse point. LinkTarget catches links whose target is missing, where Exists alone
        // would be false.
        for (FileSystemInfo? item = new FileInfo(path); item is not null; item = item is DirectoryInfo directory ? directory.Parent : new FileInfo(item.FullName).Directory)
        {
            if ((item.Exists || item.LinkTarget is not null) && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Transfer recovery storage cannot use symbolic links or junctions.");
        }
    }
}
