/*
 * Shows a proposed change's description and file name with Review, Approve and Reject buttons,
 * each running a callback the owner supplies. RefreshDecisionState combines the owner's
 * availability with the view's own busy and complete flags to enable the buttons. DecideAsync runs
 * one callback at a time and shows its failure. Complete ends all decisions for good.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>What may be done with a prepared change right now, and why.</summary>
public sealed record CompanionChangeApprovalAvailability(bool CanReview, bool CanApprove, bool CanReject, string Reason);

/// <summary>
/// Panel for a change the AI prepared: review it, then approve or reject it. The buttons follow
/// the availability the owner computes; one action runs at a time and nothing runs after Complete.
/// </summary>
public sealed class CompanionChangeApprovalView : UserControl
{
    readonly Func<Task> _review;
    readonly Func<Task> _approve;
    readonly Func<Task> _reject;
    /// <summary>
    /// Read again on every refresh. The view never polls, so the owner calls RefreshDecisionState
    /// when its state changes.
    /// </summary>
    readonly Func<CompanionChangeApprovalAvailability> _availability;
    readonly Button _reviewButton;
    readonly Button _approveButton;
    readonly Button _rejectButton;
    readonly TextBlock _reason = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    readonly TextBlock _outcome = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    /// <summary>
    /// True while a callback runs. It disables every button and makes further clicks return at
    /// once.
    /// </summary>
    bool _busy;

    public CompanionChangeApprovalView(CompanionProposal proposal, Func<Task> review, Func<Task> approve, Func<Task> reject,
        Func<CompanionChangeApprovalAvailability> availability)
    {
        Proposal = proposal; _review = review; _approve = approve; _reject = reject; _availability = availability;
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = "Proposed change", FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new SelectableTextBlock { Text = proposal.Design.Description, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = Path.GetFileName(proposal.Design.Path), FontSize = 12, Foreground = Brush.Parse("#66716F") });
        _reviewButton = UiIcons.Button("Review change", UiIcon.Edit, false, false); _reviewButton.Name = "ChangeApprovalReview";
        _approveButton = UiIcons.Button("Approve", UiIcon.Check, false, true); _approveButton.Name = "ChangeApprovalApprove";
        _rejectButton = UiIcons.Button("Reject", UiIcon.Cancel, false, false); _rejectButton.Name = "ChangeApprovalReject";
        _reviewButton.Click += async (_, _) => await DecideAsync(_review);
        _approveButton.Click += async (_, _) => await DecideAsync(_approve);
        _rejectButton.Click += async (_, _) => await DecideAsync(_reject);
        var actions = new WrapPanel();
        actions.Children.Add(_reviewButton); actions.Children.Add(_approveButton); actions.Children.Add(_rejectButton);
        panel.Children.Add(actions); panel.Children.Add(_reason); panel.Children.Add(_outcome);
        Content = new Border { Child = panel, Padding = new Thickness(12), BorderThickness = new Thickness(1), BorderBrush = Brush.Parse("#B2CCC6"), CornerRadius = new CornerRadius(4) };
        Avalonia.Automation.AutomationProperties.SetName(this, "Review and decide on the proposed change");
        RefreshDecisionState();
    }

    public CompanionProposal Proposal { get; }
    public Guid TaskId => Proposal.TaskId;
    public bool IsComplete { get; private set; }

    /// <summary>
    /// Nothing clears IsComplete, so once this is called every button stays disabled.
    /// </summary>
    public void Complete() { IsComplete = true; RefreshDecisionState(); }

    /// <summary>Re-reads the availability and enables only the actions it allows.</summary>
    public void RefreshDecisionState()
    {
        var availability = _availability();
        // Busy or complete overrides any availability, whatever it allows.
        var idle = !_busy && !IsComplete;
        _reviewButton.IsEnabled = idle && availability.CanReview;
        _approveButton.IsEnabled = idle && availability.CanApprove;
        _rejectButton.IsEnabled = idle && availability.CanReject;
        // The reason is shown even while the buttons are disabled only because the view is busy or
        // complete.
        _reason.Text = availability.Reason;
    }

    async Task DecideAsync(Func<Task> action)
    {
        // Covers a click that arrives before the buttons are disabled.
        if (_busy || IsComplete) return;
        // Clears the previous outcome and disables the buttons before the callback's first await.
        _busy = true; _outcome.IsVisible = false; RefreshDecisionState();
        try { await action(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { if (!IsComplete) { _outcome.Text = exception is PluginException error ? error.Message : "The action could not be completed. Try again."; _outcome.IsVisible = true; } }
        finally { _busy = false; RefreshDecisionState(); }
    }
}
