/*
 * Builds and drives the Companion's collapsed icon rail, a bordered grid placed over the full
 * layout in the same cell, with page buttons, activity and notification badges, a connection
 * button and a drag handle. Every rail button runs its action through one click handler, which
 * ignores clicks during a rail transition or close, swallows cancellation caused by closing, and
 * shows any other failure in the status text. Badge counts and tooltips follow the companion's
 * rail-notification event, and RefreshRailActions enables or disables all registered rail buttons
 * together from shared flags. Helpers also place the collapsed rail against a work-area edge and
 * test whether an automatic refresh has gone stale.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LiveMarkdown.Avalonia;
using TorlaVo.AI;
using TorlaVo.KiCad;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.Simulation;

namespace TorlaVo.KiCad;

/// <summary>Hosts the companion window.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Cancels any running project download, then replaces the repository files object and disposes
    /// the old one without awaiting it here.
    /// </summary>
    private void ResetProjectRepository(ProjectClient? client = null, string? key = null)
    {
        _projectDownload?.Cancel();
        var previous = _repositoryFiles;
        // A new repository object is created only when both client and key are supplied; if either
        // is null the repository is cleared.
        _repositoryFiles = client is null || key is null ? null : new ProjectRepositoryFiles(client, key);
        if (previous is not null)
        {
            // Disposal runs on a thread-pool task, and that task is recorded in
            // _projectRepositoryCleanups instead of being awaited on the UI thread.
            _projectRepositoryCleanups.Add(Task.Run(async () => await previous.DisposeAsync()));
        }
    }

    /// <summary>Gets a value indicating whether the Companion shell is collapsed to its icon rail.</summary>
    public bool IsRailCollapsed => _railCollapsed;

    /// <summary>
    /// Keeps the full layout and builds a three-row rail: the expand button in row 0, a vertically
    /// scrollable page stack in row 1, and connection, settings and drag handle in row 2. The rail
    /// starts hidden and shares the returned grid's cell with the layout.
    /// </summary>
    private Control BuildRailShell(Grid layout)
    {
        _fullLayout = layout;
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(8, 6), RowSpacing = 8 };
        _expandCompanion = RailButton("Expand Companion", "ExpandCompanion", UiIcon.RestoreWindow, () => SetRailCollapsedAsync(false));
        root.Children.Add(_expandCompanion);

        var top = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        top.Children.Add(RailButton("Tasks", "RailTasks", UiIcon.Task, () => OpenRailPageAsync(CompanionPage.Tasks)));
        top.Children.Add(RailButton("Projects", "RailProjects", UiIcon.Folder, () => OpenRailPageAsync(CompanionPage.Projects)));
        top.Children.Add(RailButton("Components", "RailComponents", UiIcon.Schematic, () => OpenRailPageAsync(CompanionPage.Components)));
        top.Children.Add(new Separator { Margin = new Thickness(4, 6) });
        _railActivity = RailButton("No tasks running", "RailActivity", UiIcon.Simulate, () => OpenRailPageAsync(CompanionPage.Tasks));
        // WithRailCount wraps the button with a badge and stores the badge's text block in the
        // field through the out parameter, so later refreshes can update it.
        top.Children.Add(WithRailCount(_railActivity, out _railActivityCount, "RailActivityCount", "#14786D"));
        _railNotifications = RailButton("No notifications", "RailNotifications", UiIcon.Info, OpenRailNotificationsAsync);
        top.Children.Add(WithRailCount(_railNotifications, out _railNotificationCount, "RailNotificationCount", "#AC4F18"));
        ScrollViewer topScroll = new() { Content = top, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden };
        Grid.SetRow(topScroll, 1);
        root.Children.Add(topScroll);

        var bottom = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        _railConnection = RailButton("Connection settings", "RailConnection", UiIcon.Unlink, OpenRailConnectionAsync);
        bottom.Children.Add(_railConnection);
        bottom.Children.Add(RailButton("Settings", "RailSettings", UiIcon.Settings, () => OpenRailPageAsync(CompanionPage.Settings)));
        Border move = new()
        {
            Name = "RailDragHandle", Height = 28, Background = Brushes.Transparent,
            Child = new Border { Width = 20, Height = 3, CornerRadius = new CornerRadius(1), Background = Brush.Parse("#929E98") },
            Cursor = new Cursor(StandardCursorType.SizeAll)
        };
        ToolTip.SetTip(move, "Move Companion");
        AutomationProperties.SetName(move, "Move Companion");
        move.PointerPressed += (_, args) =>
        {
            // Dragging is refused during a rail transition and for any button other than the left
            // one.
            if (!_railTransition && args.GetCurrentPoint(move).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(args);
            }
        };
        bottom.Children.Add(move);
        Grid.SetRow(bottom, 2);
        root.Children.Add(bottom);

        _iconRail = new Border
        {
            Name = "CompanionIconRail", IsVisible = false, Background = Brush.Parse("#F1F5F2"),
            BorderBrush = Brush.Parse("#CDD8D1"), BorderThickness = new Thickness(1), Child = root
        };
        AutomationProperties.SetName(_iconRail, "Companion icon rail");
        // Subscribes first, then applies the current snapshot so the badges are correct before the
        // first change event.
        _companion.RailNotificationsChanged += RefreshRailNotifications;
        RefreshRailNotifications(_companion.CurrentRailNotifications);

        Grid shell = new();
        shell.Children.Add(layout);
        shell.Children.Add(_iconRail);
        return shell;
    }

    /// <summary>
    /// Creates a fixed 44×44 icon button and registers it in _railActions, so RefreshRailActions
    /// enables and disables it together with the other rail buttons.
    /// </summary>
    private Button RailButton(string label, string name, UiIcon icon, Func<Task> action)
    {
        Button button = UiIcons.Button(label, icon, true, false);
        button.Name = name;
        button.MinWidth = button.MaxWidth = button.Width = 44;
        button.MinHeight = button.MaxHeight = button.Height = 44;
        button.Padding = new Thickness(10);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.Click += async (_, __) =>
        {
            if (_railTransition || _closeStarted)
            {
                return;
            }
            // Only cancellation caused by the closing token is silent; any other
            // OperationCanceledException falls through to the general handler and is shown in the
            // status text.
            try
            {
                await action();
            }
            catch (OperationCanceledException) when (_closing.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _status.Text = $"Unable to open Companion: {exception.Message}";
            }
        };
        _railActions.Add(button);
        return button;
    }

    /// <summary>
    /// Builds an 18-pixel pill badge that sits at the top right of a 48×46 grid, slightly larger
    /// than the 44-pixel button. The badge ignores hit tests so clicks reach the button, and it
    /// stays hidden until a positive count is set.
    /// </summary>
    private static Grid WithRailCount(Button button, out TextBlock count, string name, string color)
    {
        count = new TextBlock { Name = name, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Border bubble = new()
        {
            Name = name + "Badge", MinWidth = 18, Height = 18, Padding = new Thickness(3, 0),
            CornerRadius = new CornerRadius(9), Background = Brush.Parse(color), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, IsVisible = false, Child = count
        };
        return new Grid { Width = 48, Height = 46, Children = { button, bubble } };
    }

    private void RefreshRailNotifications(CompanionRailNotifications notifications)
    {
        SetRailCount(_railActivityCount, notifications.RunningCount);
        // The notification badge sums attention and unread counts. For example, 2 attention and 3
        // unread show "5", with the label "2 tasks need attention; 3 unread task updates".
        SetRailCount(_railNotificationCount, notifications.AttentionCount + notifications.UnreadCount);
        SetRailLabel(_railActivity, notifications.RunningCount == 0 ? "No tasks running" : $"{notifications.RunningCount} tasks running");
        SetRailLabel(_railNotifications, notifications.AttentionCount + notifications.UnreadCount == 0 ? "No notifications" : $"{notifications.AttentionCount} tasks need attention; {notifications.UnreadCount} unread task updates");
    }

    private static void SetRailCount(TextBlock? text, int count)
    {
        if (text is null)
        {
            return;
        }
        // Counts above 99 show "99+", and the text is formatted with the invariant culture.
        text.Text = count > 99 ? "99+" : count.ToString(CultureInfo.InvariantCulture);
        // Finds the badge through the text's parent, which depends on the Border built in
        // WithRailCount; the badge is shown only for a count above zero.
        if (text.Parent is Border bubble)
        {
            bubble.IsVisible = count > 0;
        }
    }

    private static void SetRailLabel(Button? button, string label)
    {
        if (button is null)
        {
            return;
        }
        ToolTip.SetTip(button, label);
        AutomationProperties.SetName(button, label);
    }

    private void RefreshRailConnection(bool connected, string label)
    {
        if (_railConnection is null)
        {
            return;
        }
        // Replaces the button content with a green link icon when connected or a grey unlink icon
        // otherwise, at size 18.
        _railConnection.Content = UiIcons.Icon(connected ? UiIcon.Link : UiIcon.Unlink, Brush.Parse(connected ? "#16734D" : "#66716F"), 18);
        SetRailLabel(_railConnection, "Connection: " + label);
    }

    /// <summary>
    /// Navigates first and then expands, so the page is already selected when the full layout
    /// returns; does nothing while closing or transitioning.
    /// </summary>
    private async Task OpenRailPageAsync(CompanionPage page)
    {
        if (_closeStarted || _railTransition)
        {
            return;
        }
        NavigateTo(page);
        await SetRailCollapsedAsync(false);
    }

    private async Task OpenRailConnectionAsync()
    {
        if (_closeStarted || _railTransition)
        {
            return;
        }
        NavigateToConnection();
        await SetRailCollapsedAsync(false);
    }

    private async Task OpenRailNotificationsAsync()
    {
        // The flag blocks re-entry, and RefreshRailActions disables all rail buttons while
        // attention is being opened; the finally block restores both even if opening throws.
        if (_openingRailNotification)
        {
            return;
        }
        _openingRailNotification = true;
        RefreshRailActions();
        try
        {
            await _companion.OpenRailAttentionAsync();
            await OpenRailPageAsync(CompanionPage.Tasks);
        }
        finally
        {
            _openingRailNotification = false;
            RefreshRailActions();
        }
    }

    private async Task SettleRailGeometryAsync()
    {
        // Yields to the dispatcher at Loaded priority so a layout pass runs, then waits 40 ms; the
        // delay throws OperationCanceledException if the window starts closing.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        await Task.Delay(40, _closing.Token);
    }

    /// <summary>
    /// Picks a side by comparing the expanded window's horizontal centre with the work area's
    /// centre, then clamps Y. Rail size is converted from DIPs to pixels and rounded up, and
    /// Math.Max keeps the limits from going below the work-area origin. Example: area 0..1920 ×
    /// 0..1080, X=1200, width 400 gives centre 1400 ≥ 960, so the rail goes right; a rail of 60×600
    /// at scaling 1.5 gives X=1920−90=1830, and Y=1200 clamps to 1080−900=180.
    /// </summary>
    private static PixelPoint CollapsedRailPosition(PixelPoint position, double expandedPixelWidth, Size railFrame, double scaling, PixelRect workArea)
    {
        var right = position.X + expandedPixelWidth / 2 >= workArea.X + workArea.Width / 2d;
        var maximumX = Math.Max(workArea.X, workArea.Right - (int)Math.Ceiling(railFrame.Width * scaling));
        var maximumY = Math.Max(workArea.Y, workArea.Bottom - (int)Math.Ceiling(railFrame.Height * scaling));
        return new(right ? maximumX : workArea.X, Math.Clamp(position.Y, workArea.Y, maximumY));
    }

    private void RefreshRailActions()
    {
        // Buttons are enabled only when there is no transition, no notification opening and no
        // close, and either no window arrangement is running or the window is following one.
        var enabled = !_railTransition && !_openingRailNotification && !_closeStarted && (!_arrangingWindows || _followingWindows);
        if (_collapseCompanion is not null)
        {
            _collapseCompanion.IsEnabled = enabled;
        }
        foreach (var button in _railActions)
        {
            button.IsEnabled = enabled;
        }
    }

    private sealed record UnitChoice(int Number, string Label)
    {
        /// <summary>
        /// Returns the label so list controls show it instead of the record's default text.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record LibraryReadGuard(long Generation, CloudTransport Transport, LibraryContext Context, CancellationToken CancellationToken);

    /// <summary>
    /// A shared choice with a null project id.
    /// </summary>
    private static readonly CloudLibraryProjectChoice NoCloudProject = new(null, "No registered project");

    private sealed record CloudLibraryProjectChoice(Guid? ProjectId, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }

    private bool AutomaticRefreshStale(long? followGeneration, long? selectionVersion)
    {
        // A null argument skips its check. For example, generation 5 is stale once
        // _resizeFollowGeneration becomes 6, and any call is stale after closing has started.
        return _closeStarted
            || (followGeneration is { } generation && generation != _resizeFollowGeneration)
            || (selectionVersion is { } version && version != _editorSelectionVersion);
    }
}
