using System;
using System.Threading.Tasks;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>
    /// Commits a task's new access mode; while it runs the task counts as busy, so its access
    /// selector, send and resume stay disabled.
    /// </summary>
    private async Task ChangeTaskAccessAsync(Guid id, CompanionAccessMode mode)
    {
        if (!_accessChanges.Add(id)) return;
        RefreshTaskAccess();
        try
        {
            var task = await _tasks.ChangeAccessModeAsync(id, mode, _closing.Token);
            RefreshTaskAccess(task);
            await ReloadTasksAsync(_selected);
            _status($"'{task.Title}' access is now {task.AccessMode}.");
        }
        finally
        {
            _accessChanges.Remove(id);
            RefreshTaskAccess();
        }
    }
}
