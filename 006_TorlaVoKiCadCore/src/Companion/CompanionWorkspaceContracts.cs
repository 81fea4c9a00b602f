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
    // The client's frozen access level per request (joined from CompanionTaskModels.cs); Review
    // and Full are the names the task tools and the chat view use for the same levels.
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
    // The persisted V1.4 task states (joined from CompanionTaskModels.cs).
    Pending,
    Succeeded,
    // The states the task views, tools and mention service test for.
    Draft,
    Idle,
    Paused,
    Interrupted,
    WaitingForUser,
    WaitingForApproval,
    Applied,
    Canceled = Cancelled,
    NeedsRecovery = RecoveryRequired,
}
