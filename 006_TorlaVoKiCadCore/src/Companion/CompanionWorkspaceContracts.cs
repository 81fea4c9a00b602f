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
}

/// <summary>
/// Direct edits the project in place. Worktree uses a separate working tree.
/// </summary>
public enum CompanionWorkspaceMode
{
    Direct,
    Worktree,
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
}
