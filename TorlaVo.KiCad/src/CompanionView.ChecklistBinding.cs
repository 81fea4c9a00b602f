using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

/// <summary>Binding the checklist panel to the selected task and showing its last review again.</summary>
public sealed partial class CompanionView
{
    /// <summary>Binds the checklists of the task's project folder, then restores the task's last review of the shown checklist.</summary>
    private async Task BindChecklistAsync(CompanionTaskRecord task)
    {
        // A task without a project file falls back to its workspace directory.
        await _checklistPanel.BindTaskAsync(task.Id,
            task.ProjectPath is null ? task.WorkspacePath : Path.GetDirectoryName(task.ProjectPath)!, _closing.Token);
        if (_selected == task.Id) await RestoreChecklistReportAsync(task.Id);
    }

    /// <summary>Shows the task's last report of the bound checklist from this session, marked stale when it no longer matches.</summary>
    private async Task RestoreChecklistReportAsync(Guid id)
    {
        if (_checklistPanel.TaskId != id || _checklistPanel.CurrentDefinition is not { } definition
            || !_checklistReports.TryGetValue((id, definition.Id), out var report))
            return;
        _checklistPanel.BindResults(report.Results);
        await RefreshChecklistStalenessAsync(id);
    }

    /// <summary>
    /// Marks the shown results stale when the task's saved design or checklist fingerprint differs
    /// from the report's (the runner fingerprints the saved files itself, so a loaded index is
    /// not needed for the comparison).
    /// </summary>
    private async Task RefreshChecklistStalenessAsync(Guid id, DesignNavigationIndex? index = null)
    {
        if (_checklistPanel.TaskId != id || _checklistPanel.CurrentDefinition is not { } definition
            || !_checklistReports.TryGetValue((id, definition.Id), out var report))
            return;
        bool stale = await CreateChecklistRunner().IsStaleAsync(id, definition, report, null, _closing.Token);
        if (stale && _checklistPanel.TaskId == id && ReferenceEquals(definition, _checklistPanel.CurrentDefinition))
            _checklistPanel.MarkResultsStale("The saved design or checklist changed since this review. Run the checklist again.");
    }

    /// <summary>
    /// The task's saved design changed: the shown results, when they are this task's, are marked
    /// stale with the reason (a kept report is judged again by its fingerprint when restored).
    /// </summary>
    private void InvalidateChecklistResults(Guid taskId, string reason)
    {
        if (_checklistPanel.TaskId == taskId) _checklistPanel.MarkResultsStale(reason);
    }
}
