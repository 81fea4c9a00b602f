/*
 * Shows a before/after preview of a selected change proposal and manages the panel that replaces
 * the prompt while a question or approval is pending. ShowProposalGraphics runs on the UI thread.
 * It resets the two design panes and the pin strip, then starts or reuses a background comparison
 * for the proposal. PrepareProposalGraphicsAsync installs the comparison result only if a version
 * counter and several reference checks still match, so stale work is dropped.
 * WaitForProposalGraphicsAsync lets review actions await that same task, and FocusProposalPin
 * frames the changed pins. RefreshQuestionComposer builds one view per pending request and decides
 * which view is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using TorlaVo.Simulation;
using TorlaVo.KiCad.Diagnostics;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using LiveMarkdown.Avalonia;
using TorlaVo.AI.Providers;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using TorlaVo.Core.Geometry;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView : UserControl, IAsyncDisposable
{
    private void ShowProposalGraphics(CompanionProposal proposal)
    {
        // VerifyAccess throws when called off the UI thread; every field written below belongs to
        // that thread.
        Dispatcher.UIThread.VerifyAccess();
        if (_closing.IsCancellationRequested) return;

        // When the same proposal is already shown with the same snapshots, nothing is reset, so
        // the version is not bumped and the comparison is not restarted. A null proposal always
        // falls through to the clearing path.
        if (proposal is not null && ReferenceEquals(_graphicalProposal, proposal)
            && ReferenceEquals(_before.Snapshot, proposal.Design.Before)
            && ReferenceEquals(_after.Snapshot, proposal.Design.After))
            return;

        // Bumping the version makes any in-flight PrepareProposalGraphicsAsync fail its
        // IsCurrentProposalGraphics check, so its result is discarded.
        var version = ++_proposalGraphicsVersion;
        _graphicalProposal = proposal;
        _proposalComparison = null;
        // On the null path this completed task stays in place, so a waiter finishes at once and
        // then fails because _proposalComparison is null.
        _proposalGraphicsReady = Task.CompletedTask;
        // The flag stays raised only while the pin list and labels are rewritten; the finally
        // block clears it even if a setter throws.
        _changingProposalPinFocus = true;
        try
        {
            _proposalPinFocus.ItemsSource = null;
            _proposalPinBefore.Text = _proposalPinAfter.Text = _proposalPinNote.Text = "";
            if (_proposalPinStrip is not null) _proposalPinStrip.IsVisible = false;
            if (proposal is null)
            {
                _before.Snapshot = null;
                _after.Snapshot = null;
                _proposalSummary.Text = "Prepared changes appear here with before/after views.";
                return;
            }

            var design = proposal.Design;
            _before.Snapshot = design.Before;
            _after.Snapshot = design.After;
            // Both panes get the union of the before and after extents, so the two views frame the
            // same area and line up side by side.
            _before.FitBounds = _after.FitBounds = CombineBounds([
                DesignReviewControl.CalculateBounds(design.Before),
                DesignReviewControl.CalculateBounds(design.After)]);
            _proposalSummary.Text = "Preparing the saved change comparison…\nProposed only · no files or editor changed";
        }
        finally
        {
            _changingProposalPinFocus = false;
        }

        // The comparison task is looked up by proposal in _proposalComparisons; the factory uses
        // its own parameter and runs CompareProposalChanges on the thread pool.
        var work = _proposalComparisons.GetValue(proposal,
            captured => Task.Run(() => _engineering.CompareProposalChanges(captured.Design), _closing.Token));
        _proposalGraphicsReady = PrepareProposalGraphicsAsync(proposal, work, version);
    }

    /// <summary>
    /// Every condition must hold: the view is not closing, the version is unchanged, the same
    /// proposal is both shown and selected in the list, and neither snapshot was replaced.
    /// </summary>
    private bool IsCurrentProposalGraphics(CompanionProposal proposal, long version)
        => !_closing.IsCancellationRequested && version == _proposalGraphicsVersion
           && ReferenceEquals(_graphicalProposal, proposal)
           && ReferenceEquals(_proposalList.SelectedItem, proposal)
           && ReferenceEquals(_before.Snapshot, proposal.Design.Before)
           && ReferenceEquals(_after.Snapshot, proposal.Design.After);

    private async Task PrepareProposalGraphicsAsync(CompanionProposal proposal, Task<DesignProposalChangeComparison> work, long version)
    {
        try
        {
            // WaitAsync lets closing abandon the wait without cancelling the shared comparison
            // task. ConfigureAwait(false) means the code continues off the UI thread, which is why
            // it dispatches back below.
            var comparison = await work.WaitAsync(_closing.Token).ConfigureAwait(false);
            if (_closing.IsCancellationRequested) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!IsCurrentProposalGraphics(proposal, version)) return;
                InstallProposalComparison(proposal, comparison);
            });
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Clearing the comparison makes WaitForProposalGraphicsAsync throw its "could not be
            // prepared" message for this proposal.
            if (_closing.IsCancellationRequested) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!IsCurrentProposalGraphics(proposal, version)) return;
                _proposalComparison = null;
                if (_proposalPinStrip is not null) _proposalPinStrip.IsVisible = false;
                _proposalSummary.Text = "The saved change comparison could not be prepared. Prepare a fresh change to review.\nProposed only · no files or editor changed";
            });
        }
    }

    /// <summary>
    /// Runs on the UI thread after the staleness checks. The summary has four parts: the display
    /// summary, error and warning counts before → after, the scope note, and the disclaimer.
    /// Comparison warnings are appended here only when there are no pin changes; otherwise
    /// FocusProposalPin adds them to the pin note.
    /// </summary>
    private void InstallProposalComparison(CompanionProposal proposal, DesignProposalChangeComparison comparison)
    {
        var design = proposal.Design;
        var pinChanges = comparison.PinElectricalTypeChanges;
        _proposalComparison = comparison;
        _proposalSummary.Text = $"{ProposalDisplaySummary(design, pinChanges)}\n" +
            $"Errors {design.BeforeAnalysis.ErrorCount} → {design.AfterAnalysis.ErrorCount} · warnings {design.BeforeAnalysis.WarningCount} → {design.AfterAnalysis.WarningCount}\n{design.AfterAnalysis.ScopeNote}\nProposed only · no files or editor changed" +
            (pinChanges.Count == 0 && comparison.Warnings.Count > 0 ? "\n" + string.Join(" ", comparison.Warnings) : "");
        // With no pin changes, the pin strip stays hidden as ShowProposalGraphics left it.
        if (pinChanges.Count == 0) return;

        _changingProposalPinFocus = true;
        try
        {
            _proposalPinFocus.ItemsSource = pinChanges;
            // Preselects the change whose ItemId equals the operation's target. For example, if
            // the target is the third change, it is selected; if nothing matches, the first change
            // is used.
            _proposalPinFocus.SelectedItem = pinChanges.FirstOrDefault(change => change.ItemId == design.Operation.TargetId) ?? pinChanges[0];
            if (_proposalPinStrip is not null) _proposalPinStrip.IsVisible = true;
        }
        finally { _changingProposalPinFocus = false; }
        // Called after the flag is cleared, once the list and selection are in place.
        FocusProposalPin();
    }

    /// <summary>
    /// Captures the version before awaiting. After the await, both the version and the identity of
    /// the ready task must be unchanged, because a new ShowProposalGraphics call replaces both. If
    /// the view closes, the wait throws OperationCanceledException.
    /// </summary>
    private async Task WaitForProposalGraphicsAsync(CompanionProposal proposal)
    {
        Dispatcher.UIThread.VerifyAccess();
        var version = _proposalGraphicsVersion;
        if (!IsCurrentProposalGraphics(proposal, version))
            throw new PluginException("The selected change changed. Open its current before and proposed views before reviewing.");

        var ready = _proposalGraphicsReady;
        await ready.WaitAsync(_closing.Token);
        if (!IsCurrentProposalGraphics(proposal, version) || !ReferenceEquals(ready, _proposalGraphicsReady))
            throw new PluginException("The selected change changed while its preview was being prepared. Review the current change.");
        if (_proposalComparison is null)
            throw new PluginException("The saved change comparison could not be prepared. Prepare a fresh change to review.");
    }

    /// <summary>
    /// showAll only widens the framing to cover every change; both panes still receive the full
    /// change list and the selected change.
    /// </summary>
    private void FocusProposalPin(bool showAll = false)
    {
        var proposal = _graphicalProposal;
        var comparison = _proposalComparison;
        // Does nothing until a comparison is installed, a pin change is selected, and the proposal
        // list still selects the proposal being shown.
        if (proposal is null || comparison is null || _proposalPinFocus.SelectedItem is not ProposalPinElectricalTypeChange selected
            || !ReferenceEquals(_proposalList.SelectedItem as CompanionProposal, proposal)) return;

        var changes = comparison.PinElectricalTypeChanges;
        var bounds = ProposalPinBounds(showAll ? changes : [selected]);
        var beforeVisible = _before.ShowProposalPinChanges(changes, selected, proposal.Design.Before.ContentHash, false, bounds);
        var afterVisible = _after.ShowProposalPinChanges(changes, selected, proposal.Design.After.ContentHash, true, bounds);
        _proposalPinBefore.Text = "Before: " + selected.BeforeTypeLabel;
        _proposalPinAfter.Text = "Proposed: " + selected.AfterTypeLabel;
        // The "exact geometry" wording is used when either pane reports that it could not show the
        // pin.
        _proposalPinNote.Text = beforeVisible && afterVisible
            ? "Highlighted the changed pin. This changes its electrical type; the pin shape and wiring stay the same."
            : "The electrical type changes as shown above. Exact pin geometry is unavailable in one or both captured views.";
        if (comparison.Warnings.Count > 0) _proposalPinNote.Text += " " + string.Join(" ", comparison.Warnings);
        // Show-all is enabled only when at least one change carries after-symbol bounds.
        if (_proposalPinShowAll is not null) _proposalPinShowAll.IsEnabled = changes.Any(change => change.AfterSymbolBounds is not null);
    }

    /// <summary>
    /// Gathers symbol boxes plus zero-size boxes at the pin positions, and returns null when no
    /// change has any geometry. After padding, each side is raised to a minimum and the box is
    /// re-centred. For example, a padded size of 180_000 × 200_000 becomes 240_000 wide, shifted
    /// left by 30_000, and keeps its 200_000 height.
    /// </summary>
    private static Box2L? ProposalPinBounds(IEnumerable<ProposalPinElectricalTypeChange> changes)
    {
        var boxes = new List<Box2L>();
        foreach (var change in changes)
        {
            if (change.BeforeSymbolBounds is { } beforeBounds) boxes.Add(beforeBounds);
            if (change.AfterSymbolBounds is { } afterBounds) boxes.Add(afterBounds);
            if (change.BeforePinPosition is { } beforePin) boxes.Add(new Box2L(beforePin, Vector2L.Zero));
            if (change.AfterPinPosition is { } afterPin) boxes.Add(new Box2L(afterPin, Vector2L.Zero));
        }
        if (CombineBounds(boxes) is not { } combined) return null;

        // Keep readable context around the symbol but never pan away from it.
        var padded = combined.Inflate(30_000);
        var width = Math.Max(padded.Size.X, 240_000);
        var height = Math.Max(padded.Size.Y, 160_000);
        return new Box2L(new Vector2L(
            padded.Position.X - (width - padded.Size.X) / 2, padded.Position.Y - (height - padded.Size.Y) / 2), new Vector2L(width, height));
    }

    /// <summary>
    /// Returns null for an empty list; otherwise returns the box from the smallest Position to the
    /// largest Right and Bottom. For example, (0,0) size (10,10) and (20,5) size (10,10) give (0,0)
    /// size (30,15).
    /// </summary>
    private static Box2L? CombineBounds(IReadOnlyList<Box2L> bounds)
    {
        if (bounds.Count == 0) return null;
        var minX = bounds.Min(box => box.Position.X); var minY = bounds.Min(box => box.Position.Y);
        return new Box2L(new Vector2L(minX, minY), new Vector2L(bounds.Max(box => box.Right) - minX, bounds.Max(box => box.Bottom) - minY));
    }

    /// <summary>
    /// Produces labels such as "U3 · unit 2 · pin 5 (EN)". The unit part appears only when Unit is
    /// above 1, and the name only when it is not blank.
    /// </summary>
    private static string PinChoiceLabel(ProposalPinElectricalTypeChange change)
        => change.AfterReference + (change.Unit > 1 ? " · unit " + change.Unit : "") + " · pin " + change.PinNumber
           + (string.IsNullOrWhiteSpace(change.AfterPinName) ? "" : " (" + change.AfterPinName + ")");

    /// <summary>
    /// Without pin changes, the proposal's own description is used. Otherwise transitions and
    /// references are de-duplicated with ordinal comparison, and at most twelve references are
    /// listed. For example, 15 distinct references give twelve names followed by "and 3 more
    /// symbols".
    /// </summary>
    private static string ProposalDisplaySummary(
        DesignProposal design,
        IReadOnlyList<ProposalPinElectricalTypeChange> changes)
    {
        if (changes.Count == 0) return design.Description;

        var transitions = changes
            .Select(change => change.BeforeTypeLabel + " → " + change.AfterTypeLabel)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var symbols = changes
            .Select(change => change.AfterReference)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return "Pin electrical type: " + string.Join("; ", transitions)
            + ". Affects " + string.Join(", ", symbols.Take(12))
            + (symbols.Length > 12 ? $" and {symbols.Length - 12} more symbols" : "")
            + ". Saved embedded definition; verify the complete project with native KiCad ERC after applying.";
    }

    /// <summary>
    /// The composer and the question host share one grid cell; visibility decides which one shows.
    /// The host's max height is 55% of the view, clamped: a height of 600 gives 330, and 200 gives
    /// 180.
    /// </summary>
    private Control BuildQuestionComposer()
    {
        var grid = new Grid();
        _inputComposer = BuildAttachmentComposer();
        grid.Children.Add(_inputComposer);
        grid.Children.Add(_questionHost);
        SizeChanged += (_, _) => _questionHost.MaxHeight = Math.Clamp(Bounds.Height * .55, 180, 430);
        return grid;
    }

    /// <summary>
    /// Task activities and the composer refresh for any task, but messages reload only for the
    /// selected task. The version check after the await drops the result if the selection moved
    /// during the fetch.
    /// </summary>
    private void QuestionsChanged(Guid taskId) => Dispatcher.UIThread.Post(async () =>
    {
        if (_closing.IsCancellationRequested) return;
        RefreshTaskActivities();
        RefreshQuestionComposer();
        if (_selected != taskId) return;
        var version = _selectionVersion;
        await SafeAsync(async () =>
        {
            var task = await _tasks.GetAsync(taskId, _closing.Token);
            if (_selected == taskId && version == _selectionVersion) ShowMessages(task);
        });
    });

    /// <summary>
    /// First retires question and approval views whose request is no longer the pending one for
    /// their task. ToArray snapshots each dictionary so entries can be removed during the loop.
    /// Views are then created once per request id for the selected task's pending items.
    /// </summary>
    private void RefreshQuestionComposer()
    {
        RefreshChangeApprovals();
        foreach (var (requestId, view) in _questionViews.ToArray())
        {
            if (_questions.GetPending(view.TaskId)?.RequestId == requestId) continue;
            view.Complete("inactive");
            _questionViews.Remove(requestId);
        }
        foreach (var (requestId, view) in _approvalViews.ToArray())
        {
            if (_externalApprovals.GetPending(view.TaskId)?.RequestId == requestId) continue;
            view.Complete();
            _approvalViews.Remove(requestId);
        }

        var request = _selected is { } selectedTaskId ? _questions.GetPending(selectedTaskId) : null;
        var approval = _selected is { } approvalTaskId ? _externalApprovals.GetPending(approvalTaskId) : null;
        if (request is not null && !_questionViews.ContainsKey(request.RequestId))
            _questionViews.Add(request.RequestId, new CompanionQuestionView(request,
                answers => _questions.SubmitAsync(request.TaskId, request.RequestId, answers, _closing.Token),
                () => _questions.SkipAsync(request.TaskId, request.RequestId, _closing.Token), _status));
        if (approval is not null && !_approvalViews.ContainsKey(approval.RequestId))
            _approvalViews.Add(approval.RequestId, new CompanionExternalApprovalView(approval,
                allow => _externalApprovals.ResolveAsync(approval.Invocation.TaskId, approval.RequestId, allow, _closing.Token)));
        var change = _selected is { } changeTaskId ? PendingChangeForTask(changeTaskId) : null;
        if (change is not null && !_changeApprovalViews.ContainsKey(change.Proposal.Id))
            _changeApprovalViews.Add(change.Proposal.Id, new CompanionChangeApprovalView(
                change.Proposal,
                () => ReviewChangeApprovalAsync(change),
                () => ApproveChangeAsync(change),
                () => RejectChangeAsync(change),
                () => ChangeApprovalAvailability(change)));
        if (_selected is { } expiredTaskId && ExpiredChangeForTask(expiredTaskId) is { } expired
            && !_expiredChangeViews.ContainsKey(expired.ProposalId))
            _expiredChangeViews.Add(expired.ProposalId, new CompanionExpiredChangeApprovalView(
                expired.TaskId, expired.ProposalId, expired.Explanation,
                () => PrepareExpiredChangeAsync(expired), () => DismissExpiredChangeAsync(expired)));
        var active = request is not null || approval is not null || change is not null
            || (_selected is { } expiredSelectedId && ExpiredChangeForTask(expiredSelectedId) is not null);
        if (active) _mentionPicker?.Reset();
        // When several items are pending, the order of precedence is external approval, then
        // question, then change approval, then expired change.
        _questionHost.Content = approval is not null ? _approvalViews[approval.RequestId]
            : request is not null ? _questionViews[request.RequestId]
            : change is not null ? _changeApprovalViews[change.Proposal.Id]
            : _selected is { } panelTaskId && ExpiredChangeForTask(panelTaskId) is { } panel ? _expiredChangeViews[panel.ProposalId] : null;
        // While any item is pending, the prompt, composer, send and resume controls are hidden so
        // input goes through the shown view.
        _questionHost.IsVisible = active;
        _prompt.IsVisible = !active;
        if (_inputComposer is not null) _inputComposer.IsVisible = !active;
        if (_sendMessage is not null) _sendMessage.IsVisible = !active;
        if (_resumeTask is not null) _resumeTask.IsVisible = !active;
        RefreshAttachmentControls();
    }

    /// <summary>
    /// Question views are completed as "cancelled", approval views are completed, and the normal
    /// input controls are restored.
    /// </summary>
    private void CompleteQuestionViews()
    {
        RetireChangeApprovals();
        foreach (var view in _questionViews.Values) view.Complete("cancelled");
        _questionViews.Clear();
        foreach (var view in _approvalViews.Values) view.Complete();
        _approvalViews.Clear();
        _questionHost.Content = null;
        _questionHost.IsVisible = false;
        _prompt.IsVisible = true;
        if (_inputComposer is not null) _inputComposer.IsVisible = true;
        if (_sendMessage is not null) _sendMessage.IsVisible = true;
        if (_resumeTask is not null) _resumeTask.IsVisible = true;
    }

    /// <summary>
    /// ConnectionChanged runs first; the status text then reports that active turns and pending
    /// approvals were cancelled.
    /// </summary>
    private void ExternalMcpSettingsChanged()
    {
        ConnectionChanged();
        _status("External MCP settings updated. Active AI turns and pending approvals were cancelled.");
    }

    private bool IsDesignReviewTask => _selectedTaskKind == "design_review";
    /// <summary>
    /// True only on the Tasks page for a design review task, with the changes view closed and no
    /// separate checklist window.
    /// </summary>
    private bool IsDockedChecklistReview => CurrentPage == CompanionPage.Tasks && IsDesignReviewTask
        && !_reviewChangesOpen && _checklistWindow is null;

    private Control BuildReviewTaskHeader()
    {
        var grid = new Grid { Name = "DesignReviewTaskHeader", ColumnDefinitions = new("*,Auto"), Margin = new(8, 0, 8, 6) };
        grid.Children.Add(Label("Design review", 16));
        _reviewTaskMode = UiIcons.QuietButton("Review changes", UiIcon.Compare);
        _reviewTaskMode.Name = "DesignReviewTaskMode";
        // The button's TextBlock is kept so its text can be changed without rebuilding the button.
        _reviewTaskModeLabel = (_reviewTaskMode.Content as StackPanel)?.Children.OfType<TextBlock>().FirstOrDefault();
        _reviewTaskMode.Click += (_, _) =>
        {
            // The button toggles the changes view. Closing it re-lays out the workspace and
            // redraws the checklist graphics for the selected task; opening it goes through
            // ShowChangesView.
            if (_reviewChangesOpen)
            {
                _reviewChangesOpen = false;
                _refreshWorkspaceLayout?.Invoke();
                if (_selected is { } selectedTaskId)
                    SafeAsync(() => RefreshChecklistGraphicsAsync(selectedTaskId));
            }
            else ShowChangesView();
        };
        Add(grid, _reviewTaskMode, 1, 0);
        return grid;
    }

    private void ShowChangesView()
    {
        // Only design review tasks record the open state. The second tab is selected for any task,
        // and then the layout and compact inspector are refreshed.
        if (IsDesignReviewTask) _reviewChangesOpen = true;
        _reviewTabs.SelectedIndex = 1;
        _refreshWorkspaceLayout?.Invoke();
        ShowCompactInspector();
    }
}
