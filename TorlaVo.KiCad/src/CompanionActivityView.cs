/*
 * Shows one task turn's activity as a collapsible row. The header button holds a state icon,
 * summary, running clock and chevron, with a thin progress bar while running, an explanation when
 * interrupted, and a scrollable step list when expanded. Update swaps in a newer snapshot for the
 * same turn and repaints the header, rebuilding steps only while expanded. A one-second timer
 * repaints the header while the turn is running or waiting and the view sits under a top-level.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TorlaVo.KiCad;

public sealed class CompanionActivityView : UserControl
{
    /// <summary>
    /// Shared brush for secondary text, the chevron and any state without its own color in
    /// StateBrush.
    /// </summary>
    private static readonly IBrush Muted = Brush.Parse("#66716F");

    private readonly Button _toggle;
    private readonly ContentControl _stateIcon;
    private readonly TextBlock _summary;
    private readonly TextBlock _elapsed;
    private readonly ContentControl _chevron;
    private readonly ProgressBar _progress;
    private readonly TextBlock _explanation;
    private readonly StackPanel _details;
    private readonly ScrollViewer _detailScroll;
    /// <summary>
    /// Drives only RefreshHeader, which starts and stops it; detaching also stops it.
    /// </summary>
    private readonly DispatcherTimer _timer;

    public CompanionActivityView(CompanionActivitySnapshot snapshot)
    {
        _toggle = UiIcons.Button("Show activity details", UiIcon.ChevronRight);
        _stateIcon = new ContentControl
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        _summary = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(9, 0) };
        _elapsed = new TextBlock { FontSize = 11, Foreground = Muted, MinWidth = 58, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) };
        _chevron = new ContentControl { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
        _progress = new ProgressBar
        {
            Name = "TurnActivityProgress",
            IsIndeterminate = true,
            Height = 2,
            MinHeight = 2,
            Margin = new Thickness(27, 0, 0, 0)
        };
        _explanation = new TextBlock
        {
            Name = "TurnActivityExplanation",
            FontSize = 12,
            Foreground = Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(27, 3, 6, 0)
        };
        _details = new StackPanel { Spacing = 12, Margin = new Thickness(27, 10, 6, 10) };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Assigned before Update so its task-and-turn check compares the snapshot with itself and
        // passes on this first call.
        Snapshot = snapshot;
        Name = "CompanionTurnActivity";
        var root = new StackPanel { Spacing = 0 };
        Grid.SetColumn(_summary, 1);
        Grid.SetColumn(_elapsed, 2);
        Grid.SetColumn(_chevron, 3);
        // The state icon keeps the default column 0, which is 18 wide; the summary takes the star
        // column and wraps, while elapsed and chevron keep their width.
        _toggle.Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("18,*,Auto,14"),
            Children =
            {
                _stateIcon,
                _summary,
                _elapsed,
                _chevron
            }
        };
        _toggle.Name = "TurnActivityToggle";
        _toggle.HorizontalAlignment = HorizontalAlignment.Stretch;
        _toggle.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _toggle.Padding = new Thickness(4, 5);
        // The event sees the new value, and RefreshHeader runs last to rotate the chevron and
        // rename the toggle for the new state.
        _toggle.Click += (_, _) =>
        {
            IsExpanded = !IsExpanded;
            ExpansionChanged?.Invoke(IsExpanded);
            RefreshDetails();
            RefreshHeader();
        };
        root.Children.Add(_toggle);
        root.Children.Add(_progress);
        root.Children.Add(_explanation);
        // Horizontal scrolling is off so step text wraps to the panel width; a long step list
        // scrolls vertically within 320.
        _detailScroll = new ScrollViewer
        {
            Content = _details,
            MaxHeight = 320,
            IsVisible = false,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        root.Children.Add(_detailScroll);
        Content = root;
        _timer.Tick += (_, _) => RefreshHeader();
        // Repainting on attach is what starts the timer, since the constructor's Update runs
        // before a top-level exists and leaves it stopped.
        AttachedToVisualTree += (_, _) => RefreshHeader();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
        Update(snapshot);
    }

    public CompanionActivitySnapshot Snapshot { get; private set; }
    public bool IsExpanded { get; private set; }
    public event Action<bool>? ExpansionChanged;

    /// <summary>
    /// Rejects snapshots with a different TaskId or Key, so a view keeps showing one turn;
    /// collapsed details need no rebuild because they are cleared.
    /// </summary>
    public void Update(CompanionActivitySnapshot snapshot)
    {
        if (snapshot.TaskId != Snapshot.TaskId || snapshot.Key != Snapshot.Key)
        {
            throw new ArgumentException("An activity view belongs to one task and turn.", nameof(snapshot));
        }
        Snapshot = snapshot;
        RefreshHeader();
        if (IsExpanded) RefreshDetails();
    }

    private void RefreshHeader()
    {
        var status = StateLabel(Snapshot.State);
        // Running or waiting turns show the live summary; other states show the label plus a step
        // count, e.g. Completed with 3 steps gives "Completed - 3 steps", 1 step gives "Completed
        // - 1 step", no steps gives "Completed".
        _summary.Text = Snapshot.State is CompanionActivityState.Running or
            CompanionActivityState.Waiting
            ? Snapshot.Summary
            : status + (Snapshot.Steps.Count == 0
                ? ""
                : $" - {Snapshot.Steps.Count} {(Snapshot.Steps.Count == 1 ? "step" : "steps")}");
        // An unfinished turn measures up to now, which is why the timer repaints this each second.
        _elapsed.Text = Duration(Snapshot.Started, Snapshot.Finished ?? DateTimeOffset.UtcNow);
        _stateIcon.Content = UiIcons.Icon(StateIcon(Snapshot.State), StateBrush(Snapshot.State), 16);
        _chevron.Content = UiIcons.Icon(UiIcon.ChevronRight, Muted, 12);
        _chevron.RenderTransform = new RotateTransform(IsExpanded ? 90 : 0);
        _chevron.RenderTransformOrigin = RelativePoint.Center;
        _progress.IsVisible = Snapshot.State == CompanionActivityState.Running;
        _explanation.IsVisible = Snapshot.State == CompanionActivityState.Interrupted;
        _explanation.Text = _explanation.IsVisible ? Snapshot.Summary : "";
        // Names the action the next click performs plus the status, e.g. "Show activity details:
        // Working" while collapsed.
        var action = (IsExpanded ? "Hide" : "Show") + " activity details: " + status;
        AutomationProperties.SetName(_toggle, action);
        AutomationProperties.SetHelpText(_toggle, Snapshot.Summary);
        AutomationProperties.SetName(this, "Task activity: " + status);
        ToolTip.SetTip(_toggle, Snapshot.Summary);
        // The pattern binds tighter than &&, so the timer runs only for running or waiting turns
        // attached under a top-level; finished turns have fixed elapsed text.
        if (Snapshot.State is CompanionActivityState.Running or CompanionActivityState.Waiting && TopLevel.GetTopLevel(this) is not null)
            _timer.Start();
        else _timer.Stop();
    }

    /// <summary>
    /// Rebuilds the step list from scratch each call; collapsing clears the rows and hides the
    /// scroller.
    /// </summary>
    private void RefreshDetails()
    {
        _details.Children.Clear();
        _detailScroll.IsVisible = IsExpanded;
        if (!IsExpanded) return;

        _details.Children.Add(new SelectableTextBlock
        {
            Text = Snapshot.Summary,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        // Each step gets a two-row grid: icon, operation with state label, and duration on top,
        // then summary and optional details spanning the text and duration columns below.
        foreach (var step in Snapshot.Steps)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };
            row.Children.Add(UiIcons.Icon(StateIcon(step.State), StateBrush(step.State), 14));
            var operation = new TextBlock
            {
                Text = step.Operation + " - " + StateLabel(step.State),
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 0)
            };
            Grid.SetColumn(operation, 1);
            row.Children.Add(operation);
            // A step without a finish time falls back to the turn's finish, then to now; these
            // rows refresh only through Update or toggling, not the timer.
            var duration = new TextBlock
            {
                Text = Duration(step.Started, step.Finished ?? Snapshot.Finished ?? DateTimeOffset.UtcNow),
                FontSize = 11,
                Foreground = Muted
            };
            Grid.SetColumn(duration, 2);
            row.Children.Add(duration);
            var text = step.Summary + (string.IsNullOrWhiteSpace(step.Details) ? "" : "\n" + step.Details);
            var detail = new SelectableTextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 0, 0) };
            Grid.SetRow(detail, 1);
            Grid.SetColumn(detail, 1);
            Grid.SetColumnSpan(detail, 2);
            row.Children.Add(detail);
            _details.Children.Add(row);
        }
    }

    /// <summary>
    /// Any state not listed, Interrupted included, reads "Interrupted".
    /// </summary>
    private static string StateLabel(CompanionActivityState state) => state switch
    {
        CompanionActivityState.Running => "Working",
        CompanionActivityState.Waiting => "Waiting",
        CompanionActivityState.Completed => "Completed",
        CompanionActivityState.Failed => "Failed",
        CompanionActivityState.Cancelled => "Stopped",
        _ => "Interrupted"
    };

    /// <summary>
    /// Running and any unlisted state use the refresh icon.
    /// </summary>
    private static UiIcon StateIcon(CompanionActivityState state) => state switch
    {
        CompanionActivityState.Completed => UiIcon.Check,
        CompanionActivityState.Failed => UiIcon.Cancel,
        CompanionActivityState.Cancelled or CompanionActivityState.Interrupted => UiIcon.Stop,
        CompanionActivityState.Waiting => UiIcon.Info,
        _ => UiIcon.Refresh
    };

    /// <summary>
    /// Running, Cancelled, Interrupted and any other state fall through to the muted brush.
    /// </summary>
    private static IBrush StateBrush(CompanionActivityState state) => state switch
    {
        CompanionActivityState.Completed => Brush.Parse("#16734D"),
        CompanionActivityState.Failed => Brush.Parse("#B13C3C"),
        CompanionActivityState.Waiting => Brush.Parse("#8B681C"),
        _ => Muted
    };

    /// <summary>
    /// Clamps a reversed or equal range to zero, then formats hours:mm:ss from one hour up, else
    /// minutes:ss; e.g. 3725 s gives "1:02:05", 125 s gives "2:05", 45 s gives "0:45".
    /// </summary>
    private static string Duration(DateTimeOffset started, DateTimeOffset ended)
    {
        var elapsed = ended > started ? ended - started : TimeSpan.Zero;
        return elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
    }
}
