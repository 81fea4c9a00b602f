/*
 * Guides a component update as a series of button steps. It captures the selected task's
 * component, may review and confirm the task's registered source association, prepares a proposal
 * from the old and new revision packages, then applies or discards it. A separate pair of steps
 * lists and recovers interrupted updates of the captured task. The captured task, selected
 * revision, pending association and proposal are shared between these steps. A new task, revision
 * or context drops any proposal, and dropping also asks the services to discard it. Each service
 * is obtained from a factory when a step uses it.
 */
using Avalonia.Controls;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

/// <summary>
/// Updates a component in the selected task's saved design to the revision selected in the
/// catalogue: captures the task's component, prepares a reviewed proposal through the revision
/// update service, applies or discards it, and recovers an interrupted update.
/// </summary>
public sealed class LibraryRevisionUpdatePanel : LibraryPanel
{
    private readonly Func<Task<LibraryContext>> _ensure;
    private readonly LibraryRevisionUpdatePanelServices _services;
    private readonly TextBlock _target = Label("Capture the component to update from the selected task.");
    private readonly TextBlock _preview = Label("");
    private readonly CheckBox _shared = new() { Name = "LibraryRevisionAcknowledgeShared", Content = "I reviewed every shared sheet instance this update changes" };
    private readonly ComboBox _recoveries = new() { Name = "LibraryRevisionRecoveries", PlaceholderText = "Interrupted updates", MinWidth = 240 };
    private readonly CheckBox _restoreCommitted = new() { Name = "LibraryRevisionRestoreCommitted", Content = "Restore the previous saved revision of a committed update" };
    /// <summary>
    /// Set by the association review, cleared by confirming it, by a new capture and by
    /// TargetChanged.
    /// </summary>
    private CompanionCloudBindingProposal? _association;
    private CloudComponentRevisionResponse? _revision;
    private LibraryRevisionTaskTarget? _task;
    /// <summary>
    /// At most one proposal is held; an earlier one is discarded through DropProposal before it is
    /// replaced.
    /// </summary>
    private CompanionRevisionUpdatePreview? _proposal;

    public LibraryRevisionUpdatePanel(LibraryContextSession context, Func<Task<LibraryContext>> ensure,
        LibraryRevisionUpdatePanelServices services, Action<string> status)
        : base("LibraryRevisionUpdate", context, status)
    {
        _ensure = ensure; _services = services;
        Body.Children.Add(_target);
        Body.Children.Add(Row(
            ActionButton("Capture task component", "LibraryRevisionCapture", CaptureAsync),
            ActionButton("Review source association", "LibraryRevisionAssociate", AssociateAsync),
            ActionButton("Confirm association", "LibraryRevisionConfirmAssociation", ConfirmAssociationAsync),
            ActionButton("Prepare update", "LibraryRevisionPrepare", PrepareAsync),
            ActionButton("Discard proposal", "LibraryRevisionDiscard", DiscardAsync)));
        Body.Children.Add(_preview);
        Body.Children.Add(_shared);
        Body.Children.Add(ActionButton("Apply reviewed update", "LibraryRevisionApply", ApplyAsync));
        Body.Children.Add(Row(_recoveries,
            ActionButton("Find interrupted updates", "LibraryRevisionListRecoveries", ListRecoveriesAsync),
            ActionButton("Recover", "LibraryRevisionRecover", RecoverAsync)));
        Body.Children.Add(_restoreCommitted);
        Body.Children.Add(Result);
    }

    /// <summary>
    /// A proposal built for the previous revision is dropped. Nothing is read until Prepare is
    /// pressed.
    /// </summary>
    public void SelectRevision(LibraryContext context, CloudComponentRevisionResponse revision)
    {
        DropProposal();
        _revision = revision;
        ShowTarget();
    }

    /// <summary>The selected task or its design changed: the captured component and any proposal are dropped.</summary>
    public void TargetChanged()
    {
        // Cancel comes first, then the proposal and captured target are dropped. The recovery
        // choices belonged to the old task, so they are cleared as well.
        Cancel();
        DropProposal();
        _task = null; _association = null;
        _recoveries.ItemsSource = null;
        ShowTarget();
    }

    protected override void Clear()
    {
        DropProposal();
        _revision = null; _task = null; _recoveries.ItemsSource = null;
        ShowTarget();
    }

    /// <summary>
    /// DiscardProposal is optional; without it the proposal is only forgotten here. The
    /// acknowledgement is unticked so every new proposal needs a fresh tick.
    /// </summary>
    private void DropProposal()
    {
        if (_proposal is { } proposal) _services.DiscardProposal?.Invoke(proposal.Id);
        _proposal = null; _preview.Text = ""; _shared.IsChecked = false;
    }

    /// <summary>
    /// Two lines: the captured task component or a capture hint, then the selected new revision or
    /// a catalogue hint.
    /// </summary>
    private void ShowTarget() => _target.Text =
        (_task is { } task ? $"Task component {task.Reference} · revision {task.RevisionId:D}" : "Capture the component to update from the selected task.") +
        (_revision is { } revision ? $"\nNew revision {revision.Component.Name} · {revision.Revision.Label}" : "\nSelect the new revision in the catalogue.");

    /// <summary>
    /// A newly captured task makes any association under review and any proposal obsolete, so both
    /// are dropped.
    /// </summary>
    private Task CaptureAsync() => RunAsync("Capturing the task component…", async (_, token) =>
    {
        _task = await _services.CaptureTask(token);
        _association = null;
        DropProposal();
        ShowTarget();
        return "Task component captured.";
    }, _ensure);

    /// <summary>
    /// The saved task's schematic at its base commit, as the registered cloud project's source
    /// proves it; shown for review before it is confirmed as the task's association.
    /// </summary>
    private Task AssociateAsync() => RunAsync("Verifying the task's registered source…", async (context, token) =>
    {
        var task = _task ?? throw new PluginException("Capture the task component first.");
        // The proposal is shown for review and only stored; ConfirmAsync is what records it.
        _association = await _services.Bindings().ProposeAsync(task.Task, context, _services.Endpoint(), _services.SourceClient(), cancellationToken: token);
        var source = _association.Binding.Source;
        // Shows only the first 12 characters of the commit SHA and of the design hash.
        _preview.Text = $"Registered source {source.SourceReference} @ {source.SourceCommitSha[..12]} · {source.DesignPath} · SHA-256 {source.DesignSha256[..12]}…";
        return "Review the registered source, then confirm the association.";
    }, _ensure);

    private Task ConfirmAssociationAsync() => RunAsync("Confirming the task's registered source…", async (context, token) =>
    {
        var task = _task ?? throw new PluginException("Capture the task component first.");
        var association = _association ?? throw new PluginException("Review the source association first.");
        await _services.Bindings().ConfirmAsync(task.Task, context, association, _services.SourceClient(), true, token);
        // Cleared after confirming, so a second confirmation needs a new review.
        _association = null; _preview.Text = "";
        return "The task is associated with its registered cloud source.";
    }, _ensure);

    private Task PrepareAsync() => RunAsync("Preparing the revision update…", async (context, token) =>
    {
        var task = _task ?? throw new PluginException("Capture the task component first.");
        var revision = _revision ?? throw new PluginException("Select the new revision in the catalogue first.");
        // Both packages are loaded before the old proposal is dropped, so a failed package read
        // keeps the previous proposal and its preview.
        var oldPackage = await PackageAsync(context, task.ComponentId, task.RevisionId, task.ContentKey, token);
        var newPackage = await PackageAsync(context, revision.Component.ComponentId, revision.Revision.RevisionId, revision.Revision.ContentKey, token);
        DropProposal();
        var proposal = await _services.Coordinator().PrepareAsync(task.TaskId, context, oldPackage, newPackage, task.ComponentKey, [],
            cancellationToken: token);
        // Checked before storing, so a cancelled prepare leaves no proposal behind.
        token.ThrowIfCancellationRequested();
        _proposal = proposal;
        // Example: 3 affected occurrences across 2 documents read "3 occurrences in 2 documents",
        // followed by the engineering note, one line per difference, and optional shared-sheet and
        // installation lines.
        _preview.Text = $"{proposal.AffectedOccurrences.Count} occurrences in {proposal.Documents.Count} documents" +
            (proposal.Comparison.EngineeringChanged ? " · engineering data changes" : " · no engineering change") +
            string.Concat(proposal.Comparison.Differences.Select(difference => "\n" + difference)) +
            (proposal.AdditionalSharedReferences.Count > 0 ? $"\nShared sheet instances also change: {string.Join(", ", proposal.AdditionalSharedReferences)}" : "") +
            (proposal.InstallationChanges.Count > 0 ? $"\n{proposal.InstallationChanges.Count} project library files will be installed" : "");
        return "Review the proposal, then apply it.";
    }, _ensure);

    private Task ApplyAsync() => RunAsync("Applying the reviewed update…", async (_, token) =>
    {
        var proposal = _proposal ?? throw new PluginException("Prepare the update first.");
        // The shared-sheet acknowledgement is passed as a bool; an unset checkbox counts as false.
        await _services.Coordinator().ApplyAsync(proposal.Id, true, _shared.IsChecked == true, token);
        // The proposal is forgotten before the task refresh, so a failed refresh does not leave an
        // applied proposal that could be applied again.
        _proposal = null; _preview.Text = "";
        await _services.RefreshTask(proposal.TaskId);
        return "The component revision was updated in the saved design.";
    }, _ensure);

    /// <summary>
    /// Runs immediately without RunAsync, so no context is ensured first.
    /// </summary>
    private Task DiscardAsync()
    {
        DropProposal();
        Report("Proposal discarded.");
        return Task.CompletedTask;
    }

    private Task ListRecoveriesAsync() => RunAsync("Looking for interrupted updates…", async (_, token) =>
    {
        var task = _task ?? throw new PluginException("Capture the task component first.");
        var recoveries = await _services.Coordinator().ListRecoveriesAsync(task.TaskId, token);
        // Each listed item is what RecoverAsync reads back as the transaction Guid.
        _recoveries.ItemsSource = recoveries;
        return recoveries.Count == 0 ? "No interrupted updates." : $"{recoveries.Count} interrupted updates can be recovered.";
    }, _ensure);

    private Task RecoverAsync() => RunAsync("Recovering the interrupted update…", async (_, token) =>
    {
        var task = _task ?? throw new PluginException("Capture the task component first.");
        if (_recoveries.SelectedItem is not Guid transaction) throw new PluginException("Choose an interrupted update first.");
        var coordinator = _services.Coordinator();
        // The recovery is inspected first, and the preview's ID is what RecoverAsync receives. The
        // checkbox decides whether a committed update is also rolled back.
        var preview = await coordinator.InspectRecoveryAsync(task.TaskId, transaction, token);
        await coordinator.RecoverAsync(preview.Id, true, _restoreCommitted.IsChecked == true, token);
        await _services.RefreshTask(task.TaskId);
        // The list is read again after the restore.
        _recoveries.ItemsSource = await coordinator.ListRecoveriesAsync(task.TaskId, token);
        return "The saved design was restored from the interrupted update.";
    }, _ensure);

    /// <summary>The verified package of one revision, from the package store or downloaded into it.</summary>
    private async Task<VerifiedLibraryPackage> PackageAsync(LibraryContext context, Guid component, Guid revision, string contentKey,
        CancellationToken token)
    {
        // The package is read from the service first; a revision with no prepared package stops
        // here with a pointer to the Package tab.
        var packages = _services.Packages();
        var response = await packages.ReadPlacementPackageAsync(context, component, revision, contentKey, token);
        var package = response.Package ?? throw new PluginException("Prepare the package of this revision in the Package tab first.");
        var store = _services.PackageStore();
        // A stored copy is returned without downloading anything.
        if (await store.LoadAsync(package, token) is { } stored) return stored;
        var assets = new Dictionary<Guid, byte[]>();
        foreach (var asset in package.Assets)
        {
            // A fresh buffer for each asset. The bytes are kept by asset ID, so a repeated ID
            // keeps its last download.
            using var buffer = new MemoryStream();
            await packages.DownloadAssetAsync(context, package, asset, buffer, token);
            assets[asset.AssetId] = buffer.ToArray();
        }
        // The downloaded assets are handed to the store, and its result is what is returned.
        return await store.SaveAsync(package, assets, token);
    }
}
