using TorlaVo.KiCad.Core;
using Avalonia.Controls;
using TorlaVo.KiCad.AI;

namespace TorlaVo.KiCad;

/// <summary>The decisions on a queued change: review its preview, approve (apply) or reject it.</summary>
public sealed partial class CompanionView
{
    /// <summary>Opens the change's before/after preview; once seen, the change may be approved.</summary>
    private Task ReviewChangeApprovalAsync(PendingChangeApproval pending)
    {
        var availability = ChangeApprovalAvailability(pending);
        if (!availability.CanReview) throw new PluginException(availability.Reason);
        _proposalList.SelectedItem = pending.Proposal;
        pending.Reviewed = true;
        ShowChangesView();
        RefreshProposalApprovalControls();
        _status("Reviewing the proposed change · nothing is applied until you approve it.");
        return Task.CompletedTask;
    }

    /// <summary>After the saved-file confirmation, applies the reviewed change to the task's files.</summary>
    private async Task ApproveChangeAsync(PendingChangeApproval pending)
    {
        var availability = ChangeApprovalAvailability(pending);
        if (!availability.CanApprove) throw new PluginException(availability.Reason);
        var proposal = pending.Proposal;
        if (!await ConfirmAsync("Apply reviewed change",
                Label("The reviewed change is written to this task's saved design files. A recovery copy of the replaced files is kept.", 13),
                "Apply change"))
            return;
        await DecideChangeAsync(pending, async () =>
            _status(await _tools.ApplyReviewedAsync(proposal.TaskId, proposal.Id, _closing.Token)));
    }

    /// <summary>Rejects the change: it is retired and recorded in the task's history; no file changes.</summary>
    private async Task RejectChangeAsync(PendingChangeApproval pending)
    {
        var availability = ChangeApprovalAvailability(pending);
        if (!availability.CanReject) throw new PluginException(availability.Reason);
        var proposal = pending.Proposal;
        await DecideChangeAsync(pending, async () =>
        {
            await _tools.RejectReviewedAsync(proposal.TaskId, proposal.Id, _closing.Token);
            _status("Change rejected. No files were changed.");
        });
    }

    // One decision per task at a time; the approval is dequeued once decided and the task reloaded.
    private async Task DecideChangeAsync(PendingChangeApproval pending, Func<Task> decide)
    {
        var taskId = pending.Proposal.TaskId;
        _changeApprovalActions.Add(taskId);
        RefreshProposalApprovalControls();
        try
        {
            await decide();
            _changeApprovals.Remove(pending.Proposal.Id);
        }
        finally
        {
            _changeApprovalActions.Remove(taskId);
            RefreshChangeApprovals();
        }
        await ReloadTasksAsync(taskId);
    }

    /// <summary>Opens a local file with the desktop's handler for its type.</summary>
    private async Task OpenPathInDesktopAsync(string path)
    {
        var launcher = TopLevel.GetTopLevel(this)?.Launcher ?? throw new PluginException("The companion window is unavailable.");
        if (!await launcher.LaunchFileInfoAsync(new FileInfo(path)))
            throw new PluginException("No application could open " + Path.GetFileName(path) + ".");
    }
}
