/*
 * Runs a design change as a staged transaction in a fixed order: Created, Prepared, Previewed,
 * Verified, then Accepted or Rejected, with Faulted after any failure. Each step waits on a
 * one-slot semaphore, so calls on one transaction never overlap, and each checks for the state it
 * needs; Preview, Verify, Accept and Reject return early when repeated later. Prepare opens the
 * isolation session and moves every participant through snapshot, apply, materialize, read-back
 * validation and impact reporting. A failure in any step restores the snapshotted participants in
 * reverse, rolls back isolation, cleans up and notifies the owner.
 */
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.AI.Design.Transactions;

public sealed class DesignTransaction : IDisposable
{
    private readonly IReadOnlyList<IDesignTransactionParticipant> _participants;
    private readonly IReadOnlyList<IDesignTransactionVerifier> _verifiers;
    private readonly IDesignTransactionIsolationProvider _isolationProvider;
    private readonly IDesignTransactionFaultInjector _faultInjector;
    private readonly Action<DesignTransaction> _onTerminal;
    /// <summary>
    /// Waits on this gate use CancellationToken.None, so a caller's token never cancels the wait;
    /// it is checked only inside the work, where cancelling leads to the abort path.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Participants are added before their SnapshotAsync runs, so one whose snapshot threw is still
    /// restored and cleaned up. Restore and cleanup walk this list in reverse.
    /// </summary>
    private readonly List<IDesignTransactionParticipant> _snapshotted = [];
    private IDesignTransactionIsolationSession? _isolationSession;
    private bool _terminalNotified;
    private bool _disposed;

    internal DesignTransaction(
        DesignTransactionContext context,
        IReadOnlyList<IDesignTransactionParticipant> participants,
        IReadOnlyList<IDesignTransactionVerifier> verifiers,
        IDesignTransactionIsolationProvider isolationProvider,
        IDesignTransactionFaultInjector faultInjector,
        Action<DesignTransaction> onTerminal)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _participants = participants ?? throw new ArgumentNullException(nameof(participants));
        _verifiers = verifiers ?? throw new ArgumentNullException(nameof(verifiers));
        _isolationProvider = isolationProvider ?? throw new ArgumentNullException(nameof(isolationProvider));
        _faultInjector = faultInjector ?? throw new ArgumentNullException(nameof(faultInjector));
        _onTerminal = onTerminal ?? throw new ArgumentNullException(nameof(onTerminal));
    }

    public DesignTransactionContext Context { get; }
    public DesignTransactionState State { get; private set; }
    public DesignTransactionPreview? Preview { get; private set; }
    public DesignTransactionVerification? Verification { get; private set; }

    /// <summary>
    /// Nothing happens unless the state is Accepted, Rejected or Faulted, so an unfinished
    /// transaction keeps its semaphore. After disposal, any further step fails because WaitAsync on
    /// a disposed SemaphoreSlim throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        if (State is not (DesignTransactionState.Accepted or DesignTransactionState.Rejected or DesignTransactionState.Faulted))
        {
            return;
        }

        _gate.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Each phase runs over all participants before the next phase begins, and the fault injector
    /// is called after every single step.
    /// </summary>
    internal async Task PrepareCoreAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            RequireState(DesignTransactionState.Created);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The session is stored before its boundary call, so a failure at IsolationStarted
                // still rolls it back during abort.
                _isolationSession = await _isolationProvider
                    .BeginAsync(Context, _participants, cancellationToken)
                    .ConfigureAwait(false);
                await BoundaryAsync(
                    DesignTransactionFaultPoint.IsolationStarted,
                    _isolationSession.ProviderId,
                    cancellationToken).ConfigureAwait(false);

                foreach (var participant in _participants)
                {
                    _snapshotted.Add(participant);
                    await participant.SnapshotAsync(Context, cancellationToken).ConfigureAwait(false);
                    await BoundaryAsync(
                        DesignTransactionFaultPoint.ParticipantSnapshotted,
                        participant.Id,
                        cancellationToken).ConfigureAwait(false);
                }

                foreach (var participant in _participants)
                {
                    await participant.ApplyAsync(Context, cancellationToken).ConfigureAwait(false);
                    await BoundaryAsync(
                        DesignTransactionFaultPoint.ParticipantApplied,
                        participant.Id,
                        cancellationToken).ConfigureAwait(false);
                }

                foreach (var participant in _participants)
                {
                    await participant.MaterializeAsync(Context, cancellationToken).ConfigureAwait(false);
                    await BoundaryAsync(
                        DesignTransactionFaultPoint.ParticipantMaterialized,
                        participant.Id,
                        cancellationToken).ConfigureAwait(false);
                }

                foreach (var participant in _participants)
                {
                    await participant.ValidateReadBackAsync(Context, cancellationToken).ConfigureAwait(false);
                    await BoundaryAsync(
                        DesignTransactionFaultPoint.ParticipantReadBackValidated,
                        participant.Id,
                        cancellationToken).ConfigureAwait(false);
                }

                // Observed impacts are unioned and must lie within the declared set. Example:
                // declared {A} and observed {A, B} throws, and the abort restores every
                // participant.
                var observed = new List<DesignImpactSet>(_participants.Count);
                foreach (var participant in _participants)
                {
                    observed.Add(await participant.GetObservedImpactAsync(Context, cancellationToken).ConfigureAwait(false));
                }

                if (!DesignImpactSetOperations.Covers(
                        Context.ChangeSet.DeclaredImpactSet,
                        DesignImpactSetOperations.Union(observed)))
                {
                    throw new InvalidOperationException("Staged mutation escaped the declared impact set.");
                }

                await BoundaryAsync(
                    DesignTransactionFaultPoint.ObservedImpactValidated,
                    null,
                    cancellationToken).ConfigureAwait(false);
                State = DesignTransactionState.Prepared;
            }
            catch (Exception exception)
            {
                // Any exception, cancellation included, aborts to Faulted. If the abort also
                // failed, both errors are thrown together; otherwise the original is rethrown.
                var abortException = await AbortCoreAsync(DesignTransactionState.Faulted).ConfigureAwait(false);
                if (abortException is not null)
                {
                    throw new AggregateException(exception, abortException);
                }
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DesignTransactionPreview> PreviewAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // A repeated call in Previewed, Verified or Accepted returns the cached preview
            // instead of running participants again.
            if (Preview is not null &&
                State is DesignTransactionState.Previewed or DesignTransactionState.Verified or DesignTransactionState.Accepted)
            {
                return Preview;
            }

            RequireState(DesignTransactionState.Prepared);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var previews = new List<DesignTransactionParticipantPreview>(_participants.Count);
                foreach (var participant in _participants)
                {
                    previews.Add(await participant.PreviewAsync(Context, cancellationToken).ConfigureAwait(false));
                    await BoundaryAsync(
                        DesignTransactionFaultPoint.ParticipantPreviewed,
                        participant.Id,
                        cancellationToken).ConfigureAwait(false);
                }

                Preview = new DesignTransactionPreview(Context.TransactionId, previews.AsReadOnly());
                State = DesignTransactionState.Previewed;
                return Preview;
            }
            catch (Exception exception)
            {
                var abortException = await AbortCoreAsync(DesignTransactionState.Faulted).ConfigureAwait(false);
                if (abortException is not null)
                {
                    throw new AggregateException(exception, abortException);
                }
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DesignTransactionVerification> VerifyAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // A repeated call in Verified or Accepted returns the cached verification.
            if (Verification is not null &&
                State is DesignTransactionState.Verified or DesignTransactionState.Accepted)
            {
                return Verification;
            }

            RequireState(DesignTransactionState.Previewed);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var results = new List<DesignTransactionVerificationResult>(_verifiers.Count);
                foreach (var verifier in _verifiers)
                {
                    var result = await verifier.VerifyAsync(Context, cancellationToken).ConfigureAwait(false);
                    // Each result must carry its own verifier's id and mandatory flag; a mismatch
                    // is treated as a failure that faults the transaction.
                    if (!string.Equals(result.VerifierId, verifier.Id, StringComparison.Ordinal) ||
                        result.IsMandatory != verifier.IsMandatory)
                    {
                        throw new InvalidOperationException(
                            $"Verifier '{verifier.Id}' returned mismatched identity or policy metadata.");
                    }

                    results.Add(result);
                    await BoundaryAsync(
                        DesignTransactionFaultPoint.VerifierCompleted,
                        verifier.Id,
                        cancellationToken).ConfigureAwait(false);
                }

                Verification = new DesignTransactionVerification(Context.TransactionId, results.AsReadOnly());
                State = DesignTransactionState.Verified;
                return Verification;
            }
            catch (Exception exception)
            {
                var abortException = await AbortCoreAsync(DesignTransactionState.Faulted).ConfigureAwait(false);
                if (abortException is not null)
                {
                    throw new AggregateException(exception, abortException);
                }
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task AcceptAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (State == DesignTransactionState.Accepted)
            {
                return;
            }
            RequireState(DesignTransactionState.Verified);
            // This check throws before the inner try, so no abort runs; the transaction stays
            // Verified and can still be rejected.
            if (Verification?.CanAccept != true)
            {
                throw new InvalidOperationException(
                    "A transaction cannot be accepted without all mandatory verifiers passing.");
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var participant in _participants)
                {
                    await participant.AcceptAsync(Context, cancellationToken).ConfigureAwait(false);
                    await BoundaryAsync(
                        DesignTransactionFaultPoint.ParticipantAccepted,
                        participant.Id,
                        cancellationToken).ConfigureAwait(false);
                }

                // Isolation commits only after every participant has accepted. A failure in either
                // step aborts, which restores participants and rolls back the session with any
                // committed SHA it recorded.
                await _isolationSession!.CommitAsync(cancellationToken).ConfigureAwait(false);
                await BoundaryAsync(
                    DesignTransactionFaultPoint.IsolationCommitted,
                    _isolationSession.ProviderId,
                    cancellationToken).ConfigureAwait(false);

                // The state and the owner notification come before cleanup, and cleanup errors are
                // swallowed, so a cleanup failure cannot make an accepted transaction faulted.
                State = DesignTransactionState.Accepted;
                NotifyTerminal();
                await CleanupCoreAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                var abortException = await AbortCoreAsync(DesignTransactionState.Faulted).ConfigureAwait(false);
                if (abortException is not null)
                {
                    throw new AggregateException(exception, abortException);
                }
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RejectAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (State == DesignTransactionState.Rejected)
            {
                return;
            }
            // Rejection is allowed only from Verified. Example: if one restore fails, the state
            // ends as Faulted and that exception is thrown here after the gate is released.
            RequireState(DesignTransactionState.Verified);
            var abortException = await AbortCoreAsync(DesignTransactionState.Rejected).ConfigureAwait(false);
            if (abortException is not null)
            {
                throw abortException;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Collects errors instead of throwing, so every restore and the isolation rollback run even
    /// when earlier ones fail. CancellationToken.None keeps a caller's cancellation from stopping
    /// the rollback. Returns null when nothing failed, the single error, or an AggregateException
    /// for several errors.
    /// </summary>
    private async Task<Exception?> AbortCoreAsync(DesignTransactionState terminalState)
    {
        var errors = new List<Exception>();
        foreach (var participant in _snapshotted.AsEnumerable().Reverse())
        {
            try
            {
                await participant.RestoreAsync(Context, CancellationToken.None).ConfigureAwait(false);
                await BoundaryAsync(
                    DesignTransactionFaultPoint.ParticipantRestored,
                    participant.Id,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }

        if (_isolationSession is not null)
        {
            try
            {
                await _isolationSession.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                await BoundaryAsync(
                    DesignTransactionFaultPoint.IsolationRolledBack,
                    _isolationSession.ProviderId,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }

        // The requested terminal state applies only on a clean abort; any restore or rollback
        // error turns it into Faulted.
        State = errors.Count == 0 ? terminalState : DesignTransactionState.Faulted;
        NotifyTerminal();
        await CleanupCoreAsync().ConfigureAwait(false);
        return errors.Count switch
        {
            0 => null,
            1 => errors[0],
            _ => new AggregateException("Transaction restoration encountered multiple failures.", errors)
        };
    }

    /// <summary>
    /// Runs in reverse snapshot order after the state and the notification, so it cannot change
    /// either one.
    /// </summary>
    private async Task CleanupCoreAsync()
    {
        foreach (var participant in _snapshotted.AsEnumerable().Reverse())
        {
            try
            {
                await participant.CleanupAsync(Context, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Cleanup failures must not mask the primary, accepted, rejected, or rollback outcome.
            }
        }
    }

    /// <summary>
    /// Every fault point passes through here; an exception from the injector is handled like a real
    /// failure at that step.
    /// </summary>
    private ValueTask BoundaryAsync(
        DesignTransactionFaultPoint point,
        string? componentId,
        CancellationToken cancellationToken)
    {
        return _faultInjector.OnBoundaryAsync(point, componentId, cancellationToken);
    }

    /// <summary>
    /// Requires an exact state match; for example, Accept on a Previewed transaction throws here
    /// without aborting.
    /// </summary>
    private void RequireState(DesignTransactionState required)
    {
        if (State != required)
        {
            throw new InvalidOperationException(
                $"Transaction state '{State}' does not permit an operation requiring '{required}'.");
        }
    }

    /// <summary>
    /// The flag is set before the callback runs, so the owner is called once even if the callback
    /// throws and the abort path reaches this method again.
    /// </summary>
    private void NotifyTerminal()
    {
        if (_terminalNotified)
        {
            return;
        }

        _terminalNotified = true;
        _onTerminal(this);
    }
}
