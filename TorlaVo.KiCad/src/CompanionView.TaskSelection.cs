/*
 * Builds the companion's settings page, connects to a live KiCad editor, and keeps the task list,
 * the selected task's workspace and its saved-design checks in sync. Most methods share the
 * selected task id and two counters, `_selectionVersion` and `_connectionVersion`. A method reads
 * the counter before an await and compares it afterwards, so results that arrive after the user
 * picked another task, or after the connection changed, are dropped instead of being shown. Task
 * selection saves and restores the prompt draft, rebinds messages, proposals and attachments, then
 * may load the saved design. Analysis and simulation record a summary event on the task before any
 * UI update.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Core.Presentation;
using TorlaVo.KiCad.Engineering;
using LiveMarkdown.Avalonia;
using TorlaVo.AI;
using TorlaVo.Simulation;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Keyed by task id, this holds the pending proposal whose restore failed, together with its
    /// explanation, the connection version and the task's access revision at the time.
    /// </summary>
    private readonly Dictionary<Guid, ExpiredChangeApproval> _expiredChangeApprovals = [];
    /// <summary>
    /// Project file reported by the live editor; it stays null in saved-design mode or after a
    /// failed capture.
    /// </summary>
    private string? _nativeProjectFile;
    public Control BuildSettings()
    {
        // Later calls reuse the cached page, so controls are not rebuilt and handlers are not
        // attached again.
        if (_settingsPage is not null) return _settingsPage;
        StackPanel page = new()
        {
            Spacing = 10,
            Margin = new Thickness(14)
        };
        page.Children.Add(Label("AI assistance", 18));
        page.Children.Add(Label("AI uses the account and environment selected under Settings / Connection. Each task keeps its own conversation. Changing the connection stops active AI turns; your task history is retained.", 13));
        page.Children.Add(BuildChecklistSettings());
        page.Children.Add(Label("Companion MCP server", 18));
        page.Children.Add(Label("Allow an MCP client such as Codex or Claude to inspect tasks, analyze saved designs and prepare changes. Applying changes follows each task's Access; approval is required by default.", 13));
        _mcpEnabled.IsChecked = _mcp is not null;
        _mcpEnabled.IsCheckedChanged += async (_, _) =>
        {
            // While `_mcpTransition` is set, checkbox changes are ignored, so setting `IsChecked`
            // during an enable or disable does not start another transition.
            if (!_mcpTransition) await SafeAsync(() => SetMcpEnabledAsync(_mcpEnabled.IsChecked == true));
        };
        page.Children.Add(_mcpEnabled);
        page.Children.Add(_mcpStatus);
        _copyMcp = Button("Copy MCP connection details", async () =>
        {
            if (_mcp?.Endpoint is null) throw new PluginException("Enable MCP first.");
            TopLevel? top = TopLevel.GetTopLevel(this);
            IClipboard? clipboard = top?.Clipboard;
            if (clipboard is null) throw new PluginException("Clipboard unavailable.");
            // The clipboard receives indented JSON with `endpoint` and `headers.Authorization` set
            // to "Bearer " plus the current access token.
            await clipboard.SetTextAsync(JsonSerializer.Serialize(new
            {
                endpoint = _mcp.Endpoint,
                headers = new { Authorization = $"Bearer {_mcp.AccessToken}" }
            }, new JsonSerializerOptions { WriteIndented = true }));
            _status("MCP connection details copied. This token grants access to local companion tasks; keep it private.");
        });
        // The copy button is usable only while an MCP server instance exists.
        _copyMcp.IsEnabled = _mcp is not null;
        page.Children.Add(_copyMcp);
        page.Children.Add(Label("MCP is off by default. Your enable choice is saved; each launch uses a new temporary token. Access is restricted to this computer. Disabling MCP or closing the companion revokes the current token.", 12));
        page.Children.Add(new Separator());
        // Without a save callback a no-op is passed, so the external settings view can still call
        // it.
        _externalSettings = new CompanionExternalMcpSettingsView(_settings, _saveSettings ?? (() => { }), ExternalMcpSettingsChanged, _status, null, _externalMcp.ListToolsAsync);
        page.Children.Add(_externalSettings);
        return _settingsPage = new ScrollViewer { Content = page };
    }
    private async Task ConnectEditorAsync(bool reportFailure)
    {
        // Both fields are cleared before capturing, so a half-finished capture never leaves a
        // stale editor bound. Only `PluginException` is handled below; other exceptions propagate
        // to the caller.
        _native = null;
        _nativeProjectFile = null;
        try
        {
            KicadSessionBridge native = new(_editor, _settings().KicadExecutable);
            KicadSessionContext context = await native.CaptureAsync(_closing.Token);
            _native = native;
            _nativeProjectFile = context.ProjectFile;
            _source.Text = context.ProjectFile;
            _binding.Text = $"KiCad {context.Version} · {context.Editor} · {Path.GetFileName(context.ProjectFile)} · {context.SelectedIds.Count} selected";
        }
        catch (PluginException ex)
        {
            _native = null;
            _nativeProjectFile = null;
            _binding.Text = "Saved-design mode · launch from KiCad to connect a live editor";
            if (reportFailure)
                _status(ex.Message);
        }
    }
    /// <summary>
    /// Rebuilds the task list, restores pending proposals, and tracks proposals that could not be
    /// restored. `select` names the task to show, if the user has not moved the selection
    /// meanwhile.
    /// </summary>
    private async Task ReloadTasksAsync(Guid? select = null)
    {
        int version = _selectionVersion;
        int connection = _connectionVersion;
        IReadOnlyList<CompanionTaskRecord> tasks = await _tasks.ListAsync(_closing.Token);
        IReadOnlyList<CompanionProposalRestoreOutcome> restored = await _tools.RestorePendingProposalsAsync(tasks, _closing.Token);
        // A connection change during the awaits makes these results stale, so nothing is bound.
        if (_closing.IsCancellationRequested || connection != _connectionVersion)
            return;
        foreach (CompanionTaskRecord task in tasks)
        {
            // Each restored proposal is queued for approval under its task.
            foreach (CompanionProposal proposal in _tools.GetProposals(task.Id))
                QueueChangeApproval(proposal, task);
            CompanionProposalRestoreOutcome? problem = restored.FirstOrDefault(outcome => outcome.TaskId == task.Id);
            if (problem?.ProposalId is Guid proposalId)
            {
                // An expired approval is recorded only when restore reported a proposal id and the
                // task now has no live proposals.
                if (_tools.GetProposals(task.Id).Count == 0)
                {
                    // The record is replaced only when one of its fields differs, so an unchanged
                    // record keeps its existing instance.
                    if (!_expiredChangeApprovals.TryGetValue(task.Id, out ExpiredChangeApproval? approval)
                        || approval.ProposalId != proposalId
                        || approval.Connection != connection
                        || approval.Explanation != problem.Message
                        || approval.AccessRevision != task.AccessRevision)
                        _expiredChangeApprovals[task.Id] = new ExpiredChangeApproval(
                            task.Id, proposalId, problem.Message, connection, task.AccessRevision);
                    // Skips the removal below, keeping the expired record for this task.
                    continue;
                }
            }
            // Reached when the task has no restore problem, the problem has no proposal id, or
            // live proposals remain; any old expired record is dropped.
            _expiredChangeApprovals.Remove(task.Id);
        }
        // If a selection happened during the awaits, the current selection wins over `select`;
        // otherwise `select` is used, falling back to the current selection.
        Guid? target = version == _selectionVersion ? select ?? _selected : _selected;
        BindTaskGroups(tasks);
        // When the target task is gone from the list, the first task is selected instead.
        _taskList.SelectedItem = tasks.FirstOrDefault(task => task.Id == target) ?? tasks.FirstOrDefault();
        if (tasks.Count == 0)
            ClearSelectedTask();
    }
    /// <summary>
    /// Switches the workspace to `task`. With `loadDesign` set, it also loads the saved design when
    /// the project has a board or schematic next to it.
    /// </summary>
    private async Task SelectTaskAsync(CompanionTaskRecord task, bool loadDesign = true)
    {
        _mentionPicker?.Reset();
        // The prompt text is saved as the previous task's draft before switching. Reselecting the
        // same task saves it and then restores it unchanged.
        if (_selected is Guid previous)
            _drafts[previous] = _prompt.Text ?? string.Empty;
        bool changedTask = _selected != task.Id;
        _selected = task.Id;
        _selectedTaskKind = task.Kind;
        if (changedTask)
        {
            // `_taskSelectionVersion` counts only real task changes, while `_selectionVersion`
            // below is bumped on every call.
            _taskSelectionVersion++;
            _reviewChangesOpen = false;
            _reviewChatDrawer.IsExpanded = false;
        }
        ShowSelectedTaskWorkspace();
        if (changedTask)
            RevisionTargetChanged?.Invoke();
        AcknowledgeRailTask(task.Id);
        RefreshTaskAccess(task);
        _messages.IsVisible = true;
        _prompt.Text = _drafts.GetValueOrDefault(task.Id, string.Empty);
        RefreshQuestionComposer();
        _selectionVersion++;
        // With no project file the repository folder name is used; trimming the trailing separator
        // makes "C:\repo\" give "repo" instead of an empty name.
        string projectName = Path.GetFileNameWithoutExtension(task.ProjectFile)
            ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(task.RepositoryPath));
        _taskContext.Text = $"{projectName} / {task.Title}\n{CompanionTaskKinds.GetDisplayName(task.Kind)} · {task.Mode} · {task.Branch}";
        _taskContext.MaxLines = 3;
        _taskContext.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(_taskContext, $"{task.Title}\n{task.Mode} · {task.Branch}\n{task.WorkspacePath}");
        AutomationProperties.SetHelpText(_taskContext, task.WorkspacePath);
        ShowMessages(task);
        _proposalList.ItemsSource = _tools.GetProposals(task.Id);
        _proposalList.SelectedIndex = _tools.GetProposals(task.Id).Count > 0 ? 0 : -1;
        _viewer.Snapshot = null;
        ClearNavigation();
        _findingList.ItemsSource = null;
        _findings.Text = "Saved task files · select PCB or Schematic, then Load, Analyze or Simulate.";
        // Captured after the bump above, so a later selection makes the checks after each await
        // return early.
        int selectionVersion = _selectionVersion;
        await RefreshAttachmentsAsync();
        if (_selected != task.Id || selectionVersion != _selectionVersion)
            return;
        await BindChecklistAsync(task);
        if (_selected != task.Id || selectionVersion != _selectionVersion)
            return;
        // Review views shown for another task are replaced by this task's saved snapshots.
        if (IsDesignReviewTask && _checklistGraphics.Content is not null && _checklistGraphicsTask != task.Id)
            await RefreshChecklistGraphicsAsync(task.Id);
        // For a project path "board.kicad_pro", this checks "board.kicad_pcb" and
        // "board.kicad_sch". Mentions were already reset at the start, so they are not reset
        // again.
        if (loadDesign && task.ProjectPath is not null
            && (File.Exists(Path.ChangeExtension(task.ProjectPath, ".kicad_pcb"))
                || File.Exists(Path.ChangeExtension(task.ProjectPath, ".kicad_sch"))))
            await LoadSavedDesignAsync(resetMentions: false);
    }
    /// <summary>
    /// Passes the task's streaming output, reference context, pending question id and running
    /// state, so the message view matches current activity.
    /// </summary>
    private void ShowMessages(CompanionTaskRecord task)
    {
        _messages.Update(task, _streaming.GetValueOrDefault(task.Id),
            _referenceContexts.GetValueOrDefault(task.Id), _questions.GetPending(task.Id)?.RequestId,
            _running.ContainsKey(task.Id));
    }
    /// <summary>
    /// Throws a user-facing error when no task is selected.
    /// </summary>
    private Guid SelectedId() => _selected ?? throw new PluginException("Create or select a task first.");
    private string? DesignPath(CompanionTaskRecord task) => SelectedDesignPath(task);
    private Task LoadDesignAsync() => LoadSavedDesignAsync(resetMentions: true);
    /// <summary>
    /// Only user-started loads (`LoadDesignAsync`) reset the mention picker.
    /// </summary>
    private async Task LoadSavedDesignAsync(bool resetMentions)
    {
        if (resetMentions)
            _mentionPicker?.Reset();
        Guid id = SelectedId();
        int version = _selectionVersion;
        using TaskActivity progress = BeginTaskActivity(id, "Loading design and sheet hierarchy", inline: false);
        CompanionTaskRecord task = await _tasks.GetAsync(id, _closing.Token);
        DesignNavigationIndex navigation = await GetNavigationAsync(task, refresh: true);
        // If the selection changed while loading, the navigation is discarded.
        if (_selected != id || version != _selectionVersion)
            return;
        // Document index 0 shows the board view; any other index shows the schematic.
        ShowNavigation(navigation, _document.SelectedIndex == 0 ? DesignKind.Board : DesignKind.Schematic);
        await RefreshChecklistStalenessAsync(id);
        _findingList.ItemsSource = null;
        CompanionTaskRecord refreshed = await _tasks.GetAsync(id, _closing.Token);
        // The task is read again after the refresh steps, so the message view shows its current
        // record.
        if (_selected == id && version == _selectionVersion)
            ShowMessages(refreshed);
    }
    /// <summary>
    /// `operation` is "analyze" or "simulate"; it picks the progress text, the engine call and the
    /// report shown.
    /// </summary>
    private async Task RunEngineeringAsync(string operation)
    {
        Guid id = SelectedId();
        int version = _selectionVersion;
        using TaskActivity progress = BeginTaskActivity(id,
            operation == "simulate" ? "Running simulation" : "Running DQA / DRC / ERC", inline: false);
        CompanionTaskRecord task = await _tasks.GetAsync(id, _closing.Token);
        if (_selected != id || version != _selectionVersion)
            return;
        string path = DesignPath(task);
        DesignNavigationIndex navigation = await GetNavigationAsync(task, refresh: true);
        // The board snapshot is used when its path matches the selected design path; otherwise the
        // sheet with that file path is used. If neither matches, an error is thrown.
        DesignSnapshot snapshot = navigation.BoardSnapshot is { } board && Files.SamePath(board.Path, path)
            ? board
            : navigation.Sheets.FirstOrDefault(sheet => Files.SamePath(sheet.FilePath, path))?.Snapshot
                ?? throw new PluginException("The selected saved design is unavailable.");
        _status(operation == "simulate" ? "Running available simulation checks…" : "Running TorlaVo DQA and design rules…");
        EngineeringAnalysis? analysis = operation == "analyze"
            ? await _engineering.AnalyzeAsync(snapshot, _closing.Token) : null;
        SimulationCheckResult? simulation = operation == "simulate"
            ? await _engineering.SimulateAsync(snapshot, _closing.Token) : null;
        // Without an analysis, the summary comes from the simulation result and refers the user to
        // Design for the full findings.
        string summary = analysis is not null
            ? $"{snapshot.Summary}\nSaved content {snapshot.ContentHash}\n{analysis.ErrorCount} errors · {analysis.WarningCount} warnings\n{analysis.ScopeNote}"
            : $"Saved content {snapshot.ContentHash}\nSimulation engine ran: {simulation!.EngineRan}; {simulation.Findings.Count} findings. Inspect Design for complete results.";
        await _tasks.RecordEventAsync(id, operation, summary, _closing.Token);
        // The event is recorded above whatever the selection is, but the viewer and findings are
        // updated only if this task is still selected.
        if (_selected == id && version == _selectionVersion)
        {
            _viewer.Snapshot = snapshot;
            RefreshDisplayedComponents(task.Id);
            _designDetails.SelectedIndex = 1;
            if (analysis is not null)
            {
                _findings.Text = $"Quality score {analysis.QualityScore:0.#} · {analysis.ErrorCount} errors · {analysis.WarningCount} warnings\n" +
                               $"{analysis.ScopeNote}\nSelect a finding to locate it in the review view.";
                _findingList.ItemsSource = analysis.Findings;
            }
            else
            {
                _findings.Text = simulation!.ToReport();
                _findingList.ItemsSource = null;
            }
            CompanionTaskRecord refreshed = await _tasks.GetAsync(id, _closing.Token);
            if (_selected == id && version == _selectionVersion)
                ShowMessages(refreshed);
        }
        // This status is shown even when the selection changed and the results were not displayed.
        _status("Engineering check complete. Inspect coverage and unavailable checks with the findings.");
    }
    /// <summary>
    /// Sends the prompt with a null argument to the shared message sender.
    /// </summary>
    private Task SendAsync() => SendTaskMessageAsync(null);
}
