using TorlaVo.AI.Models;
using TorlaVo.Git;

namespace TorlaVo.AI.Orchestration;

public sealed class AiTaskResult
{
    public string TaskId { get; init; } = string.Empty;
    public string? BranchName { get; init; }
    public IReadOnlyList<AiChatMessage> Messages { get; init; } = [];

    /// <summary>All files modified during this AI task.</summary>
    public IReadOnlyList<GitDiffEntry> DiffEntries { get; init; } = [];

    /// <summary>True if the AI modified any files.</summary>
    public bool HasModifications => DiffEntries.Count > 0;

    /// <summary>Repository-relative audit log written into the safety branch, if any.</summary>
    public string? RunLogPath { get; init; }

    internal AiTaskContext? TaskContext { get; init; }
    internal AiTaskBranchManager? BranchManager { get; init; }

    /// <summary>
    /// Keep the AI-modified files, merging the branch back to main.
    /// </summary>
    public void Accept()
    {
        // Both are set only when the task produced a diff, so calling Accept on a result without
        // changes always throws.
        if (TaskContext is null || BranchManager is null)
            throw new InvalidOperationException("This task has no modifications to accept.");
        BranchManager.AcceptTask(TaskContext);
    }

    /// <summary>
    /// Discard AI-modified files, cleaning up the branch.
    /// </summary>
    public void Reject()
    {
        // As with Accept, only results with changes can be rejected; there is no branch to clean
        // up otherwise.
        if (TaskContext is null || BranchManager is null)
            throw new InvalidOperationException("This task has no modifications to reject.");
        BranchManager.RejectTask(TaskContext);
    }
}
