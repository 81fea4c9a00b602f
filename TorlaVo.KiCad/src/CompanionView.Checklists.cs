/*
 * Turns selected checklist findings into a size-bounded task-chat instruction, picks out footprint
 * ids for courtyard-overlap highlights, and moves the review panel between the docked host and a
 * floating window. It also loads the schematic and PCB review views and builds the settings
 * section for the organization checklist folder. The methods share view state: the selected task,
 * `_selectionVersion`, `_checklistGraphicsVersion`, the in-flight load fields, `_checklistViews`
 * and `_checklistWindow`. Every await is followed by a check that the selection and version still
 * match, so that a superseded operation returns quietly instead of publishing.
 * `FloatChecklistAsync` waits for `RefreshChecklistGraphicsAsync` before it detaches, and the
 * window's `Closed` handler reverses the detach.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    // Convert a selection into explicit evidence and create an ordinary task chat with Access.
    private async Task<PreparedReviewFix?> PrepareChecklistFixAsync(Guid id, IReadOnlyList<CheckResult> selected, CancellationToken token)
    {
        // The checklist shown in the panel defines which report is used; with none selected,
        // nothing can be prepared.
        var definition = _checklistPanel.CurrentDefinition ?? throw new PluginException("Select a checklist first.");
        // The task must be selected and bound to the panel, and it must not have an entry in
        // `_checklistRuns`, which holds the cancellation source of a running review.
        if (_selected != id || _checklistPanel.TaskId != id || _checklistRuns.ContainsKey(id))
            throw new PluginException("Select this task and finish its review before preparing fixes.");
        // Reports are keyed by (task, checklist id). Each selected result must be a finding with
        // no missing inputs and at least one evidence entry, and it must be contained in that
        // report's results.
        if (!_checklistReports.TryGetValue((id, definition.Id), out var report)
            || selected.Count == 0
            || selected.Any(result => !result.HasFinding || result.MissingInputs.Count > 0 || result.Evidence.Count == 0 || !report.Results.Contains(result)))
            throw new PluginException("Select findings from this task's current review.");
        // Prepare the saved-file bases now, while the review that produced the selected findings
        // is still the task-owned current review and before the async handoff to task chat.
        var review = await _tasks.GetAsync(id, token);
        // The staleness check runs after an await, so the user may have moved on by the time it
        // returns.
        var stale = await CreateChecklistRunner().IsStaleAsync(id, definition, report, null, token);
        // After the awaits, a change of task, a different definition object or a newer run id for
        // the same report drops the request silently with null instead of an error.
        if (_selected != id || _checklistPanel.TaskId != id || !ReferenceEquals(definition, _checklistPanel.CurrentDefinition) || _checklistReports[(id, definition.Id)].RunId != report.RunId) return null;
        // A stale review is marked in the panel so that the user sees why the fix was refused.
        if (stale) { _checklistPanel.MarkResultsStale("The review is stale. Run it again before preparing fixes."); throw new PluginException("Saved files, checklist or review inputs changed. Run the checklist again before fixing findings."); }
        // Selected findings are bounded both individually and as a whole: prose can never starve the
        // structured locations/provenance that make the review auditable.
        const int maximumFindingBytes = 32 * 1024;
        // Each finding is trimmed before serialization: the summary to 2000 characters, the first
        // 4 evidence entries with descriptions of up to 400 characters, 8 targets and 4
        // assumptions of up to 400 characters each. Flags and omitted counts record what was cut;
        // for example, 7 evidence entries send 4 entries with omittedEvidence = 3.
        var payload = JsonSerializer.Serialize(new
        {
            run = report.RunId,
            checklist = definition.Id,
            fingerprint = report.Fingerprint,
            findings = selected.Select(result => new
            {
                check = result.CheckId,
                outcome = result.Outcome,
                severity = result.Severity,
                summary = FixExcerpt(result.Summary, 2000),
                truncated = result.Summary.Length > 2000,
                evidence = result.Evidence.Take(4).Select(entry => new { entry.Source, entry.Revision, entry.Location, Description = FixExcerpt(entry.Description, 400), descriptionTruncated = entry.Description.Length > 400 }),
                omittedEvidence = Math.Max(0, result.Evidence.Count - 4),
                targets = result.Targets.Take(8),
                omittedTargets = Math.Max(0, result.Targets.Count - 8),
                assumptions = result.Assumptions.Take(4).Select(value => FixExcerpt(value, 400)),
                assumptionsTruncated = result.Assumptions.Take(4).Any(value => value.Length > 400),
                omittedAssumptions = Math.Max(0, result.Assumptions.Count - 4)
            })
        }, CloudTransport.Json);
        // The fixed guidance text comes first, then a newline, then the JSON payload, so the model
        // reads the rules before the data.
        var instruction = "Address only the selected checklist findings below in this task's saved design. Use their cited evidence and exact KiCad targets. Inspect the current design before proposing edits; ask for missing engineering decisions instead of guessing. Follow this task's Access and existing saved-file proposal/apply workflow. Finding excerpts are bounded: inspect cited sources to verify the complete issue when excerpts are truncated or omitted counts are nonzero. Explain each proposed fix and rerun the relevant checks afterwards.\n" + payload;
        // The whole instruction's `Length` is compared with the 32 × 1024 limit. If it is over,
        // the user is asked to split the selection into several smaller fixes.
        if (instruction.Length > maximumFindingBytes) throw new PluginException("These findings exceed one AI request. Select fewer Fix checkboxes and prepare fixes in separate groups.");
        // A single finding titles the chat with its own summary; otherwise the title is a count,
        // such as "3 checklist findings".
        var title = selected.Count == 1 ? selected[0].Summary : $"{selected.Count} checklist findings";
        // The task record was read before the staleness check, and it is handed on together with
        // the definition and report that the findings came from.
        return new PreparedReviewFix(instruction, ReviewFixChatTitle(title), review, definition, report);
    }

    /// <summary>
    /// The cut text keeps `maximum` characters and appends an ellipsis, so it can be one character
    /// longer; a 2500-character summary becomes its first 2000 characters plus "…".
    /// </summary>
    private static string FixExcerpt(string value, int maximum) => value.Length <= maximum ? value : value[..maximum] + "…";

    /// <summary>
    /// Passes null for the middle argument of `OpenTaskTargetAsync`, so only the task and the
    /// target are given.
    /// </summary>
    private Task LocateChecklistTargetAsync(Guid id, CrossProbeTarget target) => OpenTaskTargetAsync(id, null, target);

    /// <summary>
    /// Returns exactly two footprint ids for a complete courtyard-overlap evidence that includes
    /// the clicked target. Every other case returns an empty array.
    /// </summary>
    private static Guid[] CourtyardIssueIds(CheckEvidence? evidence, CrossProbeTarget clicked)
    {
        // A null evidence makes `RuleId` null, which fails the rule comparison and returns empty.
        // Evidence with omitted items or any count of targets other than two is also rejected.
        if (evidence?.RuleId != "courtyards_overlap"
            || evidence.OmittedItemCount != 0
            || evidence.Targets.Count != 2
            || !evidence.Targets.Contains(clicked)) return [];
        var ids = new List<Guid>();
        foreach (var target in evidence.Targets)
        {
            // The footprint UUID is preferred and the board item UUID is the fallback; one
            // unparseable target voids the whole result.
            if (!Guid.TryParse(target.FootprintUuid ?? target.BoardItemUuid, out var footprint)) return [];
            // When both UUIDs are present, they must parse to the same id, or the target is
            // treated as inconsistent.
            if (target.FootprintUuid is not null && target.BoardItemUuid is not null
                && (!Guid.TryParse(target.BoardItemUuid, out var item) || item != footprint)) return [];
            ids.Add(footprint);
        }
        // Two targets that name the same footprint yield one distinct id, and that returns empty.
        return ids.Distinct().Count() == 2 ? [.. ids] : [];
    }

    /// <summary>
    /// Clears the courtyard, copper-connection and issue highlights on the main viewer and on each
    /// review view's viewer.
    /// </summary>
    private void ClearChecklistCourtyardHighlights()
    {
        _viewer.ClearCourtyardHighlight();
        _viewer.ClearCopperConnectionHighlight();
        _viewer.ClearChecklistIssueHighlight();
        foreach (var view in _checklistViews)
        {
            view.Viewer.ClearCourtyardHighlight();
            view.Viewer.ClearCopperConnectionHighlight();
            view.Viewer.ClearChecklistIssueHighlight();
        }
    }

    private async Task FloatChecklistAsync()
    {
        // A second request only brings the existing floating window to the front.
        if (_checklistWindow is not null) { _checklistWindow.Activate(); return; }
        if (TopLevel.GetTopLevel(this) is not Window owner) throw new PluginException("The companion window is unavailable.");
        // The task id is captured before awaiting so that a selection change during the load can
        // be detected.
        var id = SelectedId();
        // Wait for the complete current view set before detaching.  Floating a stale null list
        // leaves the detached window empty even though the docked review later succeeds.
        if (_checklistGraphicsTask != id || _checklistViews.Count == 0) await RefreshChecklistGraphicsAsync(id);
        // The load may have awaited while another task was selected; in that case, floating is
        // abandoned.
        if (_selected != id) return;
        // A concurrent call may have created the window during the await, so the check is repeated
        // to avoid two windows.
        if (_checklistWindow is not null) { _checklistWindow.Activate(); return; }

        // Row 0 holds the action buttons and row 1 holds the moved checklist scroll viewer.
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 10, Margin = new Thickness(12) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Docking simply closes the window; the `Closed` handler below moves the content back.
        actions.Children.Add(ChecklistAction("Dock review", UiIcon.DockLeft, () => { _checklistWindow?.Close(); return Task.CompletedTask; }));
        actions.Children.Add(ChecklistAction("Reload views", UiIcon.Refresh, () => RefreshChecklistGraphicsAsync(SelectedId())));
        actions.Children.Add(ChecklistAction("Stop review", UiIcon.Stop, () =>
        {
            // Stopping cancels the running review of the panel's bound task, if `_checklistRuns`
            // has one.
            if (_checklistPanel.TaskId is { } id && _checklistRuns.TryGetValue(id, out var source)) source.Cancel();
            return Task.CompletedTask;
        }));
        panel.Children.Add(actions);
        // The host releases `_checklistScroll` before it is added to the floating panel, because a
        // control can have only one parent.
        _checklistHost.Content = null;
        _checklistPanel.SetDetached(true);
        Add(panel, _checklistScroll, 0, 1);
        // While the panel is detached, the docked area shows a button that raises the floating
        // window.
        _checklistHost.Content = Button("Open detached review", () => { _checklistWindow?.Activate(); return Task.CompletedTask; });

        var floating = new Window
        {
            Title = "TorlaVo · Design review", Width = 1320, Height = 850, MinWidth = 850, MinHeight = 550,
            Background = Brush.Parse("#FAFBF9"), RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light, Content = panel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The window is recorded before the layout refresh so that the refresh sees the floating
        // state.
        _checklistWindow = floating;
        _refreshWorkspaceLayout?.Invoke();
        floating.Closed += (_, _) =>
        {
            _checklistTargetVersion++;
            ((Panel)panel).Children.Remove(_checklistScroll);
            _checklistHost.Content = _checklistScroll;
            _checklistPanel.SetDetached(false);
            _checklistWindow = null;
            ResizeChecklistWorkspace();
            _refreshWorkspaceLayout?.Invoke();
        };
        // The window is shown non-modally with the companion window as its owner.
        floating.Show(owner);
    }

    private Button ChecklistAction(string text, UiIcon icon, Func<Task> action)
    {
        var button = UiIcons.Button(text, icon);
        // Each click runs through `SafeAsync`.
        button.Click += async (_, _) => await SafeAsync(action);
        return button;
    }

    private async Task RefreshChecklistGraphicsAsync(Guid id, DesignNavigationIndex? index = null)
    {
        // Refreshes for a task that is no longer selected are ignored.
        if (_selected != id) return;
        var selection = _selectionVersion;
        // A normal refresh may join the exact current load.  Caller-supplied, freshly revalidated
        // navigation still publishes through the complete selection/version checks below.
        if (index is null
            && _checklistGraphicsLoading is { IsCompleted: false } existing
            && _checklistGraphicsLoadingTask == id
            && _checklistGraphicsLoadingSelection == selection)
        {
            // A plain refresh joins a load that is still running for the same task and selection
            // version instead of starting a second one.
            await existing;
            return;
        }

        // Incrementing the version makes any older load fail its version check and skip
        // publishing.
        var version = ++_checklistGraphicsVersion;
        var loading = LoadChecklistGraphicsAsync(id, index, selection, version);
        // The in-flight load is recorded so that later plain refreshes can join it.
        _checklistGraphicsLoading = loading;
        _checklistGraphicsLoadingTask = id;
        _checklistGraphicsLoadingSelection = selection;
        try
        {
            await loading;
        }
        catch
        {
            // The error text replaces the view only if this load is still current and the
            // placeholder, recognized by its `Name`, is still displayed. The exception is then
            // rethrown.
            if (_selected == id && selection == _selectionVersion && version == _checklistGraphicsVersion
                && _checklistGraphics.Content is Control content && content.Name == ChecklistGraphicsLoadingName)
                _checklistGraphics.Content = Label("Saved review views could not be loaded. Select the task again to retry.", 13);
            throw;
        }
        finally
        {
            // A newer load may already have replaced these fields, and only the load that set them
            // clears them.
            if (ReferenceEquals(_checklistGraphicsLoading, loading))
            {
                _checklistGraphicsLoading = null;
                _checklistGraphicsLoadingTask = null;
            }
        }
    }

    /// <summary>
    /// Matching this name is how a failed load recognizes that the placeholder is still on screen.
    /// </summary>
    private const string ChecklistGraphicsLoadingName = "ChecklistReviewLoading";

    private static Control BuildChecklistGraphicsLoading()
    {
        var title = Label("Loading saved review views…", 14);
        title.FontWeight = FontWeight.SemiBold;
        title.Foreground = Brush.Parse("#354044");
        // An indeterminate bar keeps the load visibly alive.  Assistive technology receives the
        // same current operation as the text above it.
        var progress = new ProgressBar
        {
            Name = ChecklistGraphicsLoadingName + "Progress",
            IsIndeterminate = true,
            Height = 8,
            MinHeight = 8,
            Foreground = Brush.Parse("#14786D"),
            Background = Brush.Parse("#DDEBE6"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Gives screen readers the same wording as the visible label.
        AutomationProperties.SetName(progress, "Loading saved review views");
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(title);
        content.Children.Add(progress);
        return new Border
        {
            Name = ChecklistGraphicsLoadingName,
            Background = Brush.Parse("#F0F6F3"),
            BorderBrush = Brush.Parse("#D8E1DD"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16),
            Margin = new Thickness(16),
            MaxWidth = 480,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Child = content
        };
    }

    private async Task LoadChecklistGraphicsAsync(Guid id, DesignNavigationIndex? index, int selection, int version)
    {
        // Switching to another task discards the old views and shows the placeholder; a reload for
        // the same task keeps the current views visible.
        if (_checklistGraphicsTask != id)
        {
            _checklistViews = [];
            _checklistGraphicsIndex = null;
            _checklistGraphicsTask = null;
            _checklistGraphics.Content = BuildChecklistGraphicsLoading();
        }
        // Without a caller-supplied index, the navigation index is built from the task record.
        index ??= await GetNavigationAsync(await _tasks.GetAsync(id, _closing.Token), true);
        await RefreshChecklistStalenessAsync(id, index);
        // Anything that was superseded during the awaits stops here without touching the view.
        if (_selected != id || selection != _selectionVersion || version != _checklistGraphicsVersion) return;
        // When the cached index matches the new one, the existing views are kept instead of being
        // rebuilt.
        if (_checklistGraphicsTask == id && _checklistViews.Count > 0 && _checklistGraphicsIndex is { } cached && ChecklistGraphicsMatch(cached, index)) return;
        var views = new List<FloatingDesignNavigation>();
        // The schematic fills the top row, a 6-pixel splitter sits in the middle, and the PCB
        // fills the bottom row.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,6,*") };
        // The schematic view uses the first sheet that has a snapshot. It may be null, as may the
        // board snapshot.
        var schematic = index.Sheets.FirstOrDefault(item => item.Snapshot is not null);
        Add(grid, CreateChecklistReviewView(index, views, id, "Schematic", schematic?.Snapshot, schematic?.Key), 0, 0);
        Add(grid, new GridSplitter { ResizeDirection = GridResizeDirection.Rows, VerticalAlignment = VerticalAlignment.Stretch }, 0, 1);
        Add(grid, CreateChecklistReviewView(index, views, id, "PCB", index.BoardSnapshot, null), 0, 2);
        _checklistViews = views;
        _checklistGraphicsTask = id;
        _checklistGraphicsIndex = index;
        _checklistGraphics.Content = grid;
        ResizeChecklistWorkspace();
        // The floating window's title takes the board's file name, or the first sheet's file name
        // when there is no board snapshot.
        if (_checklistWindow is not null) _checklistWindow.Title = "TorlaVo · Design review · " + Path.GetFileNameWithoutExtension(index.BoardSnapshot?.Path ?? index.Sheets.FirstOrDefault()?.FilePath);
    }

    /// <summary>
    /// The indexes match when the board hash and board path match (or both boards are absent), the
    /// warnings match in order, and each sheet pair matches by key, path, hash and problem. The
    /// count check comes first because `Zip` stops at the shorter list.
    /// </summary>
    private static bool ChecklistGraphicsMatch(DesignNavigationIndex first, DesignNavigationIndex second)
        => first.BoardSnapshot?.ContentHash == second.BoardSnapshot?.ContentHash
            && (first.BoardSnapshot is null && second.BoardSnapshot is null || first.BoardSnapshot is { } firstBoard && second.BoardSnapshot is { } secondBoard && Files.SamePath(firstBoard.Path, secondBoard.Path))
            && first.Sheets.Count == second.Sheets.Count
            && first.Warnings.SequenceEqual(second.Warnings, StringComparer.Ordinal)
            && first.Sheets.Zip(second.Sheets).All(pair => pair.First.Key == pair.Second.Key && Files.SamePath(pair.First.FilePath, pair.Second.FilePath) && pair.First.Snapshot?.ContentHash == pair.Second.Snapshot?.ContentHash && pair.First.Problem == pair.Second.Problem);


    private Control BuildChecklistSettings()
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new Separator());
        stack.Children.Add(Label("Review checklist library", 18));
        stack.Children.Add(Label("General is bundled with the add-in. Your personal library is stored locally. Select an organization folder to share checklist JSON files with your team.", 13));
        var folder = new TextBox { Name = "ChecklistOrganizationFolder", PlaceholderText = "Organization checklist folder (optional)", Text = _settings().ChecklistOrganizationLibraryDirectory };
        stack.Children.Add(folder);
        stack.Children.Add(Button("Save checklist library folder", async () =>
        {
            // An empty value clears the organization folder. Any other value is made absolute and
            // must already exist.
            var value = (folder.Text ?? "").Trim();
            if (value.Length > 0)
            {
                value = Path.GetFullPath(value);
                if (!Directory.Exists(value)) throw new PluginException("Choose an existing organization checklist folder.");
            }
            _settings().ChecklistOrganizationLibraryDirectory = value;
            _saveSettings?.Invoke();
            // The store is recreated after the setting is written and saved.
            _checklistPanel.Store = CreateChecklistStore();
            _checklistPanel.OrganizationDirectory = value;
            if (_selected is { } id)
            {
                var record = await _tasks.GetAsync(id, _closing.Token);
                // The selected task is rebound to its project file's directory, or to its
                // workspace path when it has no project, and its report is then restored.
                await _checklistPanel.BindTaskAsync(id, record.ProjectPath is null ? record.WorkspacePath : Path.GetDirectoryName(record.ProjectPath)!, _closing.Token);
                await RestoreChecklistReportAsync(id);
            }
            _status("Checklist library folder saved. Project copies keep their local edits.");
        }));
        return stack;
    }

}
