/*
 * Moves a Git-backed local specification draft to or from a hosted workflow in two phases.
 * PrepareAsync builds a transfer envelope: it exports one locally for an upload or fetches one
 * from the remote for a download. It then publishes the envelope and its review context to a local
 * journal. AcceptAsync records consent and sends the envelope, RetryAsync resends the same
 * envelope, and ArchiveAsync abandons it. Every public method except Dispose holds a journal lease
 * while it runs, and Pending is reloaded from the journal after each step.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Git.Specification;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;

namespace TorlaVo.AI.Specification;

/// <summary>Coordinates authorization, Git packaging, remote transfer, and local transaction archival.</summary>
public sealed class SpecificationSynchronizationSession : IDisposable
{
    /// <summary>
    /// Disposed by Dispose; the journal is not disposed here.
    /// </summary>
    private readonly SpecificationRemoteClient _client;
    private readonly SpecificationTransferJournal _journal;
    /// <summary>
    /// Optional hook; a successful accept raises ReviewPublished (earlier, in PrepareAsync), then
    /// Accepted, DestinationPublished and BeforeArchive in that order.
    /// </summary>
    private readonly Action<SpecificationSynchronizationBoundary>? _observe;

    /// <summary>Creates a hosted-workflow session.</summary>
    public SpecificationSynchronizationSession(
        string localDirectory, SpecificationRemoteTarget target, string apiKey, string journalRoot,
        Action<SpecificationSynchronizationBoundary>? observe = null)
    {
        // Absolute path with no trailing separator, so "C:\work\" and "C:\work" give the journal
        // and stores the same directory key.
        LocalDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(localDirectory));
        Target = target;
        // Validated before the client is created, so an invalid workflow id throws before anything
        // needs disposing.
        SpecificationRemoteProtocol.ValidateWorkflow(target.WorkflowId);
        _client = new SpecificationRemoteClient(new Uri(target.Origin), apiKey);
        _journal = new SpecificationTransferJournal(journalRoot, LocalDirectory, target);
        _observe = observe;
    }

    /// <summary>Connected local draft workbench.</summary>
    public string LocalDirectory { get; }

    /// <summary>Connected remote identity.</summary>
    public SpecificationRemoteTarget Target { get; }

    /// <summary>Currently staged complete human review, if any.</summary>
    public SpecificationTransferReview? Pending { get; private set; }

    /// <summary>Local journal entry requiring recovery or discard.</summary>
    public string PendingPath => _journal.PendingPath;

    /// <summary>Loads remote status and any entry staged before a crash or lost connection.</summary>
    public async Task<SpecificationRemoteState> OpenAsync(CancellationToken token = default)
    {
        using var lease = _journal.Acquire();
        // Restores an entry left by an earlier session, or null when the journal holds none.
        Pending = (await _journal.ReadAsync(token))?.Review;
        return await _client.OpenAsync(Target.ProjectId, Target.WorkflowId, token);
    }

    /// <summary>Prepares one complete upload/download review before the user accepts it.</summary>
    public async Task<SpecificationTransferReview> PrepareAsync(string direction, string displayedDraftTree,
        SpecificationBaselineIdentity? selectedBaseline = null, CancellationToken token = default)
    {
        // Only these exact lowercase strings pass; "Upload" is rejected.
        if (direction is not "upload" and not "download") throw new ArgumentException("Choose upload or download.", nameof(direction));
        using var lease = _journal.Acquire();
        // Only one entry may exist at a time; it must be sent or archived before another is
        // prepared.
        if (await _journal.ReadAsync(token) is not null)
            throw new InvalidOperationException("A transfer is already pending. Keep or discard your edits, then reconnect to inspect it.");
        var state = await _client.OpenAsync(Target.ProjectId, Target.WorkflowId, token);
        await Task.Run(() => SpecificationGitRepository.Initialize(LocalDirectory), token);
        var repository = new SpecificationGitRepository(LocalDirectory, Target.WorkflowId);
        var store = new LocalSpecificationStore(LocalDirectory, Target.WorkflowId);
        // Null means no local workflow directory exists, so there is no local draft.
        string? localFingerprint = Directory.Exists(store.WorkflowPath)
            ? LocalSpecificationStore.Fingerprint(await Task.Run(store.Open, token)) : null;
        // The caller's displayed fingerprint must match what is on disk now; null matches only an
        // absent draft.
        if (localFingerprint != displayedDraftTree) throw new InvalidOperationException("The local draft differs from the opened workbench. Reopen it before preparing a transfer.");
        string? localTip = await Task.Run(repository.GetDraftTip, token);
        // When a draft exists, the Git draft tip must hold identical content; a missing tip or a
        // different fingerprint means the edits are unsaved.
        if (localFingerprint is not null &&
            (localTip is null || LocalSpecificationStore.Fingerprint(repository.Read(localTip)) != localFingerprint))
            throw new InvalidOperationException("Save the local draft version in Git before synchronizing.");
        // The result is not used; the call only has to succeed before anything is published.
        if (selectedBaseline is not null) await Task.Run(() => repository.ReadBaseline(selectedBaseline), token);
        // Shared by the header and the review context; a download's export request uses its own
        // separate Guid.
        var operationId = Guid.NewGuid();
        SpecificationTransferEnvelope envelope;
        if (direction == "upload")
        {
            if (!state.CanEdit) throw new UnauthorizedAccessException("This account cannot upload to the hosted project.");
            if (localFingerprint is null) throw new InvalidOperationException("Open and save a local draft before uploading.");
            var materialized = await Task.Run(() => repository.ExportTransfer(token), token);
            // Catches a commit saved between reading the tip and exporting.
            if (materialized.Manifest.DraftCommit != localTip) throw new InvalidOperationException("The local saved version changed during preparation. Review it again.");
            // The header carries the remote draft commit seen now (null if none) and the hash of
            // the exported manifest.
            envelope = new SpecificationTransferEnvelope(new SpecificationTransferHeader(
                "torlavo.specification.transfer-envelope.v1", "import",
                Target.ProjectId, state.ActorId, operationId,
                state.Draft?.CommitId, CanonicalDesignJson.ComputeHash(materialized.Manifest), materialized.Manifest), materialized.Bundle);
        }
        else
        {
            var source = state.Draft?.CommitId ?? throw new InvalidOperationException("The hosted workflow has no saved draft to download.");
            envelope = await _client.ExportTransferAsync(Target.ProjectId, Target.WorkflowId,
                new SpecificationTransferExportRequest(Guid.NewGuid(), state.ActorId, source), token);
            // A download archive is inspected before it is journaled, so a bad archive never
            // becomes pending.
            await Task.Run(() => repository.InspectTransfer(envelope.Archive, token), token);
        }
        // Binds the review to the local tip and fingerprint seen at preparation and to the exact
        // header hash; ReceiveTransfer later checks them against the local state.
        var context = new SpecificationTransferContext("torlavo.specification.transfer-review.v1", Target, LocalDirectory,
            operationId, direction, localTip, localFingerprint, CanonicalDesignJson.ComputeHash(envelope.Header), selectedBaseline);
        await _journal.PublishAsync(context, envelope, token);
        // Re-read so Pending reflects what was persisted; the entry was just published, so it is
        // assumed present.
        Pending = (await _journal.ReadAsync(token))!.Value.Review;
        _observe?.Invoke(SpecificationSynchronizationBoundary.ReviewPublished);
        return Pending;
    }

    /// <summary>Records informed consent and sends the identical retained archive.</summary>
    public async Task<SpecificationSynchronizationResult> AcceptAsync(
        ArtifactHash reviewHash, CancellationToken token = default)
    {
        using var lease = _journal.Acquire();
        // Acceptance is stored before sending, so a failed send leaves an accepted entry that
        // RetryAsync can resend.
        await _journal.AcceptAsync(reviewHash, token);
        Pending = (await _journal.RequireAsync(reviewHash, token)).Review;
        _observe?.Invoke(SpecificationSynchronizationBoundary.Accepted);
        return await SendAsync(reviewHash, token);
    }

    /// <summary>Resends the retained one request or receives its durable remote result.</summary>
    public async Task<SpecificationSynchronizationResult> RetryAsync(ArtifactHash reviewHash, CancellationToken token = default)
    {
        using var lease = _journal.Acquire();
        // No acceptance happens here; SendAsync rejects a review that was never accepted.
        return await SendAsync(reviewHash, token);
    }

    /// <summary>Removes the pending instruction after its outcome is uncertain and preserves the journal evidence.</summary>
    public async Task<string> ArchiveAsync(ArtifactHash reviewHash, CancellationToken token = default)
    {
        using var lease = _journal.Acquire();
        // Passes false, where the successful path in SendAsync passes true.
        string path = await _journal.ArchiveAsync(reviewHash, false, token);
        Pending = null;
        return path;
    }

    /// <summary>
    /// Runs under the caller's lease. It loads the entry by hash, requires acceptance and the same
    /// actor, and delivers the entry to the remote (upload) or to the local store (download). It
    /// archives the entry only after delivery returns.
    /// </summary>
    private async Task<SpecificationSynchronizationResult> SendAsync(
        ArtifactHash reviewHash, CancellationToken token)
    {
        var (review, envelope) = await _journal.RequireAsync(reviewHash, token);
        Pending = review;
        if (!review.Accepted) throw new InvalidOperationException("Review and accept the transfer before retrying it.");
        var current = await _client.OpenAsync(Target.ProjectId, Target.WorkflowId, token);
        // The current API key may belong to a different account than the one recorded in the
        // prepared header.
        if (current.ActorId != envelope.Header.ActorId) throw new InvalidOperationException("Use an API key for the account that prepared this transfer. Its exact request has been retained.");
        var context = review.Context;
        SpecificationGitTransferResult result;
        if (context.Direction == "upload")
            result = await _client.ImportTransferAsync(Target.ProjectId, Target.WorkflowId, envelope, token);
        else
        {
            var store = new LocalSpecificationStore(LocalDirectory, Target.WorkflowId);
            // Passes the reviewed manifest hash and the tip, tree and operation id captured at
            // preparation.
            result = await Task.Run(() => store.ReceiveTransfer(envelope.Archive,
                envelope.Header.ReviewedManifestHash, context.ExpectedLocalTip, context.ExpectedLocalTree,
                context.OperationId, token), token);
        }
        _observe?.Invoke(SpecificationSynchronizationBoundary.DestinationPublished);
        _observe?.Invoke(SpecificationSynchronizationBoundary.BeforeArchive);
        // Any exception before this point leaves the entry pending, so RetryAsync can resend the
        // identical request.
        string archive = await _journal.ArchiveAsync(reviewHash, true, token);
        Pending = null;
        return new SpecificationSynchronizationResult(result, archive, context.Direction, context.SelectedBaseline);
    }

    /// <inheritdoc />
    public void Dispose() => _client.Dispose();
}
