using TorlaVo.AI.Configuration;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

/// <summary>
/// The checklist panel's Run checklist, Prepare fixes and Fix now: a run of the selected task's
/// checklist (AI checks through the same model route and key as the chat), and the fix chats
/// created under the review for its findings.
/// </summary>
public sealed partial class CompanionView
{
    /// <summary>
    /// Runs the panel's checklist snapshot on the selected task's saved design, one run per task at
    /// a time; Stop review cancels it. The report is kept for the task and its results shown.
    /// </summary>
    private async Task RunChecklistAsync(ChecklistDefinition definition)
    {
        var id = SelectedId();
        if (_checklistRuns.ContainsKey(id)) throw new PluginException("This task's checklist review is already running.");
        if (_running.ContainsKey(id)) throw new PluginException("Wait for this task's AI turn to finish before running the checklist.");
        if (definition.Checks.Any(check => check.Enabled && check.Kind == CheckKinds.Ai) && string.IsNullOrWhiteSpace(_key()))
            throw new PluginException("Sign in on Connection to run the checklist's AI checks.");
        var task = await _tasks.GetAsync(id, _closing.Token);
        var evaluator = new ChecklistAiEvaluator(new AiProviderSettings
        {
            Provider = AiProviderType.TorlaVoWeb, Endpoint = ServerUrl.Normalize(_settings().ApiUrl, true) + "/v1", ModelId = "pcb-assist-lite", ApiKey = _key()
        });
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _checklistRuns.Add(id, cancellation);
        _checklistFinishes.Add(id, finished);
        using var activity = BeginTaskActivity(id, "Running checklist " + definition.Title, true);
        var progress = new Progress<ChecklistProgress>(step =>
        {
            activity.Description = step.Message;
            if (_checklistPanel.TaskId == id) _checklistPanel.SetRunStatus($"{step.Message} ({step.CompletedCount}/{step.TotalCount})", true);
        });
        ChecklistRunReport report;
        try
        {
            if (_checklistPanel.TaskId == id) _checklistPanel.SetRunStatus("Starting the review…", true);
            report = await Task.Run(() => CreateChecklistRunner().RunAsync(
                new ChecklistRunRequest { Task = task, Definition = definition }, evaluator, progress, cancellation.Token), cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested && !_closing.IsCancellationRequested)
        {
            if (_checklistPanel.TaskId == id) _checklistPanel.SetRunStatus("Review stopped.", false);
            return;
        }
        catch (PluginException error)
        {
            if (_checklistPanel.TaskId == id) _checklistPanel.SetRunStatus("Review failed. " + error.Message, false);
            throw;
        }
        finally
        {
            // The run is unregistered before its results are shown, so fixes may be prepared from them at once.
            _checklistRuns.Remove(id);
            _checklistFinishes.Remove(id);
            finished.TrySetResult();
            RefreshRailNotifications();
        }
        _checklistReports[(id, definition.Id)] = report;
        if (_checklistPanel.TaskId != id) return;
        _checklistPanel.SetRunStatus(report.Cancelled ? "Review stopped." : "Review finished.", false);
        _checklistPanel.BindResults(report.Results);
        if (!report.InputStable)
            _checklistPanel.MarkResultsStale(report.Cancelled ? "The review was stopped before every check ran."
                : "The saved design or checklist changed while the review ran.");
        else if (!ReferenceEquals(definition, _checklistPanel.CurrentDefinition))
            await RefreshChecklistStalenessAsync(id);
    }

    /// <summary>Prepare fixes: the selected findings go to a new chat under the review, with the task's Access.</summary>
    private async Task StartReviewFixAsync(IReadOnlyList<CheckResult> selected)
    {
        var id = SelectedId();
        if (await PrepareChecklistFixAsync(id, selected, _closing.Token) is not { } prepared) return;
        var child = await CreateAndSelectReviewChildAsync(id, prepared.Title, _closing.Token);
        await SendTaskMessageAsync(prepared.Message, targetTaskId: child.Id);
    }

    /// <summary>
    /// Fix now: the issue's handoff (ChecklistIssueFixPrompt) with its captured evidence goes to a
    /// new chat under the review; the review's issue fix stays registered until that turn ends.
    /// </summary>
    private async Task StartIssueFixAsync(ChecklistIssueFixRequest request)
    {
        var id = request.Issue.TaskId;
        if (_selected != id || _checklistPanel.CurrentDefinition is not { } definition
            || !_checklistReports.TryGetValue((id, definition.Id), out var report) || _checklistRuns.ContainsKey(id))
            throw new PluginException("Select this task and finish its review before using Fix now.");
        if (_issueFixRuns.ContainsKey(id)) throw new PluginException("Wait for this task's issue fix request to finish.");
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _issueFixRuns.Add(id, cancellation);
        _issueFixFinishes.Add(id, finished);
        try
        {
            var review = await _tasks.GetAsync(id, cancellation.Token);
            var message = ChecklistIssueFixPrompt.Create(request, definition,
                new ChecklistIssueFixReview(report.RunId, report.TaskId, report.ChecklistId, report.InputStable, report.Fingerprint, report.Results), review);
            var runner = CreateChecklistRunner();
            var evidence = await runner.CaptureIssueAsync(review, definition, report, request.Issue, cancellation.Token);
            var child = await CreateAndSelectReviewChildAsync(id, ReviewFixChatTitle(request.Issue.Evidence.Description), cancellation.Token);
            await SendTaskMessageAsync(message, child.Id, cancellation.Token, evidence, runner, child, child.Id);
        }
        finally
        {
            _issueFixRuns.Remove(id);
            _issueFixFinishes.Remove(id);
            finished.TrySetResult();
        }
    }
}
