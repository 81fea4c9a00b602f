using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using TorlaVo.KiCad.Core.Checklists;

namespace TorlaVo.KiCad;

/// <summary>Library scopes, source update preview and template saving; run progress and issue requests.</summary>
public sealed partial class ChecklistPanel
{
    /// <summary>Raised when the user asks AI to fix one issue with the displayed proposal.</summary>
    public event Action<ChecklistIssueFixRequest>? IssueFixRequested;
    /// <summary>Raised when the user asks for a tailored resolution proposal of one issue.</summary>
    public event Action<ChecklistIssueResolutionRequest>? ResolutionRequested;

    private static readonly string[] LibraryScopeNames =
        [ChecklistScopes.Project, ChecklistScopes.User, ChecklistScopes.Organization, ChecklistScopes.Global];

    /// <summary>Lists the loaded library checklists of the selected scope tab.</summary>
    private void RefreshLibraries()
    {
        string scope = LibraryScopeNames[Math.Max(0, _libraryScopes.SelectedIndex)];
        _libraryList.ItemsSource = _libraries.Where(item => item.Definition.Scope == scope).ToArray();
    }

    /// <summary>Fills the template id and version from the checklist once per task and checklist.</summary>
    private void InitializeTemplateFields()
    {
        string owner = TaskId + "|" + _definition?.Id;
        if (owner == _templateOwnerKey) return;
        _templateOwnerKey = owner;
        _templateId.Text = _definition?.Source?.Id ?? "";
        _templateVersion.Text = _definition?.Version ?? "1.0.0";
    }

    /// <summary>Compares the saved project checklist with a newer version of its source library (read only).</summary>
    private void PreviewUpdate(StoredChecklist library)
    {
        if (_selectedProject is null || _definition is null) { Status("Save the project checklist before previewing a source update."); return; }
        if (IsDirty || _editor.IsVisible) { Status("Save or explicitly discard the project draft before previewing an update."); return; }
        try
        {
            var preview = Store!.PreviewUpdate(_selectedProject, library);
            _pendingUpdate = preview;
            _previewDraftHash = DraftHash(_definition);
            _updateDetails.Text = $"{library.Definition.Title} {_selectedProject.Definition.Version} → {library.Definition.Version}"
                + (preview.HasLocalEdits ? "\nThe project copy has local edits that the update replaces." : "")
                + (preview.Changes.Count == 0 ? "\nNo check changes." : "\n" + string.Join("\n", preview.Changes.Select(change => $"{change.ChangeKind}: {change.Title} ({change.CheckId})")));
            _inspectUpdate.IsVisible = true;
            _applyUpdate.IsVisible = preview.RequiresReview;
            Status(preview.RequiresReview ? "Review the update before replacing the project checklist." : "The project checklist already matches this library version.");
        }
        catch (Exception error) when (IsFileError(error) || error is InvalidOperationException)
        {
            _pendingUpdate = null; _previewDraftHash = null;
            _inspectUpdate.IsVisible = _applyUpdate.IsVisible = false;
            Status("Update preview failed. " + error.Message);
        }
    }

    /// <summary>Shows every check of the previewed replacement.</summary>
    private void InspectProposedChecklist()
    {
        if (_pendingUpdate is null) return;
        var replacement = _pendingUpdate.Replacement;
        _updateDetails.Text = $"{replacement.Title} {replacement.Version} · {replacement.Checks.Count} checks\n"
            + string.Join("\n", replacement.Checks.Select(check => $"{check.Id} · {check.Title}{(check.Enabled ? "" : " (disabled)")}"));
    }

    /// <summary>Replaces the project checklist with the previewed version, if the draft is still the previewed one.</summary>
    private async Task<bool> ApplyPreviewedUpdateAsync()
    {
        if (_pendingUpdate is not { } preview || ProjectFolder is null || _definition is null) return false;
        if (IsDirty || _previewDraftHash != DraftHash(_definition)) { Status("The checklist changed after the preview. Preview the update again."); return false; }
        int version = _bindingVersion;
        string projectFolder = ProjectFolder;
        ChecklistStore store = Store!;
        CancellationToken token = _bindingCancellation.Token;
        try
        {
            StoredChecklist project = await Task.Run(() => store.ApplyUpdateAsync(projectFolder, preview, token), token);
            if (version != _bindingVersion) return false;
            _projects = [.. _projects.Where(item => item.Definition.Id != project.Definition.Id), project];
            _pendingUpdate = null; _previewDraftHash = null;
            _inspectUpdate.IsVisible = _applyUpdate.IsVisible = false;
            _updateDetails.Text = "";
            SetProject(project);
            BindResults(Array.Empty<CheckResult>());
            RefreshProjectPicker(); RefreshLibraries(); RefreshControls(); RememberDraft();
            DefinitionChanged?.Invoke();
            Status("Project checklist replaced with " + project.Definition.Version + ".");
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return false; }
        catch (Exception error) when (IsFileError(error))
        {
            if (version == _bindingVersion) Status("Update failed; the project checklist was not changed. " + error.Message);
            return false;
        }
    }

    /// <summary>Saves the current checklist as an immutable versioned user or organization template.</summary>
    private async Task<bool> SaveTemplateAsync(string scope, string templateVersion, string? organizationFolder, string templateId)
    {
        if (_definition is null) return false;
        if (string.IsNullOrWhiteSpace(templateId)) { Status("Enter a stable template ID."); return false; }
        var definition = Clone(_definition) with { Id = templateId.Trim(), Version = templateVersion.Trim(), Scope = scope, Source = null };
        int version = _bindingVersion;
        ChecklistStore store = Store!;
        CancellationToken token = _bindingCancellation.Token;
        string? folder = string.IsNullOrWhiteSpace(organizationFolder) ? null : organizationFolder;
        try
        {
            StoredChecklist saved = await Task.Run(() => store.SaveLibraryAsync(definition, null, folder, token), token);
            if (version != _bindingVersion) return false;
            _libraries = [.. _libraries.Where(item => item.FilePath != saved.FilePath), saved];
            RefreshLibraries();
            Status($"Saved {saved.Definition.Id} {saved.Definition.Version} to the {scope} library.");
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return false; }
        catch (Exception error) when (IsFileError(error))
        {
            if (version == _bindingVersion) Status("Template was not saved. " + error.Message);
            return false;
        }
    }

    /// <summary>The run progress area: title, elapsed time, current check, bar, per-check list and stop.</summary>
    private Control BuildRunProgress()
    {
        _runProgressDetails = new Expander { Header = "Checks", Content = _runProgressChecks, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        _runProgressStop.Click += (_, _) => CancelRequested?.Invoke();
        _runProgressPanel.Children.Add(_runProgressTitle);
        _runProgressPanel.Children.Add(_runElapsed);
        _runProgressPanel.Children.Add(_runCurrent);
        _runProgressPanel.Children.Add(_runProgressBar);
        _runProgressPanel.Children.Add(_runProgressDetails);
        _runProgressPanel.Children.Add(_runProgressStop);
        return _runProgressPanel;
    }

    /// <summary>Shows the progress of the task's run, or hides the progress area when there is none.</summary>
    private void SetRunProgress(ChecklistRunViewState? state)
    {
        _runViewState = state;
        _runProgressPanel.IsVisible = state is not null;
        if (state is null) { _runProgressTimer.Stop(); _runProgressChecks.ItemsSource = null; _runCurrent.Text = _runElapsed.Text = ""; }
    }

    /// <summary>Marks the issue's proposal as requested, so its button stays disabled until the reply.</summary>
    private void SetIssueResolutionPending(ChecklistIssueResolutionRequest request)
    {
        var state = ResolutionState(request.Result, request.IssueIndex);
        state.Request = request;
        state.Pending = true;
        state.Error = null;
        RefreshResolutionViews();
    }

    /// <summary>
    /// Whether tailored AI proposals (an AI connection) and AI issue fixes (edits allowed for the
    /// task as well) may be offered; the issue views are rebuilt to match.
    /// </summary>
    public void SetIssueResolutionAvailability(bool resolutionAvailable, bool issueFixAvailable)
    {
        _resolutionAvailable = resolutionAvailable;
        _issueFixAvailable = resolutionAvailable && issueFixAvailable;
        RefreshResolutionViews();
    }
}
