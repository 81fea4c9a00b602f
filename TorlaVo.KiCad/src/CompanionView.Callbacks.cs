/*
 * Handles the companion view's callbacks: saved task changes, incoming AI proposals and activity
 * events, floating design navigation windows, library installation checks, pasted images and
 * reference navigation. Most handlers compare against _closing and the current _connectionVersion,
 * both before and after their awaits, so results that arrive after the view closes or a connection
 * is replaced are dropped. Activity callbacks post their work to the UI thread before touching
 * view state. Async void entry points route their work through SafeAsync instead of letting
 * exceptions leave the method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TorlaVo.Core.Model.Layers;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// A saved design change makes earlier checklist findings stale. The changed task is
    /// invalidated first, and then every listed task whose workspace path matches it, which
    /// includes the changed task itself. The list is reloaded with the current selection kept.
    /// </summary>
    private async Task SynchronizeChangedTasksAsync(Guid taskId)
    {
        if (_closing.IsCancellationRequested) return;
        InvalidateChecklistResults(taskId,
            "Saved design changed. Run the checklist again before fixing findings.");
        var changed = await _tasks.GetAsync(taskId, _closing.Token).ConfigureAwait(true);
        foreach (var other in _taskList.Items.Where(task => Files.SamePath(task.WorkspacePath, changed.WorkspacePath)))
            InvalidateChecklistResults(other.Id,
                "Saved design changed. Run the checklist again before fixing findings.");
        await ReloadTasksAsync(_selected).ConfigureAwait(true);
        if (_selected == taskId) _status("AI changes were applied to the saved task file. A recovery copy and apply receipt were retained.");
    }

    /// <summary>
    /// An async void handler can't be awaited by its caller, so the work is wrapped in SafeAsync.
    /// </summary>
    private async void ReceiveProposal(CompanionProposal proposal, int connection)
    {
        await SafeAsync(() => AppendActivityAsync(proposal, connection)).ConfigureAwait(true);
    }

    private async Task AppendActivityAsync(CompanionProposal proposal, int connection)
    {
        // The connection number is captured when the proposal arrives. If a newer connection
        // replaced it, or the view is closing, the proposal is ignored.
        if (_closing.IsCancellationRequested || connection != _connectionVersion) return;
        CompanionTaskRecord changed = await _tasks.GetAsync(proposal.TaskId, _closing.Token).ConfigureAwait(true);
        // Checked again because the view may close or reconnect while the task record loads.
        if (_closing.IsCancellationRequested || connection != _connectionVersion) return;
        QueueChangeApproval(proposal, changed);
        RefreshTaskActivities();
        if (_selected == changed.Id) ShowCompactChat();
        // After queuing, a missing pending change for the task means the preview is kept in the
        // chat instead of waiting for approval, and the message says so.
        _status(PendingChangeForTask(changed.Id) is null
            ? $"The change preview is retained in '{changed.Title}'. Resume or review this chat's current state before deciding."
            : $"Approval required in '{changed.Title}'. Review the proposed change, then approve or reject it.");
    }

    /// <summary>
    /// Target is nullable, so a null target never matches any task.
    /// </summary>
    private static bool IsTask(CompanionTaskRecord task, Guid? target) => task.Id == target;

    /// <summary>
    /// The version check runs inside the posted callback, when the UI thread executes it, so an
    /// update queued just before a reconnect is still discarded. Only the selected chat also
    /// updates the status line.
    /// </summary>
    private void UpdateAiActivity(Guid chatId, int connectionVersion, string activity) => Dispatcher.UIThread.Post(() =>
    {
        if (connectionVersion == _connectionVersion) UpdateAiActivity(chatId, activity);
        if (_selected == chatId && connectionVersion == _connectionVersion) _status(activity);
    });

    /// <summary>
    /// Same stale-connection rule as UpdateAiActivity, with the async refresh run on the UI thread.
    /// </summary>
    private void ReceiveActivity(Guid chatId, int connectionVersion, CompanionTaskEvent activity) =>
        Dispatcher.UIThread.Post(async () =>
            await SafeAsync(() => RefreshAiActivityAsync(chatId, connectionVersion, activity)).ConfigureAwait(true));

    private async Task ShowDesignNavigationAsync(Guid taskId, DesignNavigationIndex index)
    {
        var floating = new FloatingDesignNavigation(index, CreateFloatingViewer());
        var viewer = floating.Viewer;
        // Copies layer visibility, units and theme from the main viewer so the floating window
        // opens looking the same.
        foreach (var (layer, visible) in index.Layers.Select(layer => new KeyValuePair<LayerId, bool>(layer, _viewer.IsLayerVisible(layer))))
            viewer.SetLayerVisible(layer, visible);
        viewer.Units = _viewer.Units;
        viewer.CurrentThemeName = _viewer.CurrentThemeName;
        void synchronizeSelection(DesignComponent component) => SynchronizeFloatingSelection(taskId, floating, component);
        viewer.ComponentSelected += synchronizeSelection;
        var window = floating.CreateWindow();
        floating.SelectionRequested += synchronizeSelection;
        // On close the viewer's handler is detached, and the entry is removed by reference so
        // other windows for the same task stay listed.
        window.Closed += (_, _) =>
        {
            viewer.ComponentSelected -= synchronizeSelection;
            _floatingDesigns.RemoveAll(item => ReferenceEquals(item.Item2, floating));
        };
        _floatingDesigns.Add((taskId, floating, window));
        window.Show();
        // Picks the most recently added window for the same task and the same index instance whose
        // viewer already has a selected component. This can be an older window as well as the new
        // one.
        var selection = _floatingDesigns.LastOrDefault(item =>
            item.Item1 == taskId && ReferenceEquals(item.Item2.Index, index) &&
            item.Item2.Viewer.SelectedComponent is not null);
        // A default tuple has a null Item2, meaning no window matched and there is nothing to
        // focus.
        if (selection.Item2 is not null) await FocusFloatingDesignSelectionAsync(selection.Item2, selection.Item3).ConfigureAwait(true);
    }

    /// <summary>
    /// Defers the editor check so it runs later with whatever token the caller supplies.
    /// </summary>
    private Func<CancellationToken, Task> LibraryReceivingEditorCheck(KicadSessionContext expected) =>
        token => ValidateLibraryReceivingEditorAsync(expected, token);

    private static string SchematicClipboardText(VerifiedLibraryPackage bundle, int unit) =>
        LibraryPackageClipboard.CreateSchematicText(bundle, unit);

    private async Task VerifyLibraryInstallationForTaskAsync(
        VerifiedLibraryPackage bundle, string root, Guid? selectedTask, int selectionVersion,
        WorkspaceWriteLease taskLease, KicadSessionContext expected, CancellationToken cancellationToken)
    {
        // Each await can let the user change the selected task. So the task and its selection
        // version are checked again after every step, and the write lease is checked both before
        // and after the editor check.
        RequireLibraryReceivingTask(selectedTask, selectionVersion, cancellationToken);
        await Task.Run(() => ProjectLibraryInstaller.VerifyInstalledAsync(bundle, root, cancellationToken), cancellationToken).ConfigureAwait(true);
        RequireLibraryReceivingTask(selectedTask, selectionVersion, cancellationToken);
        await taskLease.EnsureCurrentAccessAsync(cancellationToken).ConfigureAwait(true);
        RequireLibraryReceivingTask(selectedTask, selectionVersion, cancellationToken);
        await ValidateLibraryReceivingEditorAsync(expected, cancellationToken).ConfigureAwait(true);
        RequireLibraryReceivingTask(selectedTask, selectionVersion, cancellationToken);
        await taskLease.EnsureCurrentAccessAsync(cancellationToken).ConfigureAwait(true);
        RequireLibraryReceivingTask(selectedTask, selectionVersion, cancellationToken);
    }

    private static async Task VerifyManualLibraryInstallationAsync(
        VerifiedLibraryPackage bundle, string root, LibraryInstallationLease manual, CancellationToken cancellationToken)
    {
        // Manual installs have no task selection to track, so only cancellation and the
        // installation lease are checked between steps.
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Run(() => ProjectLibraryInstaller.VerifyInstalledAsync(bundle, root, cancellationToken), cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        await manual.EnsureValidAsync(cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
    }

    private async Task AttachPastedImageAsync(Guid taskId, Bitmap bitmap)
    {
        // Encoding runs off the UI thread. The size limit can only be tested after the whole image
        // is encoded.
        byte[] bytes = await Task.Run(() =>
        {
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            // MaxFileBytes is 8 × 1024 × 1024, the 8 MiB limit. It is applied to the encoded
            // stream, not the bitmap's pixel size.
            if (stream.Length > CompanionAttachmentLimits.MaxFileBytes)
                throw new PluginException("The pasted image exceeds the 8 MiB file limit.", default(int?), default(string?), default(string?));
            return stream.ToArray();
        }, _closing.Token).ConfigureAwait(true);
        CompanionAttachment attachment = await _attachments.ImportImageAsync(
            taskId, $"Clipboard {DateTime.Now:yyyy-MM-dd HHmmss}.png", bytes, _closing.Token).ConfigureAwait(true);
        AddAttachmentDraft(taskId, attachment);
    }

    private async void NavigateReference(Guid id, string reference, DesignKind? kind)
    {
        await SafeAsync(() => NavigateReferenceAsync(id, reference, kind)).ConfigureAwait(true);
    }
}
