using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification.Transport;

/// <summary>A failed hosted call's JSON diagnostic.</summary>
public sealed record SpecificationRemoteError(string Code, string Message);

/// <summary>
/// One saved specification version as the server sends it: its commit, revision and revision hash
/// and its files. <see cref="Open"/> verifies the files as a local snapshot is verified.
/// </summary>
public sealed record SpecificationRemoteSnapshot(
    string CommitId,
    long Revision,
    DesignRevisionHash RevisionHash,
    IReadOnlyDictionary<string, byte[]> Files)
{
    public SpecificationSnapshot Open()
    {
        SpecificationRemoteProtocol.ValidateCommit(CommitId);
        var snapshot = SpecificationSnapshot.Open(Files ?? throw new InvalidDataException("The saved version has no files."));
        if (snapshot.RevisionHash != RevisionHash || snapshot.Root.Revision != Revision)
            throw new InvalidDataException("The saved version's files describe another revision.");
        return snapshot;
    }
}

/// <summary>
/// The hosted workflow as opened: the authenticated account, whether it may edit, the shared draft
/// (none before creation), the saved history newest first (one page when a continuation is given)
/// and the project's frozen baselines.
/// </summary>
public sealed record SpecificationRemoteState(
    string ActorId,
    bool CanEdit,
    SpecificationRemoteSnapshot? Draft,
    IReadOnlyList<SpecificationRemoteCheckpoint> History,
    SpecificationHistoryContinuation? HistoryContinuation,
    IReadOnlyList<SpecificationBaselineIdentity> Baselines);

/// <summary>One bounded page of the saved-version timeline and the current draft commit.</summary>
public sealed record SpecificationRemoteHistoryPage(
    IReadOnlyList<SpecificationRemoteCheckpoint> Entries,
    SpecificationHistoryContinuation Continuation,
    string? DraftCommit);

/// <summary>One frozen baseline as the server sends it: identity, record and frozen files.</summary>
public sealed record SpecificationRemoteBaseline(
    SpecificationBaselineIdentity Identity,
    SpecificationBaselineRecord Record,
    SpecificationRemoteSnapshot Content)
{
    public SpecificationBaselineView Open()
    {
        if (Identity is null || Record is null || Content is null)
            throw new InvalidDataException("The frozen baseline is incomplete.");
        SpecificationRemoteProtocol.ValidateCommit(Identity.ContentCommit);
        var snapshot = Content.Open();
        if (Content.CommitId != Identity.ContentCommit || Record.ContentCommit != Identity.ContentCommit ||
            Record.DesignRevisionHash != snapshot.RevisionHash || Record.Revision != snapshot.Root.Revision)
            throw new InvalidDataException("The frozen baseline record describes other content.");
        return new(Identity, Record, snapshot);
    }
}

/// <summary>One saved run plan as the server sends it, with the baseline it runs from.</summary>
public sealed record SpecificationRemoteRunPlan(
    SpecificationRunPlanIdentity Identity,
    SpecificationRunPlan Plan,
    SpecificationRemoteBaseline Baseline)
{
    public SpecificationRunPlanView Open()
    {
        if (Identity is null || Plan is null || Baseline is null)
            throw new InvalidDataException("The run plan is incomplete.");
        SpecificationRemoteProtocol.ValidateCommit(Identity.CommitId);
        SpecificationRemoteProtocol.ValidateWorkflow(Plan.WorkflowId);
        var baseline = Baseline.Open();
        if (Plan.RunId != Identity.RunId || Plan.Source != baseline.Identity ||
            Plan.SourceRevisionHash != baseline.Snapshot.RevisionHash)
            throw new InvalidDataException("The run plan is bound to another frozen source.");
        return new(Identity, Plan, baseline);
    }
}

/// <summary>The compact header of one saved run plan.</summary>
public sealed record SpecificationRunPlanSummary(SpecificationRunPlanIdentity Identity, SpecificationRunPlan Plan);

/// <summary>One bounded project catalogue page, read for the authenticated account.</summary>
public sealed record SpecificationRemoteCatalog(Guid ProjectId, string ActorId, SpecificationProjectCatalog Catalog);

/// <summary>The server's review of a run: the request it would admit and what it says about it.</summary>
public sealed record SpecificationHostedRunReview(SpecificationHostedRunRequest Request, string Summary);

/// <summary>One admitted hosted job: its id (the reviewed activation), request and state.</summary>
public sealed record SpecificationHostedJob(
    Guid Id,
    SpecificationHostedRunRequest Request,
    string State,
    string? Detail);

/// <summary>What hosted jobs this server runs, and the layout model profiles it offers.</summary>
public sealed record SpecificationHostedJobCapabilities(
    IReadOnlyList<string> Stages,
    IReadOnlyList<SpecificationHostedLayoutProfile> LayoutProfiles);

/// <summary>One saved interview checkpoint as the server sends it, with its retained source.</summary>
public sealed record SpecificationRemoteIntakeCheckpoint(
    SpecificationIntakeCheckpointIdentity Identity,
    SpecificationIntakeCheckpoint Checkpoint,
    SpecificationRemoteSnapshot Source)
{
    public SpecificationIntakeCheckpointView Open()
    {
        if (Identity is null || Checkpoint is null || Source is null)
            throw new InvalidDataException("The saved interview checkpoint is incomplete.");
        SpecificationRemoteProtocol.ValidateCommit(Identity.CommitId);
        var source = Source.Open();
        Checkpoint.Validate(source);
        if (Checkpoint.ConversationId != Identity.ConversationId)
            throw new InvalidDataException("The saved interview checkpoint belongs to another conversation.");
        return new(Identity, Checkpoint, source);
    }
}

/// <summary>One saved conversation head as the server sends it.</summary>
public sealed record SpecificationRemoteIntakeConversation(SpecificationRemoteIntakeCheckpoint Latest)
{
    public SpecificationIntakeConversation Open()
    {
        var latest = (Latest ?? throw new InvalidDataException("The saved conversation has no checkpoint.")).Open();
        return new(latest, latest.Checkpoint.Messages());
    }
}
