/*
 * A panel that ties a task's project folder to its checklists. It loads stored project checklists
 * and the libraries in the background, and lets the user pick, edit, save, reload and run a
 * checklist, then shows the results. `_definition` is the working copy being edited and
 * `_selectedProject` is the stored checklist it came from. `IsDirty` marks unsaved edits.
 * `_bindingVersion` is captured before each await, and any completion that finds it changed is
 * dropped. The `_updating` and `_refreshingResultRows` flags let the code refill controls without
 * its own change handlers treating that as user input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core.Checklists;

namespace TorlaVo.KiCad;

public sealed partial class ChecklistPanel : UserControl
{
    public async Task BindTaskAsync(Guid taskId, string projectFolder, CancellationToken cancellationToken = default)
    {
        // When the same task and folder (folder compared case-insensitively) is already bound with
        // a loaded definition, only the libraries are refreshed and nothing else is reset.
        if (TaskId == taskId && string.Equals(ProjectFolder, projectFolder, StringComparison.OrdinalIgnoreCase) && _definition != null)
        {
            await RefreshLibrariesAsync();
            return;
        }
        // The outgoing task's draft is remembered before its state is wiped. The version is read
        // after CancelBinding, so any load still running for an earlier binding will compare
        // unequal at the check further down.
        RememberDraft();
        CancelBinding();
        ClearIssueResolutions();
        var version = _bindingVersion;
        TaskId = taskId;
        ProjectFolder = projectFolder;
        SetRunProgress(null);
        _running = false;
        _definition = null;
        _projects = [];
        _selectedProject = null;
        IsDirty = false;
        BindResults([]);
        RefreshProjectPicker();
        RefreshControls();
        Status("Loading project checklists…");
        var store = Store!;
        // Either the caller's token or the panel's binding cancellation stops both loads.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _bindingCancellation!.Token);
        // Both loads are started before either is awaited, so they run concurrently. Each is
        // awaited in its own try so a failure in one does not lose the other's result.
        var projectLoad = Task.Run(() => store.LoadProjectAsync(projectFolder, linked.Token), linked.Token);
        var libraryLoad = Task.Run(() => store.ListLibrariesAsync(linked.Token), linked.Token);
        IReadOnlyList<StoredChecklist>? projects = null, libraries = null;
        Exception? projectError = null, libraryError = null;
        // Cancellation is swallowed only when it came from the linked token. File errors are kept
        // for the status message, and any other exception propagates to the caller.
        try { projects = await projectLoad; }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
        catch (Exception error) when (IsFileError(error)) { projectError = error; }
        try { libraries = await libraryLoad; }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
        catch (Exception error) when (IsFileError(error)) { libraryError = error; }
        // A newer bind or clear, or a cancellation, leaves the panel exactly as the newer call set
        // it.
        if (version != _bindingVersion || linked.IsCancellationRequested) return;
        // A null here can only come from a recorded library error, since cancellation returned
        // above. The fallback is a one-item list holding the bundled general checklist.
        _libraries = libraries ?? [GeneralChecklist.GetLibrary()];
        // On a project load error `_projects` stays empty and no general copy is made. Only a
        // remembered draft for this task can fill the editor, so nothing on disk is overwritten by
        // a fresh default.
        if (projectError != null)
        {
            if (_drafts.TryGetValue(DraftKey(), out var recovered)) RestoreDraft(recovered);
            RefreshProjectPicker(); RefreshLibraries(); RefreshControls();
            Status("Could not load project checklist. Existing files and drafts were retained. " + projectError.Message + (libraryError == null ? "" : " Library also unavailable. " + libraryError.Message));
            return;
        }
        _projects = projects ?? [];
        // Priority is remembered draft, then the first stored project checklist, then a new
        // unsaved copy of the general checklist.
        if (_drafts.TryGetValue(DraftKey(), out var draft)) RestoreDraft(draft);
        else if (_projects.Count > 0) SetProject(_projects[0]);
        else SetNewGeneral();
        RefreshProjectPicker(); RefreshLibraries(); RefreshControls();
        // The message reflects the state after that choice: dirty means a draft was restored, and
        // no selected project means the general preview.
        var projectMessage = IsDirty ? "Draft restored. Save to retain project changes."
            : _selectedProject == null ? "General checklist preview. Save to create a project copy."
            : "Project checklist loaded.";
        Status(projectMessage + (libraryError == null ? "" : " Library unavailable; bundled Global checklist remains available. Fix the library file or folder and Refresh library. " + libraryError.Message));
    }

    public void ClearTask()
    {
        // Same teardown as rebinding, but the panel is left with no task and the check editor
        // hidden.
        RememberDraft(); CancelBinding(); ClearIssueResolutions();
        TaskId = null; ProjectFolder = null; SetRunProgress(null);
        _definition = null; _selectedProject = null; _running = false;
        _projects = []; IsDirty = false; _editor.IsVisible = false;
        BindResults([]);
        RefreshProjectPicker(); RefreshControls();
        Status("Choose a task to edit or run its checklist.");
    }

    public async Task<bool> SaveAsync()
    {
        if (_definition == null || ProjectFolder == null) return false;
        // Saving is refused while a single check is open in the editor, so its unapplied edits are
        // not silently left out of the file.
        if (_editor.IsVisible) { Status("Save the check to the draft or cancel its edit before saving the checklist."); return false; }
        // The snapshot is what gets written, so edits made while the save runs are not mixed into
        // it.
        var definition = Clone(_definition);
        var folder = ProjectFolder;
        // Null for an unsaved general copy; otherwise the hash of the stored file this draft was
        // loaded from.
        var expectedHash = _selectedProject?.ContentHash;
        var version = _bindingVersion;
        var store = Store!;
        var token = _bindingCancellation!.Token;
        try
        {
            var saved = await Task.Run(() => store.SaveProjectAsync(folder, definition, expectedHash, token), token);
            if (version != _bindingVersion) return false;
            _selectedProject = saved;
            // Any entry with the saved definition's Id is removed and the saved one appended, so
            // the list holds one entry per Id with the newest last.
            _projects = [.. _projects.Where(item => item.Definition.Id != saved.Definition.Id), saved];
            // If the user kept editing during the save, the hashes differ and the panel stays
            // dirty. For example, toggling a check after pressing Save leaves IsDirty true and
            // shows the "newer draft changes" message.
            if (DraftHash(_definition) == DraftHash(definition)) IsDirty = false;
            RefreshProjectPicker(); RefreshControls(); RememberDraft();
            Status(IsDirty ? "Saved checklist. Newer draft changes still need saving." : "Project checklist saved.");
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return false; }
        catch (Exception error) when (IsFileError(error))
        {
            if (version == _bindingVersion) Status("Save failed; your draft was retained. " + error.Message);
            return false;
        }
    }

    public async Task<bool> ReloadAsync(bool discardDraft = false)
    {
        if (ProjectFolder == null) return false;
        // Unsaved edits block a plain reload; the discard button is revealed and false returned.
        // Calling again with discardDraft true goes ahead and replaces them.
        if (IsDirty || _editor.IsVisible)
        {
            if (!discardDraft)
            {
                _discardReload.IsVisible = true;
                Status("Your checklist has unsaved changes. Use ‘Discard draft and reload’ to replace them.");
                return false;
            }
        }
        var version = _bindingVersion;
        var folder = ProjectFolder;
        var selectedId = _definition?.Id;
        var store = Store!;
        var token = _bindingCancellation!.Token;
        try
        {
            var projects = await Task.Run(() => store.LoadProjectAsync(folder, token), token);
            if (version != _bindingVersion) return false;
            _projects = projects;
            // Keeps the previously shown checklist by Id if it still exists, else the first one,
            // else a new general copy.
            var selected = projects.FirstOrDefault(item => item.Definition.Id == selectedId) ?? projects.FirstOrDefault();
            if (selected != null) SetProject(selected);
            else SetNewGeneral();
            MarkResultsStale("Checklist reloaded; recheck the saved design.");
            RefreshProjectPicker(); RefreshControls(); RememberDraft();
            DefinitionChanged?.Invoke();
            Status("Project checklist reloaded.");
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return false; }
        catch (Exception error) when (IsFileError(error))
        {
            if (version == _bindingVersion)
                Status("Reload failed; your checklist draft was retained. " + error.Message);
            return false;
        }
    }

    public void BindResults(IReadOnlyList<CheckResult> results)
    {
        // An identical non-empty list (same objects in the same order) is ignored so selection and
        // scroll are not disturbed. An empty list always rebinds.
        if (results.Count > 0 && results.Count == _boundResults.Count
            && results.Zip(_boundResults).All(pair => ReferenceEquals(pair.First, pair.Second)))
            return;
        BindIssueResolutions(results);
        var selectedCheck = (_results.SelectedItem as CheckResult)?.CheckId;
        // The locate target is carried over to the new results. Listeners are told only when a
        // target existed and could not be kept.
        var selectedLocate = RestoreLocateSelection(_selectedLocate, results);
        var hadLocateSelection = _selectedLocate is not null && selectedLocate is null;
        _selectedLocate = selectedLocate;
        if (hadLocateSelection) TargetSelectionCleared?.Invoke();
        _boundResults = [.. results];
        _resultsStale = false; _fixChecks.Clear();
        // The selected row is restored only when exactly one new result has the same CheckId. No
        // match or duplicates clear the selection.
        var selectedRow = _boundResults.Where(result => result.CheckId == selectedCheck).ToArray();
        // The flag tells the selection handler these changes are not user clicks; the finally
        // resets it even if binding throws.
        _refreshingResultRows = true;
        try
        {
            _results.ItemsSource = _boundResults;
            _results.SelectedItem = selectedRow.Length == 1 ? selectedRow[0] : null;
        }
        finally { _refreshingResultRows = false; }
        ShowResult(_results.SelectedItem as CheckResult, navigate: false);
        // For example, 5 results with 2 findings and 1 "needs_information" outcome read "5 checks
        // · 2 findings · 1 need information".
        _resultStatus.Text = results.Count == 0 ? "Run the checklist to review findings."
            : $"{results.Count} checks · {results.Count(result => result.HasFinding)} findings · {results.Count(result => result.Outcome == "needs_information")} need information";
        RefreshControls();
        // New results switch to the second tab, the results page.
        if (results.Count > 0) _tabs.SelectedIndex = 1;
    }

    public void MarkResultsStale(string reason)
    {
        // With no results there is nothing to mark, so the status text is left alone.
        if (_boundResults.Count == 0) return;
        var wasFresh = !_resultsStale;
        _resultsStale = true; ClearIssueResolutions(); _fixChecks.Clear();
        _resultStatus.Text = "Recheck required · " + reason;
        // Rows are re-rendered only on the fresh-to-stale transition, while the reason text
        // updates on every call.
        if (wasFresh) RefreshResultRows();
        RefreshControls();
    }

    public void SetRunStatus(string message, bool running = false)
    {
        var wasRunning = _running;
        _running = running;
        // Once a run finishes with results, the results summary line is kept and the message
        // appears only in the general status.
        if (running || _boundResults.Count == 0) _resultStatus.Text = message;
        // Rows are re-rendered only when the running state flips, since their look depends on it.
        if (wasRunning != running) RefreshResultRows();
        RefreshControls(); Status(message);
    }

    private Control BuildChecklistPage()
    {
        // Rows hold, in order, the project picker, title and version, the action buttons, the
        // check list (which takes the spare height) and the check editor.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"), RowSpacing = 6, Margin = new(0, 8) };
        root.Children.Add(_projectChoice);
        var scopeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        scopeRow.Children.Add(_title);
        Grid.SetColumn(_version, 1);
        scopeRow.Children.Add(_version);
        Add(root, scopeRow, 1);
        var actions = new WrapPanel();
        actions.Children.Add(_save);
        actions.Children.Add(_reload);
        actions.Children.Add(_discardReload);
        actions.Children.Add(_run);
        actions.Children.Add(_stop);
        var staticButton = Action("Add static check", "ChecklistAddStatic", UiIcon.Plus);
        var aiButton = Action("Add AI check", "ChecklistAddAi", UiIcon.Plus);
        staticButton.Click += (_, _) => EditCheck(null, "static");
        aiButton.Click += (_, _) => EditCheck(null, "ai");
        actions.Children.Add(staticButton);
        actions.Children.Add(aiButton);
        Add(root, actions, 2);
        Add(root, _checks, 3);
        Add(root, BuildEditor(), 4);
        return root;
    }

    private Control BuildCheckRow(CheckDefinition? check)
    {
        // A null item yields an empty placeholder rather than a row.
        if (check == null) return new TextBlock();
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8, Margin = new(6, 4), MinHeight = 42 };
        var enabled = new CheckBox { Name = "ChecklistEnabled_" + check.Id, IsChecked = check.Enabled, VerticalAlignment = VerticalAlignment.Center, MinHeight = 28 };
        AutomationProperties.SetName(enabled, "Enable " + check.Title);
        enabled.IsCheckedChanged += (_, _) =>
        {
            // Ignored while RefreshChecks refills the list, so rebuilding rows does not count as
            // an edit.
            if (_updating || _definition == null) return;
            // The row's captured check is copied with the new Enabled value and swapped in by Id.
            ReplaceCheck(check with { Enabled = enabled.IsChecked == true });
        };
        row.Children.Add(enabled);
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = check.Title, FontSize = 12, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(Text($"{check.Category} · {(check.Kind == "ai" ? "AI" : "Static")} · {check.Severity}", 11));
        Grid.SetColumn(text, 1); row.Children.Add(text);
        var edit = UiIcons.QuietButton("Edit " + check.Title, UiIcon.Edit, true);
        edit.Name = "ChecklistEdit_" + check.Id;
        edit.Click += (_, _) => EditCheck(check, "static");
        Grid.SetColumn(edit, 2); row.Children.Add(edit);
        return new Border { BorderBrush = Brush.Parse("#CBD5D8"), BorderThickness = new(0, 0, 0, 1), Child = row };
    }

    private void RefreshResultRows()
    {
        var selected = _results.SelectedItem;
        _refreshingResultRows = true;
        // Clearing ItemsSource before resetting it forces the rows to rebuild even though the list
        // instance is unchanged, so they pick up the stale and running state.
        try { _results.ItemsSource = null; _results.ItemsSource = _boundResults; _results.SelectedItem = selected; }
        finally { _refreshingResultRows = false; }
        ShowResult(_results.SelectedItem as CheckResult, navigate: false);
    }

    private void ChangeHeader()
    {
        if (_updating || _definition == null) return;
        // Empty text boxes count as empty strings. An unchanged title and version do not mark the
        // checklist dirty.
        var title = _title.Text ?? "";
        var version = _version.Text ?? "";
        if (_definition.Title == title && _definition.Version == version) return;
        _definition = _definition with { Title = title, Version = version };
        Changed();
    }

    private void ReplaceCheck(CheckDefinition replacement)
    {
        if (_definition == null) return;
        // Every check with a matching Id is replaced in place, keeping order. With no match the
        // checks stay the same, but the checklist is still marked changed.
        _definition = _definition with { Checks = _definition.Checks.Select(check => check.Id == replacement.Id ? replacement : check).ToArray() };
        Changed(); RefreshChecks();
    }


    private void Changed()
    {
        // Any edit invalidates a pending library update offer and hides its buttons, and makes
        // existing results stale.
        IsDirty = true; _pendingUpdate = null;
        _applyUpdate.IsVisible = false; _inspectUpdate.IsVisible = false;
        MarkResultsStale("Checklist changed.");
        RefreshControls(); DefinitionChanged?.Invoke();
    }
    private void SetProject(StoredChecklist project)
    {
        _selectedProject = project;
        // Later edits replace `_definition` through with-expressions, so `project.Definition`
        // stays as loaded.
        _definition = Clone(project.Definition);
        IsDirty = false; _editor.IsVisible = false;
    }

    private void SetNewGeneral()
    {
        var built = GeneralChecklist.GetLibrary();
        var definition = built.Definition;
        _selectedProject = null;
        // The copy is rescoped to "project" and records the library's scope, Id, version and
        // content hash as its source. It stays clean until edited, so nothing is written unless
        // the user saves.
        _definition = Clone(definition) with
        {
            Scope = "project",
            Source = new ChecklistSource
            {
                Scope = definition.Scope,
                Id = definition.Id,
                Version = definition.Version,
                Sha256 = built.ContentHash
            }
        };
        IsDirty = false;
    }

    private void SelectProject()
    {
        // Ignored during programmatic refills, for non-checklist items, and when the chosen file
        // is already selected.
        if (_updating || _projectChoice.SelectedItem is not StoredChecklist project
            || _selectedProject?.FilePath == project.FilePath) return;
        if (IsDirty || _editor.IsVisible)
        {
            Status("Save or explicitly reload the current draft before selecting another checklist.");
            // Refreshing the picker puts its selection back on the current checklist.
            RefreshProjectPicker(); return;
        }
        // Results from the previous checklist are cleared because they do not belong to the new
        // one.
        SetProject(project); BindResults([]); RefreshControls(); DefinitionChanged?.Invoke();
        Status("Project checklist selected.");
    }

    private void RefreshProjectPicker()
    {
        _updating = true;
        _projectChoice.ItemsSource = _projects;
        // The selection is matched by definition Id. A general copy whose Id is not in the list
        // leaves nothing selected.
        _projectChoice.SelectedItem = _projects.FirstOrDefault(item => item.Definition.Id == _definition?.Id);
        _updating = false;
    }

    private void RefreshChecks()
    {
        // The flag keeps the rebuilt rows' checkbox handlers from treating their initial state as
        // edits.
        _updating = true; _checks.ItemsSource = _definition?.Checks ?? [];
        _updating = false;
    }
}
