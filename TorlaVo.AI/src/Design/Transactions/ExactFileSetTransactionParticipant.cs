/*
 * Applies a fixed set of whole-file writes under one project root as a participant in a design
 * transaction, and can put those files back as they were. The constructor validates, normalizes,
 * sorts and freezes the targets. SnapshotAsync then records each target's bytes or absence for one
 * transaction id, and most later steps require the context to carry that id. MaterializeAsync
 * writes each target through a temporary file and a rename and remembers which paths it wrote; the
 * read-back, accept, impact and preview steps compare disk contents with the wanted bytes.
 * RestoreAsync reverts only targets this instance wrote, and CleanupAsync removes leftovers and
 * resets all state.
 */
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Changes;
using System.Collections.ObjectModel;
using System.Security.Cryptography;

namespace TorlaVo.AI.Design.Transactions;

/// <summary>
/// Materializes a frozen closed exact-file set and restores only exact owned states.
/// </summary>
public sealed class ExactFileSetTransactionParticipant : IDesignTransactionParticipant
{
    /// <summary>
    /// Target identity is case-insensitive on every platform, so "A.txt" and "a.txt" count as the
    /// same target in the duplicate check and in every path set, even on a case-sensitive file
    /// system.
    /// </summary>
    private static readonly StringComparer PathIdentityComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Containment checks follow the host file system instead: case-insensitive on Windows, exact
    /// elsewhere.
    /// </summary>
    private static readonly StringComparison ContainmentComparison =
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    private readonly string _projectRootPath;
    /// <summary>
    /// Temporary files created by WriteAtomicallyAsync and not yet renamed or deleted; RestoreAsync
    /// and CleanupAsync delete whatever is still listed.
    /// </summary>
    private readonly HashSet<string> _temporaryPaths = new(PathIdentityComparer);
    /// <summary>
    /// Directories that EnsureTargetDirectory created itself, so cleanup removes only those and
    /// never directories that already existed.
    /// </summary>
    private readonly HashSet<string> _createdDirectories = new(PathIdentityComparer);
    private readonly ReadOnlyCollection<FrozenWrite> _writes;
    /// <summary>
    /// Null until SnapshotAsync succeeds and again after CleanupAsync; keyed by normalized relative
    /// path, it holds each target's state before any write.
    /// </summary>
    private Dictionary<string, FileSnapshot>? _snapshot;
    /// <summary>
    /// Transaction id that owns the current snapshot, compared ordinally by RequireMatchingContext.
    /// </summary>
    private string? _snapshotTransactionId;
    /// <summary>
    /// Targets this instance has itself written since the snapshot. MaterializeAsync and
    /// RestoreTargetAsync treat this set as proof of ownership: a target that differs from its
    /// snapshot but is not listed here was changed by someone else.
    /// </summary>
    private readonly HashSet<string> _materializedPaths = new(PathIdentityComparer);

    /// <summary>Initializes a participant with an immutable verified project root and targets.</summary>
    public ExactFileSetTransactionParticipant(
        string id,
        string projectRootPath,
        IEnumerable<ExactFileWrite> writes,
        DesignImpactSet impact)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRootPath);
        ArgumentNullException.ThrowIfNull(writes);

        Id = id;
        Impact = impact ?? throw new ArgumentNullException(nameof(impact));
        // GetFullPath resolves relative segments, and trimming the trailing separator keeps the
        // string comparisons in EnsureTargetDirectory and ResolveContainedPath consistent, e.g.
        // "/work/proj/" becomes "/work/proj".
        _projectRootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRootPath));
        if (!Directory.Exists(_projectRootPath))
        {
            throw new ArgumentException(
                "The exact-file participant requires an existing project root.",
                nameof(projectRootPath));
        }
        // With construction set, a failed check surfaces as ArgumentException rather than
        // InvalidOperationException.
        EnsureRootIsSafe(construction: true);

        var unique = new Dictionary<string, FrozenWrite>(PathIdentityComparer);
        foreach (var write in writes)
        {
            if (write is null)
                throw new ArgumentException("Exact-file writes cannot contain null entries.", nameof(writes));
            // Normalizes separators to '/' and rejects unportable segments before the path is
            // joined to the root.
            var normalized = ValidatePortableRelativePath(write.RelativePath);
            var absolutePath = ResolveContainedPath(normalized);
            // The frozen record keeps the normalized relative path, the resolved absolute path and
            // the byte arrays handed back by the write, so later steps do not reread the caller's
            // object.
            var frozen = new FrozenWrite(
                normalized,
                absolutePath,
                write.CopyExactBytes(),
                write.RequiredPriorState,
                write.CopyRequiredPriorBytes());
            // TryAdd uses the case-insensitive comparer, so two spellings of one path fail here
            // instead of silently overwriting each other.
            if (!unique.TryAdd(normalized, frozen))
            {
                throw new ArgumentException(
                    $"Exact-file target '{normalized}' collides with another target.",
                    nameof(writes));
            }
        }

        if (unique.Count == 0)
            throw new ArgumentException("An exact-file participant requires at least one target.", nameof(writes));

        // Ordinal sorting gives _writes and RelativePaths a fixed order, which RestoreAsync walks
        // in reverse.
        var sortedPaths = unique.Keys.OrderBy(path => path, StringComparer.Ordinal).ToArray();
        // Rejects a target that must be a file for one entry and a directory for another. Every
        // later entry is scanned, not just the next one, because unrelated names can sort between
        // a path and its descendants: "a", "a-x", "a/b" sort in that order since '-' comes before
        // '/', and "a/b" still starts with the prefix "a/".
        for (var index = 0; index < sortedPaths.Length; index++)
        {
            var ancestorPrefix = sortedPaths[index] + "/";
            var conflict = sortedPaths.Skip(index + 1).FirstOrDefault(path =>
                path.StartsWith(ancestorPrefix, StringComparison.OrdinalIgnoreCase));
            if (conflict is not null)
            {
                throw new ArgumentException(
                    $"Exact-file targets '{sortedPaths[index]}' and '{conflict}' overlap as file and descendant.",
                    nameof(writes));
            }
        }

        _writes = Array.AsReadOnly(sortedPaths.Select(path => unique[path]).ToArray());
        // Checks the current disk layout once so an existing reparse point, directory or
        // non-directory parent on a target path fails construction.
        foreach (var write in _writes)
            EnsureTargetPathIsSafe(write, construction: true);
    }

    /// <inheritdoc />
    public string Id { get; }
    /// <inheritdoc />
    public DesignImpactSet Impact { get; }
    /// <inheritdoc />
    public bool SupportsLocalRollback => true;
    /// <summary>Path provenance sealed by the coordinator for preflight diagnostics.</summary>
    public string ProjectRootPath => _projectRootPath;
    /// <summary>Immutable closed set of portable sorted relative targets.</summary>
    public IReadOnlyList<string> RelativePaths => Array.AsReadOnly(_writes.Select(
        write => write.RelativePath).ToArray());

    /// <inheritdoc />
    public async ValueTask SnapshotAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A repeated snapshot for the same transaction is a no-op that keeps the first capture;
        // for another transaction it throws.
        if (_snapshot is not null)
        {
            RequireMatchingContext(context);
            return;
        }

        EnsureRootIsSafe(construction: false);
        var snapshot = new Dictionary<string, FileSnapshot>(PathIdentityComparer);
        foreach (var write in _writes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureTargetPathIsSafe(write, construction: false);
            var current = await ReadTargetAsync(write, cancellationToken).ConfigureAwait(false);
            // A target whose current state contradicts its required prior state stops the whole
            // snapshot.
            ValidateRequiredPriorState(write, current);
            snapshot.Add(write.RelativePath, current);
        }

        // The snapshot and its id are stored only after every target was read and validated, so a
        // failure part way leaves no snapshot and later steps keep refusing to run.
        _snapshotTransactionId = context.TransactionId;
        _snapshot = snapshot;
        // Ownership starts empty for each new snapshot.
        _materializedPaths.Clear();
    }

    /// <inheritdoc />
    public ValueTask ApplyAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        // No file is touched here; all disk writes happen in MaterializeAsync.
        RequireSnapshot(context);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask MaterializeAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot(context);
        // Each target either already holds the wanted bytes or still matches its snapshot;
        // anything else means another writer intervened, and the method throws before writing that
        // target.
        foreach (var write in _writes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureTargetPathIsSafe(write, construction: false);
            var current = await ReadTargetAsync(write, cancellationToken).ConfigureAwait(false);
            var prior = _snapshot![write.RelativePath];
            // Already exact is accepted only when the snapshot was already exact or this instance
            // wrote it. Example: snapshot absent, file now exact, path not in _materializedPaths,
            // so another writer created it and the call throws. On a repeated call, targets
            // written earlier are in the set and are skipped.
            if (current.Exists && current.Bytes.AsSpan().SequenceEqual(write.ExactBytes))
            {
                if (!current.EqualsBytes(prior) && !_materializedPaths.Contains(write.RelativePath))
                {
                    throw new InvalidOperationException(
                        $"Exact-file target '{write.RelativePath}' changed after its isolated snapshot.");
                }
                continue;
            }
            if (!current.EqualsBytes(prior))
            {
                throw new InvalidOperationException(
                    $"Exact-file target '{write.RelativePath}' changed after its isolated snapshot.");
            }
            // Passing the current state lets the atomic write confirm just before its rename that
            // nothing changed meanwhile.
            await WriteAtomicallyAsync(write, write.ExactBytes, current, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async ValueTask ValidateReadBackAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot(context);
        // Every target must exist and hold exactly its wanted bytes; a missing file or any
        // differing byte throws.
        await RequireExactMaterializedStateAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<DesignImpactSet> GetObservedImpactAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot(context);
        // Reports the full declared impact as soon as one target differs from its snapshot, and an
        // empty set when every target already held its wanted bytes at snapshot time. Listing the
        // changes first requires the materialized state, so this throws if the files on disk do
        // not match.
        return (await GetChangedFilesAsync(cancellationToken).ConfigureAwait(false)).Count == 0
            ? DesignImpactSetOperations.Empty()
            : Impact;
    }

    /// <inheritdoc />
    public async ValueTask<DesignTransactionParticipantPreview> PreviewAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot(context);
        var changed = await GetChangedFilesAsync(cancellationToken).ConfigureAwait(false);
        // Each bullet shows the relative path with SHA-256 hashes of the snapshot and wanted
        // contents, using "absent" when the file did not exist before.
        var bullets = changed.Select(file =>
            $"{file.RelativePath}: {file.BeforeHash} -> {file.AfterHash}").ToArray();
        return new DesignTransactionParticipantPreview(
            Id,
            $"{changed.Count} exact file(s) changed.",
            Array.AsReadOnly(bullets));
    }

    /// <inheritdoc />
    public ValueTask AcceptAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot(context);
        // The Task is wrapped in a ValueTask, so the read-back check runs again at acceptance.
        return new ValueTask(RequireExactMaterializedStateAsync(cancellationToken));
    }

    /// <inheritdoc />
    public async ValueTask RestoreAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Without a snapshot nothing was written by this instance, so there is nothing to restore.
        if (_snapshot is null)
            return;
        RequireMatchingContext(context);
        var errors = new List<Exception>();
        // Leftover temporary files are removed both before and after restoring the targets, so a
        // rename interrupted earlier and any temporary file from the restore writes themselves are
        // both covered.
        CleanupTemporaryFiles(errors);
        // Targets are reverted in reverse sorted order. Each failure is collected and the rest
        // continue, so one stubborn file does not leave the others changed.
        foreach (var write in _writes.Reverse())
        {
            try { await RestoreTargetAsync(write).ConfigureAwait(false); }
            catch (Exception exception) { errors.Add(exception); }
        }
        CleanupTemporaryFiles(errors);
        // Runs after the targets are restored, when created directories may be empty again and can
        // be removed.
        CleanupCreatedDirectories(errors);
        // A single failure is rethrown as is; several are wrapped together so none is lost.
        if (errors.Count == 1)
            throw errors[0];
        if (errors.Count > 1)
            throw new AggregateException("Exact-file restoration encountered multiple failures.", errors);
    }

    /// <inheritdoc />
    public ValueTask CleanupAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var errors = new List<Exception>();
        // After a commit the created directories hold the new files, so the non-recursive delete
        // leaves them in place; failures gathered here are not thrown.
        CleanupTemporaryFiles(errors);
        CleanupCreatedDirectories(errors);
        // Resetting every field lets the same instance take a new snapshot for a later
        // transaction.
        _snapshot = null;
        _snapshotTransactionId = null;
        _temporaryPaths.Clear();
        _createdDirectories.Clear();
        _materializedPaths.Clear();
        return ValueTask.CompletedTask;
    }

    private static void ValidateRequiredPriorState(FrozenWrite write, FileSnapshot current)
    {
        // MustMatch needs the file to exist with exactly the required prior bytes, MustBeAbsent
        // needs no file, and AbsentOrAlreadyExact allows either no file or one already holding the
        // wanted bytes. Any other enum value fails.
        var isValid = write.RequiredPriorState switch
        {
            ExactFileRequiredPriorState.MustMatch =>
                current.Exists && current.Bytes.AsSpan().SequenceEqual(write.RequiredPriorBytes),
            ExactFileRequiredPriorState.MustBeAbsent => !current.Exists,
            ExactFileRequiredPriorState.AbsentOrAlreadyExact =>
                !current.Exists || current.Bytes.AsSpan().SequenceEqual(write.ExactBytes),
            _ => false
        };
        if (!isValid)
        {
            throw new InvalidOperationException(
                $"Exact-file target '{write.RelativePath}' does not satisfy required prior state " +
                $"'{write.RequiredPriorState}'.");
        }
    }


    /// <summary>
    /// Shared by read-back, acceptance and the change listing.
    /// </summary>
    private async Task RequireExactMaterializedStateAsync(CancellationToken cancellationToken)
    {
        foreach (var write in _writes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureTargetPathIsSafe(write, construction: false);
            var current = await ReadTargetAsync(write, cancellationToken).ConfigureAwait(false);
            if (!current.Exists || !current.Bytes.AsSpan().SequenceEqual(write.ExactBytes))
                throw new InvalidOperationException($"Exact-file read-back mismatch for '{write.RelativePath}'.");
        }
    }

    private async Task<IReadOnlyList<ChangedFile>> GetChangedFilesAsync(CancellationToken cancellationToken)
    {
        // The change list is meaningful only when disk matches the wanted bytes, so the after hash
        // is always that of ExactBytes.
        await RequireExactMaterializedStateAsync(cancellationToken).ConfigureAwait(false);
        // A target counts as changed when it was absent at snapshot time or its snapshot bytes
        // differ from the wanted bytes.
        return _writes
            .Where(write => !_snapshot![write.RelativePath].Exists ||
                            !_snapshot[write.RelativePath].Bytes.AsSpan().SequenceEqual(write.ExactBytes))
            .Select(write => new ChangedFile(
                write.RelativePath,
                _snapshot![write.RelativePath].Exists ? Hash(_snapshot[write.RelativePath].Bytes) : "absent",
                Hash(write.ExactBytes)))
            .ToArray();
    }

    /// <summary>
    /// Reverts one target to its snapshot state, but only when this instance wrote it and the disk
    /// still holds exactly its wanted bytes; otherwise it throws rather than destroy someone else's
    /// content. CancellationToken.None is used so restoration is not cut short.
    /// </summary>
    private async Task RestoreTargetAsync(FrozenWrite write)
    {
        EnsureTargetPathIsSafe(write, construction: false);
        var current = await ReadTargetAsync(write, CancellationToken.None).ConfigureAwait(false);
        var prior = _snapshot![write.RelativePath];
        // The target did not exist before, so restoring means deleting the file this instance
        // created.
        if (!prior.Exists)
        {
            if (!current.Exists) return;
            if (!_materializedPaths.Contains(write.RelativePath))
                throw new InvalidOperationException(
                    $"Refusing to delete an unowned exact-file target '{write.RelativePath}' during restoration.");
            if (!current.Bytes.AsSpan().SequenceEqual(write.ExactBytes))
            {
                throw new InvalidOperationException(
                    $"Refusing to delete tampered exact-file target '{write.RelativePath}' during restoration.");
            }
            // The path is checked again right before the delete, in case a reparse point appeared
            // since the read.
            EnsureTargetPathIsSafe(write, construction: false);
            File.Delete(write.AbsolutePath);
            return;
        }
        // Disk already matches the snapshot, e.g. the target was never written, so there is
        // nothing to do.
        if (current.Exists && current.Bytes.AsSpan().SequenceEqual(prior.Bytes)) return;
        if (!_materializedPaths.Contains(write.RelativePath))
            throw new InvalidOperationException(
                $"Refusing to restore unowned post-snapshot state for '{write.RelativePath}'.");
        if (current.Exists && !current.Bytes.AsSpan().SequenceEqual(write.ExactBytes))
        {
            throw new InvalidOperationException(
                $"Refusing to overwrite tampered exact-file target '{write.RelativePath}' during restoration.");
        }
        // Writes the snapshot bytes back through the same temporary-file and rename path. This
        // also recreates the file if it has since been deleted.
        await WriteAtomicallyAsync(write, prior.Bytes, current, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes bytes to a new temporary file in the target's own directory, forces it to disk,
    /// checks that the target still equals expectedCurrent, then renames it over the target.
    /// Because the temporary file sits beside the target, the final step is a rename within one
    /// directory, and an interrupted write never leaves a partly written target.
    /// </summary>
    private async Task WriteAtomicallyAsync(
        FrozenWrite write,
        byte[] bytes,
        FileSnapshot expectedCurrent,
        CancellationToken cancellationToken)
    {
        var targetDirectory = Path.GetDirectoryName(write.AbsolutePath)!;
        EnsureTargetDirectory(targetDirectory);
        EnsureTargetPathIsSafe(write, construction: false);
        // The leading dot, the file name and a fresh GUID give a name that cannot clash with an
        // existing file, e.g. ".app.json.torlavo-<32 hex>.tmp".
        var temporaryPath = Path.Combine(
            targetDirectory,
            $".{Path.GetFileName(write.AbsolutePath)}.torlavo-{Guid.NewGuid():N}.tmp");
        // Registered before creation so an exception or a later RestoreAsync can still find and
        // delete it.
        _temporaryPaths.Add(temporaryPath);
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The async flush empties the stream buffer, and Flush(true) asks the OS to push
                // its own buffers to the device before the rename.
                stream.Flush(flushToDisk: true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            EnsureTargetPathIsSafe(write, construction: false);
            var current = await ReadTargetAsync(write, cancellationToken).ConfigureAwait(false);
            // A last comparison with the state read by the caller; any change since then aborts
            // before the target is replaced.
            if (!current.EqualsBytes(expectedCurrent))
            {
                throw new InvalidOperationException(
                    $"Exact-file target '{write.RelativePath}' changed during atomic materialization.");
            }
            // Overwrite is allowed only when a target existed at this read, so a file appearing
            // between the read and the move makes the move fail instead of being replaced.
            File.Move(temporaryPath, write.AbsolutePath, overwrite: current.Exists);
            // Marks the target as written by this instance, for both the materialize and the
            // restore writes.
            _materializedPaths.Add(write.RelativePath);
            _temporaryPaths.Remove(temporaryPath);
        }
        finally
        {
            // After a successful rename the temporary path no longer exists; after a failure its
            // file is deleted here.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            _temporaryPaths.Remove(temporaryPath);
        }
    }

    /// <summary>
    /// Creates any missing directories between the project root and targetDirectory, refusing paths
    /// outside the root, files in the way, and created directories that are reparse points.
    /// </summary>
    private void EnsureTargetDirectory(string targetDirectory)
    {
        var relative = Path.GetRelativePath(_projectRootPath, targetDirectory);
        // "." means the target sits directly in the root, which already exists.
        if (relative == "." ) return;
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar,
            StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new InvalidOperationException("An exact-file target directory escaped the project root.");
        }
        var missing = new Stack<string>();
        var current = targetDirectory;
        // Walks upward from the target directory to the nearest existing directory or the root,
        // collecting missing levels. Example: root/a exists and the target directory is
        // root/a/b/c; c then b are pushed, the walk stops at a, and b is popped and created before
        // c.
        while (!string.Equals(current, _projectRootPath, ContainmentComparison))
        {
            if (Directory.Exists(current)) break;
            if (File.Exists(current))
                throw new InvalidOperationException($"A file blocks target directory '{current}'.");
            missing.Push(current);
            current = Path.GetDirectoryName(current) ?? throw new InvalidOperationException(
                "A target directory escaped the project root.");
        }
        while (missing.Count > 0)
        {
            var directory = missing.Pop();
            Directory.CreateDirectory(directory);
            // Checked right after creation, so a directory swapped for a reparse point stops the
            // write before anything is placed inside it.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException(
                    $"Reparse target directory '{directory}' is not permitted.");
            }
            // Only directories created by this loop are recorded, so cleanup never removes one
            // that was already there.
            _createdDirectories.Add(directory);
        }
    }

    /// <summary>
    /// Returns Absent for a missing file and the full contents otherwise; a reparse point or a
    /// directory at the target path throws instead of being read.
    /// </summary>
    private static async Task<FileSnapshot> ReadTargetAsync(FrozenWrite write, CancellationToken cancellationToken)
    {
        if (!TryGetAttributes(write.AbsolutePath, out var attributes))
            return FileSnapshot.Absent;
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException($"Exact-file target '{write.RelativePath}' is a reparse point.");
        if ((attributes & FileAttributes.Directory) != 0)
            throw new InvalidOperationException($"Exact-file target '{write.RelativePath}' is a directory.");
        var bytes = await File.ReadAllBytesAsync(write.AbsolutePath, cancellationToken).ConfigureAwait(false);
        return new FileSnapshot(true, bytes);
    }

    private void EnsureRootIsSafe(bool construction)
    {
        // A missing root, a root that is not a directory, or a root that is a reparse point all
        // fail the check.
        if (!TryGetAttributes(_projectRootPath, out var attributes) ||
            (attributes & FileAttributes.Directory) == 0 ||
            (attributes & FileAttributes.ReparsePoint) != 0)
        {
            ThrowUnsafePath("The project root must be an existing non-reparse directory.", construction);
        }
    }

    /// <summary>
    /// Walks the target path one segment at a time from the root. Missing segments are skipped
    /// because they will be created; existing ones must not be reparse points, each parent must be
    /// a directory, and the last segment must not be a directory.
    /// </summary>
    private void EnsureTargetPathIsSafe(FrozenWrite write, bool construction)
    {
        EnsureRootIsSafe(construction);
        var current = _projectRootPath;
        var segments = write.RelativePath.Split('/');
        for (var index = 0; index < segments.Length; index++)
        {
            current = Path.Combine(current, segments[index]);
            if (!TryGetAttributes(current, out var attributes))
                continue;
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                ThrowUnsafePath(
                    $"Exact-file target '{write.RelativePath}' traverses a reparse point.",
                    construction);
            }
            var isDirectory = (attributes & FileAttributes.Directory) != 0;
            if (index < segments.Length - 1 && !isDirectory)
            {
                ThrowUnsafePath(
                    $"Exact-file target '{write.RelativePath}' has a non-directory path component.",
                    construction);
            }
            if (index == segments.Length - 1 && isDirectory)
            {
                ThrowUnsafePath(
                    $"Exact-file target '{write.RelativePath}' resolves to a directory.",
                    construction);
            }
        }
    }

    /// <summary>
    /// Construction-time failures report a bad argument; later failures report a state that changed
    /// on disk.
    /// </summary>
    private static void ThrowUnsafePath(string message, bool construction)
    {
        if (construction) throw new ArgumentException(message);
        throw new InvalidOperationException(message);
    }

    private void CleanupTemporaryFiles(List<Exception> errors)
    {
        // Iterates over a copy because entries are removed inside the loop; a path whose delete
        // fails stays listed for the next cleanup.
        foreach (var path in _temporaryPaths.ToArray())
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
                _temporaryPaths.Remove(path);
            }
            catch (Exception exception) { errors.Add(exception); }
        }
    }

    private void CleanupCreatedDirectories(List<Exception> errors)
    {
        // Longest paths first puts children before their parents, so a parent is empty when its
        // turn comes; the ordinal tie-break keeps the order fixed.
        foreach (var path in _createdDirectories.OrderByDescending(path => path.Length)
            .ThenByDescending(path => path, StringComparer.Ordinal).ToArray())
        {
            try
            {
                if (TryGetAttributes(path, out var attributes) &&
                    (attributes & FileAttributes.Directory) != 0 &&
                    (attributes & FileAttributes.ReparsePoint) == 0)
                {
                    // The non-recursive delete removes only empty directories; one still holding
                    // files throws an IOException.
                    Directory.Delete(path, recursive: false);
                }
                _createdDirectories.Remove(path);
            }
            catch (DirectoryNotFoundException)
            {
                _createdDirectories.Remove(path);
            }
            catch (IOException)
            {
                // A non-empty directory may be shared by another owner; leave it and its evidence intact.
                _createdDirectories.Remove(path);
            }
            catch (Exception exception) { errors.Add(exception); }
        }
    }

    private void RequireSnapshot(DesignTransactionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (_snapshot is null)
            throw new InvalidOperationException($"Participant '{Id}' has not captured a snapshot.");
        RequireMatchingContext(context);
    }

    private void RequireMatchingContext(DesignTransactionContext context)
    {
        // Ordinal comparison: ids differing only in letter case count as different transactions.
        if (!string.Equals(_snapshotTransactionId, context.TransactionId, StringComparison.Ordinal))
            throw new InvalidOperationException($"Participant '{Id}' is snapshotted for a different transaction.");
    }

    /// <summary>
    /// Accepts '/' or '\' as separators and returns the path joined with '/'. Example:
    /// "docs\\guide/intro.md" becomes "docs/guide/intro.md", while "docs//x", "./x", "a/../b", a
    /// trailing separator, or a leading separator all throw.
    /// </summary>
    private static string ValidatePortableRelativePath(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        if (Path.IsPathRooted(relativePath) || relativePath[0] is '/' or '\\')
            throw new ArgumentException("Exact-file targets must be relative paths.", nameof(relativePath));
        var segments = relativePath.Replace('\\', '/').Split('/');
        if (segments.Any(segment => segment.Length == 0 || segment is "." or ".."))
        {
            throw new ArgumentException(
                "Exact-file targets must be normalized relative file paths.",
                nameof(relativePath));
        }
        foreach (var segment in segments)
        {
            // Rejects control characters and characters Windows forbids in names, and segments
            // ending in a space or dot, which Windows trims, so targets stay valid on every
            // platform.
            if (segment.Any(character => char.IsControl(character) ||
                character is '"' or '*' or ':' or '<' or '>' or '?' or '|') ||
                segment.EndsWith(' ') || segment.EndsWith('.'))
            {
                throw new ArgumentException(
                    $"Exact-file target segment '{segment}' is not portable.",
                    nameof(relativePath));
            }
            // Only the part before the first dot is checked, so "con.txt" and "nul.tar.gz" are
            // rejected as well as "con".
            var deviceStem = segment.Split('.')[0];
            if (IsReservedDeviceName(deviceStem))
            {
                throw new ArgumentException(
                    $"Exact-file target segment '{segment}' is a reserved device name.",
                    nameof(relativePath));
            }
        }
        return string.Join('/', segments);
    }

    private static bool IsReservedDeviceName(string stem)
    {
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // COM and LPT count only with a digit 1 to 9, e.g. "COM1" and "lpt9" are reserved while
        // "COM0" and "COM10" are not.
        if (stem.Length == 4 &&
            (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
             stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)))
        {
            var suffix = stem[3];
            return suffix is >= '1' and <= '9';
        }
        return false;
    }

    private string ResolveContainedPath(string relativePath)
    {
        // The '/'-separated path is converted to host separators and fully resolved before the
        // containment check.
        var full = Path.GetFullPath(Path.Combine(
            _projectRootPath,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The comparison uses the root plus a separator so a sibling such as "/work/proj2/x" does
        // not pass as inside "/work/proj".
        var rootWithSeparator = _projectRootPath.EndsWith(Path.DirectorySeparatorChar)
            ? _projectRootPath
            : _projectRootPath + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSeparator, ContainmentComparison))
            throw new ArgumentException("An exact-file target escaped the project root.", nameof(relativePath));
        return full;
    }

    /// <summary>
    /// Only not-found errors count as absent; other failures such as denied access propagate to the
    /// caller.
    /// </summary>
    private static bool TryGetAttributes(string path, out FileAttributes attributes)
    {
        try
        {
            attributes = File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            attributes = 0;
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            attributes = 0;
            return false;
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256, used only for the preview text.
    /// </summary>
    private static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();


    /// <summary>
    /// Target frozen at construction: normalized relative path, resolved absolute path, wanted
    /// bytes and prior-state rule.
    /// </summary>
    private sealed record FrozenWrite(
        string RelativePath,
        string AbsolutePath,
        byte[] ExactBytes,
        ExactFileRequiredPriorState RequiredPriorState,
        byte[] RequiredPriorBytes);

    /// <summary>
    /// State of one target: Absent carries null bytes, so callers check Exists before reading
    /// Bytes.
    /// </summary>
    private sealed record FileSnapshot(bool Exists, byte[] Bytes)
    {
        internal static FileSnapshot Absent { get; } = new(false, null!);
        /// <summary>
        /// Two absent snapshots are equal; an existing and an absent one never are; two existing
        /// ones compare byte by byte.
        /// </summary>
        internal bool EqualsBytes(FileSnapshot other) =>
            Exists == other.Exists && (!Exists || Bytes.AsSpan().SequenceEqual(other.Bytes));
    }

    /// <summary>
    /// One preview entry: relative path plus hashes of the snapshot and wanted contents.
    /// </summary>
    private sealed record ChangedFile(string RelativePath, string BeforeHash, string AfterHash);
}
