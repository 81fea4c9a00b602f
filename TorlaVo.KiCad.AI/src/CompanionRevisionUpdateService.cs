/*
 * Updates the placed occurrences of a component in a saved KiCad project from one verified library
 * revision to another, and inspects and recovers such updates later. PrepareAsync checks the task,
 * the cloud context and both packages, finds every schematic occurrence tied to the selection
 * through shared references or reused sheets, and gets one proposal per schematic file from the
 * engineering service. It also plans the library installation and keeps all of this in `_pending`
 * under a new preview id. ExportReviewAsync writes a kept proposal to disk; ApplyAsync repeats the
 * checks under a write lease, installs assets, saves a recovery record and then writes the
 * documents. InspectRecoveryAsync keeps a recovery preview in `_recoveries`, which RecoverAsync
 * and ExportRecoveryReviewAsync consume; Prepare, Apply, Recover and ExportRecoveryReview run one
 * at a time on a shared semaphore.
 */
using System.Collections.Concurrent;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad.AI;

public sealed class CompanionRevisionUpdateService
{
    private readonly CompanionTaskStore _tasks;
    private readonly EngineeringReviewService _engineering;
    private readonly ProjectLibraryInstaller _installer;
    private readonly RevisionUpdateFileTransaction _files;
    /// <summary>
    /// A factory called on every use, so each placement read uses the client current at that
    /// moment.
    /// </summary>
    private readonly Func<ILibraryPackageClient> _packages;
    /// <summary>
    /// A null result means no context is selected, and RequireContext then rejects every operation.
    /// </summary>
    private readonly Func<LibraryContext?> _currentContext;
    /// <summary>
    /// Normalized with ServerUrl.Normalize before each comparison, so a changed connection is
    /// detected between prepare, apply and recovery.
    /// </summary>
    private readonly Func<string> _endpoint;
    private readonly Func<LibraryContext, VerifiedLibraryPackage, CancellationToken, Task> _historicalIdentity;
    private readonly Func<CompanionTaskRecord, LibraryContext, CancellationToken, Task> _targetContext;
    /// <summary>
    /// Optional; when null, binding checks are skipped and the preview and recovery record carry a
    /// null binding hash.
    /// </summary>
    private readonly Func<CompanionTaskRecord, LibraryContext, CancellationToken, Task<string>>? _bindingIdentity;
    private readonly CompanionRevisionRecoveryStore _recovery;
    private readonly string _reviewRoot;
    /// <summary>
    /// Recovery previews keyed by preview id; InspectRecoveryAsync empties the whole map once it
    /// holds 16 entries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RecoveryPrepared> _recoveries = new();
    /// <summary>
    /// Proposals kept between PrepareAsync and ApplyAsync; PrepareAsync limits them to 16 entries
    /// and 512 MiB of retained content.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Prepared> _pending = new();
    /// <summary>
    /// A single permit, so prepare, apply, recover and recovery export never overlap within one
    /// instance.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);

    public CompanionRevisionUpdateService(
        CompanionTaskStore tasks,
        EngineeringReviewService engineering,
        ProjectLibraryInstaller installer,
        string privateRecoveryDirectory,
        Func<ILibraryPackageClient> packages,
        Func<LibraryContext?> currentContext,
        Func<string> endpoint,
        Func<LibraryContext, VerifiedLibraryPackage, CancellationToken, Task> validateHistoricalIdentity,
        Func<CompanionTaskRecord, LibraryContext, CancellationToken, Task> validateTargetContext,
        Func<CompanionTaskRecord, LibraryContext, CancellationToken, Task<string>>? targetBindingIdentity = null)
    {
        _tasks = tasks;
        _engineering = engineering;
        _installer = installer;
        // The file transaction and the recovery store share the same private directory, so
        // recovery records and transaction data stay together.
        _files = new RevisionUpdateFileTransaction(privateRecoveryDirectory);
        _packages = packages;
        _currentContext = currentContext;
        _endpoint = endpoint;
        _historicalIdentity = validateHistoricalIdentity;
        _targetContext = validateTargetContext;
        _bindingIdentity = targetBindingIdentity;
        _recovery = new CompanionRevisionRecoveryStore(privateRecoveryDirectory);
        // Review exports go under a "reviews" subfolder of the full recovery path, so a relative
        // argument is resolved once at construction.
        _reviewRoot = Path.Combine(Path.GetFullPath(privateRecoveryDirectory), "reviews");
    }
    /// <summary>
    /// Forgets only the in-memory previews; recovery records and exported review folders on disk
    /// stay.
    /// </summary>
    public void Clear()
    {
        _pending.Clear();
        _recoveries.Clear();
    }

    /// <summary>
    /// Unknown ids are ignored.
    /// </summary>
    public void DiscardProposal(Guid previewId)
        => _pending.TryRemove(previewId, out _);

    /// <summary>
    /// Writes a kept proposal into a fresh folder under the review root and returns that folder's
    /// path. Context, target and both package identities are checked again first, against a freshly
    /// read task record.
    /// </summary>
    public async Task<string> ExportReviewAsync(
        Guid previewId,
        CancellationToken cancellationToken = default)
    {
        if (!_pending.TryGetValue(previewId, out var prepared))
            throw new PluginException("Prepare and retain the exact revision proposal before exporting its review files.");
        RequireContext(prepared.Context);
        await _targetContext(await _tasks.GetAsync(prepared.Task.Id, cancellationToken), prepared.Context, cancellationToken);
        await _historicalIdentity(prepared.Context, prepared.OldPackage, cancellationToken);
        await _historicalIdentity(prepared.Context, prepared.NewPackage, cancellationToken);

        // The random suffix gives each export its own folder, so repeated exports of one preview
        // never overwrite each other.
        var directory = Path.Combine(_reviewRoot, previewId.ToString("N") + "-" + Guid.NewGuid().ToString("N"));
        // Walks from the new folder up through every ancestor and rejects any link, so the files
        // land beneath the private root itself.
        for (var link = directory; link is not null; link = Path.GetDirectoryName(link))
            if (Files.IsLink(link)) throw new PluginException("Linked private review directories are unsupported.");
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "old.kicad_sym-definition.txt"),
            prepared.OldPackage.SymbolDefinitionText, cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(directory, "new.kicad_sym-definition.txt"),
            prepared.NewPackage.SymbolDefinitionText, cancellationToken);
        // Footprints are optional in a package; an old or new footprint file exists only when that
        // package has one.
        if (prepared.OldPackage.FootprintDefinitionText is { } oldFootprint)
            await File.WriteAllTextAsync(Path.Combine(directory, "old.kicad_mod"), oldFootprint, cancellationToken);
        if (prepared.NewPackage.FootprintDefinitionText is { } newFootprint)
            await File.WriteAllTextAsync(Path.Combine(directory, "new.kicad_mod"), newFootprint, cancellationToken);
        // Before and after bytes are named by position, for example the fourth document gives
        // "0003.before.kicad_sch" and "0003.after.kicad_sch", matching Index in review.json.
        for (var index = 0; index < prepared.Preview.Documents.Count; index++)
        {
            var document = prepared.Preview.Documents[index];
            await File.WriteAllBytesAsync(Path.Combine(directory, index.ToString("D4") + ".before.kicad_sch"),
                document.Before.GetCapturedBytes(), cancellationToken);
            await File.WriteAllBytesAsync(Path.Combine(directory, index.ToString("D4") + ".after.kicad_sch"),
                document.After.GetCapturedBytes(), cancellationToken);
        }
        // Web defaults give camelCase names; the binding hash is written as AssociationSha256, and
        // each Design entry links a document index to its path, hashes and analyses.
        await File.WriteAllTextAsync(Path.Combine(directory, "review.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                version = 1,
                prepared.Preview.TaskId,
                prepared.Preview.ProjectPath,
                prepared.Preview.WorkspacePath,
                Context = prepared.Context,
                AssociationSha256 = prepared.Preview.TargetBindingSha256,
                prepared.Preview.Comparison,
                prepared.Preview.AffectedOccurrences,
                prepared.Preview.PendingPcbFootprints,
                prepared.Preview.PolicyVersions,
                prepared.Preview.InstallationChanges,
                prepared.Preview.PcbSourceSha256,
                Design = prepared.Preview.Documents.Select((document, index) => new
                {
                    Index = index,
                    Path = document.Before.Path,
                    BeforeSha256 = document.Before.ContentHash,
                    AfterSha256 = document.After.ContentHash,
                    document.BeforeAnalysis,
                    document.AfterAnalysis
                })
            }, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true }),
            cancellationToken);
        return directory;
    }

    public async Task<CompanionRevisionUpdatePreview> PrepareAsync(
        Guid taskId,
        LibraryContext context,
        VerifiedLibraryPackage oldPackage,
        VerifiedLibraryPackage newPackage,
        string selectedComponentKey,
        IReadOnlyCollection<string> replaceFields,
        bool explicitlyReplaceComponent = false,
        bool aiRequested = false,
        CancellationToken cancellationToken = default)
    {
        // Everything up to storing the proposal runs under the semaphore, so the cap check and
        // insert cannot interleave with another prepare or an apply.
        await _operations.WaitAsync(cancellationToken);
        try
        {
            RequireContext(context);
            var task = await _tasks.GetAsync(taskId, cancellationToken);
            RequireWrite(task);
            if (task.ProjectPath is null)
                throw new PluginException("Select the exact saved project in the owning task before updating its components.");
            // A change of component identity is allowed only with an explicit replacement flag; an
            // identical revision is never a valid update.
            if (oldPackage.Package.ComponentId != newPackage.Package.ComponentId && !explicitlyReplaceComponent)
                throw new PluginException("The selected new component has another identity. Explicitly review a component replacement before proceeding.");
            if (oldPackage.Package.RevisionId == newPackage.Package.RevisionId)
                throw new PluginException("Select a different immutable revision.");
            await _targetContext(task, context, cancellationToken);
            // Recorded now so ApplyAsync and later recovery can detect a changed association by
            // comparing hashes.
            var targetBinding = _bindingIdentity is null
                ? null
                : await _bindingIdentity(task, context, cancellationToken);
            // The old package must still prove its historical identity, while the new one must
            // pass current placement readiness through RequirePackage.
            await _historicalIdentity(context, oldPackage, cancellationToken);
            var placement = await _packages().ReadPlacementPackageAsync(context,
                newPackage.Package.ComponentId, newPackage.Package.RevisionId, newPackage.Package.ContentKey,
                cancellationToken);
            RequirePackage(placement, newPackage);

            var index = await new DesignNavigationService().LoadAsync(task.WorkspacePath, task.ProjectPath, cancellationToken);
            // Later steps use every sheet's Snapshot with a null-forgiving operator, so any
            // missing snapshot or any navigation warning stops the update here.
            if (index.Warnings.Count != 0 || index.Sheets.Any(sheet => sheet.Snapshot is null))
                throw new PluginException("The complete saved hierarchy is unavailable or ambiguous. Resolve its navigation warnings before a coordinated revision update.");
            // SingleOrDefault also throws if more than one schematic component has this key.
            var selected = index.Components.SingleOrDefault(component =>
                component.Key == selectedComponentKey && component.Kind == DesignKind.Schematic)
                ?? throw new PluginException("Select one exact saved schematic occurrence from this task's current hierarchy.");
            // References that are empty or still contain '?', such as "U?", cannot be matched
            // across units or sheets.
            if (selected.Reference.Length == 0 || selected.Reference.Contains('?'))
                throw new PluginException("Annotate the selected component before coordinating its placed units.");
            // Builds a closure to a fixed point. Each pass adds every schematic occurrence whose
            // reference is known, then every schematic occurrence sharing file and item id with
            // one of them (the same symbol in a reused sheet), adding its reference. For example,
            // U1 on a sheet used twice brings in the second instance U7, and the next pass adds
            // U7's units on other sheets. References compare case-insensitively, keys ordinally.
            var references = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { selected.Reference };
            var occurrenceKeys = new HashSet<string>(StringComparer.Ordinal);
            int before;
            do
            {
                before = occurrenceKeys.Count;
                foreach (var component in index.Components.Where(component =>
                             component.Kind == DesignKind.Schematic && references.Contains(component.Reference)))
                    occurrenceKeys.Add(component.Key);
                // Full paths make relative and absolute spellings agree before the Files.SamePath
                // comparison below.
                var sourceIds = index.Components.Where(component => occurrenceKeys.Contains(component.Key))
                    .Select(component => (Path.GetFullPath(component.FilePath), component.ItemId)).Distinct().ToArray();
                foreach (var component in index.Components.Where(component =>
                             component.Kind == DesignKind.Schematic && sourceIds.Any(source =>
                                 Files.SamePath(source.Item1, component.FilePath) && source.Item2 == component.ItemId)))
                {
                    // A reused instance reached only through the shared sheet must itself be
                    // annotated, or its reference could not join the set.
                    if (component.Reference.Length == 0 || component.Reference.Contains('?'))
                        throw new PluginException("A reused sheet occurrence has incomplete annotation.");
                    occurrenceKeys.Add(component.Key);
                    references.Add(component.Reference);
                }
            } while (before != occurrenceKeys.Count);

            var selectedOccurrences = index.Components.Where(component => occurrenceKeys.Contains(component.Key)).ToArray();
            // Closures larger than 4096 occurrences are refused before any proposal is built.
            if (selectedOccurrences.Length is < 1 or > 4096)
                throw new PluginException("The coordinated component occurrence closure exceeds the supported limit.");
            // Holds one snapshot per file for the whole hierarchy, deduplicated with the platform
            // path comparer. It is used for the memory cap, for file guards in ApplyAsync, and by
            // the file transaction.
            var closure = index.Sheets.Select(sheet => sheet.Snapshot!).DistinctBy(snapshot => snapshot.Path, PathComparer).ToArray();
            var documents = new List<DesignProposal>();
            // One proposal per schematic file; item ids are deduplicated because a reused file
            // lists the same item once per sheet instance.
            foreach (var document in selectedOccurrences.GroupBy(component => component.FilePath, PathComparer))
            {
                // Single throws unless exactly one snapshot matches, which the earlier Snapshot
                // check and the deduplication keep true.
                var snapshot = closure.Single(snapshot => Files.SamePath(snapshot.Path, document.Key));
                documents.Add(await _engineering.ProposeComponentRevisionUpdateAsync(
                    snapshot, oldPackage, newPackage,
                    document.Select(component => component.ItemId).Distinct().ToArray(),
                    replaceFields, cancellationToken));
            }
            string? installationTargetProjectPath;
            bool oldAssetsInstalled;
            string endpoint;
            LibraryProjectExpectedState expectedState;
            ProjectLibraryInstallPlan installation;
            // The context and task are read again after the long awaits, so access or target
            // changes made during preparation are caught before installation planning.
            RequireContext(context);
            var current = await _tasks.GetAsync(taskId, cancellationToken);
            if (current.AccessRevision != task.AccessRevision ||
                !Files.SamePath(current.WorkspacePath, task.WorkspacePath) ||
                current.ProjectPath != task.ProjectPath)
                throw new PluginException("Task access or its saved target changed while preparing this update.");
            // Libraries are installed into the folder containing the project file.
            installationTargetProjectPath = Path.GetDirectoryName(task.ProjectPath!)!;
            // Old assets count as installed when the old symbol library file exists, and only then
            // are they verified. ApplyAsync later uses the flag to decide which assets to
            // read-lock.
            oldAssetsInstalled = File.Exists(Path.Combine(installationTargetProjectPath, oldPackage.Package.SymbolLibraryPath));
            if (oldAssetsInstalled)
                await ProjectLibraryInstaller.VerifyInstalledAsync(oldPackage, installationTargetProjectPath, cancellationToken);
            // The normalized endpoint is stored for comparison in ApplyAsync, and its hash is
            // passed to the installer plan.
            endpoint = ServerUrl.Normalize(_endpoint())!;
            // The captured project library state goes into the plan, so installation works from
            // the state seen here.
            expectedState = await ProjectLibraryInstaller.CaptureExpectedStateAsync(installationTargetProjectPath, cancellationToken);
            installation = await _installer.PrepareAsync(newPackage, installationTargetProjectPath, expectedState,
                Files.Hash(endpoint), cancellationToken);
            // The shared-reference list excludes the selected reference and is sorted ordinally;
            // {U1, U7, U9} with U1 selected gives [U7, U9]. The unit list holds new-package units
            // that no occurrence places, found by looking up each occurrence's symbol by item id
            // in its snapshot. Board components come from cross-probing each occurrence,
            // deduplicated by key; the board hash is null when no board snapshot loaded.
            var preview = new CompanionRevisionUpdatePreview(
                Guid.NewGuid(), taskId, task.ProjectPath!, task.WorkspacePath,
                LibraryRevisionComparer.Compare(oldPackage, newPackage), documents.AsReadOnly(),
                Array.AsReadOnly(selectedOccurrences),
                references.Where(reference => !string.Equals(reference, selected.Reference, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(reference => reference, StringComparer.Ordinal).ToArray(), installation.Changes,
                placement.Decision.Versions,
                newPackage.Metadata.Units.Except(selectedOccurrences.Select(component => closure
                    .Single(snapshot => Files.SamePath(snapshot.Path, component.FilePath)).Schematic.Symbols
                    .Single(symbol => symbol.Id == component.ItemId).Unit)).ToArray(), targetBinding,
                Array.AsReadOnly(selectedOccurrences.SelectMany(index.CrossProbe).Where(component =>
                        component.Kind == DesignKind.Board).DistinctBy(component => component.Key).ToArray()),
                index.BoardSnapshot?.ContentHash);
            // Rejects a 17th proposal, or one that would push the retained closures plus proposed
            // after-contents over 536,870,912 bytes (512 MiB). For example, 500 MiB already kept
            // plus 20 MiB new is refused.
            if (_pending.Count >= 16 || _pending.Values.Sum(prepared => prepared.Closure.Sum(snapshot => snapshot.ContentByteCount) +
                    prepared.Preview.Documents.Sum(document => document.After.ContentByteCount)) +
                    closure.Sum(snapshot => snapshot.ContentByteCount) + documents.Sum(proposal => proposal.After.ContentByteCount) > 536_870_912L)
                throw new PluginException("Review or clear retained revision update previews before preparing another.");
            // Keeps the original task record so ApplyAsync can compare access revision and target
            // against what was reviewed.
            _pending[preview.Id] = new Prepared(preview, task, context, endpoint, oldPackage, newPackage, installation, closure, aiRequested, oldAssetsInstalled);
            return preview;
        }
        finally { _operations.Release(); }
    }

    public async Task<RevisionUpdateWriteReceipt> ApplyAsync(
        Guid previewId, bool explicitlyReviewed, bool acknowledgeSharedInstances,
        CancellationToken cancellationToken = default)
    {
        await _operations.WaitAsync(cancellationToken);
        RevisionUpdateWriteReceipt? receipt = null;
        try
        {
            // A missing, discarded or already consumed preview gives the same message as a missing
            // review flag.
            if (!explicitlyReviewed || !_pending.TryGetValue(previewId, out var prepared))
                throw new PluginException("Explicitly review the retained old/new component proposal before applying it.");
            // Occurrences reached through reused sheets under other references need a separate
            // acknowledgement.
            if (prepared.Preview.AdditionalSharedReferences.Count != 0 && !acknowledgeSharedInstances)
                throw new PluginException("This reused sheet change affects additional physical components. Review and acknowledge every affected instance.");
            RequireContext(prepared.Context);
            var task = await _tasks.GetAsync(prepared.Task.Id, cancellationToken);
            RequireWrite(task);
            if (task.AccessRevision != prepared.Task.AccessRevision ||
                !Files.SamePath(task.WorkspacePath, prepared.Task.WorkspacePath) ||
                task.ProjectPath != prepared.Task.ProjectPath)
                throw new PluginException("Task access or the exact saved target changed after review.");
            // A proposal prepared on an AI request may only be applied while the workspace has an
            // active AI execution.
            if (prepared.AiRequested)
                Git.AiTaskBranchManager.RequireActiveExecution(task.WorkspacePath);
            // The lease is tied to the access revision just checked, so a concurrent access change
            // invalidates it.
            await using var lease = await _tasks.AcquireWriteLeaseAsync(task.Id, cancellationToken, expectedAccessRevision: task.AccessRevision);
            // Collects every revalidation that ApplyAsync repeats: before installing, inside the
            // installer callback, and at each point the file transaction calls it. Endpoint,
            // binding hash and policy versions must equal the reviewed values.
            async Task GuardAsync(CancellationToken token)
            {
                await lease.EnsureCurrentAccessAsync(token);
                RequireContext(prepared.Context);
                if (ServerUrl.Normalize(_endpoint()) != prepared.Endpoint)
                    throw new PluginException("The connected cloud environment changed after review.");
                await _targetContext(task, prepared.Context, token);
                if (_bindingIdentity is not null &&
                    await _bindingIdentity(task, prepared.Context, token) != prepared.Preview.TargetBindingSha256)
                    throw new PluginException("The task's registered cloud-source association changed after review. Prepare a fresh update.");
                await _historicalIdentity(prepared.Context, prepared.OldPackage, token);
                var placement = await _packages().ReadPlacementPackageAsync(prepared.Context,
                    prepared.NewPackage.Package.ComponentId, prepared.NewPackage.Package.RevisionId,
                    prepared.NewPackage.Package.ContentKey, token);
                RequirePackage(placement, prepared.NewPackage);
                if (placement.Decision.Versions != prepared.Preview.PolicyVersions)
                    throw new PluginException("The effective policy changed after review; prepare a fresh update.");
            }
            await lease.EnsureValidAsync(cancellationToken);
            await GuardAsync(cancellationToken);
            // New assets are installed before any design file is written. The callback also
            // requires the first closure snapshot's file to be closed in the editor.
            await _installer.InstallAsync(prepared.Installation, lease, cancellationToken, async installToken =>
            {
                await GuardAsync(installToken);
                CompanionSavedFileGuard.EnsureClosed(task, prepared.Closure[0].Path);
            });
            // The same id goes into the recovery record and the file transaction, so a recovery
            // can find both.
            var transactionId = Guid.NewGuid();
            // Once this block is entered the proposal is removed whether or not writing succeeds,
            // so a failed write needs a fresh prepare. A failure during installation leaves it
            // kept.
            try
            {
                var projectDirectory = Path.GetDirectoryName(task.ProjectPath!)!;
                // Old assets are read-locked only when they were found installed during
                // preparation.
                IReadOnlyList<VerifiedLibraryPackage> assetPackages = prepared.OldAssetsInstalled
                    ? [prepared.OldPackage, prepared.NewPackage]
                    : [prepared.NewPackage];
                await using var assets = await LibraryPackageReadLease.AcquireAsync(projectDirectory, assetPackages, cancellationToken);
                // Guards on every closure file stay held across saving the recovery record and
                // writing the documents.
                using (CompanionSavedFileGuard.AcquireMany(task,
                    prepared.Closure.Select(snapshot => snapshot.Path).ToArray()))
                {
                    // The record is saved before any document changes, so an interrupted write can
                    // be listed and recovered.
                    await _recovery.SaveAsync(new CompanionRevisionRecoveryRecord(
                        1, transactionId, task.Id, task.WorkspacePath, task.ProjectPath!,
                        prepared.Endpoint, prepared.Context, prepared.OldPackage.Package, prepared.NewPackage.Package,
                        prepared.Preview.TargetBindingSha256, prepared.AiRequested), cancellationToken);
                    receipt = await _files.ApplyAsync(task.WorkspacePath, prepared.Closure, prepared.Preview.Documents,
                        GuardAsync, cancellationToken, transactionId);
                }
            }
            finally { _pending.TryRemove(previewId, out _); }
            // Uncancellable because the documents are already written; the note records the
            // transaction, the file count and the recovery folder.
            await lease.CompleteAsync(
                $"Reviewed component revision update {receipt.TransactionId:D} applied to {receipt.ChangedFiles.Count} saved document(s); original assets retained. Recovery: {receipt.RecoveryDirectory}",
                CancellationToken.None);
            return receipt;
        }
        catch (Exception ex) when (receipt is not null)
        { throw new RevisionUpdateAcknowledgementException(receipt, ex); }
        finally { _operations.Release(); }
    }

    /// <summary>
    /// Lists transaction ids for the task without write-access checks or the semaphore.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ListRecoveriesAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        var task = await _tasks.GetAsync(taskId, cancellationToken);
        return await _recovery.ListAsync(task, cancellationToken);
    }

    /// <summary>
    /// Checks write access and recovery authority, reads the transaction including its assets, and
    /// captures the current workspace state. It then keeps a preview that RecoverAsync later
    /// requires.
    /// </summary>
    public async Task<CompanionRevisionRecoveryPreview> InspectRecoveryAsync(
        Guid taskId, Guid transactionId, CancellationToken cancellationToken = default)
    {
        var task = await _tasks.GetAsync(taskId, cancellationToken);
        RequireWrite(task);
        var record = await _recovery.ReadAsync(transactionId, cancellationToken);
        await RecoveryAuthority(task, record, cancellationToken);
        var transaction = await _files.InspectRecoveryAsync(
            task.WorkspacePath, transactionId, cancellationToken, readAssets: true);
        var current = await _tasks.ReadCurrentStateAsync(taskId, cancellationToken);
        var preview = new CompanionRevisionRecoveryPreview(
            Guid.NewGuid(), taskId, transaction, current, task.ExpectedState, record.TargetBindingSha256);
        // At 16 kept previews all of them are dropped before this one is added.
        if (_recoveries.Count >= 16) _recoveries.Clear();
        _recoveries[preview.Id] = new RecoveryPrepared(preview, task, record);
        return preview;
    }

    public async Task<RevisionUpdateWriteReceipt> RecoverAsync(
        Guid previewId, bool explicitlyReviewedWorkspace, bool restoreCommittedRevision = false, CancellationToken cancellationToken = default)
    {
        await _operations.WaitAsync(cancellationToken);
        RevisionUpdateWriteReceipt? receipt = null;
        try
        {
            if (!explicitlyReviewedWorkspace || !_recoveries.TryGetValue(previewId, out var prepared))
                throw new PluginException("Review the exact transaction hashes, saved files and current Git/workspace state before recovering.");
            var task = await _tasks.GetAsync(prepared.Task.Id, cancellationToken);
            // Compared with the task seen at inspection, so an access change in between forces a
            // new inspection.
            if (task.AccessRevision != prepared.Task.AccessRevision)
                throw new PluginException("Task Access changed after recovery review.");
            await RecoveryAuthority(task, prepared.Record, cancellationToken);
            // The workspace fingerprint must still match the one shown at inspection.
            if ((await _tasks.ReadCurrentStateAsync(task.Id, cancellationToken)).Fingerprint !=
                prepared.Preview.CurrentWorkspace.Fingerprint)
                throw new PluginException("The workspace changed after recovery review. Inspect its hashes again.");
            // Reverting an already committed update requires the explicit restore flag.
            if (prepared.Preview.Transaction.State == "committed" && !restoreCommittedRevision)
                throw new PluginException(
                    "This saved update already committed. Explicitly choose Restore previous saved revision before changing it.");
            if (prepared.Record.AiRequested)
                Git.AiTaskBranchManager.RequireActiveExecution(task.WorkspacePath);
            // Derives the root schematic from the project path by swapping the extension, for
            // example "board.kicad_pro" becomes "board.kicad_sch", which must not be open.
            CompanionSavedFileGuard.EnsureClosed(task, Path.ChangeExtension(task.ProjectPath!, ".kicad_sch"));
            // Accepts the reviewed workspace state, and the returned task supplies the access
            // revision the lease expects.
            task = await _tasks.AcceptCurrentStateAsync(task.Id, cancellationToken,
                prepared.Preview.CurrentWorkspace.Fingerprint);
            await using var lease = await _tasks.AcquireWriteLeaseAsync(task.Id, cancellationToken, expectedAccessRevision: task.AccessRevision);
            await lease.EnsureValidAsync(cancellationToken);
            // The old package is read from the project's installed libraries and read-locked while
            // its design bytes are restored.
            var oldPackage = await LibraryPinnedProjectLibraries.ReadInstalledAsync(
                Path.GetDirectoryName(task.ProjectPath!)!, prepared.Record.OldPackage, cancellationToken);
            await using var assets = await LibraryPackageReadLease.AcquireAsync(
                Path.GetDirectoryName(task.ProjectPath!)!, [oldPackage], cancellationToken);
            // Guards every file named in the transaction, mapped from its relative path into the
            // workspace.
            using (CompanionSavedFileGuard.AcquireMany(task,
                       prepared.Preview.Transaction.Files.Select(file => Files.Within(task.WorkspacePath, file.RelativePath)).ToArray()))
            {
                // Each check during recovery confirms the lease still holds access and the record
                // still matches this task, endpoint and association.
                receipt = await _files.RecoverAsync(task.WorkspacePath, prepared.Record.TransactionId, async token =>
                {
                    await lease.EnsureCurrentAccessAsync(token);
                    await RecoveryAuthority(task, prepared.Record, token);
                }, cancellationToken, restoreCommittedRevision);
            }
            await lease.CompleteAsync(
                $"Explicitly reviewed saved revision recovery {receipt.TransactionId:D}: original design bytes restored; all immutable assets retained.",
                CancellationToken.None);
            return receipt;
        }
        catch (Exception ex) when (receipt is not null)
        { throw new RevisionUpdateAcknowledgementException(receipt, ex); }
        finally
        {
            // The preview is removed only after a receipt exists, so a failure before writing
            // leaves it available for another attempt.
            if (receipt is not null)
                _recoveries.TryRemove(previewId, out _);
            _operations.Release();
        }
    }

    /// <summary>
    /// Authority and the workspace fingerprint are checked before writing the export, and authority
    /// again afterwards before the folder is returned.
    /// </summary>
    public async Task<string> ExportRecoveryReviewAsync(Guid previewId, CancellationToken cancellationToken = default)
    {
        await _operations.WaitAsync(cancellationToken);
        try
        {
            if (!_recoveries.TryGetValue(previewId, out var prepared))
                throw new PluginException("Inspect and retain the exact task recovery first.");
            var task = await _tasks.GetAsync(prepared.Task.Id, cancellationToken);
            await RecoveryAuthority(task, prepared.Record, cancellationToken);
            if ((await _tasks.ReadCurrentStateAsync(task.Id, cancellationToken)).Fingerprint !=
                prepared.Preview.CurrentWorkspace.Fingerprint)
                throw new PluginException("The workspace changed after recovery review. Inspect it again before exporting.");
            // The "recovery-" prefix and random suffix keep recovery exports apart from update
            // exports and from each other.
            var directory = Path.Combine(_reviewRoot, "recovery-" + previewId.ToString("N") + "-" + Guid.NewGuid().ToString("N"));
            await _files.ExportRecoveryReviewAsync(prepared.Preview.Transaction, directory, cancellationToken);
            await File.WriteAllTextAsync(Path.Combine(directory, "recovery-review.json"),
                System.Text.Json.JsonSerializer.Serialize(prepared.Preview,
                    new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true }),
                cancellationToken);
            await RecoveryAuthority(task, prepared.Record, cancellationToken);
            return directory;
        }
        finally { _operations.Release(); }
    }

    /// <summary>
    /// A stored record may act only for its own task, workspace, project and endpoint, with an
    /// unchanged binding hash and a still-valid old package read from the installed project
    /// libraries.
    /// </summary>
    private async Task RecoveryAuthority(CompanionTaskRecord task, CompanionRevisionRecoveryRecord record, CancellationToken token)
    {
        RequireWrite(task);
        RequireContext(record.Context);
        if (record.TaskId != task.Id || task.ProjectPath is null || !Files.SamePath(record.WorkspacePath, task.WorkspacePath) ||
            !Files.SamePath(record.ProjectPath, task.ProjectPath) || ServerUrl.Normalize(_endpoint()) != record.Endpoint)
            throw new PluginException("This recovery belongs to another saved task or cloud environment.");
        await _targetContext(task, record.Context, token);
        if (_bindingIdentity is not null &&
            await _bindingIdentity(task, record.Context, token) != record.TargetBindingSha256)
            throw new PluginException("The recovery's registered source association changed. Preserve its files and review that association explicitly.");
        var oldPackage = await LibraryPinnedProjectLibraries.ReadInstalledAsync(
            Path.GetDirectoryName(task.ProjectPath)!, record.OldPackage, token);
        await _historicalIdentity(record.Context, oldPackage, token);
    }
    /// <summary>
    /// Account, organization, project and scope must equal the expected context, and both
    /// library:read and library:prepare capabilities must be present.
    /// </summary>
    private void RequireContext(LibraryContext expected)
    {
        var current = _currentContext();
        if (current is null || current.AccountId != expected.AccountId ||
            current.OrganizationId != expected.OrganizationId || current.ProjectId != expected.ProjectId ||
            current.Scope != expected.Scope || !current.HasCapability("library:read") ||
            !current.HasCapability("library:prepare"))
            throw new PluginException("Refresh the exact selected cloud context before a component revision update.");
    }
    private static void RequireWrite(CompanionTaskRecord task)
    {
        if (!CompanionAccessPolicy.AllowsChanges(task.AccessMode))
            throw new PluginException("Read only task access cannot apply or prepare a design revision update.");
    }
    /// <summary>
    /// Accepts only a ready, allowed response that needs no draft review record. Every identity and
    /// integrity field of its package must equal the verified new package.
    /// </summary>
    private static void RequirePackage(LibraryPreparationResponse response, VerifiedLibraryPackage expected)
    {
        var package = response.Package;
        if (response.State != "ready" || !response.Decision.IsAllowed || response.Decision.RequiresDraftReviewRecord ||
            package is null || package.ComponentId != expected.Package.ComponentId ||
            package.RevisionId != expected.Package.RevisionId || package.ContentKey != expected.Package.ContentKey ||
            package.MaterializationId != expected.Package.MaterializationId ||
            package.ValidatorVersion != expected.Package.ValidatorVersion ||
            package.EngineeringFingerprint != expected.Package.EngineeringFingerprint ||
            package.ManifestSha256 != expected.Package.ManifestSha256)
            throw new PluginException("Current readiness, review, policy, licensing or integrity blocks the selected new revision.");
    }
    /// <summary>
    /// Case-insensitive on Windows and case-sensitive elsewhere, matching how paths are grouped and
    /// deduplicated in PrepareAsync.
    /// </summary>
    private static StringComparer PathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Everything ApplyAsync needs from preparation, including the task record and endpoint as they
    /// were when reviewed.
    /// </summary>
    private sealed record Prepared(
        CompanionRevisionUpdatePreview Preview,
        CompanionTaskRecord Task,
        LibraryContext Context,
        string Endpoint,
        VerifiedLibraryPackage OldPackage,
        VerifiedLibraryPackage NewPackage,
        ProjectLibraryInstallPlan Installation,
        IReadOnlyList<DesignSnapshot> Closure,
        bool AiRequested,
        bool OldAssetsInstalled);

    /// <summary>
    /// Pairs a recovery preview with the task and stored record that authority checks compare
    /// against.
    /// </summary>
    private sealed record RecoveryPrepared(
        CompanionRevisionRecoveryPreview Preview,
        CompanionTaskRecord Task,
        CompanionRevisionRecoveryRecord Record);
}
