/*
 * Wraps one directory tree in a transaction. SnapshotAsync reads every file under the root into
 * memory, keyed by forward-slash relative path, and the caller's apply, materialize and read-back
 * delegates then run against the live tree. GetObservedImpactAsync compares the tree with that
 * snapshot byte by byte, rejects any changed path outside the declared set, and caches the list
 * that PreviewAsync reuses. RestoreAsync deletes files the snapshot lacked, rewrites every
 * snapshotted file, and removes a root that did not exist before. A snapshot must precede apply,
 * materialize, read-back and diffing, and CleanupAsync discards it.
 */
using TorlaVo.Core.Design.Changes;
using System.Security.Cryptography;

namespace TorlaVo.AI.Design.Transactions;

/// <summary>
/// Transactional participant that snapshots one controlled file tree, applies one bounded operation,
/// and restores the tree without disturbing unrelated design files or previous visible changes.
/// </summary>
public sealed class FileTreeTransactionParticipant : IDesignTransactionParticipant
{
    private readonly string _rootPath;
    /// <summary>
    /// Normalized forward-slash relative paths the operation may change, compared
    /// case-insensitively against the diff in GetObservedImpactAsync.
    /// </summary>
    private readonly HashSet<string> _allowedRelativePaths;
    private readonly Func<DesignTransactionContext, CancellationToken, ValueTask> _apply;
    private readonly Func<DesignTransactionContext, CancellationToken, ValueTask>? _materialize;
    private readonly Func<DesignTransactionContext, CancellationToken, ValueTask>? _validateReadBack;

    /// <summary>
    /// Contents of every file under the root at snapshot time, keyed case-insensitively by
    /// normalized relative path; null means no snapshot has been taken or it was cleaned up.
    /// </summary>
    private Dictionary<string, byte[]>? _snapshot;
    /// <summary>
    /// Cached result of the last diff; null makes PreviewAsync rescan, and RestoreAsync sets it to
    /// empty.
    /// </summary>
    private IReadOnlyList<string>? _changedPaths;
    /// <summary>
    /// Records whether the root existed at snapshot time, so RestoreAsync can remove a root the
    /// operation created.
    /// </summary>
    private bool _rootExisted;

    /// <summary>Initializes a participant for one controlled directory.</summary>
    public FileTreeTransactionParticipant(
        string id,
        string rootPath,
        IEnumerable<string> allowedRelativePaths,
        DesignImpactSet impact,
        Func<DesignTransactionContext, CancellationToken, ValueTask> apply,
        Func<DesignTransactionContext, CancellationToken, ValueTask>? materialize = null,
        Func<DesignTransactionContext, CancellationToken, ValueTask>? validateReadBack = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        ArgumentNullException.ThrowIfNull(allowedRelativePaths);

        Id = id;
        // Stored as a full path so the prefix check in ResolveRelativePath compares absolute
        // paths.
        _rootPath = Path.GetFullPath(rootPath);
        // Each entry is validated and normalized first, so entries differing only in case or
        // separator collapse into one, e.g. "Data\\a.json" on Windows and "data/a.json".
        _allowedRelativePaths = allowedRelativePaths
            .Select(ValidateRelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (_allowedRelativePaths.Count == 0)
        {
            throw new ArgumentException("A file-tree participant requires at least one allowed path.", nameof(allowedRelativePaths));
        }

        Impact = impact ?? throw new ArgumentNullException(nameof(impact));
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        _materialize = materialize;
        _validateReadBack = validateReadBack;
    }

    /// <inheritdoc/>
    public string Id { get; }

    /// <inheritdoc/>
    public DesignImpactSet Impact { get; }

    /// <inheritdoc/>
    public bool SupportsLocalRollback => true;

    /// <summary>Absolute transaction-controlled root.</summary>
    public string RootPath => _rootPath;

    /// <inheritdoc/>
    public async ValueTask SnapshotAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only the first capture is kept, so a repeated call after changes cannot overwrite the
        // pre-change state.
        if (_snapshot is not null)
        {
            return;
        }

        _rootExisted = Directory.Exists(_rootPath);
        _snapshot = await CaptureAsync(cancellationToken).ConfigureAwait(false);
        _changedPaths = null;
    }

    /// <inheritdoc/>
    public ValueTask ApplyAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot();
        return _apply(context, cancellationToken);
    }

    /// <inheritdoc/>
    public ValueTask MaterializeAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot();
        return _materialize?.Invoke(context, cancellationToken) ?? ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public ValueTask ValidateReadBackAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot();
        return _validateReadBack?.Invoke(context, cancellationToken) ?? ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public async ValueTask<DesignImpactSet> GetObservedImpactAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        _changedPaths = await DetectChangedPathsAsync(cancellationToken).ConfigureAwait(false);
        // Deleted files count as changes too; with allowed {"a.json"}, deleting "b.json" throws
        // naming "b.json".
        var illegal = _changedPaths.FirstOrDefault(path => !_allowedRelativePaths.Contains(path));
        if (illegal is not null)
        {
            throw new InvalidOperationException($"Participant '{Id}' changed undeclared file '{illegal}'.");
        }

        // The declared impact is reported as a whole whenever any file differs; an unchanged tree
        // reports an empty set.
        return _changedPaths.Count == 0 ? DesignImpactSetOperations.Empty() : Impact;
    }

    /// <inheritdoc/>
    public async ValueTask<DesignTransactionParticipantPreview> PreviewAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Reuses the list cached by GetObservedImpactAsync or RestoreAsync, otherwise rescans
        // against the snapshot.
        var changed = _changedPaths ?? await DetectChangedPathsAsync(cancellationToken).ConfigureAwait(false);
        var lines = new List<string>(changed.Count);
        var current = await CaptureAsync(cancellationToken).ConfigureAwait(false);
        foreach (var path in changed)
        {
            // Each line pairs the lowercase SHA-256 of the old and new contents, with "absent" for
            // a side where the file does not exist, e.g. a new file reads "path: absent ->
            // <hash>".
            var before = _snapshot!.TryGetValue(path, out var oldBytes) ? Hash(oldBytes) : "absent";
            var after = current.TryGetValue(path, out var newBytes) ? Hash(newBytes) : "absent";
            lines.Add($"{path}: {before} -> {after}");
        }

        return new DesignTransactionParticipantPreview(Id, $"{changed.Count} file(s) changed under '{_rootPath}'.", lines.AsReadOnly());
    }

    /// <inheritdoc/>
    public ValueTask AcceptAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        RequireSnapshot();
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public async ValueTask RestoreAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (_snapshot is null)
        {
            return;
        }

        var current = await CaptureAsync(cancellationToken).ConfigureAwait(false);
        // Removes files created since the snapshot; only files are deleted here, and the
        // directories that held them stay unless the root is removed below.
        foreach (var extra in current.Keys.Except(_snapshot.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var fullPath = ResolveRelativePath(extra);
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }

        // Every snapshotted file is rewritten whether or not it changed, and parent directories
        // the operation removed are recreated first.
        foreach (var (relativePath, bytes) in _snapshot)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fullPath = ResolveRelativePath(relativePath);
            var parent = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            await File.WriteAllBytesAsync(fullPath, bytes, cancellationToken).ConfigureAwait(false);
        }

        // A root that was absent at snapshot time is deleted recursively, taking any leftover
        // subdirectories with it.
        if (!_rootExisted && Directory.Exists(_rootPath))
        {
            Directory.Delete(_rootPath, recursive: true);
        }

        // An empty list records that the tree again matches the snapshot, so a later preview
        // reports zero changes without rescanning.
        _changedPaths = Array.Empty<string>();
    }

    /// <inheritdoc/>
    public ValueTask CleanupAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // With the snapshot cleared, RestoreAsync becomes a no-op and SnapshotAsync can capture
        // afresh.
        _snapshot = null;
        _changedPaths = null;
        return ValueTask.CompletedTask;
    }

    private async Task<Dictionary<string, byte[]>> CaptureAsync(CancellationToken cancellationToken)
    {
        // A missing root yields an empty map, so after snapshotting a missing root every file the
        // operation creates shows up as added.
        var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(_rootPath))
        {
            return result;
        }

        // Files are read in case-insensitive sorted order across all subdirectories.
        foreach (var fullPath in Directory.EnumerateFiles(_rootPath, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Keys use forward slashes so they match the normalized allow-list entries.
            var relativePath = NormalizeRelativePath(Path.GetRelativePath(_rootPath, fullPath));
            result.Add(relativePath, await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false));
        }

        return result;
    }

    private async Task<IReadOnlyList<string>> DetectChangedPathsAsync(CancellationToken cancellationToken)
    {
        RequireSnapshot();
        var current = await CaptureAsync(cancellationToken).ConfigureAwait(false);

        // Takes the union of both key sets and keeps a path when it is missing on either side or
        // its bytes differ; snapshot {a, b} and current {b changed, c} gives a, b, c.
        return _snapshot!.Keys
            .Concat(current.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => !_snapshot.TryGetValue(path, out var oldBytes) || !current.TryGetValue(path, out var newBytes) || !oldBytes.AsSpan().SequenceEqual(newBytes))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private void RequireSnapshot()
    {
        if (_snapshot is null)
        {
            throw new InvalidOperationException($"Participant '{Id}' has not captured a snapshot.");
        }
    }

    private static string ValidateRelativePath(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        var normalized = NormalizeRelativePath(relativePath);
        // Rejects rooted paths and any empty, "." or ".." segment, e.g. "x//y", "./x" or "x/../y".
        if (Path.IsPathRooted(relativePath) || normalized == ".." || normalized.StartsWith("../", StringComparison.Ordinal) || normalized.Split('/').Any(segment => segment is "" or "." or ".."))
        {
            throw new ArgumentException("Allowed paths must be normalized relative file paths.", nameof(relativePath));
        }

        return normalized;
    }

    private string ResolveRelativePath(string relativePath)
    {
        // The trailing separator keeps a sibling such as "root2/f" from passing a prefix check
        // against "root".
        var root = _rootPath.EndsWith(Path.DirectorySeparatorChar)
            ? _rootPath
            : _rootPath + Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments, so the check below sees the real target location.
        var fullPath = Path.GetFullPath(Path.Combine(_rootPath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("A participant path escaped its declared root.");
        }

        return fullPath;
    }

    /// <summary>
    /// Converts the platform's separator characters to '/', giving keys the same form as allow-list
    /// entries.
    /// </summary>
    private static string NormalizeRelativePath(string path) =>
        path.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');

    /// <summary>
    /// Lowercase hex SHA-256 digest, used only to label contents in preview lines.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
