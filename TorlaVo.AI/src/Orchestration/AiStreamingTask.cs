using TorlaVo.Git;

namespace TorlaVo.AI.Orchestration;

/// <summary>
/// Mutable handle for an in-flight AI task. Each
/// <see cref="AiTaskResult"/> holds a snapshot of this state, so
/// discarding the latest streaming task cannot invalidate an
/// earlier result.
/// </summary>
public sealed class AiStreamingTask
{
    public AiTaskRunLog RunLog { get; } = new();

    internal AiStreamingTask(
        string taskId, AiTaskContext? context, AiTaskBranchManager? branchManager)
    {
        TaskId = taskId;
        Context = context;
        BranchManager = branchManager;
    }

    public string TaskId { get; }

    /// <summary>
    /// Git safety depends only on having a context; without one the task's changes are not branched
    /// or reviewable.
    /// </summary>
    public bool HasGitSafety => Context is not null;

    /// <summary>Git safety branch; null when the task runs unsafely.</summary>
    internal AiTaskContext? Context { get; }

    internal AiTaskBranchManager? BranchManager { get; }
}
