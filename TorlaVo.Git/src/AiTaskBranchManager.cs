/*
 * Runs AI tasks on isolated Git branches named "ai/{taskId}", each created from a clean,
 * committed, attached HEAD. A static dictionary keyed by the normalized project path holds the
 * innermost active execution for each project. Each execution links to the one it was started
 * inside, so nested tasks form a parent chain. BeginTask records the base and pushes an execution.
 * CommitChangesExact and RollbackTask check branch, HEAD, base tip and allowed path sets around
 * every Git step. AcceptTask and RejectTask pop the execution before merging or discarding the
 * branch.
 */
using TorlaVo.Specification;
using Serilog;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TorlaVo.Git;

/// <summary>
/// Manages AI task branch lifecycle: create isolated branch, apply changes, accept or reject.
/// </summary>
public sealed class AiTaskBranchManager
{
    private readonly GitService _git;
    private static readonly ILogger s_log = Log.Logger.ForContext<AiTaskBranchManager>();
    /// <summary>
    /// Static, so it is shared by every manager in the process. It keeps one entry per project key,
    /// always the innermost execution. Keys compare case-insensitively on Windows, so differently
    /// cased spellings of one directory share an entry; elsewhere they compare ordinally.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ActiveExecution> ActiveExecutions = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// The manager is held weakly so the static map does not keep it alive. Every lookup treats a
    /// collected manager as no active execution. Parent is the execution that was current when this
    /// one began.
    /// </summary>
    private sealed record ActiveExecution(WeakReference<AiTaskBranchManager> Manager, AiTaskContext Context, ActiveExecution? Parent);

    public AiTaskBranchManager(GitService git)
    {
        _git = git ?? throw new ArgumentNullException(nameof(git));
    }

    /// <summary>The project directory this manager was created for.</summary>
    public string WorkingDirectory => _git.WorkingDirectory;

    /// <summary>Whether the working directory has unsaved changes.</summary>
    public bool HasWorkingChanges => !_git.IsClean;

    /// <summary>
    /// Whether an attached branch with a committed HEAD and a clean worktree is checked out.
    /// </summary>
    public bool CanBeginTask
    {
        get
        {
            if (!_git.IsOpen) return false;
            // This follows the same call order and conditions as BeginTask, so a true result means
            // BeginTask passes its checks, but it returns false instead of throwing.
            _git.EnableLongPathSupport();
            return !_git.IsHeadDetached && _git.HeadCommitSha is not null && _git.CurrentBranch is not null && _git.IsClean;
        }
    }

    public string? CurrentBranch => _git.CurrentBranch;

    public string? HeadCommitSha => _git.HeadCommitSha;

    /// <summary>
    /// Start a new AI task. Records current branch/HEAD, creates and switches to a Git branch.
    /// Ensures working directory is clean before proceeding.
    /// </summary>
    public AiTaskContext BeginTask(string taskId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);

        if (!_git.IsOpen)
            throw new InvalidOperationException("No Git repository is open.");

        _git.EnableLongPathSupport();
        // The base must be a named branch at a concrete commit, because rollback and reject return
        // to exactly that branch and commit.
        if (_git.IsHeadDetached || _git.HeadCommitSha is null || _git.CurrentBranch is null)
            throw new InvalidOperationException(
                "A committed attached Git branch is required for an AI task.");

        if (!_git.IsClean)
            throw new InvalidOperationException(
                "Working directory has uncommitted changes. Commit or stash them before starting an AI task.");

        // Record base state
        var baseBranch = _git.CurrentBranch!;
        var baseHeadSha = _git.HeadCommitSha!;
        // A parent is kept only while this manager's own execution is current, meaning its branch
        // is checked out. The indexer cannot miss because CurrentExecution has just found the
        // entry. Otherwise the new task starts a fresh chain and replaces any stale entry for the
        // project.
        var parentExecution = CurrentExecution is null
            ? null
            : ActiveExecutions[ProjectKey(WorkingDirectory)];
        // For example, taskId "t42" gives "ai/t42". RequireActiveTaskHead later rejects any
        // context whose branch name differs from this exact form.
        var branchName = $"ai/{taskId}";

        // Create branch from current HEAD
        _git.CreateBranch(branchName);
        _git.CheckoutBranch(branchName);

        // The new task branch must be checked out at exactly the recorded base HEAD.
        if (!string.Equals(_git.CurrentBranch, branchName, StringComparison.Ordinal) ||
            !string.Equals(_git.HeadCommitSha, baseHeadSha, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "AI task branch checkout did not preserve the exact base HEAD.");
        }

        var context = new AiTaskContext(taskId, branchName, baseBranch, baseHeadSha, DateTime.UtcNow);
        // This overwrites the project's entry. The previous execution survives only as the Parent
        // of the new one.
        ActiveExecutions[ProjectKey(WorkingDirectory)] = new(new(this), context, parentExecution);
        s_log.Information("AI task started: {TaskId} on branch {Branch} from {Base}",
            taskId, branchName, baseBranch!);
        return context;
    }

    public static void RequireActiveExecution(string projectDirectory) =>
        RequireActiveExecutionManager(projectDirectory);

    /// <summary>
    /// This succeeds only when an entry exists for the key, its manager is still alive, and that
    /// manager currently has the execution's branch checked out. In every other case it throws.
    /// </summary>
    public static AiTaskBranchManager RequireActiveExecutionManager(string projectDirectory)
    {
        if (!ActiveExecutions.TryGetValue(ProjectKey(projectDirectory), out var execution) ||
            !execution.Manager.TryGetTarget(out var manager) ||
            manager.WorkingDirectory is not { } directoryRaw ||
            !ActiveExecutions.Comparer.Equals(ProjectKey(directoryRaw), ProjectKey(projectDirectory)) ||
            manager._git.CurrentBranch != execution.Context.BranchName)
            throw new InvalidOperationException(
                "Activate this specification plan from a design task with a Git safety branch for the same project.");
        return manager;
    }

    /// <summary>
    /// This returns a context only to the manager that owns the entry, and only while that entry's
    /// branch is checked out. Another manager for the same project, or a switched branch, gets
    /// null.
    /// </summary>
    public AiTaskContext? CurrentExecution
    {
        get
        {
            var project = WorkingDirectory;
            if (project is null ||
                !ActiveExecutions.TryGetValue(ProjectKey(project), out var execution) ||
                !execution.Manager.TryGetTarget(out var manager) || manager != this ||
                _git.CurrentBranch != execution.Context.BranchName)
                return null;
            return execution.Context;
        }
    }

    /// <summary>
    /// Resolves a review context to the execution chain of the currently checked out task branch.
    /// </summary>
    public AiTaskContext ResolveReviewContext(AiTaskContext context)
    {
        // With no current execution, the context is accepted only if its own branch is checked
        // out. Otherwise the chain is walked from innermost to root, and the first execution whose
        // context matches, as stored or with its branch swapped for the current one, is returned
        // rebound to the current branch. Example: a parent task on ai/a nests a child on ai/b, and
        // the parent's context is reviewed. The child entry does not match, the parent entry does,
        // and the result is the parent's context with BranchName ai/b.
        ArgumentNullException.ThrowIfNull(context);
        var current = CurrentExecution;
        if (current is null)
        {
            if (_git.CurrentBranch == context.BranchName) return context;
            throw new InvalidOperationException(
                "The task's branch changed outside its active execution.");
        }

        for (var execution = ActiveExecutions[ProjectKey(WorkingDirectory!)]; execution is not null; execution = execution.Parent)
        {
            var rebound = execution.Context with { BranchName = current.BranchName };
            if (execution.Context == context || rebound == context) return rebound;
        }
        throw new InvalidOperationException(
            "The current execution is not a child of the task being reviewed.");
    }

    public void EndReviewExecution(AiTaskContext context)
    {
        var current = CurrentExecution;
        // A task already accepted or rejected has lost its branch and has nothing left to end.
        if (current is null || _git.GetBranchTipSha(context.BranchName) is null) return;
        // This is called only for its exception, which refuses to end an execution unrelated to
        // the reviewed context.
        ResolveReviewContext(context);
        // This ends the innermost current execution, not the passed context, which may be an
        // ancestor.
        EndExecution(current);
    }

    public void EndExecution(AiTaskContext context)
    {
        if (WorkingDirectory is null) return;
        var key = ProjectKey(WorkingDirectory);
        // Only the owning manager can pop the entry, and only when it holds this exact context
        // (record equality).
        if (ActiveExecutions.TryGetValue(key, out var execution) &&
            execution.Manager.TryGetTarget(out var manager) && manager == this &&
            execution.Context == context)
        {
            // The parent becomes current again; CurrentExecution counts it only while its branch
            // is checked out.
            if (execution.Parent is { } parent)
                ActiveExecutions.TryUpdate(key, parent, execution);
            else
                ActiveExecutions.TryRemove(new(key, execution));
        }
    }

    /// <summary>
    /// Resolves relative paths against the process current directory and drops a trailing
    /// separator, so "repo/" and "repo" give the same key.
    /// </summary>
    private static string ProjectKey(string projectDirectory) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectDirectory));

    /// <summary>
    /// Stages all changes in the worktree and commits them to the task branch.
    /// </summary>
    public void CommitChanges(AiTaskContext context, string message)
    {
        // This does no branch, HEAD or path-set checks, unlike CommitChangesExact.
        _git.StageAll();
        _git.Commit($"[AI:{context.TaskId}] {message}");
    }

    /// <summary>
    /// Stages exactly the allowed path closure and guards branch,
    /// expected base HEAD, index, and worktree before creating the task commit.
    /// </summary>
    public string CommitChangesExact(
        AiTaskContext context,
        string message,
        IEnumerable<string> allowedRepositoryRelativePaths,
        Action<string>? commitCreated = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        var allowed = NormalizeRepositoryPathClosure(allowedRepositoryRelativePaths);
        // HEAD must still equal the base commit, so a task branch receives exactly one guarded
        // commit.
        RequireActiveTaskHead(context, context.BaseCommitSha);
        var prepared = _git.GetWorkingChangedPaths();
        if (prepared.Count == 0)
            throw new InvalidOperationException("The AI task has no changes to commit.");
        // Every changed path must lie in the allowed closure before anything is staged.
        RequireChangedPathClosure(prepared, allowed);
        // Only the prepared path set is staged.
        _git.StageTransactionPaths(prepared);
        // These checks run again after staging. The status set must not change between the two
        // reads, or the commit is refused.
        RequireActiveTaskHead(context, context.BaseCommitSha);
        var staged = _git.GetWorkingChangedPaths();
        RequireChangedPathClosure(staged, allowed);
        if (!PathSetsEqual(prepared, staged))
            throw new InvalidOperationException(
                "The Git status path set changed while preparing the AI task commit.");
        var commitSha = _git.Commit($"[AI:{context.TaskId}] {message}");
        // The callback runs before the checks that follow, so the caller learns the new sha even
        // when a later check throws.
        commitCreated?.Invoke(commitSha);
        if (!string.Equals(_git.CurrentBranch, context.BranchName, StringComparison.Ordinal) ||
            !string.Equals(_git.HeadCommitSha, commitSha, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The AI task commit did not remain at the expected task-branch HEAD.");
        if (!_git.IsClean)
            throw new InvalidOperationException("The worktree changed while committing the AI task.");

        var tip = _git.GetLog(1).Single();
        // The commit must have exactly one parent, the recorded base, which rules out merge
        // commits and extra intermediate commits.
        if (tip.ParentShas.Count != 1 ||
            !string.Equals(
                tip.ParentShas[0],
                context.BaseCommitSha,
                StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The AI task commit is not a direct child of its exact base HEAD.");
        // Commit paths are normalized and de-duplicated case-insensitively, then compared
        // ordinally against the prepared set.
        var committed = _git.GetCommitFiles(commitSha)
            .Select(entry => NormalizeRepositoryPath(entry.FilePath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
        RequireChangedPathClosure(committed, allowed);
        if (!PathSetsEqual(prepared, committed))
            throw new InvalidOperationException(
                "The committed path set does not equal the prepared Git status path set.");
        return commitSha;
    }

    /// <summary>
    /// Roll back the task: verify the allowed paths match the base commit, return to the
    /// base branch and delete the task branch.
    /// </summary>
    public void RollbackTask(
        AiTaskContext context,
        string? committedHeadSha,
        IEnumerable<string> allowedRepositoryRelativePaths)
    {
        ArgumentNullException.ThrowIfNull(context);
        var closure = NormalizeRepositoryPathClosure(allowedRepositoryRelativePaths);
        // The branch is already gone. This counts as a finished rollback only when the base branch
        // is checked out at the base commit and the tree is clean, so a repeated rollback returns
        // quietly.
        if (_git.GetBranchTipSha(context.BranchName) is null)
        {
            if (string.Equals(_git.CurrentBranch, context.BaseBranch, StringComparison.Ordinal) &&
                string.Equals(_git.HeadCommitSha, context.BaseCommitSha, StringComparison.Ordinal) &&
                _git.IsClean)
                return;
            throw new InvalidOperationException(
                "The AI task branch disappeared without an exact completed rollback.");
        }

        // A null committedHeadSha means nothing was committed, so HEAD must still be the base
        // commit.
        RequireActiveTaskHead(context, committedHeadSha ?? context.BaseCommitSha);
        RequireChangedPathClosure(_git.GetWorkingChangedPaths(), closure);
        // This method reverts no files itself. The allowed paths must already match the base
        // commit, and changes outside the closure make it throw.
        if (!_git.WorkingPathsMatchCommit(context.BaseCommitSha, closure))
            throw new InvalidOperationException(
                "Transaction participants did not restore the allowed file set to the exact base commit.");
        // Everything after this point checks that the switch produced exactly the recorded, clean
        // base state.
        _git.CheckoutBranchAtExpectedTip(context.BaseBranch, context.BaseCommitSha);
        if (!string.Equals(_git.CurrentBranch, context.BaseBranch, StringComparison.Ordinal) ||
            !string.Equals(_git.HeadCommitSha, context.BaseCommitSha, StringComparison.Ordinal) ||
            !_git.IsClean)
            throw new InvalidOperationException(
                "Git rollback did not restore the exact clean base branch.");
        _git.DeleteBranch(context.BranchName);
        if (_git.GetBranchTipSha(context.BranchName) is not null)
            throw new InvalidOperationException(
                "Git rollback did not remove the isolated AI task branch.");
        // End this task's execution, restoring its parent when that branch is checked out.
        var projectKey = ProjectKey(WorkingDirectory);
        // Unlike EndExecution, this does not check which manager owns the entry. The parent is
        // restored only if its branch is now checked out. For a nested task whose base is the
        // parent's branch ai/a, checking out the base lands on ai/a, so the parent becomes current
        // again.
        if (ActiveExecutions.TryGetValue(projectKey, out var execution) &&
            execution.Context == context)
        {
            if (execution.Parent is { } parent &&
                _git.CurrentBranch == parent.Context.BranchName)
                ActiveExecutions.TryUpdate(projectKey, parent, execution);
            else
                ActiveExecutions.TryRemove(new(projectKey, execution));
        }
        s_log.Information("AI task rolled back: {TaskId}, removed branch {Branch}", context.TaskId, context.BranchName);
    }

    public static IReadOnlyList<string> NormalizeRepositoryPathClosure(
        IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Each path is validated and given forward slashes, then de-duplicated and sorted
        // ordinally. For example, "src\\a.cs" and "src/a.cs" collapse into one entry.
        var normalized = paths.Select(ValidateRepositoryPath)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
        if (normalized.Length == 0)
            throw new ArgumentException(
                "An AI task requires at least one allowed repository path.",
                nameof(paths));

        // Paths that differ only in case, such as "Src/A.cs" and "src/a.cs", are rejected, so the
        // closure cannot hold two case spellings of one path.
        var caseCollision = normalized
            .GroupBy(path => path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (caseCollision is not null)
            throw new ArgumentException(
                "Allowed Git paths contain a case-insensitive collision.",
                nameof(paths));
        return Array.AsReadOnly(normalized);
    }

    /// <summary>
    /// There are four checks: the context names "ai/{TaskId}", that branch is checked out, HEAD
    /// equals the expected sha, and the base branch tip has not moved from BaseCommitSha.
    /// </summary>
    private void RequireActiveTaskHead(AiTaskContext context, string expectedHeadSha)
    {
        if (!string.Equals(context.BranchName, $"ai/{context.TaskId}",
                StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The AI task context does not name its exact task branch.");
        if (!string.Equals(_git.CurrentBranch, context.BranchName, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The AI task is no longer on its exact isolated branch.");
        if (!string.Equals(_git.HeadCommitSha, expectedHeadSha, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The AI task branch HEAD changed unexpectedly.");
        if (!string.Equals(
                _git.GetBranchTipSha(context.BaseBranch), context.BaseCommitSha, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The AI task base branch moved during the transaction.");
    }

    private static void RequireChangedPathClosure(
        IEnumerable<string> changedPaths, IReadOnlyList<string> allowedPaths)
    {
        var allowed = allowedPaths.ToHashSet(StringComparer.Ordinal);
        // Changed paths are normalized to forward slashes and matched ordinally against the
        // already-normalized closure. The first path outside it is named in the error.
        var unexpected = changedPaths.Select(NormalizeRepositoryPath).FirstOrDefault(path => !allowed.Contains(path));
        if (unexpected is not null)
            throw new InvalidOperationException(
                $"AI task changed unexpected Git path '{unexpected}'.");
    }

    private static bool PathSetsEqual(
        IEnumerable<string> left,
        IEnumerable<string> right) =>
        left.ToHashSet(StringComparer.Ordinal).SetEquals(right);

    private static string ValidateRepositoryPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var normalized = NormalizeRepositoryPath(path);
        var segments = normalized.Split('/');
        // Examples of rejected paths: "/etc", "C:x", "a//b", "a/", "./a", "a/../b" and
        // ".GIT/config". The first character exists because empty and whitespace input has already
        // thrown.
        if (Path.IsPathRooted(path) || normalized[0] == '/' ||
            (normalized.Length >= 2 && char.IsAsciiLetter(normalized[0]) && normalized[1] == ':') ||
            normalized == ".." || normalized.StartsWith("../", StringComparison.Ordinal) ||
            segments.Any(segment => segment is "" or "." or "..") ||
            string.Equals(segments[0], ".git", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "Allowed Git paths must stay inside the repository worktree.",
                nameof(path));
        return normalized;
    }

    private static string NormalizeRepositoryPath(string path) =>
        path.Replace('\\', '/');

    /// <summary>
    /// Get diff between the task branch and original base.
    /// </summary>
    public List<GitDiffEntry> GetDiff(AiTaskContext context)
    {
        // This passes the base branch name, not BaseCommitSha.
        return _git.GetDiff(context.BaseBranch);
    }

    /// <summary>
    /// Accept the AI task: merge task branch back into base branch, then delete task branch.
    /// </summary>
    public void AcceptTask(AiTaskContext context)
    {
        // When an execution is current, the context is rebound to the innermost checked-out
        // branch, so an ancestor's review merges the nested branch.
        if (CurrentExecution is not null)
            context = ResolveReviewContext(context);
        EndReviewExecution(context);
        // The execution is ended before the merge, so it is already gone if the merge or delete
        // throws. Unlike CommitChangesExact, no path or HEAD checks run here.
        _git.MergeBranch(context.BranchName, context.BaseBranch);
        _git.DeleteBranch(context.BranchName);
        s_log.Information("AI task accepted: {TaskId}, merged {Branch} into {Base}",
            context.TaskId, context.BranchName, context.BaseBranch);
    }

    /// <summary>
    /// Reject the AI task: switch back to base branch and delete task branch (discard changes).
    /// </summary>
    public void RejectTask(AiTaskContext context)
    {
        if (CurrentExecution is not null)
            context = ResolveReviewContext(context);
        EndReviewExecution(context);
        // The base branch is checked out first, before the task branch is deleted.
        _git.CheckoutBranch(context.BaseBranch);
        _git.DeleteBranch(context.BranchName);
        s_log.Information("AI task rejected: {TaskId}, discarded branch {Branch}",
            context.TaskId, context.BranchName);
    }
}
