/*
 * Builds the per-issue resolution panel of the checklist results view and decides when its "Fix
 * now" and "Ask AI" buttons may fire. Per-issue UI state lives in _issueResolutions, keyed by
 * (CheckId, issueIndex), and is dropped whenever BindIssueResolutions sees a report with a
 * different JSON hash. Every request is checked against the bound results through
 * IsCurrentResolutionRequest, both when the view is built and again on click, because results can
 * change in between. Button clicks raise ResolutionRequested or IssueFixRequested, and
 * RefreshResolutionViews rebuilds the view by re-showing the selected result.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core.Checklists;
using System.Text.Json;

namespace TorlaVo.KiCad;

public sealed partial class ChecklistPanel : UserControl
{
    /// <summary>
    /// An error is applied only while the state is still pending for this exact request object, so
    /// a late error from a superseded or stale request is ignored without a redraw.
    /// </summary>
    public void SetIssueResolutionError(ChecklistIssueResolutionRequest request, string message)
    {
        if (!TryPendingResolution(request, out var state))
            return;
        state.Pending = false;
        state.Error = message;
        RefreshResolutionViews();
    }
    /// <summary>
    /// An issueIndex of -1 means a check-level proposal from BuildCheckResolution rather than an
    /// individual evidence entry. The expander is rebuilt on each refresh, so anything the user
    /// changes, such as expansion, must be stored in the shared state object to survive a redraw.
    /// </summary>
    private Control BuildIssueResolution(CheckResult result, CheckEvidence evidence, int issueIndex,
        ChecklistIssueResolution baseline = null)
    {
        var state = ResolutionState(result, issueIndex);
        // A stored resolution takes precedence over the caller's baseline, and the baseline over
        // the generated static guidance, so a received AI proposal replaces the default text.
        var proposal = state.Resolution ?? baseline ?? ChecklistIssueResolutionProvider.Create(evidence);
        // Records which proposal was shown, so later code can refer to the exact object the user
        // saw.
        state.DisplayedResolution = proposal;
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 6) };
        var label = Text(proposal.IsAiSuggested ? "AI suggested · review before applying" : "Static guidance", 11);
        label.Foreground = Brush.Parse("#66716F");
        panel.Children.Add(label);
        panel.Children.Add(new TextBlock
        {
            Name = "ChecklistResolutionTitle_" + result.CheckId + "_" + issueIndex,
            Text = proposal.Title,
            FontSize = 12, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(DetailHeading("Recommended action"));
        var decision = ResolutionText(ResolutionDecisionLabel(proposal.Decision));
        decision.Name = "ChecklistResolutionDecision_" + result.CheckId + "_" + issueIndex;
        panel.Children.Add(decision);
        if (!string.IsNullOrWhiteSpace(proposal.Explanation))
            panel.Children.Add(ResolutionText(proposal.Explanation));
        for (var i = 0; i < proposal.Steps.Count; i++)
            panel.Children.Add(ResolutionText($"{i + 1}. {proposal.Steps[i]}"));
        if (proposal.Sources.Count > 0)
        {
            panel.Children.Add(DetailHeading("Evidence used"));
            for (var source = 0; source < proposal.Sources.Count; source++)
            {
                var citation = proposal.Sources[source];
                // A blank citation title falls back to the SourceId, giving for example "SRC-1 ·
                // page 4".
                var title = ResolutionText((string.IsNullOrWhiteSpace(citation.Title)
                    ? citation.SourceId
                    : citation.Title) + " · " + citation.Location);
                title.Name = "ChecklistResolutionSource_" + result.CheckId + "_" + issueIndex + "_" + source;
                panel.Children.Add(title);
                panel.Children.Add(ResolutionText("\"" + citation.Quote + "\""));
                if (!string.IsNullOrWhiteSpace(citation.Uri))
                    panel.Children.Add(ResolutionText(citation.Uri));
            }
        }
        if (!string.IsNullOrWhiteSpace(proposal.ExclusionComment))
        {
            panel.Children.Add(DetailHeading("Suggested exclusion comment"));
            var comment = ResolutionText(proposal.ExclusionComment);
            comment.Name = "ChecklistResolutionExclusionComment_" + result.CheckId + "_" + issueIndex;
            panel.Children.Add(comment);
            panel.Children.Add(ResolutionText("Review this comment before using Exclude with comment for this individual violation in KiCad. This proposal does not create an exclusion."));
        }
        if (proposal.MissingInformation.Count > 0)
        {
            panel.Children.Add(DetailHeading("Information needed"));
            foreach (var missing in proposal.MissingInformation)
                panel.Children.Add(ResolutionText("• " + missing));
        }
        if (!string.IsNullOrWhiteSpace(proposal.Verification))
        {
            panel.Children.Add(DetailHeading("Verify the resolution"));
            panel.Children.Add(ResolutionText(proposal.Verification));
        }
        panel.Children.Add(Text("A proposal does not change design files. Fix now uses the task's Access setting: prepare changes for review with Ask for approval, or apply validated changes with Automatic or Full access. The AI asks for missing information before editing, then checks the result.", 11));
        // TaskId and the report hash are captured at build time. If the report is rebound with a
        // different hash before the click, CanFixIssue rejects the captured hash and the stale
        // button does nothing.
        var taskId = TaskId;
        var proposalReportHash = _resolutionReportHash;
        // Without a task there is no origin request, which keeps the fix button disabled.
        var issueOrigin = taskId != null
            ? new ChecklistIssueResolutionRequest(taskId.Value, result, evidence, issueIndex)
            : null;
        var fixDisabledReason = IssueFixDisabledReason(result, evidence, issueIndex, state);
        // The dispatch is treated as "starting" only for the same task, check and issue index, so
        // other issues keep their normal label.
        var dispatchPending = _issueFixDispatchPending is { } dispatched
            && dispatched.Issue.TaskId == taskId
            && dispatched.Issue.Result.CheckId == result.CheckId
            && dispatched.Issue.IssueIndex == issueIndex;
        var fix = Action(dispatchPending ? "Starting fix chat…" : "Fix now",
            "ChecklistIssueFixNow_" + result.CheckId + "_" + issueIndex, UiIcon.Edit, true);
        fix.HorizontalAlignment = HorizontalAlignment.Stretch;
        fix.IsEnabled = issueOrigin is not null
            && CanFixIssue(issueOrigin, state, proposal, proposalReportHash);
        // Shows the issue index 1-based: index 2 reads "issue 3", and a check-level index of -1
        // adds no suffix.
        var fixTarget = ResultTitle(result) + (issueIndex >= 0 ? " issue " + (issueIndex + 1) : "");
        AutomationProperties.SetName(fix, "Fix now for " + fixTarget);
        AutomationProperties.SetHelpText(fix, dispatchPending
            ? "Starting a new chat for this issue. Checking saved review inputs and gathering relevant documents."
            : fixDisabledReason ?? "Ask AI to fix this exact issue in a new chat using the displayed proposal and the task's Access setting. Missing information is requested before editing; verification follows the change.");
        if (fixDisabledReason != null) ToolTip.SetTip(fix, fixDisabledReason);
        // Conditions are checked again on click because the results, the pending state or the
        // report hash may have changed since the button was built.
        fix.Click += (_, _) =>
        {
            if (issueOrigin is null
                || !CanFixIssue(issueOrigin, state, proposal, proposalReportHash))
                return;
            var request = new ChecklistIssueFixRequest(issueOrigin, proposal);
            // Storing the request in _issueFixDispatchPending makes CanFixIssue false for every
            // issue until the value is cleared, so only one fix can be dispatched at a time.
            state.FixRequest = request;
            state.FixReportHash = proposalReportHash;
            _issueFixDispatchPending = request;
            // The redraw runs before the event, so the button already reads "Starting fix chat…"
            // while handlers run.
            RefreshResolutionViews();
            IssueFixRequested?.Invoke(request);
        };
        panel.Children.Add(fix);
        // While a dispatch is starting, the help text already describes it, so the disabled-reason
        // line is left out.
        if (fixDisabledReason != null && !dispatchPending)
            panel.Children.Add(Text(fixDisabledReason, 11));
        // Proposals that are AI suggested or need design context are offered a fresh request;
        // static guidance is offered refinement.
        var actionLabel = proposal.NeedsDesignContext || proposal.IsAiSuggested
            ? "Ask AI for proposal" : "Refine with AI";
        var ask = Action(state.Pending ? "Preparing proposal…" : actionLabel,
            "ChecklistResolutionRequest_" + result.CheckId + "_" + issueIndex,
            UiIcon.Analyze, false);
        ask.HorizontalAlignment = HorizontalAlignment.Stretch;
        ask.IsEnabled = !state.Pending && CanRequestResolution(evidence);
        // The reasons are checked in order and the first match wins: a pending proposal is
        // reported before staleness, and _resolutionUnavailableReason is used only when nothing
        // earlier applies.
        var fixDisabled = state.Pending ? "A proposal for this issue is being prepared."
            : _resultsStale ? "Recheck the saved design before requesting a proposal."
            : evidence.Excluded ? "Review the documented exclusion before proposing a design change."
            : _running ? "Wait for the review to complete."
            : _issueFixRunning ? "Finish this issue fix before requesting another proposal."
            : !_resolutionAvailable ? _resolutionUnavailableReason : null;
        if (fixDisabled != null) ToolTip.SetTip(ask, fixDisabled);
        AutomationProperties.SetName(ask, actionLabel + " for " + ResultTitle(result)
            + (issueIndex >= 0 ? " issue " + (issueIndex + 1) : ""));
        AutomationProperties.SetHelpText(ask, fixDisabled
            ?? "Prepare advice for this exact issue without changing design files.");
        ask.Click += (_, _) =>
        {
            // TaskId is read at click time rather than captured, so a task change since the build
            // yields a request that IsCurrentResolutionRequest rejects.
            if (TaskId is not { } taskId || state.Pending || !CanRequestResolution(evidence))
                return;
            var request = new ChecklistIssueResolutionRequest(taskId, result, evidence, issueIndex);
            if (!IsCurrentResolutionRequest(request))
                return;
            SetIssueResolutionPending(request);
            ResolutionRequested?.Invoke(request);
        };
        panel.Children.Add(ask);
        panel.Children.Add(Text("AI searches the project folder and subfolders first, then TorlaVoWeb and component datasheet links. Task PDF/text attachments are also available. Unconfirmed documents appear under Information needed.", 11));
        // The reason is not repeated under the button while a proposal is pending, since the
        // button label already says "Preparing proposal…".
        if (fixDisabled != null && !state.Pending) panel.Children.Add(Text(fixDisabled, 11));
        if (!string.IsNullOrWhiteSpace(state.Error))
        {
            var error = Text(state.Error, 12);
            error.Name = "ChecklistResolutionError_" + result.CheckId + "_" + issueIndex;
            error.Foreground = Brush.Parse("#A13B32");
            panel.Children.Add(error);
        }
        var header = new StackPanel { Spacing = 2 };
        header.Children.Add(Text(proposal.IsAiSuggested
            ? "Resolution proposal · AI suggested" : "Resolution proposal · Static", 11));
        header.Children.Add(new TextBlock
        {
            Name = "ChecklistResolutionPreview_" + result.CheckId + "_" + issueIndex,
            Text = proposal.Title,
            FontSize = 12, FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap
        });
        var expander = new Expander
        {
            Name = "ChecklistResolution_" + result.CheckId + "_" + issueIndex,
            Header = header, IsExpanded = state.Expanded, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = panel
        };
        // Copies expansion into the shared state so the expander reopens in the same state after
        // RefreshResolutionViews rebuilds it.
        expander.PropertyChanged += (_, change) =>
        {
            if (change.Property == Expander.IsExpandedProperty)
                state.Expanded = expander.IsExpanded;
        };
        return expander;
    }
    /// <summary>
    /// Builds the check-level proposal for a result that has no individual evidence entry, with
    /// each missing input listed under "Information needed".
    /// </summary>
    private Control BuildCheckResolution(CheckResult result)
    {
        var evidence = CheckResolutionEvidence(result);
        var baseline = new ChecklistIssueResolution
        {
            Title = result.MissingInputs.Count > 0
                ? "Provide the required review information" : "Complete this review check",
            Explanation = result.Summary,
            Steps = result.MissingInputs.Count > 0
                ? new[] { "Provide or confirm the information listed below for this saved project revision." }
                : new[] { "Inspect the recorded status and sources, confirm the saved project inputs are available, then rerun this check." },
            Verification = "Rerun this checklist check with the required saved inputs and review its resulting evidence.",
            NeedsDesignContext = true,
            MissingInformation = result.MissingInputs.Select(ReadableInput).ToArray()
        };
        // Index -1 marks the check-level case, which IsCurrentResolutionRequest accepts only when
        // the result has no evidence and its outcome is needs_information or error.
        return BuildIssueResolution(result, evidence, -1, baseline);
    }
    /// <summary>
    /// Builds evidence from the result alone. IsCurrentResolutionRequest rebuilds it and compares
    /// it with SameIssue, so it must depend only on the result's fields.
    /// </summary>
    private static CheckEvidence CheckResolutionEvidence(CheckResult result) => new()
    {
        Source = "Checklist review",
        Description = result.Summary,
        Severity = result.Severity,
        ItemDescriptions = result.MissingInputs.Select(ReadableInput).ToArray(),
        Targets = Array.Empty<CrossProbeTarget>()
    };
    private static SelectableTextBlock ResolutionText(string value) => new()
    {
        Text = value, FontSize = 12, TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// Any unrecognised or null decision falls through to the generic evidence-review label.
    /// </summary>
    private static string ResolutionDecisionLabel(string decision) => decision switch
    {
        "design_change" => "Change the design",
        "symbol_correction" => "Correct the symbol metadata",
        "documented_exception" => "Review a documented exception",
        _ => "Review the engineering evidence"
    };
    /// <summary>
    /// A single gate shared by the ask button, CanFixIssue and the click handlers: the service must
    /// be available, results current, no review or fix running, and the evidence not excluded.
    /// </summary>
    private bool CanRequestResolution(CheckEvidence evidence) => _resolutionAvailable
        && !_resultsStale && !_running && !_issueFixRunning && !evidence.Excluded;
    /// <summary>
    /// The last clause ties the fix to the proposal that was shown. Without a stored AI resolution,
    /// only non-AI guidance is accepted; once one is stored, the proposal must be that same object.
    /// An older view built before a new proposal arrived therefore cannot fix with outdated advice.
    /// </summary>
    private bool CanFixIssue(ChecklistIssueResolutionRequest request,
        IssueResolutionState state, ChecklistIssueResolution proposal, string reportHash)
        => _issueFixAvailable && _issueFixDispatchPending is null
            && request.IssueIndex >= 0
            && request.Result.Outcome == "failed" && !state.Pending
            && CanRequestResolution(request.Evidence)
            && reportHash is not null && reportHash == _resolutionReportHash
            && IsCurrentResolutionRequest(request)
            && _issueResolutions.TryGetValue(
                (request.Result.CheckId, request.IssueIndex), out var boundState)
            && ReferenceEquals(state, boundState)
            && (state.Resolution is null
                ? !proposal.IsAiSuggested
                : ReferenceEquals(state.Resolution, proposal));
    /// <summary>
    /// Returns the first applicable reason in this order, or null when fixing is allowed. For
    /// example, a stale report with a pending proposal reports the recheck message.
    /// </summary>
    private string IssueFixDisabledReason(CheckResult result, CheckEvidence evidence, int issueIndex,
        IssueResolutionState state)
        => issueIndex < 0 ? "Provide the review information and rerun the check to capture an individual issue before fixing it."
        : result.Outcome != "failed" ? "Only an individual finding from a failed check can be fixed."
        : _resultsStale ? "Recheck the saved design before fixing this issue."
        : evidence.Excluded ? "Review the documented exclusion before proposing a design change."
        : _running ? "Wait for the review to complete."
        : _issueFixRunning ? "Finish the current issue fix before starting another fix."
        : state.Pending ? "Wait for this issue's resolution proposal to complete."
        : _issueFixDispatchPending is not null ? "An AI fix is starting."
        : !_resolutionAvailable ? _resolutionUnavailableReason
        : !_issueFixAvailable ? _issueFixUnavailableReason : null;
    /// <summary>
    /// Creates the state on first access, so building the view always returns the same instance for
    /// a key until the dictionary is cleared.
    /// </summary>
    private IssueResolutionState ResolutionState(CheckResult result, int issueIndex)
    {
        var key = (result.CheckId, issueIndex);
        if (!_issueResolutions.TryGetValue(key, out var state))
            _issueResolutions[key] = state = new IssueResolutionState();
        return state;
    }
    /// <summary>
    /// A request is current only when its task matches, the report is bound and fresh, and its
    /// result and issue still match what is bound.
    /// </summary>
    private bool IsCurrentResolutionRequest(ChecklistIssueResolutionRequest request)
    {
        if (TaskId != request.TaskId || _resultsStale || _resolutionReportHash is null)
            return false;
        // Exactly one bound result must carry the CheckId; duplicates or absence reject the
        // request.
        var matches = _boundResults
            .Where(result => result.CheckId == request.Result.CheckId).ToArray();
        if (matches.Length != 1 || !SameResult(matches[0], request.Result)) return false;
        var result = matches[0];
        // Only failed, needs_information and error outcomes can have resolutions requested;
        // results with any other outcome are rejected.
        if (result.Outcome is not "failed" and not "needs_information" and not "error")
            return false;
        // An issue index must lie within the evidence list and its entry must still match the
        // request's evidence. Otherwise only -1 is valid, for a check with no evidence entries.
        return request.IssueIndex >= 0
            ? request.IssueIndex < result.Evidence.Count
              && SameIssue(result.Evidence[request.IssueIndex], request.Evidence)
            : request.IssueIndex == -1 && result.Evidence.Count == 0
              && result.Outcome is "needs_information" or "error"
              && SameIssue(CheckResolutionEvidence(result), request.Evidence);
    }
    private bool TryPendingResolution(ChecklistIssueResolutionRequest request,
        out IssueResolutionState state)
    {
        // Matching by reference to the stored request means a newer request for the same issue
        // supersedes the older one's completion or error.
        if (IsCurrentResolutionRequest(request) && _resolutionAvailable
            && _issueResolutions.TryGetValue((request.Result.CheckId, request.IssueIndex),
                out state) && state.Pending && ReferenceEquals(state.Request, request))
            return true;
        state = null;
        return false;
    }
    /// <summary>
    /// The report is identified by a hash of its JSON serialization. Rebinding identical results
    /// keeps existing proposals and expansion state, while any content change discards them.
    /// </summary>
    private void BindIssueResolutions(IReadOnlyList<CheckResult> results)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(results, ChecklistJson.Options);
        var hash = ChecklistJson.Hash(json);
        if (_resolutionReportHash != hash) _issueResolutions.Clear();
        _resolutionReportHash = hash;
    }
    /// <summary>
    /// Nulling the hash makes IsCurrentResolutionRequest reject every request until results are
    /// bound again, and also clears a pending fix dispatch.
    /// </summary>
    private void ClearIssueResolutions()
    {
        _issueResolutions.Clear();
        _resolutionReportHash = null;
        _issueFixDispatchPending = null;
    }
    /// <summary>
    /// With no selected result, nothing is redrawn.
    /// </summary>
    private void RefreshResolutionViews()
    {
        if (_results.SelectedItem is CheckResult result) ShowResult(result, false);
    }
    /// <summary>
    /// Falls back to comparing JSON serializations, so separately built but equal results count as
    /// the same.
    /// </summary>
    private static bool SameResult(CheckResult first, CheckResult second)
        => ReferenceEquals(first, second)
            || JsonSerializer.Serialize(first, ChecklistJson.Options)
                == JsonSerializer.Serialize(second, ChecklistJson.Options);
    /// <summary>
    /// Null when no locate selection is active.
    /// </summary>
    public CrossProbeTarget SelectedTarget => _selectedLocate?.Target;
    public CheckEvidence SelectedTargetEvidence => _selectedLocate?.Evidence;
    public event Action TargetSelectionCleared;
    /// <summary>
    /// Rows hold the status, the fix area, the results list (2 parts), a row splitter and the
    /// evidence details (3 parts). The minimum heights keep both resizable panes usable when the
    /// splitter is dragged.
    /// </summary>
    private Control BuildResultsPage()
    {
        var results = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,2*,6,3*"),
            RowSpacing = 6,
            Margin = new Thickness(0, 8)
        };
        results.RowDefinitions[2].MinHeight = 112;
        results.RowDefinitions[4].MinHeight = 140;
        _resultEvidence.Content = _resultDetails;
        results.Children.Add(_resultStatus);
        Add(results, _fix, 1);
        Add(results, _results, 2);
        Add(results, new GridSplitter
        {
            Name = "ChecklistResultsDetailSplitter",
            ResizeDirection = GridResizeDirection.Rows,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        }, 3);
        Add(results, _resultEvidence, 4);
        // Called with no result, so the details area starts without a selection.
        ShowResult(null, false);
        return results;
    }
}
