using Avalonia.Controls;
using TorlaVo.Core.Geometry;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

/// <summary>
/// The shown page and compact workspace tab, the rail's unread marks, pending change approvals
/// retired on a connection or task change, and clearing the selected task's views.
/// </summary>
public sealed partial class CompanionView
{
    /// <summary>The page the window shows last (set by ShowPage).</summary>
    public CompanionPage CurrentPage { get; private set; } = CompanionPage.Tasks;

    /// <summary>In the compact (narrow) layout, switches to the conversation tab.</summary>
    private void ShowCompactChat()
    {
        if (_compactWorkspace) _workspaceModes.SelectedIndex = 0;
    }

    /// <summary>In the compact (narrow) layout, switches to the design and review tab.</summary>
    private void ShowCompactInspector()
    {
        if (_compactWorkspace) _workspaceModes.SelectedIndex = 1;
    }

    /// <summary>The user has seen the task: its unread mark is dropped.</summary>
    private void AcknowledgeRailTask(Guid taskId)
    {
        if (_railUnread.Remove(taskId)) RefreshRailNotifications();
    }

    /// <summary>
    /// An AI turn ended: the task is marked unread unless it is the task shown in an expanded rail
    /// on the task page, newest marks getting the highest sequence.
    /// </summary>
    private void RecordRailTurnFinished(Guid taskId)
    {
        if (_selected == taskId && !_railCollapsed && _railTaskViewVisible) return;
        _railUnread[taskId] = ++_railUnreadSequence;
        RefreshRailNotifications();
    }

    /// <summary>Drops the queued change approvals of one task, or of all tasks, and their cards.</summary>
    private void RetireChangeApprovals(Guid? taskId = null)
    {
        foreach (var (id, pending) in _changeApprovals.ToArray())
        {
            if (taskId is not null && pending.Proposal.TaskId != taskId) continue;
            _changeApprovals.Remove(id);
            _changeApprovalActions.Remove(id);
        }
        RefreshChangeApprovals();
    }

    /// <summary>No task is left: the conversation, review and checklist views are emptied.</summary>
    private void ClearSelectedTask()
    {
        _selected = null;
        _selectedTaskKind = null;
        _selectionVersion++;
        _taskContext.Text = "Choose or create a task.";
        _messages.IsVisible = false;
        _prompt.Text = "";
        _proposalList.ItemsSource = null;
        _viewer.Snapshot = null;
        _findingList.ItemsSource = null;
        ClearNavigation();
        RefreshTaskAccess();
        RefreshQuestionComposer();
    }

    /// <summary>Forgets the shown design navigation: sheets, note and the selected component.</summary>
    private void ClearNavigation()
    {
        _changingNavigation = true;
        try { _sheets.ItemsSource = null; _sheets.SelectedItem = null; }
        finally { _changingNavigation = false; }
        _navigationNote.Text = "";
        _navigationNote.IsVisible = false;
        _componentTitle.Text = "No component selected";
        _componentLocation.Text = "";
        _parameters.ShowParameters(null);
        if (_sheetBar is not null) _sheetBar.IsVisible = false;
    }

    // Whether the window has an AI connection for issue proposals and fixes.
    private bool _issueResolutionConnected;

    /// <summary>The window's connection changed: issue proposals and fixes follow it.</summary>
    public void SetIssueResolutionConnectionAvailable(bool available)
    {
        _issueResolutionConnected = available;
        RefreshIssueFixAvailability();
    }

    /// <summary>Fixes need the connection and a selected task whose settled access mode allows changes.</summary>
    private void RefreshIssueFixAvailability()
    {
        bool edits = _selected is { } id && !_accessChanges.Contains(id)
            && _accessModes.TryGetValue(id, out var mode) && CompanionAccessPolicy.AllowsChanges(mode);
        _checklistPanel.SetIssueResolutionAvailability(_issueResolutionConnected, edits);
    }

    /// <summary>The union of the bounds that exist (a missing snapshot has none); null when none do.</summary>
    private static Box2L? CombineBounds(IReadOnlyList<Box2L?> bounds) => CombineBounds(bounds.OfType<Box2L>().ToArray());
}
