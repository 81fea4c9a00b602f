namespace TorlaVo.KiCad.Core.Companion;

public sealed partial class CompanionTaskStore
{
    /// <summary>
    /// Sets the task's access mode. A change advances AccessRevision, so write leases and proposals
    /// taken under the old access are refused, and is recorded as an event; the same mode again
    /// changes nothing.
    /// </summary>
    public Task<CompanionTaskRecord> ChangeAccessModeAsync(Guid id, CompanionAccessMode mode, CancellationToken cancellationToken = default) =>
        UpdateAsync(id, task => task.AccessMode == mode ? task : task with
        {
            AccessMode = mode,
            AccessRevision = task.AccessRevision + 1,
            Events = [.. task.Events, new CompanionTaskEvent(DateTimeOffset.UtcNow, "access_changed",
                $"Access changed from {CompanionAccessPolicy.Label(task.AccessMode)} to {CompanionAccessPolicy.Label(mode)}.")]
        }, cancellationToken);
}
