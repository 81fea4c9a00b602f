/*
 * Runs the chat actions of a per-task companion: sending an AI turn for one task, stopping it,
 * accepting the current workspace state, opening the task design in KiCad, preparing a manual
 * change proposal, and showing and approving proposals. The code keeps state per task id in shared
 * dictionaries such as _running, _streaming, _turnFinishes, _conversations and the draft maps. A
 * send registers the task in _turnFinishes and _running, streams chunks into _streaming, and
 * clears all three in its finally blocks. The counters _connectionVersion and _selectionVersion
 * are captured before awaits and compared afterwards, so results for a changed connection or task
 * selection are dropped.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using TorlaVo.AI.Configuration;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Sends either the user's typed prompt (checklistMessage null) or a prepared request
    /// (checklist, review chat or issue fix). All guard checks run before any draft is cleared, so
    /// a rejected send leaves the prompt, attachments and mentions as typed.
    /// </summary>
    private async Task SendTaskMessageAsync(
        string? checklistMessage,
        Guid? preparedIssueTaskId = null,
        CancellationToken issueFixToken = default,
        ChecklistIssueEvidenceCapture? issueEvidence = null,
        ChecklistRunner? issueEvidenceRunner = null,
        CompanionTaskRecord? issueEvidenceTarget = null,
        Guid? targetTaskId = null)
    {
        // An explicit targetTaskId overrides the UI selection, but only prepared requests may use
        // it.
        var id = targetTaskId ?? SelectedId();
        if (targetTaskId.HasValue && checklistMessage is null)
            throw new PluginException("A review chat requires its own prepared request.");
        if (preparedIssueTaskId.HasValue && preparedIssueTaskId != id)
            throw new PluginException("The selected task changed before this issue fix could start.");
        // An issue fix in progress blocks other sends on the task, except the prepared call that
        // belongs to that same fix.
        if (_issueFixRuns.ContainsKey(id) && preparedIssueTaskId != id)
            throw new PluginException("Wait for this task's issue fix request to finish.");
        if (_issueResolutionRuns.ContainsKey(id))
            throw new PluginException("Wait for this task's AI proposal to finish before sending another request.");
        if (_checklistRuns.ContainsKey(id))
            throw new PluginException("Wait for this task's checklist review, or stop the review before sending an AI request.");
        if (_accessChanges.Contains(id))
            throw new PluginException("Wait for this task's access change to finish before sending.");

        var key = _key();
        var endpoint = ServerUrl.Normalize(_settings().ApiUrl, true) + "/v1";
        // Hashing endpoint and key together means that changing either one counts as a new
        // connection.
        var identity = Files.Hash(endpoint + "\n" + key);
        if (_connectionIdentity != identity)
        {
            // The first send only records the identity; later changes call ConnectionChanged
            // before the new identity is stored.
            if (_connectionIdentity != null)
                ConnectionChanged();
            _connectionIdentity = identity;
        }

        issueFixToken.ThrowIfCancellationRequested();
        // Evidence and its runner must come as a pair, and a target needs evidence. With evidence,
        // the call must be this task's prepared request, and the evidence belongs either to this
        // task or to the parent of the target. For example, evidence for task A with target B is
        // accepted only when id is B and B.ParentTaskId is A.
        var evidenceValid = (issueEvidence is null) == (issueEvidenceRunner is null)
            && (issueEvidenceTarget is null || issueEvidence is not null)
            && (issueEvidence is null ||
                checklistMessage is not null &&
                preparedIssueTaskId == id &&
                (issueEvidenceTarget is null
                    ? issueEvidence.TaskId == id
                    : issueEvidenceTarget.Id == id && issueEvidenceTarget.ParentTaskId == issueEvidence.TaskId));
        if (!evidenceValid)
            throw new PluginException("Issue documents can only be supplied with this task's prepared Fix now request.");
        if (_running.ContainsKey(id))
            throw new PluginException("This task already has an active turn. Switch tasks to run another conversation.");
        if (_attachmentImports.Contains(id))
            throw new PluginException("Wait for attached files to finish loading before sending.");

        // Prepared requests ignore the prompt box and send no draft attachments or mentions.
        var message = checklistMessage ?? _prompt.Text ?? "";
        CompanionAttachment[] attachments = checklistMessage is null
            ? DraftAttachments(id).ToArray()
            : [];
        CompanionMentionItem[] mentions = checklistMessage is null
            ? _mentionDrafts.GetValueOrDefault(id)?.ToArray() ?? []
            : [];
        // A prepared message that is blank also fails here, because it has no attachments.
        if (string.IsNullOrWhiteSpace(message) && attachments.Length == 0)
            throw new PluginException("Enter a request or attach input first.");
        // The key is checked after the blank-input check, so an empty request reports missing
        // input before it reports a missing sign-in.
        if (string.IsNullOrWhiteSpace(key))
            throw new PluginException("Sign in on Connection to use AI assistance.");

        // Captured once for this turn; stream chunks and session events compare against it to
        // notice a connection change.
        var connectionVersion = _connectionVersion;
        // A session is created on first use per task and then reused across turns. Its event
        // handlers keep the connection version from the turn that created it.
        if (!_conversations.TryGetValue(id, out var session))
        {
            session = new CompanionAiSession(
                id,
                _tools,
                new AiProviderSettings
                {
                    Provider = AiProviderType.TorlaVoWeb,
                    Endpoint = endpoint,
                    ModelId = "pcb-assist-lite",
                    ApiKey = key,
                },
                null,
                _questions,
                _attachments,
                _externalMcp,
                _externalApprovals,
                _mentions);
            session.Activity += activity => UpdateAiActivity(id, connectionVersion, activity);
            session.ActivityChanged += activityEvent => ReceiveActivity(id, connectionVersion, activityEvent);
            _conversations.Add(id, session);
        }

        // Drafts are cleared only for typed prompts, after every guard has passed.
        if (checklistMessage is null)
        {
            _prompt.Text = "";
            _drafts[id] = "";
            _attachmentDrafts[id] = [];
            _mentionDrafts[id] = [];
            _mentionPicker?.Reset();
        }

        // The turn stops when the view closes or the issue fix token is cancelled; _running holds
        // this source so CancelAsync can also cancel it.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token, issueFixToken);
        // Continuations run asynchronously, so code awaiting the turn's finish does not run inline
        // inside the finally block below.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _turnFinishes.Add(id, finished);
        _running.Add(id, cancellation);
        using var progress = BeginTaskActivity(id, "Waiting for AI response", true);
        var output = new StringBuilder();
        var notifyFinished = true;
        try
        {
            // Attachments are refreshed before streaming starts.
            await RefreshAttachmentsAsync();
            // Picks the stream overload: a plain request, issue evidence for this task, or issue
            // evidence applied to a target task.
            var stream = issueEvidence is null
                ? session.StreamAsync(message, attachments, mentions, cancellation.Token)
                : issueEvidenceTarget is null
                    ? session.StreamAsync(message, issueEvidence, issueEvidenceRunner!, cancellation.Token)
                    : session.StreamAsync(message, issueEvidence, issueEvidenceRunner!, issueEvidenceTarget, cancellation.Token);
            await foreach (var chunk in stream)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // A connection change during streaming is handled like a cancellation, so no
                // output is shown for the old connection.
                if (connectionVersion != _connectionVersion)
                    throw new OperationCanceledException(cancellation.Token);

                output.Append(chunk);
                // _streaming always holds the full text received so far, not just the last chunk.
                _streaming[id] = output.ToString();
                progress.Description = $"Receiving response ({output.Length:N0} characters)";
                RefreshTaskActivities();
                if (_selected == id)
                {
                    // The selection is checked again after the await, because the user may switch
                    // tasks while the task loads.
                    var task = await _tasks.GetAsync(id, cancellation.Token);
                    if (_selected == id)
                        ShowMessages(task);
                }
            }

            if (connectionVersion == _connectionVersion)
                _status("Task response complete. Other tasks continue independently.");
        }
        catch (OperationCanceledException)
        {
            // A stopped turn records a cancelled event and skips RecordRailTurnFinished.
            notifyFinished = false;
            await _tasks.RecordEventAsync(
                id,
                "cancelled",
                "AI turn stopped. Earlier completed edits remain recorded in this task. An already-started external operation may have an unknown outcome; inspect saved state and its destination before retrying.",
                default);
        }
        catch (Exception ex)
        {
            // A PluginException message is shown as it is; any other exception gets a generic
            // retry message.
            var explanation = ex is PluginException plugin
                ? plugin.Message
                : "AI request failed unexpectedly. Retry, or restart the companion if the problem continues.";
            await _tasks.RecordEventAsync(
                id,
                "ai_error",
                explanation + " Earlier completed edits remain in task history. An already-started external operation may have completed.",
                default);
            // The failed prompt is restored only for typed requests, and only where the user has
            // not typed new text. The prompt box is used for the selected task, the stored draft
            // for a task that is not selected.
            var restored = false;
            if (checklistMessage is null && _selected == id && string.IsNullOrWhiteSpace(_prompt.Text))
            {
                _prompt.Text = _drafts[id] = message;
                restored = true;
            }
            else if (checklistMessage is null && _selected != id && string.IsNullOrWhiteSpace(_drafts.GetValueOrDefault(id)))
            {
                _drafts[id] = message;
                restored = true;
            }

            // Attachments and mentions are restored only with a restored prompt and only if no
            // newer ones were added.
            if (restored && DraftAttachments(id).Count == 0)
                _attachmentDrafts[id] = attachments.ToList();
            if (restored && (_mentionDrafts.GetValueOrDefault(id)?.Count ?? 0) == 0)
                _mentionDrafts[id] = mentions.ToList();
            if (connectionVersion == _connectionVersion)
                _status(explanation);
        }
        finally
        {
            // The nested finally ensures _turnFinishes is cleared and waiters are released even if
            // ReloadTasksAsync throws.
            try
            {
                _running.Remove(id);
                _streaming.TryRemove(id, out _);
                if (notifyFinished)
                    RecordRailTurnFinished(id);
                if (!_closing.IsCancellationRequested)
                    await ReloadTasksAsync(_selected);
            }
            finally
            {
                _turnFinishes.Remove(id);
                finished.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Stops the most specific activity for the selected task. A pending issue fix or AI proposal
    /// without a running turn is cancelled alone and the task is kept. Otherwise any running turn
    /// is cancelled, and the task is cancelled in the store even when no turn was running.
    /// </summary>
    private async Task CancelAsync()
    {
        var id = SelectedId();
        if (_issueFixRuns.TryGetValue(id, out var issueFix) && !_running.ContainsKey(id))
        {
            issueFix.Cancel();
            _status("Issue fix request stopped. The finding and resolution proposal were retained.");
            return;
        }

        if (_issueResolutionRuns.TryGetValue(id, out var resolution) && !_running.ContainsKey(id))
        {
            resolution.Cancel();
            _status("AI issue proposal stopped. The existing proposal and task were retained.");
            return;
        }

        if (_running.TryGetValue(id, out var running))
            running.Cancel();
        await _tasks.CancelAsync(id, _closing.Token);
        await ReloadTasksAsync(id);
        _status("AI stopped and task cancelled. An already-started external operation may have an unknown outcome. Review / resume this task before another AI turn.");
    }

    /// <summary>
    /// After confirmation, accepts the workspace as the new baseline and clears the task's
    /// proposals. Removing the conversation makes the next send build a new AI session.
    /// </summary>
    private async Task ResumeAsync()
    {
        var id = SelectedId();
        if (_running.ContainsKey(id))
            throw new PluginException("Stop or finish this task's AI turn before resuming.");

        var task = await _tasks.GetAsync(id, _closing.Token);
        var content = new StackPanel { Margin = new Thickness(24), Spacing = 12 };
        content.Children.Add(Label(
            "Review the files and Git status in:\n" + task.WorkspacePath +
            "\n\nAccepting the current state establishes a new expected baseline. The original task baseline is retained. No files, commits or branches are changed.",
            13));
        if (!await ConfirmAsync("Review current workspace", content, "Accept current state"))
            return;

        using var progress = BeginTaskActivity(id, "Reviewing workspace baseline", false);
        await _tasks.AcceptCurrentStateAsync(id, _closing.Token, null);
        _tools.ClearProposals(id);
        _conversations.Remove(id);
        await ReloadTasksAsync(id);
    }

    private async Task OpenInKiCadAsync()
    {
        var id = SelectedId();
        // The selection version detects a switch away from this task and back again during the
        // await, which an id comparison alone would miss.
        var version = _selectionVersion;
        var task = await _tasks.GetAsync(id, _closing.Token);
        if (_selected != id || version != _selectionVersion)
            return;

        var path = DesignPath(task);
        // The editor is launched on the thread pool so the UI is not blocked while it starts.
        await Task.Run(() => KicadLauncher.Open(path, _settings().KicadExecutable));
        await _tasks.RecordEventAsync(
            id,
            "editor_opened",
            "Opened " + path + ". Close this editor before applying saved-file proposals. Relaunch the companion from it to bind its editor context.",
            default);
        _status("Opened the task design in KiCad. Relaunch its plugin to bind to that editor.");
    }

    /// <summary>
    /// Builds a manual change form: index 0 moves a PCB footprint to X/Y, index 1 sets a schematic
    /// field. It then hands the JSON arguments to the matching propose tool for a detached,
    /// reviewed proposal.
    /// </summary>
    private async Task PrepareChangeAsync()
    {
        var id = SelectedId();
        var version = _selectionVersion;
        // True when the task's selected sheet has a parent, that is, when a child sheet is
        // selected.
        var childSheetSelected = _navigation.TryGetValue(id, out var navigation) &&
            navigation.Sheets.Any(sheet =>
                sheet.Key == _selectedSheets.GetValueOrDefault(id) && sheet.ParentKey != null);
        var content = new StackPanel { Margin = new Thickness(24), Spacing = 10 };
        var kind = new ComboBox
        {
            ItemsSource = new[] { "Move PCB footprint", "Change schematic field" },
            SelectedIndex = _document.SelectedIndex,
        };
        var reference = new TextBox { PlaceholderText = "J2 or R1" };
        var x = new TextBox { Text = "0" };
        var y = new TextBox { Text = "0" };
        var field = new ComboBox
        {
            ItemsSource = new[] { "Value", "Footprint", "Datasheet" },
            SelectedIndex = 0,
        };
        var value = new TextBox();
        Field(content, "Change", kind);
        Field(content, "Reference", reference);
        Field(content, "PCB X / Y (mm)", x);
        // The Y box is added without its own label, under the shared "PCB X / Y" label.
        content.Children.Add(y);
        Field(content, "Schematic field", field);
        content.Children.Add(value);
        content.Children.Add(Label(
            "This creates a detached proposal using TorlaVo edit commands, then compares DQA/DRC/ERC results. No file or editor changes until reviewed.",
            12));
        if (!await ConfirmAsync("Prepare reviewed change", content, "Prepare proposal"))
            return;
        // This check happens after the dialog closes, so the entered values are lost if it throws.
        if (kind.SelectedIndex == 1 && childSheetSelected)
            throw new PluginException("This manual field form targets the root sheet only. Select the root sheet, or request a child-sheet edit through AI using its saved document path.");

        using var progress = BeginTaskActivity(id, "Preparing reviewed change", false);
        if (kind.SelectedIndex == 1)
            await ValidateSchematicProposalReferenceAsync(id, reference.Text ?? "");

        var arguments = kind.SelectedIndex == 0
            ? JsonSerializer.SerializeToElement(new
            {
                document = "board",
                reference = reference.Text,
                xMm = double.Parse(x.Text ?? "", CultureInfo.InvariantCulture),
                yMm = double.Parse(y.Text ?? "", CultureInfo.InvariantCulture),
            })
            : JsonSerializer.SerializeToElement(new
            {
                document = "schematic",
                reference = reference.Text,
                fieldName = field.SelectedItem?.ToString(),
                value = value.Text,
            });
        await _tools.PrepareForReviewAsync(
            id,
            kind.SelectedIndex == 0 ? "propose_move_footprint" : "propose_schematic_field",
            arguments,
            _closing.Token);
        // The changes view opens only if the same task is still selected with no selection change
        // in between.
        if (_selected == id && version == _selectionVersion)
            ShowChangesView();
    }

    /// <summary>
    /// Handles a proposal raised on a connection. It is ignored if the view is closing, the
    /// connection has changed, or the proposal is no longer listed for its task.
    /// </summary>
    private async Task ReceiveProposalAsync(CompanionProposal proposal, int connection)
    {
        bool StillCurrent() =>
            !_closing.IsCancellationRequested &&
            connection == _connectionVersion &&
            _tools.GetProposals(proposal.TaskId).Any(p => p.Id == proposal.Id);

        if (!StillCurrent())
            return;

        var task = await _tasks.GetAsync(proposal.TaskId, _closing.Token);
        // Checked again because the proposal may be withdrawn, or the connection may change, while
        // the task loads.
        if (!StillCurrent())
            return;

        QueueChangeApproval(proposal, task);
        RefreshTaskActivities();
        if (_selected == task.Id)
        {
            _proposalList.ItemsSource = _tools.GetProposals(task.Id);
            // A pending approval for the task is selected ahead of the proposal that just arrived.
            _proposalList.SelectedItem = PendingChangeForTask(task.Id)?.Proposal ?? proposal;
            ShowChangesView();
            ShowCompactChat();
        }

        // The status reports whether a pending approval is waiting or only the preview was kept.
        _status(PendingChangeForTask(task.Id) != null
            ? "Approval required in " + task.Title + "; review the proposed change, then approve or reject it."
            : "The change preview is retained in '" + task.Title + "'. Resume or review this chat's current state before deciding.");
    }

    private void ShowProposal()
    {
        ShowProposalGraphics(_proposalList.SelectedItem as CompanionProposal);
        RefreshProposalApprovalControls();
    }

    /// <summary>
    /// Approves the proposal selected in the list, but only if it has a current approval entry.
    /// </summary>
    private async Task ApplyAsync()
    {
        if (_proposalList.SelectedItem is not CompanionProposal proposal ||
            ApprovalForProposal(proposal) is not { } approval)
            throw new PluginException("Select a current prepared change first.");

        await ApproveChangeAsync(approval);
    }
}
