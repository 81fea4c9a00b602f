/*
 * Handles the task-creation dialog's confirm action and routes editor, proposal, task and timer
 * events back into the companion view. Proceed locks the dialog, creates either a new local design
 * or a task against a saved KiCad project on a background thread, reloads the task list and closes
 * on success, or shows the error inline. ViewHooks keeps a reference to the view and forwards its
 * callbacks. Proposal and task callbacks are posted to the Avalonia UI thread, and proposal
 * callbacks capture the view's connection version when they arrive.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView : UserControl, IAsyncDisposable
{
    sealed partial class TaskCreationDialog
    {
        internal async void Proceed(object? sender, RoutedEventArgs e)
        {
            // The creating flag ignores repeated clicks while an earlier attempt is still
            // awaiting.
            if (creating)
                return;
            creating = true;
            branchVersion++;
            error.IsVisible = false;
            progress.IsVisible = true;
            // Inputs stay disabled until the finally block, so the values used to build the
            // request cannot change mid-flight.
            foreach (Control control in new Control[] { title, start, existing, fresh, cancel, proceed })
                control.IsEnabled = false;
            try
            {
                try
                {
                    // Index 1 takes the new-design path; any other index uses an existing saved
                    // design chosen in the source box.
                    if (start.SelectedIndex == 1)
                    {
                        view._status("Creating local design and its blank-project baseline…");
                        var newDesign = new NewDesignTaskRequest(title.Text ?? "", parent.Text ?? "", projectName.Text ?? "", kind);
                        // Runs on the thread pool with the view's closing token, so shutting the
                        // view can cancel creation.
                        var created = await Task.Run(() => view._tasks.CreateDesignAsync(newDesign, view._closing.Token));
                        view._source.Text = created.ProjectPath;
                        await view.ReloadTasksAsync(created.Id);
                        view._status("New design ready · Ask for approval");
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(source.Text))
                            throw new PluginException("Choose a saved KiCad design for this project.", null, null, null);
                        var sourcePath = Path.GetFullPath(source.Text ?? "");
                        // The selected project's repository is used only when it refers to the
                        // same saved file; otherwise the design's folder is used, e.g.
                        // /work/board/board.kicad_pro gives /work/board.
                        var repository = project.SelectedItem is CompanionProjectChoice choice && SameSavedProject(choice.SourcePath, sourcePath)
                            ? choice.RepositoryPath
                            : Path.GetDirectoryName(sourcePath);
                        // Mode index 0 means a Git worktree with a trimmed base ref; otherwise the
                        // task works in place with no base ref. The editor's native identity is
                        // passed only when the chosen file is the project already open in KiCad.
                        var request = new TaskCreateRequest(
                            title.Text ?? "",
                            repository,
                            mode.SelectedIndex == 0 ? CompanionWorkspaceMode.Worktree : CompanionWorkspaceMode.InPlace,
                            branch.Text?.Trim() ?? "",
                            mode.SelectedIndex == 0 ? baseRef.Text?.Trim() : null,
                            SameSavedProject(sourcePath, view._nativeProjectFile) ? view._native?.Identity : null,
                            sourcePath,
                            kind);
                        view._status("Creating task and capturing its Git baseline…");
                        var task = await Task.Run(() => view._tasks.CreateAsync(request, view._closing.Token));
                        view._source.Text = sourcePath;
                        await view.ReloadTasksAsync(task.Id);
                        view._status($"Task ready · {task.Mode} · {task.Branch}");
                    }
                    // The flag is cleared before closing; the finally block clears it again and
                    // re-enables the controls even after a successful close.
                    creating = false;
                    dialog.Close(true);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves the dialog open with a message instead of closing it.
                    error.Text = "Operation cancelled. Existing files and worktrees were retained.";
                    error.IsVisible = true;
                    view._status(error.Text ?? "");
                }
                catch (Exception ex) when (ex is PluginException or IOException or UnauthorizedAccessException
                    or ArgumentException or InvalidOperationException or FormatException or JsonException)
                {
                    // Only the listed exception types are shown in the dialog and status bar; any
                    // other exception leaves this async void handler unhandled.
                    error.Text = ex.Message;
                    error.IsVisible = true;
                    view._status(ex.Message);
                }
            }
            finally
            {
                creating = false;
                progress.IsVisible = false;
                foreach (Control control in new Control[] { title, start, existing, fresh, cancel, proceed })
                    control.IsEnabled = true;
            }
        }
    }

    sealed class ViewHooks
    {
        /// <summary>
        /// Factory for the cloud transport; a null factory or a null result yields an error asking
        /// the user to connect.
        /// </summary>
        public Func<CloudTransport>? libraryTransport;
        public CompanionView view = null!;

        internal CloudTransport GetLibraryTransport() =>
            libraryTransport?.Invoke()
            ?? throw new PluginException("Connect your account before searching the component library.", null, null, null);

        internal string GetKicadExecutable() => view._settings().KicadExecutable;

        internal IReadOnlyList<ExternalMcpServerConfig> GetExternalMcpServers() => view._settings().ExternalMcpServers;

        /// <summary>
        /// Returns the same list as GetExternalMcpServers, read from the settings at each call.
        /// </summary>
        internal IReadOnlyList<ExternalMcpServerConfig> ListExternalMcpServers() => view._settings().ExternalMcpServers;

        internal async void OnDocumentSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Board mode follows whether the first document is selected, and it is updated even
            // during programmatic navigation, which returns before the version bump.
            view._pcbLayers?.SetBoardMode(view._document.SelectedIndex == 0);
            if (view._changingNavigation)
                return;
            view._selectionVersion++;
            if (view._selected.HasValue)
                await view.SafeAsync(view.ChangeDocumentAsync);
        }

        internal void OnProposalReceived(CompanionProposal proposal)
        {
            // The connection version is read before posting, so the proposal is tied to the
            // connection that was current when it arrived.
            var connection = view._connectionVersion;
            Dispatcher.UIThread.Post(async () => await view.SafeAsync(() => view.ReceiveProposalAsync(proposal, connection)));
        }

        internal void OnTaskChanged(Guid taskId)
        {
            // Carries the task id to the UI thread for a refresh.
            var refresh = new TaskRefresh { taskId = taskId, hooks = this };
            Dispatcher.UIThread.Post(refresh.Run);
        }

        internal void OnProposalUpdated(CompanionProposal proposal)
        {
            var update = new ProposalUpdate { hooks = this, proposal = proposal, connection = view._connectionVersion };
            Dispatcher.UIThread.Post(update.Apply);
        }

        internal void OnActivityTimerTick(object? sender, EventArgs e) => view.RefreshTaskActivities();

        /// <summary>
        /// The activity timer runs only while the view is attached to the visual tree.
        /// </summary>
        internal void StartActivityTimer(object? sender, VisualTreeAttachmentEventArgs e) => view._activityTimer.Start();

        internal void StopActivityTimer(object? sender, VisualTreeAttachmentEventArgs e) => view._activityTimer.Stop();

        internal async void InitializeOnAttach(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Attaching again after the first time skips initialization.
            if (view._initialized)
                return;
            view._initialized = true;
            await view.SafeAsync(LoadInitialStateAsync);
            // MCP is switched on only after the initial task load has finished.
            if (view._settings().McpEnabled)
                await view.SafeAsync(() => view.SetMcpEnabledAsync(true));
        }

        internal async Task LoadInitialStateAsync()
        {
            await view.ReloadTasksAsync(null);
            if (view._connectEditorOnAttach)
                await view.ConnectEditorAsync(false);
        }
    }

    sealed partial class TaskRefresh
    {
        public Guid taskId;
        public ViewHooks hooks = null!;

        /// <summary>
        /// Dispatcher.Post takes a plain delegate, so this async void wrapper sends RefreshAsync
        /// through SafeAsync.
        /// </summary>
        internal async void Run() => await hooks.view.SafeAsync(RefreshAsync);
    }
}
