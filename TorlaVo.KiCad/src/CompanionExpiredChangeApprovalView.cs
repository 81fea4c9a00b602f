/*
 * Shows a notice that an earlier change preview can no longer be used, and offers two actions that
 * each run an async callback supplied by the caller. Both buttons go through one guarded path.
 * That path disables both buttons while a callback runs and shows any failure inline. The view
 * never marks itself finished. The owner calls Complete once the request is settled, and that
 * locks both buttons for good.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TorlaVo.KiCad.Core;
namespace TorlaVo.KiCad;
public sealed class CompanionExpiredChangeApprovalView : UserControl
{
    readonly Func<Task> _prepare;
    readonly Func<Task> _dismiss;
    readonly Button _prepareButton;
    readonly Button _dismissButton;
    readonly TextBlock _outcome = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    /// <summary>
    /// True while a callback is being awaited, so a second click cannot start another callback
    /// until the first one ends.
    /// </summary>
    bool _busy;
    public CompanionExpiredChangeApprovalView(Guid taskId, Guid proposalId, string explanation, Func<Task> prepare, Func<Task> dismiss)
    { TaskId = taskId; ProposalId = proposalId; _prepare = prepare; _dismiss = dismiss;
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = "Change review needs a new preview", FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = explanation + " No change was approved here. Prepare a fresh preview to review and approve, or dismiss this request.", TextWrapping = TextWrapping.Wrap });
        var actions = new WrapPanel();
        _prepareButton = UiIcons.Button("Prepare again", UiIcon.Edit, false, false); _prepareButton.Name = "ExpiredChangePrepare";
        _dismissButton = UiIcons.Button("Dismiss request", UiIcon.Cancel, false, false); _dismissButton.Name = "ExpiredChangeDismiss";
        // Both handlers share DecideAsync and its busy flag, so a prepare and a dismiss can never
        // run at the same time.
        _prepareButton.Click += async (_, _) => await DecideAsync(_prepare); _dismissButton.Click += async (_, _) => await DecideAsync(_dismiss);
        actions.Children.Add(_prepareButton); actions.Children.Add(_dismissButton); panel.Children.Add(actions); panel.Children.Add(_outcome);
        Content = new Border { Child = panel, Padding = new Thickness(12), BorderThickness = new Thickness(1), BorderBrush = Brush.Parse("#B2CCC6"), CornerRadius = new CornerRadius(4) };
        Avalonia.Automation.AutomationProperties.SetName(this, "The previous change preview is unavailable; prepare again or dismiss the request"); }
    public Guid TaskId { get; }
    public Guid ProposalId { get; }
    public bool IsComplete { get; private set; }
    /// <summary>
    /// Once set, IsComplete makes DecideAsync return at once and keeps both buttons disabled.
    /// </summary>
    public void Complete() { IsComplete = true; Refresh(); }
    async Task DecideAsync(Func<Task> action)
    { if (_busy || IsComplete) return; _busy = true; Refresh();
      // A successful callback does not set IsComplete, so the buttons turn back on in finally
      // unless Complete was called while the callback ran.
      try { await action(); }
      catch (Exception exception) when (exception is not OutOfMemoryException)
      { if (!IsComplete) { _outcome.Text = exception is PluginException error ? error.Message : "The request could not be completed. Try again."; _outcome.IsVisible = true; } }
      finally { _busy = false; Refresh(); }
    }
    /// <summary>
    /// Example: with _busy false and IsComplete false, both buttons are enabled; if either flag is
    /// true, both are disabled.
    /// </summary>
    void Refresh() { _prepareButton.IsEnabled = !_busy && !IsComplete; _dismissButton.IsEnabled = !_busy && !IsComplete; }
}
