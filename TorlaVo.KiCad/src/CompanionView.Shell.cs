using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

/// <summary>
/// The companion's shell: page requests to the window, the auxiliary page host, the collapsed
/// rail's counts, its small control helpers, and its lifetime.
/// </summary>
public sealed partial class CompanionView
{
    /// <summary>Asks the window to show a page (the window decides and calls ShowPage back).</summary>
    public event Action<CompanionPage>? NavigationRequested;

    /// <summary>Asks the window to return to the task dashboard.</summary>
    public event Action? DashboardRequested;

    /// <summary>Raised when the selected task or its saved design changed, so revision targets are captured again.</summary>
    public event Action? RevisionTargetChanged;

    /// <summary>Raised whenever the rail's running, attention or unread counts may have changed.</summary>
    public event Action<CompanionRailNotifications>? RailNotificationsChanged;

    /// <summary>True while any AI turn, checklist run, fix or resolution runs, so closing or updating must wait.</summary>
    public bool HasActiveWork =>
        _running.Count > 0 || _checklistRuns.Count > 0 || _issueFixRuns.Count > 0 || _issueResolutionRuns.Count > 0;

    public CompanionRailNotifications CurrentRailNotifications => new(
        _running.Count,
        _taskList.Items.Count(task => !_running.ContainsKey(task.Id) &&
            task.Status is CompanionTaskStatus.WaitingForUser or CompanionTaskStatus.WaitingForApproval),
        _railUnread.Count);

    /// <summary>
    /// The account, environment or external MCP servers changed: active AI turns stop, their
    /// sessions and pending questions and approvals are retired, and callbacks of the previous
    /// connection are ignored from now on. Task history is kept.
    /// </summary>
    public void ConnectionChanged()
    {
        _connectionVersion++;
        _connectionIdentity = null;
        foreach (var running in _running.Values) running.Cancel();
        _conversations.Clear();
        CompleteQuestionViews();
        RefreshRailNotifications();
    }

    private void RequestPage(CompanionPage page) => NavigationRequested?.Invoke(page);

    /// <summary>Shows another page's content over the chat and review panes, or the task workspace for none.</summary>
    public void ShowPage(CompanionPage page, Control? content)
    {
        CurrentPage = page;
        _pageContent.Content = content;
        _pageHost.IsVisible = content is not null;
        _pageTitle.Text = page.ToString();
        foreach (var (key, button) in _pageButtons)
            button.FontWeight = key == page ? FontWeight.SemiBold : FontWeight.Normal;
        if (page == CompanionPage.Tasks) RefreshRailNotifications();
    }

    /// <summary>Follows the window's rail state; the unread marks of the shown task are cleared when it becomes visible.</summary>
    public void SetRailCollapsed(bool collapsed, bool taskViewVisible)
    {
        _railCollapsed = collapsed;
        _railTaskViewVisible = taskViewVisible;
        if (!collapsed && taskViewVisible && _selected is { } id) _railUnread.Remove(id);
        RefreshRailNotifications();
    }

    private void RefreshRailNotifications() => RailNotificationsChanged?.Invoke(CurrentRailNotifications);

    /// <summary>Opens the task that needs the user, else the most recently updated unread task.</summary>
    public async Task OpenRailAttentionAsync()
    {
        var task = _taskList.Items.FirstOrDefault(item => !_running.ContainsKey(item.Id) &&
                item.Status is CompanionTaskStatus.WaitingForUser or CompanionTaskStatus.WaitingForApproval)
            ?? _taskList.Items.Where(item => _railUnread.ContainsKey(item.Id)).MaxBy(item => _railUnread[item.Id]);
        RequestPage(CompanionPage.Tasks);
        if (task is null) { DashboardRequested?.Invoke(); return; }
        _railUnread.Remove(task.Id);
        _taskList.SelectedItem = task;
        await SafeAsync(() => SelectTaskAsync(task, true));
        RefreshRailNotifications();
    }

    /// <summary>Runs a UI action; a failure becomes the status text instead of escaping the event handler.</summary>
    private async Task SafeAsync(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (PluginException error) { _status(error.Message); }
        catch (Exception) { _status("The operation could not finish. Check local files and settings. Existing files were preserved."); }
    }

    private Button Button(string label, Func<Task> action)
    {
        var button = UiIcons.Button(label);
        button.Click += async (_, _) => await SafeAsync(action);
        return button;
    }

    private static TextBlock Label(string text, double size = 13) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };

    private static void Add(Grid grid, Control control, int column, int row)
    {
        Grid.SetColumn(control, column);
        Grid.SetRow(control, row);
        grid.Children.Add(control);
    }

    /// <summary>Cancels all running work and stops the activity timer; the MCP server stops in the background.</summary>
    public void Dispose()
    {
        StopWork();
        if (_mcp is { } mcp) { _mcp = null; _ = Task.Run(() => mcp.DisposeAsync().AsTask()); }
    }

    /// <summary>Cancels all running work, stops the activity timer and the MCP server (revoking its token).</summary>
    public async ValueTask DisposeAsync()
    {
        StopWork();
        if (_mcp is { } mcp) { _mcp = null; await mcp.DisposeAsync().ConfigureAwait(false); }
    }

    private void StopWork()
    {
        if (!_closing.IsCancellationRequested) _closing.Cancel();
        _activityTimer.Stop();
        foreach (var running in _running.Values) running.Cancel();
    }
}
