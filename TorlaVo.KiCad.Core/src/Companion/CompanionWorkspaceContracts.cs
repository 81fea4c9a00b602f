using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core.Companion;

/// <summary>
/// Access levels run from most restricted to least restricted.
/// </summary>
public enum CompanionAccessMode
{
    ReadOnly,
    AskForApproval,
    Automatic,
    FullAccess,
    // Joined from CompanionTaskModels.cs:
    /// 客户端为某次请求冻结的 Companion 访问档位。
    // Review and Full are the names the task tools and the chat view use for the same levels.
    Review = AskForApproval,
    Full = FullAccess,
}

/// <summary>
/// Direct edits the project in place. Worktree uses a separate working tree.
/// </summary>
public enum CompanionWorkspaceMode
{
    Direct,
    Worktree,
    // The names the task views use for the same two modes.
    InPlace = Direct,
    Changes = Worktree,
}

/// <summary>
/// RecoveryRequired is a separate terminal state for tasks that need manual attention.
/// </summary>
public enum CompanionTaskStatus
{
    Creating,
    Ready,
    Running,
    AwaitingReview,
    Completed,
    Cancelled,
    Failed,
    RecoveryRequired,
    // Joined from CompanionTaskModels.cs:
    /// V1.4 的持久任务状态。
    Pending,
    Succeeded,
    // States only the task views and tools name.
    WaitingForUser,
    Interrupted,
    Applied,
    // The names the chat view, tools, mention service and fix prompt use for the same states: a
    // task with no turn running is Ready (Idle, Draft), one waiting for the engineer's answer is
    // WaitingForUser (Paused).
    Idle = Ready,
    Draft = Ready,
    Paused = WaitingForUser,
    WaitingForApproval = AwaitingReview,
    Canceled = Cancelled,
    NeedsRecovery = RecoveryRequired,
}
