/*
 * Plugs Git branch isolation into the design transaction. BeginAsync checks that the branch
 * manager can start a task, turns the transaction id into a task id and opens a Session bound to
 * that task. The Session commits only the allowed repository paths and records the resulting head
 * commit SHA; a repeated commit makes no new commit and only checks that branch, HEAD and working
 * tree are unchanged. Rollback hands the task, any committed SHA and the allowed paths back to the
 * branch manager, and a per-session lock keeps commit and rollback from interleaving.
 */
using System.Text;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Git;

namespace TorlaVo.AI.Design.Transactions;

/// <summary>
/// Adapts the AI task branch lifecycle to the composable transaction boundary.
/// </summary>
public sealed class AiTaskBranchGitIsolationBackend : IDesignTransactionGitIsolationBackend
{
    private readonly AiTaskBranchManager _branchManager;
    private readonly IReadOnlyList<string> _allowedRepositoryRelativePaths;
    /// <summary>
    /// Optional callback that receives each new commit SHA; only the internal constructor can set
    /// it, and the public one passes null.
    /// </summary>
    private readonly Action<string>? _commitCreated;

    public AiTaskBranchGitIsolationBackend(
        AiTaskBranchManager branchManager,
        IEnumerable<string> allowedRepositoryRelativePaths)
        : this(branchManager, allowedRepositoryRelativePaths, null)
    {
    }

    internal AiTaskBranchGitIsolationBackend(
        AiTaskBranchManager branchManager,
        IEnumerable<string> allowedRepositoryRelativePaths,
        Action<string>? commitCreated)
    {
        _branchManager = branchManager ?? throw new ArgumentNullException(nameof(branchManager));
        // The allowed paths are normalized once here by the branch manager, and this same list is
        // shared by every session the backend opens.
        _allowedRepositoryRelativePaths = AiTaskBranchManager.NormalizeRepositoryPathClosure(allowedRepositoryRelativePaths);
        _commitCreated = commitCreated;
    }

    public IReadOnlyList<string> AllowedRepositoryRelativePaths => _allowedRepositoryRelativePaths;

    /// <summary>
    /// Availability comes from the branch manager; BeginAsync checks it again and throws rather
    /// than starting a task when it is false.
    /// </summary>
    public bool IsAvailable => _branchManager.CanBeginTask;

    public ValueTask<IDesignTransactionIsolationSession> BeginAsync(
        DesignTransactionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        if (!IsAvailable)
        {
            throw new InvalidOperationException(
                "Git transaction isolation requires a clean repository on an attached committed branch.");
        }

        // Only the task id is sanitized; the raw transaction id still goes to the session for the
        // commit message.
        var taskId = SanitizeTaskId(context.TransactionId);
        AiTaskContext task = _branchManager.BeginTask(taskId);
        return ValueTask.FromResult<IDesignTransactionIsolationSession>(
            new Session(_branchManager, task, _allowedRepositoryRelativePaths, context.TransactionId, _commitCreated));
    }

    /// <summary>
    /// Keeps ASCII letters, digits, '_' and '-', turns each run of other characters into one '-'
    /// between kept characters, and drops leading and trailing dashes. If anything changed or the
    /// result exceeds 72 characters, it returns a prefix of at most 59 characters, a '-' and the
    /// first 12 hex digits of the SHA-256 of the original id. Example: "tx 42" becomes "tx-42", is
    /// marked changed, and comes back as "tx-42-" plus 12 hex digits.
    /// </summary>
    internal static string SanitizeTaskId(string transactionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        var trimmed = transactionId.Trim();
        var builder = new StringBuilder(trimmed.Length);
        // Surrounding whitespace counts as a change, so " abc" gets a hash suffix while "abc" does
        // not.
        var changed = !string.Equals(trimmed, transactionId, StringComparison.Ordinal);
        var pendingSeparator = false;

        foreach (var character in trimmed)
        {
            if (character is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '-')
            {
                // A dash is written only after at least one kept character and never after an
                // existing '-', so "a..b" gives "a-b" and leading junk adds no dash.
                if (pendingSeparator && builder.Length > 0 && builder[^1] != '-')
                {
                    builder.Append('-');
                }

                pendingSeparator = false;
                builder.Append(character);
            }
            else
            {
                changed = true;
                pendingSeparator = true;
            }
        }

        // Dashes at either end are removed here, including ones copied from the input.
        var normalized = builder.ToString().Trim('-');
        if (normalized.Length == 0)
        {
            // An id with no kept characters, such as "!!!", becomes "transaction" plus the hash
            // suffix.
            normalized = "transaction";
            changed = true;
        }

        if (!changed && normalized.Length <= 72)
        {
            return normalized;
        }

        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(transactionId))).ToLowerInvariant()[..12];
        // 59 prefix characters, one '-' and 12 hash digits total at most 72, the same limit an
        // unchanged id may reach.
        var prefixLength = Math.Min(normalized.Length, 59);
        // TrimEnd avoids a double dash when the cut prefix ends in '-'.
        normalized = normalized[..prefixLength].TrimEnd('-');
        return $"{normalized}-{hash}";
    }

    private sealed class Session : IDesignTransactionIsolationSession
    {
        private readonly AiTaskBranchManager _branchManager;
        private readonly AiTaskContext _task;
        private readonly IReadOnlyList<string> _allowedPaths;
        private readonly string _transactionId;
        private readonly Action<string>? _commitCreated;
        private readonly object _sync = new();
        /// <summary>
        /// A non-null value marks the session as committed; it is passed to RollbackTask so
        /// rollback knows the commit to undo.
        /// </summary>
        private string? _committedHeadSha;
        private bool _rolledBack;

        internal Session(
            AiTaskBranchManager branchManager,
            AiTaskContext task,
            IReadOnlyList<string> allowedPaths,
            string transactionId,
            Action<string>? commitCreated)
        {
            _branchManager = branchManager;
            _task = task;
            _allowedPaths = allowedPaths;
            _transactionId = transactionId;
            _commitCreated = commitCreated;
        }

        public string ProviderId => "git-isolation";

        public ValueTask CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_sync)
            {
                if (_rolledBack)
                {
                    throw new InvalidOperationException("A rolled-back Git isolation session cannot be committed.");
                }

                // On a repeated commit no new commit is made. It throws if the branch was
                // switched, HEAD moved or the working tree has changes, and otherwise succeeds.
                if (_committedHeadSha is not null)
                {
                    if (!string.Equals(_branchManager.CurrentBranch, _task.BranchName, StringComparison.Ordinal)
                        || !string.Equals(_branchManager.HeadCommitSha, _committedHeadSha, StringComparison.Ordinal)
                        || _branchManager.HasWorkingChanges)
                    {
                        throw new InvalidOperationException(
                            "The committed AI task branch or HEAD changed unexpectedly.");
                    }

                    return ValueTask.CompletedTask;
                }

                // CaptureCommittedHead may set the field and notify the callback before
                // CommitChangesExact returns; the returned SHA then replaces that value.
                _committedHeadSha = _branchManager.CommitChangesExact(
                    _task,
                    $"Commit design transaction {_transactionId}",
                    _allowedPaths,
                    CaptureCommittedHead);
            }

            return ValueTask.CompletedTask;
        }

        private void CaptureCommittedHead(string commitSha)
        {
            _committedHeadSha = commitSha;
            _commitCreated?.Invoke(commitSha);
        }

        public ValueTask RollbackAsync(CancellationToken cancellationToken)
        {
            // No cancellation check, so rollback always proceeds. The flag is set only after
            // RollbackTask returns, so if RollbackTask throws, a later call tries again.
            lock (_sync)
            {
                if (_rolledBack)
                {
                    return ValueTask.CompletedTask;
                }

                _branchManager.RollbackTask(_task, _committedHeadSha, _allowedPaths);
                _rolledBack = true;
            }

            return ValueTask.CompletedTask;
        }
    }
}
