/*
 * Declares the contracts for a multi-participant design transaction. Participants expose their
 * declared impact and hooks to snapshot, apply, materialize, validate read-back, report observed
 * impact, preview, accept, restore and clean up. Isolation providers open sessions that end in
 * commit or rollback, and verifiers and precondition evaluators judge the shared context. A fault
 * injector receives named boundary points with a component id.
 */
using TorlaVo.Core.Design.Changes;

namespace TorlaVo.AI.Design.Transactions;

/// <summary>
/// Boundary names passed to OnBoundaryAsync, each with the component id it concerns.
/// </summary>
public enum DesignTransactionFaultPoint
{
    PreflightValidated,
    MutationAuthorized,
    IsolationStarted,
    ParticipantSnapshotted,
    ParticipantApplied,
    ParticipantMaterialized,
    ParticipantReadBackValidated,
    ObservedImpactValidated,
    ParticipantPreviewed,
    VerifierCompleted,
    ParticipantAccepted,
    IsolationCommitted,
    ParticipantRestored,
    IsolationRolledBack
}

public enum DesignTransactionState
{
    Created,
    Prepared,
    Previewed,
    Verified,
    Accepted,
    Rejected,
    Faulted
}

public enum DesignTransactionVerificationStatus
{
    Passed,
    Failed,
    Indeterminate
}

/// <summary>
/// States what a target file must look like beforehand: matching, absent, or either absent or
/// already exact.
/// </summary>
public enum ExactFileRequiredPriorState
{
    MustMatch,
    MustBeAbsent,
    AbsentOrAlreadyExact
}

public interface IDesignTransactionFaultInjector
{
    ValueTask OnBoundaryAsync(DesignTransactionFaultPoint point, string componentId, CancellationToken cancellationToken);
}

public interface IDesignTransactionGitIsolationBackend
{
    bool IsAvailable { get; }

    ValueTask<IDesignTransactionIsolationSession> BeginAsync(DesignTransactionContext context, CancellationToken cancellationToken);
}

public interface IDesignTransactionIsolationProvider
{
    string Id { get; }

    /// <summary>
    /// Receives the full participant list, so a provider can decline any set it cannot cover as a
    /// whole.
    /// </summary>
    bool CanIsolate(IReadOnlyList<IDesignTransactionParticipant> participants);

    ValueTask<IDesignTransactionIsolationSession> BeginAsync(
        DesignTransactionContext context,
        IReadOnlyList<IDesignTransactionParticipant> participants,
        CancellationToken cancellationToken);
}

public interface IDesignTransactionIsolationSession
{
    string ProviderId { get; }

    ValueTask CommitAsync(CancellationToken cancellationToken);

    ValueTask RollbackAsync(CancellationToken cancellationToken);
}

public interface IDesignTransactionParticipant
{
    string Id { get; }

    DesignImpactSet Impact { get; }

    /// <summary>
    /// Reports whether this participant can undo its own changes without an isolation session.
    /// </summary>
    bool SupportsLocalRollback { get; }

    ValueTask SnapshotAsync(DesignTransactionContext context, CancellationToken cancellationToken);

    ValueTask ApplyAsync(DesignTransactionContext context, CancellationToken cancellationToken);

    ValueTask MaterializeAsync(DesignTransactionContext context, CancellationToken cancellationToken);

    ValueTask ValidateReadBackAsync(DesignTransactionContext context, CancellationToken cancellationToken);

    ValueTask<DesignImpactSet> GetObservedImpactAsync(DesignTransactionContext context, CancellationToken cancellationToken);

    ValueTask<DesignTransactionParticipantPreview> PreviewAsync(DesignTransactionContext context, CancellationToken cancellationToken);

    ValueTask AcceptAsync(DesignTransactionContext context, CancellationToken cancellationToken);

    ValueTask RestoreAsync(DesignTransactionContext context, CancellationToken cancellationToken);

    ValueTask CleanupAsync(DesignTransactionContext context, CancellationToken cancellationToken);
}

public interface IDesignTransactionPreconditionEvaluator
{
    ValueTask ValidateAsync(DesignTransactionContext context, CancellationToken cancellationToken);
}

public interface IDesignTransactionVerifier
{
    string Id { get; }

    /// <summary>
    /// Distinguishes verifiers that must run from optional ones.
    /// </summary>
    bool IsMandatory { get; }

    ValueTask<DesignTransactionVerificationResult> VerifyAsync(DesignTransactionContext context, CancellationToken cancellationToken);
}
