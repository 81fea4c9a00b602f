/*
 * Provides two isolation strategies the coordinator can choose between. The local-snapshot
 * provider accepts participants only when every one supports local rollback. Its sessions commit
 * and roll back without doing any work themselves. The other provider takes availability and
 * session creation from an injected backend. Both reject an empty participant list, and both
 * recheck CanIsolate in BeginAsync before starting a session.
 */
namespace TorlaVo.AI.Design.Transactions;

/// <summary>
/// Constructs a snapshot session for participants that each support complete local rollback.
/// Participants themselves own the actual value capture required by SupportsLocalRollback.
/// </summary>
public sealed class ParticipantSnapshotIsolationProvider : IDesignTransactionIsolationProvider
{
    /// <summary>
    /// This ID differs from "git-isolation", so both providers can be registered together under the
    /// coordinator's uniqueness rule.
    /// </summary>
    public string Id => "participant-local-snapshots";

    public bool CanIsolate(IReadOnlyList<IDesignTransactionParticipant> participants)
    {
        ArgumentNullException.ThrowIfNull(participants);
        // An empty list returns false, because All would otherwise be true for no participants.
        return participants.Count > 0 && participants.All(participant => participant.SupportsLocalRollback);
    }

    public ValueTask<IDesignTransactionIsolationSession> BeginAsync(
        DesignTransactionContext context,
        IReadOnlyList<IDesignTransactionParticipant> participants,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Rechecked here so that a direct call without a prior CanIsolate still throws for
        // unsupported participants.
        if (!CanIsolate(participants))
        {
            throw new InvalidOperationException("Not every participant supports complete local rollback.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The session holds only the provider ID and completes synchronously.
        return ValueTask.FromResult<IDesignTransactionIsolationSession>(new LocalSnapshotIsolationSession(Id));
    }

    private sealed class LocalSnapshotIsolationSession : IDesignTransactionIsolationSession
    {
        public LocalSnapshotIsolationSession(string providerId)
        {
            ProviderId = providerId;
        }

        public string ProviderId { get; }

        /// <summary>
        /// Commit only honours cancellation; there is no shared state to finalize.
        /// </summary>
        public ValueTask CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Rollback completes immediately and ignores the token; restoring values rests with the
        /// participants.
        /// </summary>
        public ValueTask RollbackAsync(CancellationToken cancellationToken)
            => ValueTask.CompletedTask;
    }
}

public sealed class GitDesignTransactionIsolationProvider : IDesignTransactionIsolationProvider
{
    private readonly IDesignTransactionGitIsolationBackend _backend;

    public GitDesignTransactionIsolationProvider(IDesignTransactionGitIsolationBackend backend)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
    }

    public string Id => "git-isolation";

    public bool CanIsolate(IReadOnlyList<IDesignTransactionParticipant> participants)
    {
        ArgumentNullException.ThrowIfNull(participants);
        // Git availability is supplied by the backend.
        return participants.Count > 0 && _backend.IsAvailable;
    }

    public ValueTask<IDesignTransactionIsolationSession> BeginAsync(
        DesignTransactionContext context,
        IReadOnlyList<IDesignTransactionParticipant> participants,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Rechecked so that the backend is never asked to begin a session while it reports itself
        // unavailable.
        if (!CanIsolate(participants))
        {
            throw new InvalidOperationException("Git isolation is unavailable.");
        }

        return _backend.BeginAsync(context, cancellationToken);
    }
}
