/*
 * Connects one remote project and workflow to an HTTP client and a local journal on disk. Most
 * methods pass the call straight to the client with the target's two ids. Changes take a different
 * route. ExecuteAsync first writes the request into the journal as a pending command.
 * SendPendingAsync then checks the account, sends the command by its request type, reloads the
 * remote state and archives the command as completed. OpenAsync or RestoreArchivedAsync must run
 * before ExecuteAsync, because only they set the actor id. Pending mirrors the journal's pending
 * command, and each journal read or write happens while a journal lease is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Disposing releases only the HTTP client. The journal needs no disposal here because each use
/// takes and drops its own lease.
/// </summary>
public sealed class SpecificationRemoteSession : IDisposable
{
    /// <summary>
    /// Built once from the target's origin and the API key, and shared by every call the session
    /// makes.
    /// </summary>
    private readonly SpecificationRemoteClient _client;
    /// <summary>
    /// Journal tied to this target under the given root. It keeps at most one pending command,
    /// checked in ExecuteAsync, plus archived ones. Callers take a lease from Acquire before they
    /// read or change it.
    /// </summary>
    private readonly SpecificationRemoteJournal _journal;
    /// <summary>
    /// Stays null until OpenAsync or RestoreArchivedAsync succeeds. ExecuteAsync refuses to prepare
    /// a command while it is null, and new commands are stamped with this actor.
    /// </summary>
    private string _actorId;

    /// <summary>
    /// Like most members here, this only forwards to the client with Target's project and workflow
    /// ids. It never reads or writes the journal or Pending.
    /// </summary>
    public Task<SpecificationCircuitRecord> CarryCircuitAsync(
        SpecificationCircuitCarryRequest request,
        CancellationToken token = default) =>
        _client.CarryCircuitAsync(Target.ProjectId, Target.WorkflowId, request, token);

    public Task<SpecificationCircuitFact> LookupReplacementAsync(
        SpecificationPartLookupRequest request,
        CancellationToken token = default) =>
        _client.LookupReplacementAsync(
            Target.ProjectId, Target.WorkflowId, request, token);

    public Task<SpecificationComponentInspection> InspectReplacementAsync(
        SpecificationPartInspectRequest request,
        CancellationToken token = default) =>
        _client.InspectReplacementAsync(
            Target.ProjectId, Target.WorkflowId, request, token);

    public Task<SpecificationCircuitRecord> ExploreCircuitAsync(
        SpecificationCircuitExploreRequest request,
        CancellationToken token = default) =>
        _client.ExploreCircuitAsync(Target.ProjectId, Target.WorkflowId, request, token);

    public Task<SpecificationCircuitRecord> ReopenCircuitAsync(
        SpecificationCircuitRecord record,
        CancellationToken token = default) =>
        _client.ReopenCircuitAsync(Target.ProjectId, Target.WorkflowId, record, token);

    public Task ReviewCircuitAsync(
        SpecificationCircuitReviewRequest request,
        CancellationToken token = default) =>
        _client.ReviewCircuitAsync(Target.ProjectId, Target.WorkflowId, request, token);

    // Streams the hosted cycle's live events and returns the hosted record.
    public Task<SpecificationCircuitRecord> ExploreCircuitStreamingAsync(
        SpecificationCircuitExploreRequest request,
        IProgress<string> activity = null,
        IProgress<SpecificationCircuitProgress> findings = null,
        CancellationToken token = default) =>
        _client.ExploreCircuitStreamingAsync(
            Target.ProjectId, Target.WorkflowId, request, activity, findings, token);

    public Task<IReadOnlyList<SpecificationIntakeSummary>> IntakeConversationsAsync(
        CancellationToken token = default) =>
        _client.IntakeConversationsAsync(Target.ProjectId, Target.WorkflowId, token);

    public Task<SpecificationIntakeConversation> ReadIntakeConversationAsync(
        SpecificationIntakeCheckpointIdentity identity,
        CancellationToken token = default) =>
        _client.ReadIntakeConversationAsync(
            Target.ProjectId, Target.WorkflowId, identity, token);

    public Task<SpecificationIntakeCheckpointView> RetainIntakeAsync(
        SpecificationIntakeRetainRequest request,
        CancellationToken token = default) =>
        _client.RetainIntakeAsync(
            Target.ProjectId, Target.WorkflowId, request, token);

    public Task<IReadOnlyList<SpecificationResearchSummary>> ResearchCheckpointsAsync(
        CancellationToken token = default) =>
        _client.ResearchCheckpointsAsync(
            Target.ProjectId, Target.WorkflowId, token);

    public Task<SpecificationResearchCheckpointView> ReadResearchAsync(
        SpecificationResearchCheckpointIdentity identity,
        CancellationToken token = default) =>
        _client.ReadResearchAsync(
            Target.ProjectId, Target.WorkflowId, identity, token);

    public Task<SpecificationResearchCheckpointView> ResearchStreamingAsync(
        SpecificationResearchExecuteRequest request,
        SpecificationRunPlanIdentity plan,
        IProgress<string> activity = null,
        IProgress<SpecificationCircuitProgress> findings = null,
        IProgress<SpecificationResearchCheckpointIdentity> checkpoints = null,
        CancellationToken token = default) =>
        _client.ResearchStreamingAsync(
            Target.ProjectId, Target.WorkflowId, request, plan,
            activity, findings, checkpoints, token);

    // Only an editable key for the account that prepared the archived request may restore it.
    public async Task<SpecificationRemoteState> RestoreArchivedAsync(
        SpecificationRetainedRequest expected,
        CancellationToken token = default)
    {
        // The lease covers the whole method, including the await below. The archive read, the
        // account check and the restore therefore happen with no other journal user in between.
        using var lease = _journal.Acquire();
        // Gets the archived command that matches the expected retained request. Its ActorId is
        // what the remote account must match.
        var command = _journal.ReadArchive(expected);
        var state = await _client.OpenAsync(
            Target.ProjectId, Target.WorkflowId, token);
        // The request is refused if the key belongs to another account or if the account cannot
        // edit. The throw comes before RestoreArchive, so the archive stays untouched and the
        // message's claim that it was kept holds true.
        if (state.ActorId != command.ActorId || !state.CanEdit)
        {
            throw new InvalidOperationException(
                "Reconnect with an editable API key for the account that prepared this request. " +
                "Its archive has been retained.");
        }
        // The archive is put back in the journal before Pending and the actor id are set. Later
        // ExecuteAsync calls will then see it as pending, and RetryAsync can send it.
        _journal.RestoreArchive(command);
        Pending = command;
        _actorId = state.ActorId;
        return state;
    }

    public SpecificationRemoteSession(
        SpecificationRemoteTarget target,
        string apiKey,
        string journalRoot)
    {
        Target = target;
        // new Uri throws if Origin is null or not a valid URI string. In that case the session is
        // never built, and no journal is created for the target.
        _client = new SpecificationRemoteClient(new Uri(target.Origin), apiKey);
        _journal = new SpecificationRemoteJournal(journalRoot, target);
    }

    public SpecificationRemoteTarget Target { get; }

    public Task<SpecificationCadTrackingReport> CheckCadSourcesAsync(
        SpecificationCadTrackingQuery request,
        CancellationToken token = default) =>
        _client.CheckCadSourcesAsync(Target.ProjectId, Target.WorkflowId, request, token);

    public Task<IReadOnlyList<SpecificationCadFile>> PrepareTrackedCadAsync(
        SpecificationCadTrackingPreviewRequest request,
        CancellationToken token = default) =>
        _client.PrepareTrackedCadAsync(
            Target.ProjectId, Target.WorkflowId, request, token);

    public Task<IReadOnlyList<SpecificationTrackedDraft>> TrackedDraftsAsync(
        CancellationToken token = default) =>
        _client.TrackedDraftsAsync(Target.ProjectId, Target.WorkflowId, token);

    public Task<SpecificationRemoteSnapshot> ReadTrackedDraftAsync(
        SpecificationTrackedDraftIdentity source,
        CancellationToken token = default) =>
        _client.ReadTrackedDraftAsync(
            Target.ProjectId, Target.WorkflowId, source, token);

    public Task<IReadOnlyList<SpecificationRemoteCheckpoint>> TrackedDraftHistoryAsync(
            SpecificationTrackedDraftIdentity source,
        CancellationToken token = default) =>
        _client.TrackedDraftHistoryAsync(
            Target.ProjectId, Target.WorkflowId, source, token);

    public Task<SpecificationRemoteHistoryPage>
        HistoryPageAsync(
            SpecificationHistoryQuery query,
            CancellationToken token = default) =>
        _client.HistoryPageAsync(
            Target.ProjectId, Target.WorkflowId, query, token);

    /// <summary>
    /// Copy of the journal's pending command. It is set by OpenAsync, RetryAsync, ArchivePending,
    /// RestoreArchivedAsync and ExecuteAsync, and set to null after a successful send or an
    /// archive. A failed send leaves it set.
    /// </summary>
    public SpecificationRemoteCommand Pending { get; private set; }
    public string PendingPath => _journal.PendingPath;

    public async Task<SpecificationRemoteState> OpenAsync(
        CancellationToken token = default)
    {
        // The remote state is fetched before the lease is taken, with paged history. The journal
        // is locked only for the quick read below.
        var state = await _client.OpenAsync(
            Target.ProjectId, Target.WorkflowId, pagedHistory: true, token);
        using var lease = _journal.Acquire();
        // May be null when no request is waiting. A non-null value here can come from an earlier
        // session whose send failed.
        Pending = _journal.Read();
        _actorId = state.ActorId;
        return state;
    }

    public Task<SpecificationRemoteSnapshot> ReadAsync(
        string commit,
        CancellationToken token = default) =>
        _client.ReadAsync(Target.ProjectId, Target.WorkflowId, commit, token);

    public Task<SpecificationRemoteBaseline> ReadBaselineAsync(
        SpecificationBaselineIdentity identity,
        CancellationToken token = default) =>
        _client.ReadBaselineAsync(Target.ProjectId, Target.WorkflowId, identity, token);

    public Task<IReadOnlyList<SpecificationExecutionBranch>> ExecutionBranchesAsync(
        CancellationToken token = default) =>
        _client.ExecutionBranchesAsync(
            Target.ProjectId, Target.WorkflowId, token);

    public Task<IReadOnlyList<SpecificationExecutionView>> ExecutionsAsync(
        SpecificationExecutionQuery query,
        CancellationToken token = default) =>
        _client.ExecutionsAsync(
            Target.ProjectId, Target.WorkflowId, query, token);

    public Task<SpecificationExecutionArtifactBytes> ExecutionArtifactAsync(
        SpecificationExecutionArtifactRequest request,
        CancellationToken token = default) =>
        _client.ExecutionArtifactAsync(
            Target.ProjectId, Target.WorkflowId, request, token);

    public Task<SpecificationArtifactEvaluation> EvaluateExecutionArtifactAsync(
        SpecificationExecutionArtifactRequest request,
        CancellationToken token = default) =>
        _client.EvaluateExecutionArtifactAsync(
            Target.ProjectId, Target.WorkflowId, request, token);

    public Task<SpecificationArtifactEvaluation> EvaluateExecutionArtifactAgainstAsync(
        SpecificationExecutionEvaluationRequest request,
        CancellationToken token = default) =>
        _client.EvaluateExecutionArtifactAgainstAsync(
            Target.ProjectId, Target.WorkflowId, request, token);

    public Task<IReadOnlyList<SpecificationRunPlanSummary>> RunPlansAsync(
        CancellationToken token = default) =>
        _client.RunPlansAsync(Target.ProjectId, Target.WorkflowId, token);

    public Task<SpecificationRemoteRunPlan> ReadRunPlanAsync(
        SpecificationRunPlanIdentity identity,
        CancellationToken token = default) =>
        _client.ReadRunPlanAsync(
            Target.ProjectId, Target.WorkflowId, identity, token);

    public async Task<SpecificationRemoteSave> ExecuteAsync(
        object request,
        CancellationToken token = default)
    {
        // Fails at once when the session has not been opened, before any lease or journal access.
        var actor = _actorId ?? throw new InvalidOperationException(
            "Open the hosted specification before preparing a command.");
        // The lease is held until the send finishes or fails. Another session therefore cannot
        // publish or archive a command during this send.
        var lease = _journal.Acquire();
        try
        {
            // Only one pending command can exist per journal. An existing one, even from another
            // desktop session, blocks the new request, and nothing is written.
            if (_journal.Read() != null)
                throw new InvalidOperationException(
                    "Another Desktop session has a pending request. Keep or discard your " +
                    "current edits, then reconnect to inspect it.");
            var command = SpecificationRemoteCommand.Create(Target, actor, request);
            // The command is written before anything is sent. If SendPendingAsync throws, the
            // command stays in the journal and in Pending, so RetryAsync or ArchivePending can
            // deal with it later.
            _journal.Publish(command);
            Pending = command;
            return await SendPendingAsync(command, token);
        }
        finally
        {
            lease.Dispose();
        }
    }

    public async Task<SpecificationRemoteSave> RetryAsync(
        CancellationToken token = default)
    {
        var lease = _journal.Acquire();
        try
        {
            // The command is read from the journal again rather than taken from Pending. This way
            // a command written by another session, or kept after a failed send, is the one that
            // gets retried.
            Pending = _journal.Read() ??
                throw new InvalidOperationException("There is no pending request to retry.");
            return await SendPendingAsync(Pending, token);
        }
        finally
        {
            lease.Dispose();
        }
    }

    public string ArchivePending()
    {
        using var lease = _journal.Acquire();
        // Pending is refreshed from the journal and then cleared. Archiving with completed: false
        // marks the entry as set aside rather than sent.
        Pending = _journal.Read() ??
            throw new InvalidOperationException("There is no pending request to archive.");
        var path = _journal.Archive(Pending, completed: false);
        Pending = null;
        // Returns the archive location that the journal reports for the set-aside command.
        return path;
    }

    private async Task<SpecificationRemoteSave> SendPendingAsync(
        SpecificationRemoteCommand command,
        CancellationToken token)
    {
        // Preflight check made before anything changes. Only the account must match the command's
        // ActorId; unlike RestoreArchivedAsync, this check does not look at CanEdit. A mismatch
        // throws before any change is sent, so the command stays pending.
        var preflight = await _client.OpenAsync(
            Target.ProjectId, Target.WorkflowId, pagedHistory: true, token);
        if (preflight.ActorId != command.ActorId)
            throw new InvalidOperationException(
                "Use an API key for the account that prepared this pending request. " +
                "Its contents have been retained.");

        // Which of these is set depends on the request type. For example, a freeze request fills
        // only baseline, and a run plan request fills only runPlan. A hosted run request fills
        // both runPlan and job and leaves receipt null. The other listed requests fill only
        // receipt.
        SpecificationRemoteCheckpoint receipt = null;
        SpecificationRemoteBaseline baseline = null;
        SpecificationRemoteRunPlan runPlan = null;
        SpecificationHostedJob job = null;

        var id = Target.ProjectId;
        var stream = Target.WorkflowId;
        // The switch below picks the client call by the runtime type of the request stored in the
        // command.
        var read = command.Read();
        switch (read)
        {
            case SpecificationCreateRequest value:
                receipt = await _client.CreateAsync(id, stream, value, token);
                break;
            case SpecificationRequirementRequest value:
                receipt = await _client.ChangeRequirementAsync(id, stream, value, token);
                break;
            case SpecificationMarkdownRequest value:
                receipt = await _client.ApplyMarkdownAsync(id, stream, value, token);
                break;
            case SpecificationQuestionRequest value:
                receipt = await _client.AnswerQuestionAsync(id, stream, value, token);
                break;
            case SpecificationRestoreRequest value:
                receipt = await _client.RestoreAsync(id, stream, value, token);
                break;
            case SpecificationVersionForkRequest value:
                receipt = await _client.ForkVersionAsync(id, stream, value, token);
                break;
            case SpecificationContinueBaselineRequest value:
                receipt = await _client.ContinueBaselineAsync(id, stream, value, token);
                break;
            case SpecificationContinueTrackedDraftRequest value:
                receipt = await _client.ContinueTrackedDraftAsync(
                    id, stream, value, token);
                break;
            case SpecificationIntakeAcceptRequest value:
                receipt = await _client.AcceptIntakeAsync(id, stream, value, token);
                break;
            case SpecificationIntakeReconsiderRequest value:
                receipt = await _client.ReconsiderIntakeAsync(id, stream, value, token);
                break;
            case SpecificationDesignViewsRequest value:
                receipt = await _client.SetDesignViewsAsync(id, stream, value, token);
                break;
            case SpecificationBoardSetupRequest value:
                receipt = await _client.SetBoardSetupAsync(id, stream, value, token);
                break;
            case SpecificationPinRequest value:
                receipt = await _client.ChangePinAsync(id, stream, value, token);
                break;
            case SpecificationPinCapabilitiesRequest value:
                receipt = await _client.ChangePinCapabilitiesAsync(id, stream, value, token);
                break;
            case SpecificationNetRequest value:
                receipt = await _client.ChangeNetAsync(id, stream, value, token);
                break;
            case SpecificationInterfaceRequest value:
                receipt = await _client.ChangeInterfaceAsync(id, stream, value, token);
                break;
            case SpecificationInterfaceMappingRequest value:
                receipt = await _client.MapInterfaceAsync(id, stream, value, token);
                break;
            case SpecificationSharedSetupRequest value:
                receipt = await _client.ChangeSharedSetupAsync(id, stream, value, token);
                break;
            case SpecificationComponentPositionsRequest value:
                receipt = await _client.SetComponentPositionsAsync(id, stream, value, token);
                break;
            case SpecificationPartRequest value:
                receipt = await _client.ChangePartAsync(id, stream, value, token);
                break;
            case SpecificationPartReplaceRequest value:
                receipt = await _client.ReplacePartAsync(id, stream, value, token);
                break;
            case SpecificationElectricalAcceptRequest value:
                receipt = await _client.AcceptElectricalAsync(id, stream, value, token);
                break;
            case SpecificationDecisionRequest value:
                receipt = await _client.ChangeDecisionAsync(id, stream, value, token);
                break;
            case SpecificationReviewPlanRequest value:
                receipt = await _client.SetReviewPlanAsync(id, stream, value, token);
                break;
            case SpecificationSupportingInputRequest value:
                receipt = await _client.SetSupportingInputAsync(
                    id, stream, value, token);
                break;
            case SpecificationCadImportRequest value:
                receipt = await _client.ImportCadAsync(id, stream, value, token);
                break;
            case SpecificationCadReconciliationRequest value:
                receipt = await _client.SetCadReconciliationAsync(
                    id, stream, value, token);
                break;
            case SpecificationCadTrackingRequest value:
                receipt = await _client.SetCadTrackingAsync(id, stream, value, token);
                break;
            case SpecificationEvidenceRequest value:
                receipt = await _client.CaptureEvidenceAsync(id, stream, value, token);
                break;
            case SpecificationArrangementRequest value:
                receipt = await _client.SetArrangementAsync(id, stream, value, token);
                break;
            case SpecificationFreezeRequest value:
                baseline = await _client.FreezeAsync(id, stream, value, token);
                break;
            case SpecificationRunPlanRequest value:
                runPlan = await _client.CreateRunPlanAsync(id, stream, value, token);
                break;
            case SpecificationHostedRunRequest request:
                // The plan is read before the run is started, so the save carries the plan that
                // the job was started for. If the start call throws, nothing is archived and the
                // command stays pending.
                runPlan = await _client.ReadRunPlanAsync(id, stream, request.Plan, token);
                job = await _client.StartHostedRunAsync(id, stream, request, token);
                break;
            // An unknown request type sends nothing and leaves the command in the journal and in
            // Pending.
            default:
                throw new InvalidDataException("Unsupported pending request.");
        }

        // The state is reloaded after the change so that the returned save reflects it, not the
        // preflight state.
        var final = await _client.OpenAsync(id, stream, pagedHistory: true, token);
        // Archive(completed: true) runs only after every remote call above has succeeded, and the
        // archive path goes into the result. A failure anywhere earlier leaves the command pending
        // for a retry.
        var save = new SpecificationRemoteSave(
            final, receipt, baseline, _journal.Archive(command, completed: true),
            runPlan, job);
        // Cleared only on success. Whatever the caller does next starts with no pending request.
        Pending = null;
        return save;
    }

    public void Dispose() => _client.Dispose();

    public Task<SpecificationHostedJobCapabilities> HostedJobCapabilitiesAsync(
        CancellationToken token = default) =>
        _client.HostedJobCapabilitiesAsync(
            Target.ProjectId, Target.WorkflowId, token);

    public Task<SpecificationHostedRunReview> ReviewHostedRunAsync(
        SpecificationRunPlanIdentity plan,
        CancellationToken token = default) =>
        _client.ReviewHostedRunAsync(
            Target.ProjectId, Target.WorkflowId, plan, token);

    public Task<SpecificationHostedRunReview> ReviewHostedResumeAsync(
        SpecificationRunPlanIdentity plan,
        SpecificationExecutionIdentity execution,
        CancellationToken token = default) =>
        _client.ReviewHostedResumeAsync(
            Target.ProjectId, Target.WorkflowId, plan, execution, token);

    public Task<IReadOnlyList<SpecificationHostedJob>> HostedJobsAsync(
        CancellationToken token = default) =>
        _client.HostedJobsAsync(Target.ProjectId, Target.WorkflowId, token);

    public Task<SpecificationHostedJob> StopHostedRunAsync(
        Guid id,
        CancellationToken token = default) =>
        _client.StopHostedRunAsync(
            Target.ProjectId, Target.WorkflowId, id, token);

    public Task<SpecificationHostedJob> RetryHostedPublicationAsync(
        Guid id,
        CancellationToken token = default) =>
        _client.RetryHostedPublicationAsync(
            Target.ProjectId, Target.WorkflowId, id, token);
}

/// <summary>
/// Carries an HTTP status together with a string code. The status is passed to
/// HttpRequestException, and no inner exception is attached.
/// </summary>
public sealed class SpecificationRemoteException : HttpRequestException
{
    public SpecificationRemoteException(System.Net.HttpStatusCode status, string code, string message)
        : base(message, null, status) => Code = code;

    /// <summary>
    /// Set once by the constructor. Callers can read it next to the inherited StatusCode.
    /// </summary>
    public string Code { get; }
}
