/*
 * Drives the library tab's cloud context and the project file browser. The organization box and
 * project list are turned into a selection, which `_libraryContext` applies against the current
 * reader and then validates. Each refresh captures the reader, a scope generation and a sequence
 * number, and discards its result once any of them has moved on. Cancellation tokens are linked to
 * the window's closing token, so closing stops refreshes, browses and downloads. The policy,
 * catalogue and native panels are told when the context or its authority changes. File browses are
 * versioned, and each download is tracked by a completion source that `DrainProjectFilesAsync`
 * waits on.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LiveMarkdown.Avalonia;
using TorlaVo.AI;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using TorlaVo.Simulation;

namespace TorlaVo.KiCad;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the project list with `NoCloudProject` first and keeps the previously chosen
    /// project by its ID when it is still listed.
    /// </summary>
    private void RefreshLibraryProjectChoices()
    {
        var selected = (_libraryProject.SelectedItem as CloudLibraryProjectChoice)?.ProjectId;
        var choices = new[] { NoCloudProject }
            .Concat(_allProjects.Select(project =>
                new CloudLibraryProjectChoice(project.PublicId, project.Name)))
            .ToArray();
        // While the items are swapped, `LibrarySelectionChanged` returns early, so replacing
        // `ItemsSource` cannot reset the library halfway through the update.
        _suppressLibrarySelection = true;
        try
        {
            _libraryProject.ItemsSource = choices;
            _libraryProject.SelectedItem = choices.FirstOrDefault(choice => choice.ProjectId == selected)
                ?? NoCloudProject;
        }
        finally { _suppressLibrarySelection = false; }
        // The reset runs once, and only if the project actually changed. For example, if the
        // chosen project no longer appears in `_allProjects`, the list falls back to
        // `NoCloudProject`, the IDs differ and the library is reset. If the project is still
        // listed, nothing is reset.
        if (selected != (_libraryProject.SelectedItem as CloudLibraryProjectChoice)?.ProjectId)
            LibrarySelectionChanged();
    }

    /// <summary>
    /// The scope is cancelled before anything is cleared, so any refresh or read still running
    /// fails its currency check and cannot write its result into the new context.
    /// </summary>
    private void LibrarySelectionChanged()
    {
        if (_suppressLibrarySelection || _closeStarted)
            return;
        CancelLibraryScope();
        _libraryRevisionService?.Clear();
        _libraryContextError = null;
        _libraryLastContextFailure = null;
        _libraryContext.Clear();
        _libraryPolicyPanel?.ContextChanged();
        _libraryCataloguePanel?.ContextChanged();
        _libraryNativePanel?.ContextChanged();
        ClearLibrary();
        SelectLibraryCloudContext();
    }

    /// <summary>
    /// Applies the selection without a network refresh. An invalid organization ID only updates the
    /// summary text.
    /// </summary>
    private void SelectLibraryCloudContext()
    {
        if (_libraryContextReader is null)
        {
            UpdateLibraryContextSummary();
            return;
        }
        try
        {
            var selection = SelectedLibraryCloudContext();
            _libraryContext.Select(_libraryContextReader, selection);
            _libraryPolicyPanel?.ContextChanged();
            NotifyLibraryAuthorityChanged();
            UpdateLibraryContextSummary();
        }
        catch (PluginException exception) { UpdateLibraryContextSummary(exception.Message); }
    }

    /// <summary>
    /// A blank organization means personal ownership, which is passed as null. `NumberStyles.None`
    /// rejects signs and separators, so "42" gives 42, while "-5", "1,000" and "0" all throw.
    /// </summary>
    private LibraryContextSelection SelectedLibraryCloudContext()
    {
        var organization = _libraryOrganization.Text?.Trim() ?? "";
        int? organizationId = null;
        if (organization.Length > 0)
        {
            if (!int.TryParse(organization, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ||
                parsed <= 0)
            {
                throw new PluginException(
                    "Enter a positive organization ID, or leave it blank for personal ownership.");
            }
            organizationId = parsed;
        }
        var selectedProject = (_libraryProject.SelectedItem as CloudLibraryProjectChoice)?.ProjectId;
        return new LibraryContextSelection(
            _libraryAccountId,
            organizationId,
            selectedProject,
            _libraryReceivingEditorIdentity);
    }

    /// <summary>
    /// Policies are refreshed as well only when the tab at index 1 is selected.
    /// </summary>
    public Task RefreshLibraryContextAsync()
    {
        return RefreshLibraryContextAsync(_libraryTabs?.SelectedIndex == 1);
    }

    private async Task RefreshLibraryContextAsync(bool refreshPolicies)
    {
        if (_closeStarted || _libraryContextReader is null)
        {
            UpdateLibraryContextSummary();
            return;
        }
        // The reader is captured so the result can be dropped if the connection is swapped
        // mid-refresh.
        var reader = _libraryContextReader;
        LibraryContextSelection selection;
        try { selection = SelectedLibraryCloudContext(); }
        catch (PluginException exception)
        {
            UpdateLibraryContextSummary(exception.Message);
            return;
        }
        // The selection is re-applied only when it differs from the one already held, so a plain
        // reload keeps the current context object.
        if (_libraryContext.Selection != selection)
        {
            _libraryContext.Select(reader, selection);
            _libraryPolicyPanel?.ContextChanged();
            NotifyLibraryAuthorityChanged();
        }
        // A newer refresh cancels the older one. The new token is also cancelled by window closing
        // or by `CancelLibraryScope`.
        _libraryContextOperation?.Cancel();
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            _closing.Token, _libraryScopeCancellation.Token);
        _libraryContextOperation = cancellation;
        var generation = _libraryScopeGeneration;
        // Incrementing the sequence marks every earlier refresh as stale even when the generation
        // is unchanged.
        var sequence = ++_libraryRefreshSequence;
        _libraryContextError = null;
        _libraryLastContextFailure = null;
        _libraryContextBusy = true;
        UpdateLibraryContextSummary();
        try
        {
            LibraryContext? context;
            try
            {
                // Panels are notified while the refresh is pending and again once it completes, so
                // they see authority both during and after validation.
                var refresh = _libraryContext.RefreshAsync(cancellation.Token);
                _libraryPolicyPanel?.ContextAuthorityChanged();
                NotifyLibraryAuthorityChanged();
                context = await refresh;
                if (!LibraryRefreshCurrent(reader, generation, sequence) || context is null) return;
                // The first refresh with no known account learns the account ID from the server.
                // The selection is re-applied with that account, refreshed a second time, and the
                // account is kept for later selections.
                if (_libraryAccountId is null)
                {
                    _libraryAccountId = context.AccountId;
                    _libraryContext.Select(reader, selection with { AccountId = context.AccountId });
                    _libraryPolicyPanel?.ContextChanged();
                    NotifyLibraryAuthorityChanged();
                    context = await _libraryContext.RefreshAsync(cancellation.Token);
                    if (!LibraryRefreshCurrent(reader, generation, sequence) || context is null) return;
                }
                _libraryPolicyPanel?.ContextAuthorityChanged();
                NotifyLibraryAuthorityChanged();
                // This throws into the `PluginException` handler below with status 403, so a
                // context without read access is handled like a rejected one.
                if (!context.HasCapability("library:read"))
                {
                    throw new PluginException(
                        "Component-library access is unavailable for this cloud context.",
                        403,
                        "library_context_unavailable");
                }
                // Policy refresh is skipped for a personal context, where both the organization
                // and the project are null.
                if (refreshPolicies && (context.OrganizationId is not null ||
                    context.ProjectId is not null))
                    await _libraryPolicyPanel!.RefreshAsync();
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only this operation's own cancellation is silent. Any other cancellation falls
                // into the general handler.
                return;
            }
            catch (PluginException exception)
            {
                if (!LibraryRefreshCurrent(reader, generation, sequence)) return;
                _libraryLastContextFailure = exception;
                ClearLibrary();
                // On 401, 403, 404 or `library_context_invalid`, the selection is re-applied with
                // the remembered account and all three panels are told the context changed. Other
                // failures, such as a 500, keep the selection and only signal an authority change.
                if (exception.StatusCode is 401 or 403 or 404 ||
                    exception.ErrorCode == "library_context_invalid")
                {
                    _libraryContext.Select(reader, selection with { AccountId = _libraryAccountId });
                    _libraryPolicyPanel?.ContextChanged();
                    _libraryCataloguePanel?.ContextChanged();
                    _libraryNativePanel?.ContextChanged();
                }
                else _libraryPolicyPanel?.ContextAuthorityChanged();
                NotifyLibraryAuthorityChanged();
                UpdateLibraryContextSummary(exception.Message);
                return;
            }
            catch (Exception)
            {
                if (!LibraryRefreshCurrent(reader, generation, sequence)) return;
                // Unexpected exceptions are replaced by a generic connection message, so their
                // details never reach the summary.
                _libraryLastContextFailure = new PluginException(
                    "Could not validate cloud library context. Reload after checking the connection.");
                ClearLibrary();
                _libraryPolicyPanel?.ContextAuthorityChanged();
                NotifyLibraryAuthorityChanged();
                UpdateLibraryContextSummary(
                    "Could not validate cloud library context. Reload after checking the connection.");
                return;
            }
        }
        finally
        {
            // The field is cleared only if no newer refresh has already replaced it.
            if (ReferenceEquals(_libraryContextOperation, cancellation))
                _libraryContextOperation = null;
            // Only the latest refresh clears the busy flag. A superseded one leaves it to its
            // successor, and `CancelLibraryScope` resets it on a scope change.
            if (LibraryRefreshCurrent(reader, generation, sequence))
            {
                _libraryContextBusy = false;
                _libraryPolicyPanel?.ContextAuthorityChanged();
                NotifyLibraryAuthorityChanged();
                UpdateLibraryContextSummary();
            }
        }
    }

    /// <summary>
    /// Without a readable context, a full refresh including policies is run. Otherwise only the
    /// policy panel reloads, and only for an organization or project context.
    /// </summary>
    private async Task RefreshLibraryPoliciesAsync()
    {
        var context = _libraryContext.Current;
        if (context is null || !context.HasCapability("library:read"))
            await RefreshLibraryContextAsync(refreshPolicies: true);
        else if ((_libraryContext.Current?.OrganizationId is not null ||
            _libraryContext.Current?.ProjectId is not null))
            await _libraryPolicyPanel!.RefreshAsync();
    }

    private void NotifyLibraryAuthorityChanged()
    {
        _libraryCataloguePanel?.ContextAuthorityChanged();
        _libraryNativePanel?.ContextAuthorityChanged();
    }

    private void LocalUsageTargetChanged() => _libraryLocalUsagePanel?.TargetChanged();

    /// <summary>
    /// Holds the refresh started by `EnsureLibraryContextAsync`, so concurrent callers await the
    /// same task.
    /// </summary>
    private Task? _libraryContextEnsuring;

    /// <summary>
    /// The refresh stores failures instead of throwing them. After it finishes, this returns the
    /// context only if it can read the library, and otherwise rethrows the stored failure or a
    /// generic instruction to refresh.
    /// </summary>
    private async Task<LibraryContext> EnsureLibraryContextAsync()
    {
        // Panels that ask at once (a selected revision reaches seven) join the refresh in flight
        // instead of each cancelling the one before it.
        await (_libraryContextEnsuring is { IsCompleted: false } running ? running : _libraryContextEnsuring = RefreshLibraryContextAsync(refreshPolicies: false));
        return _libraryContext.Current is { } context &&
            context.HasCapability("library:read")
                ? context
                : throw _libraryLastContextFailure ??
                    new PluginException("Refresh and validate the selected cloud library context first.");
    }

    private void LibraryPolicyStatus(string message)
    {
        _status.Text = message;
        // Without a validated context, library contents are cleared alongside the status message.
        if (_libraryContext.Current is null)
            ClearLibrary();
        UpdateLibraryContextSummary();
    }

    private void UpdateLibraryContextSummary(string? error = null)
    {
        // A passed error stays in `_libraryContextError` until a readable context or a new refresh
        // clears it.
        if (error is not null)
            _libraryContextError = error;
        var connected = _libraryContextReader is not null && !_closeStarted;
        _libraryOrganization.IsEnabled = _libraryProject.IsEnabled = connected;
        _libraryContextRefresh.IsEnabled = connected && !_libraryContextBusy;
        var context = _libraryContext.Current;
        // A readable context wipes the error, even one passed in this same call, so the summary
        // then shows the context instead.
        if (context?.HasCapability("library:read") == true)
            _libraryContextError = null;
        var busy = _libraryContextBusy ||
            _libraryPolicyPanel?.IsBusy == true || _libraryCataloguePanel?.IsBusy == true ||
            _libraryNativePanel?.IsBusy == true;
        // The project name is used only when the selected list item matches the context's project.
        // Otherwise the summary reads "Selected project".
        var projectName = context?.ProjectId is { } projectId &&
            (_libraryProject.SelectedItem as CloudLibraryProjectChoice) is { } selectedProject &&
            selectedProject.ProjectId == projectId &&
            !string.IsNullOrWhiteSpace(selectedProject.Name)
                ? selectedProject.Name
                : null;
        // Text priority is error, then disconnected, then busy, then unverified, then summary. For
        // example, an organization context with a named project, role Editor and five capabilities
        // reads "Connected account · Organization library · name · Editor · 5 available library
        // actions".
        _libraryContextSummary.Text = _libraryContextError ??
            (!connected
                ? "Connect under Settings / Connection to choose cloud library context."
                : busy
                    ? "Validating the selected cloud account and context…"
                    : context is null
                        ? "Cloud context is unverified. Refresh before using library operations."
                        : $"Connected account · {(context.OrganizationId is null ? "Personal library" : "Organization library")}{(context.ProjectId is null ? "" : " · " + (projectName ?? "Selected project") + " · " + context.ProjectRole)} · {context.Capabilities.Count} available library actions");
        // Technical IDs are shown only in a settled, error-free, validated state.
        var showTechnicalContext = connected && !busy && _libraryContextError is null &&
            context is not null;
        _libraryContextTechnicalDetails.IsVisible = _libraryContextTechnicalText.IsVisible = showTechnicalContext;
        _libraryContextTechnicalText.Text = showTechnicalContext
            ? $"Account ID: {context!.AccountId}\nOrganization ID: {context.OrganizationId?.ToString(CultureInfo.InvariantCulture) ?? "Personal"}\nProject ID: {context.ProjectId?.ToString("D") ?? "None"}"
            : "";
        // The details are collapsed when hidden, so they reopen closed.
        if (!showTechnicalContext)
            _libraryContextTechnicalDetails.IsExpanded = false;
    }

    /// <summary>
    /// A refresh result counts only if the window is open, the reader is the same instance, and
    /// neither the generation nor the sequence has moved.
    /// </summary>
    private bool LibraryRefreshCurrent(
        ILibraryContextReader reader,
        long generation,
        long sequence) =>
        !_closeStarted && ReferenceEquals(_libraryContextReader, reader) &&
        _libraryScopeGeneration == generation && _libraryRefreshSequence == sequence;

    private void CancelLibraryScope()
    {
        // Bumping both counters invalidates every in-flight refresh and every read guard captured
        // before this call.
        _libraryScopeGeneration++;
        _libraryRefreshSequence++;
        _libraryContextOperation?.Cancel();
        _libraryContextOperation = null;
        _libraryScopeCancellation.Cancel();
        _libraryScopeCancellation.Dispose();
        // A fresh source replaces the disposed one so later refreshes and reads can link to it.
        _libraryScopeCancellation = new CancellationTokenSource();
        _libraryContextBusy = false;
    }

    /// <summary>
    /// Snapshots the generation, transport, context and scope token so a read can later be checked
    /// with `LibraryReadCurrent`.
    /// </summary>
    private LibraryReadGuard CaptureLibraryRead(LibraryContext context)
    {
        var generation = _libraryScopeGeneration;
        var transport = _transport ?? throw new PluginException(
            "Connect to TorlaVoWeb before using its component library.");
        return new LibraryReadGuard(generation, transport, context, _libraryScopeCancellation.Token);
    }

    /// <summary>
    /// Contexts are compared by account, organization and project IDs, not by reference. A refresh
    /// that returns the same IDs therefore keeps existing reads valid, while one that loses read
    /// access invalidates them.
    /// </summary>
    private bool LibraryReadCurrent(LibraryReadGuard guard) =>
        !_closeStarted && !guard.CancellationToken.IsCancellationRequested &&
        _libraryScopeGeneration == guard.Generation &&
        ReferenceEquals(_transport, guard.Transport) &&
        _libraryContext.Current is { } current &&
        current.AccountId == guard.Context.AccountId &&
        current.OrganizationId == guard.Context.OrganizationId &&
        current.ProjectId == guard.Context.ProjectId &&
        current.HasCapability("library:read");

    private void DisposeLibraryCloudContext()
    {
        // Event handlers are detached first so no target change can recreate state during
        // teardown.
        _companion.RevisionTargetChanged -= LocalUsageTargetChanged;
        _companion.RevisionTargetChanged -= RevisionReceivingTaskChanged;
        _libraryRevisionService?.Clear();
        CancelLibraryScope();
        _libraryPolicyPanel?.Dispose();
        _libraryCataloguePanel?.Dispose();
        _libraryNativePanel?.Dispose();
        _libraryContext.Dispose();
        _libraryScopeCancellation.Dispose();
    }

    /// <summary>
    /// Created lazily and cached. Each delegate reads window state when it is called, so it sees
    /// later connection changes and throws when the needed connection is absent.
    /// </summary>
    private CompanionRevisionUpdateService LibraryRevisionCoordinator() =>
        _libraryRevisionService ??= _companion.CreateRevisionUpdateService(
            _connections.CreateLibraryInstaller(),
            _connections.LibraryRevisionRecoveryDirectory(),
            () => _libraryPackage ?? throw new PluginException(
                "Connect before authorizing component revision updates."),
            () => _libraryContext.Current,
            () => _settings.ApiUrl,
            (context, package, token) =>
                (_libraryHistorical ?? throw new PluginException(
                    "Connect before verifying retained historical component identity."))
                .ValidateAsync(context, package, token),
            (task, context, token) =>
                _connections.CreateLibraryTaskBindingStore().ValidateAsync(
                    task, context, _settings.ApiUrl,
                    _librarySourceIdentity ?? throw new PluginException(
                        "Connect before verifying the task's registered saved source."),
                    token));

    private void RevisionReceivingTaskChanged()
    {
        // Cached revision state is cleared before the panel reacts to the new target.
        _libraryRevisionService?.Clear();
        _libraryRevisionPanel?.TargetChanged();
    }

    private void CancelProjectFileBrowse()
    {
        // Bumping the version marks any earlier browse as stale even if its token was already
        // released.
        _projectFileBrowseVersion++;
        _projectFileBrowse?.Cancel();
        _projectFileBrowse = null;
    }

    private async Task BrowseProjectSourceAsync(CloudProjectFileSource source)
    {
        CancelProjectFileBrowse();
        var client = _client;
        // The browse is ignored when there is no client, another project is selected, or the
        // window is closing.
        if (client is null ||
            (_projects.SelectedItem as CloudProject)?.PublicId != source.ProjectId ||
            _closing.IsCancellationRequested) return;
        var version = _projectFileBrowseVersion;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _projectFileBrowse = cancellation;
        // Results and errors are shown only while this browse is still the latest one for the same
        // client and project.
        bool Current() =>
            !_closing.IsCancellationRequested && !cancellation.IsCancellationRequested &&
            _projectFileBrowseVersion == version &&
            ReferenceEquals(_projectFileBrowse, cancellation) &&
            ReferenceEquals(_client, client) &&
            (_projects.SelectedItem as CloudProject)?.PublicId == source.ProjectId;
        try { await LoadProjectFilesAsync(client, source, Current, cancellation.Token); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (PluginException exception)
        {
            if (!Current()) return;
            // An unauthorized response drops the whole connection, not just this browse.
            if (exception.StatusCode == 401) ClearConnection();
            _projectFiles.ShowLoading(exception.Message);
        }
        catch (Exception)
        {
            if (Current()) _projectFiles.ShowLoading(
                "This file source could not be loaded. Refresh the project or choose another source to retry.");
        }
        finally
        {
            if (ReferenceEquals(_projectFileBrowse, cancellation)) _projectFileBrowse = null;
        }
    }

    private async Task LoadProjectFilesAsync(
        ProjectClient client, CloudProjectFileSource source, Func<bool> current,
        CancellationToken cancellationToken)
    {
        _projectFiles.ShowLoading($"Loading {source.DisplayName}…");
        var repository = _repositoryFiles;
        // Repository listings run on the thread pool using the repository captured before the
        // await. Other sources go through the project client.
        var snapshot = source.Kind == CloudProjectFileSourceKind.Repository
            ? await Task.Run(() =>
                (repository ?? throw new PluginException(
                    "Reconnect before browsing repository files.")).GetFilesAsync(source, cancellationToken))
            : await client.GetFilesAsync(source, cancellationToken);
        // A snapshot that arrives after the selection or client has changed is discarded.
        if (current()) _projectFiles.BindFiles(snapshot);
    }

    private async Task DownloadProjectFileAsync(
        CloudProjectFileSnapshot snapshot, CloudProjectFile file)
    {
        var client = _client ?? throw new PluginException(
            "Connect your account before downloading project files.");
        var repository = _repositoryFiles;
        // The project check comes before any UI change, so a mismatch leaves the download state
        // untouched.
        if ((_projects.SelectedItem as CloudProject)?.PublicId != snapshot.Source.ProjectId)
            throw new PluginException("Select the file's project before downloading it.");
        _projectFiles.SetDownloading(true);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        // Continuations run asynchronously, so a drainer awaiting this task does not resume inside
        // this method's `finally`.
        var finished = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _projectDownload = cancellation;
        _projectDownloadFinished = finished;
        try
        {
            var picker = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = $"Download {file.FileName}",
                SuggestedFileName = Path.GetFileName(file.FileName),
                ShowOverwritePrompt = true
            });
            if (picker is null) { _status.Text = "Download cancelled."; return; }
            // Closing may have started while the picker was open.
            cancellation.Token.ThrowIfCancellationRequested();
            // A changed client would download with a stale connection, so the user must reselect
            // the file.
            if (!ReferenceEquals(client, _client))
                throw new PluginException("The connection changed. Select the file again.");
            var path = picker.TryGetLocalPath() ?? throw new PluginException(
                "Choose a local folder for this download.");
            // The download runs on the thread pool and uses the repository for repository sources,
            // or the project client otherwise.
            var result = await Task.Run(() => snapshot.Source.Kind == CloudProjectFileSourceKind.Repository
                ? (repository ?? throw new PluginException(
                    "Reconnect before downloading repository files."))
                    .DownloadAsync(snapshot, file, path, cancellation.Token)
                : client.DownloadFileAsync(snapshot, file, path, cancellation.Token));
            // `N0` adds group separators in the current culture, so 1234567 bytes prints as
            // "1,234,567" in an English locale.
            _status.Text = $"Downloaded {file.FileName} · {result.BytesWritten:N0} bytes · " +
                $"{snapshot.Source.DisplayName}.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        { _status.Text = "Download cancelled. Existing files were preserved."; }
        finally
        {
            _projectDownload = null;
            _projectDownloadFinished = null;
            _projectFiles.SetDownloading(false);
            // Completing the source lets `DrainProjectFilesAsync` continue once every field has
            // been reset.
            finished.TrySetResult();
        }
    }

    private async Task DrainProjectFilesAsync()
    {
        // The running download is cancelled, then awaited until its cleanup finishes. After that
        // the repository is detached and disposed off the UI thread, and pending repository
        // cleanups are awaited.
        _projectDownload?.Cancel();
        if (_projectDownloadFinished is { } finished) await finished.Task;
        var repository = _repositoryFiles;
        _repositoryFiles = null;
        if (repository is not null) await Task.Run(async () => await repository.DisposeAsync());
        await Task.WhenAll(_projectRepositoryCleanups);
    }
}
