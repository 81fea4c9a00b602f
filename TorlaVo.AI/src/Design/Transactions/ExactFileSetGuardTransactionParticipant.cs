/*
 * Acts as a transaction participant that writes nothing and instead fails the transaction whenever
 * any file in a fixed set under a project root differs from its expected bytes. The constructor
 * normalizes each relative path to forward-slash form, rejects duplicates, and resolves each path
 * to an absolute path inside the root. It then sorts the guards and checks that no path component
 * is a reparse point. SnapshotAsync verifies the bytes and binds the participant to one
 * transaction id; every later phase requires that same id, and ValidateReadBackAsync, PreviewAsync
 * and AcceptAsync re-read the files. CleanupAsync clears the id so a new transaction can snapshot
 * again, while ExactFileWrite carries a path with private copies of target bytes and optional
 * prior bytes.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorlaVo.Core.Design.Changes;

namespace TorlaVo.AI.Design.Transactions;

internal sealed class ExactFileSetGuardTransactionParticipant : IDesignTransactionParticipant {
    /// <summary>
    /// Path identity ignores case on every platform, so "Src/A.cs" and "src/a.cs" count as the same
    /// guard even on case-sensitive file systems.
    /// </summary>
    private static readonly StringComparer PathIdentityComparer =
        StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Containment follows the platform's own case rules: case is ignored on Windows and must match
    /// exactly elsewhere.
    /// </summary>
    private static readonly StringComparison ContainmentComparison =
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    private readonly string _projectRootPath;
    private readonly ImmutableArray<GuardedFile> _guards;
    private readonly ImmutableArray<string> _relativePaths;
    /// <summary>
    /// Holds the transaction id recorded by the first successful snapshot; null means no snapshot
    /// is held, and CleanupAsync resets it to null.
    /// </summary>
    private string? _snapshotTransactionId;

    internal ExactFileSetGuardTransactionParticipant(
        string id,
        string projectRootPath,
        IEnumerable<ExactFileGuard> guards) {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRootPath);
        ArgumentNullException.ThrowIfNull(guards);

        Id = id;
        // The root is made absolute and any trailing separator is trimmed, so ResolveContainedPath
        // can add exactly one separator when it builds its prefix; a bare root such as "/" keeps
        // its separator.
        _projectRootPath = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(projectRootPath));
        // Root failures found here surface as ArgumentException, so a participant is never built
        // over a missing or reparse-point root.
        EnsureRootIsSafe(constructionFailure: true);

        // The key is the already normalized path, so "a\\b.cs" and "A/b.cs" map to the same key
        // and trigger the collision error below.
        var guardsByPath = new Dictionary<string, GuardedFile>(PathIdentityComparer);
        foreach (ExactFileGuard guard in guards) {
            if (guard is null) {
                throw new ArgumentException(
                    "Exact-file guards cannot contain null entries.",
                    nameof(guards));
            }

            string portableRelativePath =
                ValidatePortableRelativePath(guard.RelativePath);
            string absolutePath = ResolveContainedPath(portableRelativePath);
            var guardedFile = new GuardedFile(
                portableRelativePath,
                absolutePath,
                guard.ExactBytes);
            if (!guardsByPath.TryAdd(portableRelativePath, guardedFile)) {
                throw new ArgumentException(
                    $"Exact-file guard '{portableRelativePath}' collides with another guard.",
                    nameof(guards));
            }
        }

        if (guardsByPath.Count == 0) {
            throw new ArgumentException(
                "An exact-file guard participant requires at least one file.",
                nameof(guards));
        }

        // An ordinal sort makes the read order and the preview list deterministic, whatever order
        // the guards were supplied in.
        _guards = guardsByPath.Values
            .OrderBy(guard => guard.RelativePath, StringComparer.Ordinal)
            .ToImmutableArray();
        _relativePaths = _guards
            .Select(guard => guard.RelativePath)
            .ToImmutableArray();
        // This runs only after every path has passed validation; a file that does not exist yet
        // passes here, because missing components are skipped.
        foreach (GuardedFile guard in _guards)
            EnsureGuardPathIsSafe(guard, constructionFailure: true);
    }

    public string Id { get; }
    /// <summary>
    /// The impact is empty because the participant never modifies anything.
    /// </summary>
    public DesignImpactSet Impact { get; } = DesignImpactSetOperations.Empty();
    public bool SupportsLocalRollback => true;

    internal string ProjectRootPath => _projectRootPath;
    internal IReadOnlyList<string> RelativePaths => _relativePaths;

    public async ValueTask SnapshotAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(context);
        // A repeated snapshot for the same transaction returns without re-reading the files; a
        // snapshot for a different transaction throws instead.
        if (_snapshotTransactionId is not null) {
            RequireMatchingContext(context);
            return;
        }

        // The id is stored only after the bytes match, so a failed check leaves the participant
        // without a snapshot.
        await RequireExactStateAsync(cancellationToken).ConfigureAwait(false);
        _snapshotTransactionId = context.TransactionId;
    }

    public ValueTask ApplyAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken) =>
        RequireSnapshotNoOp(context, cancellationToken);

    public ValueTask MaterializeAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken) =>
        RequireSnapshotNoOp(context, cancellationToken);

    public async ValueTask ValidateReadBackAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken) {
        RequireSnapshot(context);
        await RequireExactStateAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<DesignImpactSet> GetObservedImpactAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        RequireSnapshot(context);
        return ValueTask.FromResult(DesignImpactSetOperations.Empty());
    }

    public async ValueTask<DesignTransactionParticipantPreview> PreviewAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken) {
        RequireSnapshot(context);
        await RequireExactStateAsync(cancellationToken).ConfigureAwait(false);
        // Each requirement is the relative path followed by the lowercase hex SHA-256 of the
        // expected bytes; the files are verified first, so a preview is produced only while they
        // still match.
        string[] requirements = _guards
            .Select(guard =>
                $"{guard.RelativePath}: sha256:{Convert.ToHexStringLower(SHA256.HashData(guard.ExactBytes.AsSpan()))}")
            .ToArray();
        return new DesignTransactionParticipantPreview(
            Id,
            $"{requirements.Length} exact source file(s) guarded.",
            requirements);
    }

    public ValueTask AcceptAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken) {
        RequireSnapshot(context);
        // The Task-returning check is wrapped so that any failure surfaces when the caller awaits
        // the ValueTask.
        return new ValueTask(RequireExactStateAsync(cancellationToken));
    }

    public ValueTask RestoreAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken) {
        // Nothing needs undoing because nothing was written; the context is checked only when a
        // snapshot is held.
        ArgumentNullException.ThrowIfNull(context);
        if (_snapshotTransactionId is not null)
            RequireMatchingContext(context);
        return ValueTask.CompletedTask;
    }

    public ValueTask CleanupAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(context);
        if (_snapshotTransactionId is not null)
            RequireMatchingContext(context);
        // This is reached only if the context matched, so a mismatched cleanup throws and leaves
        // the snapshot in place.
        _snapshotTransactionId = null;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The root and each path's components are rechecked before every read, so a component that
    /// became a reparse point after construction is caught. A missing file or directory becomes an
    /// InvalidOperationException, while other I/O errors propagate unchanged.
    /// </summary>
    private async Task RequireExactStateAsync(CancellationToken cancellationToken) {
        EnsureRootIsSafe(constructionFailure: false);
        foreach (GuardedFile guard in _guards) {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureGuardPathIsSafe(guard, constructionFailure: false);
            byte[] actual;
            try {
                actual = await File.ReadAllBytesAsync(
                    guard.AbsolutePath,
                    cancellationToken).ConfigureAwait(false);
            } catch (FileNotFoundException exception) {
                throw new InvalidOperationException(
                    $"Exact source file '{guard.RelativePath}' is missing.",
                    exception);
            } catch (DirectoryNotFoundException exception) {
                throw new InvalidOperationException(
                    $"Exact source file '{guard.RelativePath}' is missing.",
                    exception);
            }

            // The comparison is byte-for-byte, so a difference in length also fails.
            if (!actual.AsSpan().SequenceEqual(guard.ExactBytes.AsSpan())) {
                throw new InvalidOperationException(
                    $"Exact source file '{guard.RelativePath}' changed during the transaction.");
            }
        }
    }

    private ValueTask RequireSnapshotNoOp(
        DesignTransactionContext context,
        CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        RequireSnapshot(context);
        return ValueTask.CompletedTask;
    }

    private void RequireSnapshot(DesignTransactionContext context) {
        ArgumentNullException.ThrowIfNull(context);
        if (_snapshotTransactionId is null) {
            throw new InvalidOperationException(
                $"Participant '{Id}' has not captured its source guards.");
        }

        RequireMatchingContext(context);
    }

    /// <summary>
    /// The comparison is ordinal and therefore sensitive to case.
    /// </summary>
    private void RequireMatchingContext(DesignTransactionContext context) {
        if (!string.Equals(
                _snapshotTransactionId,
                context.TransactionId,
                StringComparison.Ordinal)) {
            throw new InvalidOperationException(
                $"Participant '{Id}' is guarding a different transaction.");
        }
    }

    /// <summary>
    /// The root must exist, must be a directory and must not carry the reparse-point attribute.
    /// </summary>
    private void EnsureRootIsSafe(bool constructionFailure) {
        if (!TryGetAttributes(_projectRootPath, out FileAttributes attributes) ||
            (attributes & FileAttributes.Directory) == 0 ||
            (attributes & FileAttributes.ReparsePoint) != 0) {
            ThrowUnsafePath(
                "The project root must be an existing non-reparse directory.",
                constructionFailure);
        }
    }

    /// <summary>
    /// The path is walked one segment at a time from the root; for "src/gen/a.cs" the checks cover
    /// root/src, root/src/gen and root/src/gen/a.cs. Segments that do not exist are skipped.
    /// </summary>
    private void EnsureGuardPathIsSafe(
        GuardedFile guard,
        bool constructionFailure) {
        EnsureRootIsSafe(constructionFailure);
        string current = _projectRootPath;
        string[] segments = guard.RelativePath.Split('/');
        for (int index = 0; index < segments.Length; index++) {
            current = Path.Combine(current, segments[index]);
            if (!TryGetAttributes(current, out FileAttributes attributes))
                continue;
            if ((attributes & FileAttributes.ReparsePoint) != 0) {
                ThrowUnsafePath(
                    $"Exact source file '{guard.RelativePath}' traverses a reparse point.",
                    constructionFailure);
            }

            bool isDirectory = (attributes & FileAttributes.Directory) != 0;
            bool isFinalSegment = index == segments.Length - 1;
            if (!isFinalSegment && !isDirectory) {
                ThrowUnsafePath(
                    $"Exact source file '{guard.RelativePath}' has a non-directory path component.",
                    constructionFailure);
            }

            if (isFinalSegment && isDirectory) {
                ThrowUnsafePath(
                    $"Exact source file '{guard.RelativePath}' resolves to a directory.",
                    constructionFailure);
            }
        }
    }

    /// <summary>
    /// The same checks raise ArgumentException during construction and InvalidOperationException
    /// during transaction phases.
    /// </summary>
    private static void ThrowUnsafePath(string message, bool constructionFailure) {
        if (constructionFailure)
            throw new ArgumentException(message);
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Validation has already rejected ".." segments, so this is a second check. The prefix
    /// includes a trailing separator so that a sibling such as "/proj2/x" is not treated as inside
    /// "/proj".
    /// </summary>
    private string ResolveContainedPath(string relativePath) {
        string platformPath = relativePath.Replace('/', Path.DirectorySeparatorChar);
        string absolutePath = Path.GetFullPath(Path.Combine(
            _projectRootPath,
            platformPath));
        string rootPrefix = _projectRootPath.EndsWith(Path.DirectorySeparatorChar)
            ? _projectRootPath
            : _projectRootPath + Path.DirectorySeparatorChar;
        if (!absolutePath.StartsWith(rootPrefix, ContainmentComparison)) {
            throw new ArgumentException(
                "An exact source file escaped the project root.",
                nameof(relativePath));
        }

        return absolutePath;
    }

    /// <summary>
    /// Rooted paths and paths with a leading slash or backslash are rejected. Backslashes become
    /// forward slashes before the split, so "src\\a.cs" normalizes to "src/a.cs", while "a//b" or a
    /// trailing slash yields an empty segment and is rejected.
    /// </summary>
    private static string ValidatePortableRelativePath(string relativePath) {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        if (Path.IsPathRooted(relativePath) ||
            relativePath[0] is '/' or '\\') {
            throw new ArgumentException(
                "Exact source files must use relative paths.",
                nameof(relativePath));
        }

        string[] segments = relativePath.Replace('\\', '/').Split('/');
        if (segments.Any(segment => segment.Length == 0 ||
                                    segment is "." or "..")) {
            throw new ArgumentException(
                "Exact source files must use normalized relative paths.",
                nameof(relativePath));
        }

        // Characters Windows forbids, control characters, and a trailing space or dot are rejected
        // on every platform, which keeps the guarded paths usable everywhere.
        foreach (string segment in segments) {
            if (segment.Any(character =>
                    char.IsControl(character) ||
                    character is '"' or '*' or ':' or '<' or '>' or '?' or '|') ||
                segment.EndsWith(' ') ||
                segment.EndsWith('.')) {
                throw new ArgumentException(
                    $"Exact source file segment '{segment}' is not portable.",
                    nameof(relativePath));
            }

            // The stem is the text before the first dot, so "con.txt" has stem "con" and is
            // rejected, while "a.con" has stem "a" and is allowed.
            string stem = segment.Split('.')[0];
            if (IsReservedDeviceName(stem)) {
                throw new ArgumentException(
                    $"Exact source file segment '{segment}' is a reserved device name.",
                    nameof(relativePath));
            }
        }

        return string.Join('/', segments);
    }

    private static bool IsReservedDeviceName(string stem) {
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        // Only one digit from 1 to 9 qualifies, so "COM1" and "lpt9" are reserved here but "COM0"
        // and "COM10" are not.
        return stem.Length == 4 &&
               (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
               stem[3] is >= '1' and <= '9';
    }

    /// <summary>
    /// Only not-found exceptions mean the path is absent; other failures, such as access errors,
    /// propagate to the caller.
    /// </summary>
    private static bool TryGetAttributes(
        string path,
        out FileAttributes attributes) {
        try {
            attributes = File.GetAttributes(path);
            return true;
        } catch (FileNotFoundException) {
            attributes = FileAttributes.None;
            return false;
        } catch (DirectoryNotFoundException) {
            attributes = FileAttributes.None;
            return false;
        }
    }

    /// <summary>
    /// AbsolutePath is used for reading the file, while RelativePath drives the segment walk and
    /// appears in messages and in the preview.
    /// </summary>
    private sealed record GuardedFile(
            string RelativePath,
            string AbsolutePath,
            ImmutableArray<byte> ExactBytes);
}

/// <summary>
/// Beyond rejecting null or whitespace, the relative path is stored as given; no portable-path
/// validation happens in this type.
/// </summary>
public sealed class ExactFileWrite {
    private readonly byte[] _exactBytes;
    private readonly byte[]? _requiredPriorBytes;

    public ExactFileWrite(
        string relativePath,
        byte[] exactBytes,
        ExactFileRequiredPriorState requiredPriorState,
        byte[]? requiredPriorBytes = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        ArgumentNullException.ThrowIfNull(exactBytes);
        // IsDefined rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(requiredPriorState))
            throw new ArgumentOutOfRangeException(nameof(requiredPriorState));
        // MustMatch requires prior bytes and every other state forbids them; an empty array still
        // counts as supplied bytes.
        if (requiredPriorState == ExactFileRequiredPriorState.MustMatch &&
            requiredPriorBytes is null) {
            throw new ArgumentException(
                "MustMatch requires complete exact prior bytes.",
                nameof(requiredPriorBytes));
        }
        if (requiredPriorState != ExactFileRequiredPriorState.MustMatch &&
            requiredPriorBytes is not null) {
            throw new ArgumentException(
                "Only MustMatch accepts exact prior bytes.",
                nameof(requiredPriorBytes));
        }

        RelativePath = relativePath;
        RequiredPriorState = requiredPriorState;
        // The arrays are copied both on the way in and on the way out, so later changes to a
        // caller's array never reach the stored bytes.
        _exactBytes = exactBytes.ToArray();
        _requiredPriorBytes = requiredPriorBytes?.ToArray();
    }

    public string RelativePath { get; }
    public ExactFileRequiredPriorState RequiredPriorState { get; }
    internal byte[] CopyExactBytes() => _exactBytes.ToArray();
    internal byte[]? CopyRequiredPriorBytes() =>
        _requiredPriorBytes?.ToArray();
}
