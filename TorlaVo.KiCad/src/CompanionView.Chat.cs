/*
 * Keeps per-task draft attachments for the chat and tracks approval of proposed design changes.
 * Drafts live in memory per task and are checked against limits before they are added. They are
 * drawn into a tray whose thumbnails load asynchronously and are dropped when a newer render
 * starts, which a version counter detects. Change approvals are queued per proposal with the
 * connection version and a sequence number. They are checked again against the tool's current
 * proposals and the task's access mode, access revision and status; stale entries are removed or
 * lose their reviewed state. Expired review requests can be dismissed or turned into a new
 * request, and a per-task action set stops those actions from overlapping.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>
    /// Returns the stored list itself and creates an empty one the first time a task is seen, so
    /// callers that change the result change the task's draft.
    /// </summary>
    private List<CompanionAttachment> DraftAttachments(Guid taskId)
    {
        if (!_attachmentDrafts.TryGetValue(taskId, out var draft))
            _attachmentDrafts[taskId] = draft = [];
        return draft;
    }

    private void AddAttachmentDraft(Guid taskId, CompanionAttachment attachment)
    {
        // Limits are checked on a copy that already holds the new item, so a failing Validate
        // leaves the stored draft untouched; with two stored items, Validate sees three, and the
        // list only grows to three if it passes.
        var draft = DraftAttachments(taskId).Concat([attachment]).ToArray();
        CompanionAttachmentLimits.Validate(taskId, draft);
        DraftAttachments(taskId).Add(attachment);
    }

    private void EnsureAttachmentEditing(Guid taskId)
    {
        // Callers run this before changing a draft: attachments stay locked while the task runs or
        // while an import for it is in progress.
        if (_running.ContainsKey(taskId) || _attachmentImports.Contains(taskId))
            throw new PluginException("Wait for this task's current operation before changing attachments.");
    }

    private void RefreshAttachmentControls()
    {
        // Editing needs a selected task with no run and no import in progress, but mentions only
        // need a selection; the null checks allow for buttons that were never created.
        var editable = _selected is { } id && !_running.ContainsKey(id) && !_attachmentImports.Contains(id);
        if (_attachFiles is not null) _attachFiles.IsEnabled = editable;
        if (_pasteImage is not null) _pasteImage.IsEnabled = editable;
        if (_mentionButton is not null) _mentionButton.IsEnabled = _selected is not null;
    }

    private async Task RefreshAttachmentsAsync()
    {
        // Each render takes a new version, and the awaited loads below stop once a later render or
        // DisposeAttachmentViews has raised it, so an older pass never writes into the tray.
        var version = ++_attachmentViewVersion;
        _attachmentTray.Children.Clear();
        // The previous render's images were just removed from the tray, so their bitmaps are
        // disposed before new ones are made.
        foreach (var bitmap in _attachmentBitmaps) bitmap.Dispose();
        _attachmentBitmaps.Clear();
        RefreshAttachmentControls();
        if (_selected is not { } taskId) return;

        // The loop works on a snapshot because the draft list can change while it awaits the
        // loads.
        foreach (var attachment in DraftAttachments(taskId).ToArray())
        {
            var row = new Grid { ColumnDefinitions = new("Auto,*,Auto"), Margin = new(0, 2) };
            var preview = UiIcons.Button("Open " + attachment.Name, UiIcon.Folder, iconOnly: true);
            preview.Click += async (_, _) => await OpenAttachmentAsync(attachment);
            row.Children.Add(preview);
            // Size is shown in KiB with at most one decimal: 1536 bytes shows "1.5", and 2048
            // shows "2".
            var details = new TextBlock
            {
                Text = attachment.Name + "\n" + (attachment.ByteLength / 1024d).ToString("0.#") + " KiB",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(6, 0)
            };
            Grid.SetColumn(details, 1);
            row.Children.Add(details);
            var remove = UiIcons.Button("Remove attachment " + attachment.Name, UiIcon.Cancel, iconOnly: true);
            // The enabled state is fixed when the row is drawn, so it only changes on the next
            // render.
            remove.IsEnabled = !_attachmentImports.Contains(taskId) && !_running.ContainsKey(taskId);
            remove.Click += (_, _) => PendingSend(() => RemoveAttachmentAsync(taskId, attachment.Id));
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            _attachmentTray.Children.Add(row);
            try
            {
                var content = await _attachments.LoadAsync(taskId, attachment.Id, _closing.Token);
                // After the await, the selection, version or shutdown may have changed; returning
                // here skips the remaining rows, which the newer render rebuilds.
                if (_selected != taskId || version != _attachmentViewVersion || _closing.IsCancellationRequested) return;
                if (content.ImageBytes is not null)
                {
                    using var stream = new MemoryStream(content.ImageBytes);
                    // The image is decoded to 84 pixels along its longer side, twice the 42-pixel
                    // display size, keeping the aspect ratio: 400×200 decodes to width 84, and
                    // 200×400 to height 84.
                    var bitmap = attachment.PixelWidth >= attachment.PixelHeight
                        ? Bitmap.DecodeToWidth(stream, 84, BitmapInterpolationMode.HighQuality)
                        : Bitmap.DecodeToHeight(stream, 84, BitmapInterpolationMode.HighQuality);
                    // Kept so that the next render or DisposeAttachmentViews disposes it.
                    _attachmentBitmaps.Add(bitmap);
                    preview.Content = new Image { Source = bitmap, Width = 42, Height = 42, Stretch = Stretch.Uniform };
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failed load or decode keeps the folder icon and only adds a tooltip if this
                // render is still current; out-of-memory errors are not caught.
                if (_selected == taskId && version == _attachmentViewVersion)
                    ToolTip.SetTip(preview, "Attachment unavailable. Remove it and attach the file again.");
            }
        }
    }

    private async Task OpenAttachmentAsync(CompanionAttachment attachment)
    {
        // Having no selected task or a closing view is reported as cancellation rather than as an
        // error.
        if (_selected is not { } taskId || _closing.IsCancellationRequested)
            throw new OperationCanceledException();
        var content = await _attachments.LoadAsync(taskId, attachment.Id, _closing.Token);
        var extension = Path.GetExtension(attachment.Name);
        // Only the service's listed extensions are written out and opened; the comparison ignores
        // case, so ".PNG" matches ".png".
        if (!CompanionAttachmentService.SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            throw new PluginException("This attachment's file type is not supported.");
        var root = Path.Combine(_tasks.RootDirectory, ".attachment-open");
        Directory.CreateDirectory(root);
        // The file name is the ID as 32 hex digits without hyphens, plus the original extension,
        // so opening the same attachment again overwrites one file.
        var path = Path.Combine(root, attachment.Id.ToString("N") + extension);
        try
        {
            // Each open replaces the previous bounded, ID-named local preview rather than accumulating copies.
            await File.WriteAllBytesAsync(path, content.Bytes, _closing.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unchanged, while any other write failure becomes a
            // PluginException that carries the inner message.
            throw;
        }
        catch (Exception error)
        {
            throw new PluginException("Unable to create a local attachment preview.", innerMessage: error.Message);
        }
        // If the selection changed or the view began closing during the write, the file is deleted
        // and the open is abandoned; a failed delete is only logged.
        if (_selected != taskId || _closing.IsCancellationRequested)
        {
            try { File.Delete(path); } catch (Exception error) { CompanionLog.Write("Removing unused attachment preview", error); }
            throw new OperationCanceledException();
        }
        await OpenPathInDesktopAsync(path);
    }

    private void DisposeAttachmentViews()
    {
        // Raising the version makes any render still in progress stop after its next await,
        // instead of adding bitmaps after this disposal.
        ++_attachmentViewVersion;
        foreach (var bitmap in _attachmentBitmaps) bitmap.Dispose();
        _attachmentBitmaps.Clear();
    }

    private void QueueChangeApproval(CompanionProposal proposal, CompanionTaskRecord task)
    {
        // A proposal is queued only if its access revision matches the task, the task's mode
        // allows changes, and that exact instance is still in the tool's list.
        if (proposal.AccessRevision != task.AccessRevision || !CompanionAccessPolicy.AllowsChanges(task.AccessMode) ||
            !_tools.GetProposals(task.Id).Any(current => ReferenceEquals(current, proposal)))
            return;
        // An entry that already exists for the proposal ID is kept with its sequence and reviewed
        // state; a new entry records the current connection and the next sequence number.
        if (!_changeApprovals.ContainsKey(proposal.Id))
            _changeApprovals.Add(proposal.Id, new(
                proposal, _connectionVersion, ++_changeApprovalSequence));
        // A current proposal replaces any expired request recorded for the task.
        _expiredChangeApprovals.Remove(task.Id);
    }

    private PendingChangeApproval? PendingChangeForTask(Guid taskId)
    {
        var task = _taskList.Items.FirstOrDefault(item => item.Id == taskId);
        // No approval is offered while closing, while access is changing, when the mode forbids
        // changes, or when the task is not idle, waiting for the user or failed.
        if (task is null || _closing.IsCancellationRequested || _accessChanges.Contains(taskId) ||
            !CompanionAccessPolicy.AllowsChanges(task.AccessMode) ||
            task.Status is not (CompanionTaskStatus.Idle or CompanionTaskStatus.WaitingForUser or CompanionTaskStatus.Failed))
            return null;
        // Returns the oldest matching entry by sequence: it must be for this task, queued on this
        // connection, at the current access revision, with its proposal instance still listed. If
        // entries 3 and 5 both qualify, 3 is returned.
        return _changeApprovals.Values.OrderBy(pending => pending.Sequence).FirstOrDefault(pending =>
            pending.Proposal.TaskId == taskId && pending.Connection == _connectionVersion &&
            pending.Proposal.AccessRevision == task.AccessRevision &&
            _tools.GetProposals(taskId).Any(proposal => ReferenceEquals(proposal, pending.Proposal)));
    }

    private void RefreshChangeApprovals()
    {
        // This loop runs over a copy because it removes entries. Entries from an old connection,
        // or whose proposal instance is gone, are removed. Still-current entries whose task is
        // gone, whose access changed or whose status left the allowed set lose their reviewed
        // flag, which forces a new review.
        foreach (var (id, pending) in _changeApprovals.ToArray())
        {
            var current = pending.Connection == _connectionVersion &&
                _tools.GetProposals(pending.Proposal.TaskId).Any(proposal => ReferenceEquals(proposal, pending.Proposal));
            if (current)
            {
                var task = _taskList.Items.FirstOrDefault(item => item.Id == pending.Proposal.TaskId);
                if (task is null || task.AccessRevision != pending.Proposal.AccessRevision ||
                    !CompanionAccessPolicy.AllowsChanges(task.AccessMode) || task.Status is not
                    (CompanionTaskStatus.Idle or CompanionTaskStatus.WaitingForUser or CompanionTaskStatus.Failed))
                    pending.Reviewed = false;
            }
            else _changeApprovals.Remove(id);
        }
        // An open approval view closes when its entry is gone, its task has no current pending
        // change, or the connection changed.
        foreach (var (id, view) in _changeApprovalViews.ToArray())
            if (!_changeApprovals.TryGetValue(id, out var pending) || PendingChangeForTask(view.TaskId) is null || pending.Connection != _connectionVersion)
            {
                view.Complete();
                _changeApprovalViews.Remove(id);
            }
        // An expired-request view closes unless its task's current expired request still has this
        // proposal ID and this connection.
        foreach (var (id, view) in _expiredChangeViews.ToArray())
        {
            var expired = ExpiredChangeForTask(view.TaskId);
            if (expired is null || expired.ProposalId != id || expired.Connection != _connectionVersion)
            {
                view.Complete();
                _expiredChangeViews.Remove(id);
            }
        }
        RefreshProposalApprovalControls();
    }

    private CompanionChangeApprovalAvailability ChangeApprovalAvailability(
        PendingChangeApproval pending)
    {
        var proposal = pending.Proposal;
        // Checks run in order and the first one that fails supplies the reason. The entry must be
        // the same instance stored under its proposal ID, be on the current connection, and its
        // proposal must still be listed.
        if (_closing.IsCancellationRequested || pending.Connection != _connectionVersion ||
            !_changeApprovals.TryGetValue(proposal.Id, out var current) || !ReferenceEquals(current, pending) ||
            !_tools.GetProposals(proposal.TaskId).Any(candidate => ReferenceEquals(candidate, proposal)))
            return new(false, false, false,
                "This preview is no longer available. Prepare a fresh change to review.");
        if (_selected != proposal.TaskId)
            return new(false, false, false,
                "Select this chat to review and decide on its proposed change.");
        var task = _taskList.Items.FirstOrDefault(item => item.Id == proposal.TaskId);
        if (task is null)
            return new(false, false, false, "Select the change's chat before deciding.");
        if (_accessChanges.Contains(task.Id))
            return new(false, false, false,
                "Wait for the chat's Access setting to finish updating.");
        if (!CompanionAccessPolicy.AllowsChanges(task.AccessMode) ||
            task.AccessRevision != proposal.AccessRevision)
            return new(false, false, false,
                "Access changed. Prepare a new preview under this chat's current setting.");
        if (_changeApprovalActions.Contains(task.Id))
            return new(false, false, false,
                "Wait for this chat's current review action to finish.");
        if (task.Status is not (CompanionTaskStatus.Idle or CompanionTaskStatus.WaitingForUser
            or CompanionTaskStatus.Failed))
            return new(false, false, false,
                "Resume this chat before reviewing and deciding on its change.");
        // While the task is waiting for the user or is running, only review is allowed, not a
        // decision.
        if (task.Status == CompanionTaskStatus.WaitingForUser || _running.ContainsKey(task.Id))
            return new(true, false, false,
                "The chat is still running. Review the preview now; approve or reject when it finishes.");
        // For an idle or failed task, the result depends on the reviewed flag, which
        // RefreshChangeApprovals clears if access or status moves away.
        return new(true, pending.Reviewed, true, pending.Reviewed
            ? "Reviewed change. Approval opens the saved-file confirmation."
            : "This change has not been reviewed. Choose Review change or Review selected change before approving.");
    }

    /// <summary>
    /// Returns the entry only if it holds this exact proposal instance and belongs to the current
    /// connection.
    /// </summary>
    private PendingChangeApproval? ApprovalForProposal(CompanionProposal proposal)
        => _changeApprovals.TryGetValue(proposal.Id, out var pending) && ReferenceEquals(pending.Proposal, proposal) && pending.Connection == _connectionVersion
            ? pending : null;

    private void RefreshProposalApprovalControls()
    {
        var proposal = _proposalList.SelectedItem as CompanionProposal;
        var pending = proposal is null ? null : ApprovalForProposal(proposal);
        // Without a current approval for the selected proposal, both buttons are disabled and a
        // fixed reason is shown.
        var availability = pending is null
            ? new(false, false, false, "Select a current prepared change to review.")
            : ChangeApprovalAvailability(pending);
        if (_reviewSelectedProposal is not null) _reviewSelectedProposal.IsEnabled = availability.CanReview;
        if (_applyReviewedProposal is not null)
        {
            _applyReviewedProposal.IsEnabled = availability.CanApprove;
            ToolTip.SetTip(_applyReviewedProposal, availability.Reason);
        }
        _proposalApprovalReason.Text = availability.Reason;
        // Each open approval view also updates its own decision controls.
        foreach (var view in _changeApprovalViews.Values) view.RefreshDecisionState();
    }

    private async Task ReviewSelectedProposalAsync()
    {
        if (_proposalList.SelectedItem is not CompanionProposal proposal ||
            ApprovalForProposal(proposal) is not { } pending)
            throw new PluginException("Select a current prepared change first.");
        await ReviewChangeApprovalAsync(pending);
    }

    private ExpiredChangeApproval? ExpiredChangeForTask(Guid taskId)
    {
        var task = _taskList.Items.FirstOrDefault(item => item.Id == taskId);
        // An expired request is offered only for a task in Review mode that is idle or failed, not
        // running, not changing access and with no current proposals. The stored record must also
        // match the connection and access revision.
        if (task is null || _closing.IsCancellationRequested || _accessChanges.Contains(taskId) ||
            _running.ContainsKey(taskId) || task.AccessMode != CompanionAccessMode.Review ||
            task.Status is not (CompanionTaskStatus.Idle or CompanionTaskStatus.Failed) ||
            _tools.GetProposals(taskId).Count > 0)
            return null;
        return _expiredChangeApprovals.TryGetValue(taskId, out var expired) && expired.Connection == _connectionVersion &&
            expired.AccessRevision == task.AccessRevision ? expired : null;
    }

    private async Task RequireExpiredChangeAsync(ExpiredChangeApproval expired)
    {
        if (_selected != expired.TaskId || !ReferenceEquals(ExpiredChangeForTask(expired.TaskId), expired))
            throw new PluginException("This request is no longer active. Select the chat's current review request.");
        // After the in-memory check, the stored task is read again and every check is repeated,
        // because the selection or state can change during the read.
        var task = await _tasks.ReadSnapshotAsync(expired.TaskId, _closing.Token);
        if (_selected != expired.TaskId || expired.Connection != _connectionVersion ||
            !ReferenceEquals(ExpiredChangeForTask(expired.TaskId), expired) || task.AccessMode != CompanionAccessMode.Review ||
            task.AccessRevision != expired.AccessRevision ||
            task.Status is not (CompanionTaskStatus.Idle or CompanionTaskStatus.Failed))
            throw new PluginException("The chat changed. Review its current state before deciding.");
    }

    private async Task DismissExpiredChangeAsync(ExpiredChangeApproval expired)
    {
        // Add returns false when another review action holds this task, so only one action runs
        // per task; finally releases the task and refreshes the composer.
        if (!_changeApprovalActions.Add(expired.TaskId))
            throw new PluginException("Wait for this chat's current review action to finish.");
        try
        {
            await RequireExpiredChangeAsync(expired);
            await _tools.DismissExpiredProposalAsync(expired.TaskId, expired.ProposalId, _closing.Token);
            // The local record is removed only after the tool's dismissal succeeds; if dismissal
            // throws, the record stays.
            _expiredChangeApprovals.Remove(expired.TaskId);
            await ReloadTasksAsync(_selected);
            _status("Review request dismissed. No design files were changed.");
        }
        finally
        {
            _changeApprovalActions.Remove(expired.TaskId);
            RefreshQuestionComposer();
        }
    }

    private async Task PrepareExpiredChangeAsync(ExpiredChangeApproval expired)
    {
        if (!_changeApprovalActions.Add(expired.TaskId))
            throw new PluginException("Wait for this chat's current review action to finish.");
        try
        {
            await RequireExpiredChangeAsync(expired);
            // The sign-in check comes before dismissal, so a missing key leaves the expired
            // request in place.
            if (string.IsNullOrWhiteSpace(_key()))
                throw new PluginException("Sign in on Connection before preparing a new preview.");
            await _tools.DismissExpiredProposalAsync(expired.TaskId, expired.ProposalId, _closing.Token);
            _expiredChangeApprovals.Remove(expired.TaskId);
            RefreshQuestionComposer();
            // The new request goes to the expired request's task and asks for a fresh proposal
            // before anything is applied.
            await SendTaskMessageAsync(
                "The previous change preview in this chat is no longer available. Reconsider the original fix request " +
                "using the current saved design. Recapture readable datasheet evidence and check the exact affected components " +
                "before preparing a new before/after proposal for my review. Ask about missing information. Do not apply " +
                "changes or claim the issue resolved before approval and fresh verification.", targetTaskId: expired.TaskId);
        }
        finally
        { _changeApprovalActions.Remove(expired.TaskId); RefreshQuestionComposer(); }
    }
}
