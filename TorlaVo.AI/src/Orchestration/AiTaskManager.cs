using TorlaVo.AI.Models;
using TorlaVo.Git;

namespace TorlaVo.AI.Orchestration;

public sealed class AiTaskManager
{
    private static readonly Serilog.ILogger s_log = Serilog.Log.ForContext<AiTaskManager>();
    private readonly AiService _aiService;
    private readonly AiTaskBranchManager? _branchManager;

    public AiTaskManager(AiService aiService, AiTaskBranchManager? branchManager = null)
    {
        _aiService = aiService;
        _branchManager = branchManager;
    }

    /// <summary>True if git safety was configured.</summary>
    public bool HasGitSupport => _branchManager is not null;

    /// <summary>
    /// Execute a read-only query. Does not create a git branch or allow modifications.
    /// </summary>
    public async Task<AiTaskResult> QueryAsync(string message, CancellationToken cancellationToken = default)
    {
        var taskId = GenerateTaskId();
        s_log.Debug("AI query started: {TaskId}", taskId);

        var userMsg = new AiChatMessage(
            ChatRole.User, message, DateTime.UtcNow, null);

        // No branch is created here, so any file changes made during a query are neither committed
        // nor reviewable.
        var responseMsg = await _aiService.SendMessageAsync(message, cancellationToken);

        return new AiTaskResult
        {
            TaskId = taskId,
            Messages = [userMsg, responseMsg],
        };
    }

    /// <summary>
    /// Execute an AI task with git safety: creates a branch, runs the task,
    /// commits all changes, and returns the result.
    /// </summary>
    public async Task<AiTaskResult> ExecuteWithSafetyAsync(
        string message, CancellationToken cancellationToken = default)
    {
        // Without git this falls back to a plain query, so the result has no diff and cannot be
        // accepted or rejected.
        if (_branchManager is null)
        {
            s_log.Warning("No git repository available — executing without safety branching");
            return await QueryAsync(message, cancellationToken);
        }

        var taskId = GenerateTaskId();
        AiTaskContext? context = null;

        try
        {
            context = _branchManager.BeginTask(taskId);
            s_log.Information("AI task with safety: {TaskId} on branch {Branch}", taskId, context.BranchName);

            var userMsg = new AiChatMessage(
                ChatRole.User, message, DateTime.UtcNow, null);

            var responseMsg = await _aiService.SendMessageAsync(message, cancellationToken);
            // The context is resolved again after the AI call, and the resolved context is used
            // for the commit, diff and result.
            context = _branchManager.ResolveReviewContext(context);

            // Commit any changes the AI made
            if (_branchManager.HasWorkingChanges)
            {
                _branchManager.CommitChanges(context, "AI task: " + Truncate(message, 50));
            }

            var diffEntries = _branchManager.GetDiff(context);

            return new AiTaskResult
            {
                TaskId = taskId,
                BranchName = context.BranchName,
                Messages = [userMsg, responseMsg],
                DiffEntries = diffEntries,
                TaskContext = diffEntries.Count > 0 ? context : null,
                BranchManager = diffEntries.Count > 0 ? _branchManager : null,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Try to clean up the branch on error
            if (context is not null)
            {
                try { _branchManager.RejectTask(context); }
                catch (Exception rollbackEx)
                {
                    s_log.Warning(rollbackEx, "Failed to clean up AI branch after error");
                }
            }
            throw;
        }
        finally
        {
            // Runs on success, failure and cancellation, after any rejection in the catch block.
            if (context is not null)
                _branchManager.EndReviewExecution(context);
        }
    }

    /// <summary>
    /// Run arbitrary work (not strictly a chat exchange) under the same git
    /// safety net used by chat tasks.
    /// </summary>
    public async Task<AiTaskResult> ExecuteWithSafetyAsync(
        Func<CancellationToken, Task<string>> work,
        string commitMessage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        var taskId = GenerateTaskId();

        if (_branchManager is null)
        {
            s_log.Warning("No git repository available — running work without safety branching");
            var text = await work(cancellationToken);
            return new AiTaskResult
            {
                TaskId = taskId,
                Messages =
                [
                    new AiChatMessage(ChatRole.Assistant, text, DateTime.UtcNow, null)
                ],
            };
        }

        AiTaskContext? context = null;
        try
        {
            context = _branchManager.BeginTask(taskId);
            s_log.Information(
                "Specialist task with safety: {TaskId} on branch {Branch}",
                taskId, context.BranchName);

            // The work runs after the branch exists, so its file changes land on the safety
            // branch.
            var text = await work(cancellationToken);
            context = _branchManager.ResolveReviewContext(context);

            if (_branchManager.HasWorkingChanges)
                _branchManager.CommitChanges(
                    context, "AI task: " + Truncate(commitMessage, 50));

            var diffEntries = _branchManager.GetDiff(context);
            return new AiTaskResult
            {
                TaskId = taskId,
                BranchName = context.BranchName,
                Messages =
                [
                    new AiChatMessage(ChatRole.Assistant, text, DateTime.UtcNow, null)
                ],
                DiffEntries = diffEntries,
                TaskContext = diffEntries.Count > 0 ? context : null,
                BranchManager = diffEntries.Count > 0 ? _branchManager : null,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (context is not null)
            {
                try { _branchManager.RejectTask(context); }
                catch (Exception rollbackEx)
                {
                    s_log.Warning(
                        rollbackEx,
                        "Failed to clean up specialist branch after error");
                }
            }
            throw;
        }
        finally
        {
            if (context is not null)
                _branchManager.EndReviewExecution(context);
        }
    }

    /// <summary>
    /// Create a git-safety-branched task for streaming chat.
    /// Call <see cref="CompleteStreamingTask"/> or <see cref="AbandonStreamingTask"/>
    /// after the <see cref="ChatStreamingClient"/> finishes streaming.
    /// </summary>
    public AiStreamingTask BeginStreamingTask()
    {
        var taskId = GenerateTaskId();

        if (_branchManager is null)
        {
            s_log.Debug("No git — streaming task {TaskId} runs without safety branch", taskId);
            return new AiStreamingTask(taskId, context: null, branchManager: null);
        }

        try
        {
            var context = _branchManager.BeginTask(taskId);
            s_log.Information(
                "Streaming task {TaskId} on branch {Branch}",
                taskId, context.BranchName);
            return new AiStreamingTask(taskId, context, _branchManager);
        }
        catch (InvalidOperationException ex)
        {
            // Git dirty or other issue — proceed without safety
            s_log.Warning(
                ex,
                "Cannot create safety branch for {TaskId} — running without git safety",
                taskId);
            return new AiStreamingTask(taskId, context: null, branchManager: null);
        }
    }

    /// <summary>
    /// Complete a streaming task: commit AI changes and return diff entries
    /// for the <see cref="AiDiffPanel"/>.
    /// </summary>
    public AiTaskResult CompleteStreamingTask(
        AiStreamingTask task, string commitMessage)
    {
        try
        {
            // Tasks without git safety return only the task id: no branch, no diff and no run log.
            if (task.Context is null || task.BranchManager is null)
                return new AiTaskResult { TaskId = task.TaskId };

            var context = task.BranchManager.ResolveReviewContext(task.Context);

            if (task.BranchManager.HasWorkingChanges)
                task.BranchManager.CommitChanges(
                    context,
                    "AI task: " + Truncate(commitMessage, 50));

            var diffEntries = task.BranchManager.GetDiff(context);

            // Write the audit trail as a real file and make it reviewable, so
            // the same Accept/Reject covers it. Done before reporting
            // HasModifications, which reads this very diff. Only when the task
            // changed something — a plain chat answer has nothing to undo.
            string? runLogPath = null;
            // The run log is committed as its own commit and the diff read again, so the result
            // includes the log file and HasModifications counts it.
            if (diffEntries.Count > 0)
            {
                runLogPath = TryWriteRunLog(task, context, diffEntries);
                if (runLogPath is not null)
                {
                    task.BranchManager.CommitChanges(context, "AI run log");
                    diffEntries = task.BranchManager.GetDiff(context);
                }
            }

            return new AiTaskResult
            {
                TaskId = task.TaskId,
                BranchName = context.BranchName,
                DiffEntries = diffEntries,
                TaskContext = diffEntries.Count > 0 ? context : null,
                BranchManager = diffEntries.Count > 0 ? task.BranchManager : null,
                RunLogPath = runLogPath,
            };
        }
        finally
        {
            // Uses the original task context, not the resolved one, and runs even when committing
            // or diffing throws.
            if (task.Context is not null)
                task.BranchManager?.EndReviewExecution(task.Context);
        }
    }

    private static string? TryWriteRunLog(
        AiStreamingTask task, AiTaskContext context,
        List<GitDiffEntry> diff)
    {
        var workingDirectory = task.BranchManager?.WorkingDirectory;
        if (workingDirectory is null || task.Context is null)
            return null;

        try
        {
            // Stored relative to the working directory, for example
            // .torlavo/ai-runs/<taskId>.md, so RunLogPath names a path inside the repository.
            var relative = Path.Combine(".torlavo", "ai-runs", $"{task.TaskId}.md");
            var target = Path.Combine(workingDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(
                target,
                task.RunLog.ToMarkdown(task.TaskId, context.BranchName, diff));
            return relative;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException)
        {
            s_log.Warning(ex, "Failed to write run log for {TaskId}", task.TaskId);
            return null;
        }
    }

    /// <summary>
    /// Commit the work done so far as a separate, undoable step on the task's
    /// branch. Uses the same path as the final commit, so a checkpoint is
    /// indistinguishable from one from a reviewable standpoint: it can be
    /// Accepted, Rejected, or reverted with git directly.
    /// </summary>
    public void CheckpointStreamingTask(
        AiStreamingTask task, string checkpointMessage)
    {
        if (task.Context is null || task.BranchManager is null)
            return;

        if (task.BranchManager.HasWorkingChanges)
        {
            task.BranchManager.CommitChanges(
                task.Context,
                "AI step: " + Truncate(checkpointMessage, 50));
            // A checkpoint is logged only when something was committed, so empty steps leave no
            // entry.
            task.RunLog.RecordCheckpoint(checkpointMessage);
        }
    }

    /// <summary>
    /// Reject and clean up a streaming task without committing.
    /// </summary>
    public void AbandonStreamingTask(AiStreamingTask task)
    {
        if (task.Context is null || task.BranchManager is null)
            return;

        try { task.BranchManager.RejectTask(task.Context); }
        catch (Exception ex)
        {
            s_log.Warning(ex, "Failed to clean up AI branch for {TaskId}", task.TaskId);
        }
    }

    private static string GenerateTaskId()
    {
        var now = DateTime.UtcNow;
        // Twelve hex characters of a new GUID keep ids created in the same second distinct; the
        // UTC timestamp makes ids sort by start time.
        var guid = Guid.NewGuid().ToString("N")[..12];
        return $"{now:yyyyMMdd-HHmmss}-{guid}";
    }

    private static string Truncate(string text, int maxLength)
    {
        // A 60-character text becomes its first 50 characters plus "...", so the result can be up
        // to three characters longer than maxLength.
        return text.Length <= maxLength ? text : text[..maxLength] + "...";
    }
}
