namespace TorlaVo.Git;

/// <summary>
/// Represents the state captured during task initialization.
/// </summary>
public sealed record AiTaskContext(
    string TaskId,
    string BranchName,
    string BaseBranch,
    string BaseCommitSha,
    DateTime CreatedAt
);
