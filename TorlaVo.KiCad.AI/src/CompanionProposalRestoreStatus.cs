namespace TorlaVo.KiCad.AI;

/// <summary>
/// Outcome of restoring a persisted change proposal into a task's review queue.
/// </summary>
public enum CompanionProposalRestoreStatus
{
    Restored,
    AlreadyLoaded,
    Expired,
    Invalid,
    Unavailable,
}
