/*
 * Admits a sealed, executable design change set into a single isolated transaction and returns its
 * prepared handle. A request bundles the change set with the current-root source, validators,
 * participants and verifiers. PrepareAsync validates them and hashes the current root against its
 * lineage. It checks that participant impacts match the declared impact set, rechecks the root
 * hash, and picks an isolation provider. It then registers the transaction under the change set's
 * idempotency key. `_history` and `_activeTransaction` are shared under `_sync`, so a repeated key
 * with the same hash awaits the first preparation, while a new key is refused while another
 * transaction is active.
 */
using System.Collections.ObjectModel;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Design.Transactions;

/// <summary>
/// An immutable activated mutation capability.
/// </summary>
public sealed class DesignTransactionRequest
{
    /// <summary>
    /// Validates and freezes every dependency at construction. Participants and verifiers are
    /// copied into read-only arrays, so later changes to the caller's sequences cannot alter an
    /// admitted request. The rules are: at least one participant, unique participant IDs, at least
    /// one mandatory verifier, unique verifier IDs, and no null history roots.
    /// </summary>
    public DesignTransactionRequest(
        DesignChangeSet changeSet,
        Func<TorlaVo.Core.Design.Contracts.DesignRevisionRoot> currentRootProvider,
        DesignOperationExecutorRegistry executorRegistry,
        IDesignTransactionPreconditionEvaluator preconditionEvaluator,
        IEnumerable<IDesignTransactionParticipant> participants,
        IEnumerable<IDesignTransactionVerifier> verifiers,
        IDesignOperationCreationResolver? creationResolver = null,
        IDesignTransactionFaultInjector? faultInjector = null,
        IReadOnlyList<TorlaVo.Core.Design.Contracts.DesignRevisionRoot>? currentRootHistory = null)
    {
        ChangeSet = changeSet ?? throw new ArgumentNullException(nameof(changeSet));
        CurrentRootProvider = currentRootProvider ?? throw new ArgumentNullException(nameof(currentRootProvider));
        ExecutorRegistry = executorRegistry ?? throw new ArgumentNullException(nameof(executorRegistry));
        PreconditionEvaluator = preconditionEvaluator ?? throw new ArgumentNullException(nameof(preconditionEvaluator));
        ArgumentNullException.ThrowIfNull(participants);
        ArgumentNullException.ThrowIfNull(verifiers);
        // The copies are taken before the checks below, so validation runs on exactly the snapshot
        // that is stored.
        Participants = Array.AsReadOnly(participants.ToArray());
        Verifiers = Array.AsReadOnly(verifiers.ToArray());
        CreationResolver = creationResolver;
        // A null injector becomes the no-op instance, so PrepareAsync can call OnBoundaryAsync
        // without null checks.
        FaultInjector = faultInjector ?? NoOpDesignTransactionFaultInjector.Instance;
        // Element-wise immutability: a caller cannot alter or null a previously validated root.
        CurrentRootHistory = Array.AsReadOnly((currentRootHistory ?? []).ToArray());
        if (Participants.Count == 0)
        {
            throw new ArgumentException("A mutating transaction requires at least one participant.", nameof(participants));
        }

        // IDs are compared ordinally: "p" and "P" are distinct, but two participants with "p" are
        // rejected.
        if (Participants.Select(participant => participant.Id).Distinct(StringComparer.Ordinal).Count() != Participants.Count)
        {
            throw new ArgumentException("Transaction participant IDs must be unique.", nameof(participants));
        }

        // A list holding only optional verifiers fails this check just as an empty list does.
        if (Verifiers.Count == 0 || !Verifiers.Any(verifier => verifier.IsMandatory))
        {
            throw new ArgumentException("A transaction requires at least one mandatory verifier.", nameof(verifiers));
        }

        if (Verifiers.Select(verifier => verifier.Id).Distinct(StringComparer.Ordinal).Count() != Verifiers.Count)
        {
            throw new ArgumentException("Transaction verifier IDs must be unique.", nameof(verifiers));
        }

        // This check runs on the stored copy, so the history the coordinator hashes never contains
        // a null entry.
        if (CurrentRootHistory.Any(root => root is null))
        {
            throw new ArgumentException("Current-root history cannot contain null roots.", nameof(currentRootHistory));
        }
    }

    public DesignChangeSet ChangeSet { get; }
    public Func<TorlaVo.Core.Design.Contracts.DesignRevisionRoot> CurrentRootProvider { get; }
    public DesignOperationExecutorRegistry ExecutorRegistry { get; }
    public IDesignTransactionPreconditionEvaluator PreconditionEvaluator { get; }
    public IReadOnlyList<IDesignTransactionParticipant> Participants { get; }
    public IReadOnlyList<IDesignTransactionVerifier> Verifiers { get; }
    public IDesignOperationCreationResolver? CreationResolver { get; }
    public IDesignTransactionFaultInjector FaultInjector { get; }
    public IReadOnlyList<TorlaVo.Core.Design.Contracts.DesignRevisionRoot> CurrentRootHistory { get; }
}

/// <summary>Admits only cohesive, isolated design transactions and returns their owned preparation handles.</summary>
public sealed class DesignTransactionCoordinator
{
    /// <summary>
    /// Order is significant: PrepareAsync uses the first provider, in constructor order, whose
    /// CanIsolate accepts the participants.
    /// </summary>
    private readonly ReadOnlyCollection<IDesignTransactionIsolationProvider> _isolationProviders;
    /// <summary>
    /// Maps an idempotency key to the hash it was first used with and to its shared preparation
    /// outcome.
    /// </summary>
    private readonly Dictionary<string, HistoryEntry> _history = new(StringComparer.Ordinal);
    private readonly object _sync = new();
    /// <summary>
    /// At most one admitted transaction at a time; it is set in PrepareAsync's second lock and
    /// cleared through OnTerminal.
    /// </summary>
    private DesignTransaction? _activeTransaction;

    public DesignTransactionCoordinator(IEnumerable<IDesignTransactionIsolationProvider> isolationProviders)
    {
        ArgumentNullException.ThrowIfNull(isolationProviders);
        _isolationProviders = Array.AsReadOnly(isolationProviders.ToArray());
        if (_isolationProviders.Select(provider => provider.Id).Distinct(StringComparer.Ordinal).Count() != _isolationProviders.Count)
        {
            throw new ArgumentException("Transaction isolation-provider IDs must be unique.", nameof(isolationProviders));
        }
    }

    public DesignTransaction? ActiveTransaction
    {
        get
        {
            // Read under the same lock that writes the field, so callers see the latest admitted
            // or cleared transaction.
            lock (_sync)
            {
                return _activeTransaction;
            }
        }
    }

    /// <summary>
    /// Creates and completes only core preparation. Concrete mutation is deliberately unreachable here.
    /// </summary>
    public async Task<DesignTransaction> PrepareAsync(
        DesignTransactionRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var changeSet = request.ChangeSet;
        // This is rejected before any shared state is read, so an unsealed change set never
        // reserves a key or the active slot.
        if (!changeSet.IsExecutable || changeSet.DesignChangeSetHash is null)
        {
            throw new InvalidOperationException("Only a sealed executable change set can enter a transaction.");
        }

        HistoryEntry? existing;
        // Reusing a key with the same hash joins the earlier preparation, even while that
        // transaction is active. Reusing a key with a different hash always throws. A new key is
        // refused whenever a transaction is active.
        lock (_sync)
        {
            if (_history.TryGetValue(changeSet.IdempotencyKey, out var prior))
            {
                if (prior.ChangeSetHash != changeSet.DesignChangeSetHash.Value)
                {
                    throw new InvalidOperationException("An idempotency key cannot identify different change-set semantics.");
                }

                existing = prior;
            }
            else
            {
                existing = null;
            }

            if (existing is null && _activeTransaction is not null)
            {
                throw new InvalidOperationException("Another design transaction is already active.");
            }
        }

        if (existing is not null)
        {
            // WaitAsync cancels only this caller's wait; the preparation it joined keeps running
            // for other waiters.
            return await existing.Preparation.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        // Preflight runs outside the lock so slow validation and awaits do not block other
        // callers. This is why the history and active-slot checks are repeated in the second lock.
        cancellationToken.ThrowIfCancellationRequested();
        var currentRoot = request.CurrentRootProvider() ?? throw new InvalidOperationException("The current design root is unavailable.");
        request.ExecutorRegistry.ValidateCompletePreflight(changeSet, currentRoot, request.CreationResolver);
        // The hash covers the whole lineage, not just the current root, so it depends on the exact
        // history supplied.
        TorlaVo.Core.Design.Serialization.DesignRevisionHash currentHash = ComputeCurrentRevisionHash(currentRoot, request.CurrentRootHistory);
        var context = new DesignTransactionContext(changeSet.Id.ToString(), changeSet, currentHash);
        await request.FaultInjector.OnBoundaryAsync(DesignTransactionFaultPoint.PreflightValidated, null, cancellationToken)
            .ConfigureAwait(false);
        // Impact coverage is checked before the precondition evaluator runs.
        ValidateImpactCoverage(changeSet.DeclaredImpactSet, request.Participants);
        await request.PreconditionEvaluator.ValidateAsync(context, cancellationToken).ConfigureAwait(false);

        // Recheck the current root immediately before accepting ownership and authorization.
        var finalCurrentHash = ComputeCurrentRevisionHash(
            request.CurrentRootProvider() ?? throw new InvalidOperationException("The current design root became unavailable."),
            request.CurrentRootHistory);
        // The root can change during the awaits above; a different hash aborts before any provider
        // is chosen or anything is registered.
        if (finalCurrentHash != currentHash)
        {
            throw new InvalidOperationException("The design revision changed during transaction preflight.");
        }

        // The change set checks its own base against the rechecked hash, not the first one.
        changeSet.ValidateBase(finalCurrentHash);
        await request.FaultInjector.OnBoundaryAsync(DesignTransactionFaultPoint.MutationAuthorized, null, cancellationToken)
            .ConfigureAwait(false);
        // For example, with providers [local snapshot, backend-based] and one participant lacking
        // local rollback, the first is skipped and the second is tried.
        var provider = _isolationProviders.FirstOrDefault(provider => provider.CanIsolate(request.Participants))
            ?? throw new InvalidOperationException("Mutation is blocked because no valid Git or complete local-snapshot isolation provider is available.");
        // OnTerminal is handed to the transaction so it can release the coordinator's active slot.
        var transaction = new DesignTransaction(
            context,
            request.Participants,
            request.Verifiers,
            provider,
            request.FaultInjector,
            OnTerminal);
        var entry = new HistoryEntry(changeSet.DesignChangeSetHash.Value);
        HistoryEntry? concurrent;
        // A concurrent caller with the same key may have registered during the awaits. In that
        // case the transaction built here is dropped and this caller awaits the winner. Otherwise
        // the active slot and the history entry are set together under one lock.
        lock (_sync)
        {
            if (_history.TryGetValue(changeSet.IdempotencyKey, out var prior))
            {
                if (prior.ChangeSetHash != changeSet.DesignChangeSetHash.Value)
                {
                    throw new InvalidOperationException("An idempotency key cannot identify different change-set semantics.");
                }

                concurrent = prior;
            }
            else
            {
                concurrent = null;
                if (_activeTransaction is not null)
                {
                    throw new InvalidOperationException("Another design transaction is already active.");
                }

                _activeTransaction = transaction;
                _history.Add(changeSet.IdempotencyKey, entry);
            }
        }

        if (concurrent is not null)
        {
            return await concurrent.Preparation.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        // Preparation runs outside the lock. Its result or exception is published on the entry, so
        // every caller joined on this key sees the same outcome.
        try
        {
            await transaction.PrepareCoreAsync(cancellationToken).ConfigureAwait(false);
            entry.Preparation.TrySetResult(transaction);
        }
        catch (Exception exception)
        {
            entry.Preparation.TrySetException(exception);
            lock (_sync)
            {
                // The entry is removed only if it is still this exact object, so a newer entry
                // under the same key is not discarded.
                if (_history.TryGetValue(changeSet.IdempotencyKey, out var current) && ReferenceEquals(current, entry))
                {
                    _history.Remove(changeSet.IdempotencyKey);
                }
            }
        }

        // Awaiting the completed source rethrows the preparation exception to this caller as well.
        return await entry.Preparation.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotency is bound to the complete current authority, not just the operation list.
    /// </summary>
    internal static TorlaVo.Core.Design.Serialization.DesignRevisionHash ComputeCurrentRevisionHash(
        TorlaVo.Core.Design.Contracts.DesignRevisionRoot currentRoot,
        IReadOnlyList<TorlaVo.Core.Design.Contracts.DesignRevisionRoot> history)
    {
        // Revision 1 is treated as genesis: its hash is the root alone, and any supplied history
        // is rejected.
        if (currentRoot.Revision == 1L)
        {
            if (history.Count != 0)
            {
                throw new InvalidOperationException("A genesis transaction root cannot declare predecessor history.");
            }

            return DesignRevisionHasher.Compute(currentRoot);
        }

        if (history.Count == 0)
        {
            throw new InvalidOperationException("A non-genesis transaction root requires complete genesis-rooted history.");
        }

        // History is ordered from genesis to parent. For example, with current revision 3 and
        // history [r1, r2], r2 is the last element, and [r1] becomes the predecessors passed to
        // ComputeSuccessor.
        var successor = history[^1];
        var predecessors = history.Take(history.Count - 1).ToArray();
        try
        {
            return DesignRevisionHasher.ComputeSuccessor(successor, currentRoot, predecessors);
        }
        catch (ArgumentException exception)
        {
            // Lineage errors from the hasher are re-raised as InvalidOperationException, with the
            // original kept as the inner exception.
            throw new InvalidOperationException("The current-root history is not an exact genesis-through-parent lineage.", exception);
        }
    }

    /// <summary>
    /// Coverage must hold in both directions. Each participant must stay inside the declared set,
    /// and together they must cover all of it. For declared {A, B}, participants {A} and {B} pass,
    /// {A} alone fails the second check, and {A, C} fails the first.
    /// </summary>
    private static void ValidateImpactCoverage(
        DesignImpactSet declared,
        IReadOnlyList<IDesignTransactionParticipant> participants)
    {
        var overflow = participants.FirstOrDefault(
            participant => !DesignImpactSetOperations.Covers(declared, participant.Impact));
        if (overflow is not null)
        {
            throw new InvalidOperationException(
                $"Participant '{overflow.Id}' can affect state outside the declared impact set.");
        }

        if (!DesignImpactSetOperations.Covers(
            DesignImpactSetOperations.Union(participants.Select(participant => participant.Impact)),
            declared))
        {
            throw new InvalidOperationException(
                "The participant set does not cover the complete declared impact set.");
        }
    }

    /// <summary>
    /// The reference check keeps a late callback from an earlier transaction from clearing a newer
    /// active one.
    /// </summary>
    private void OnTerminal(DesignTransaction transaction)
    {
        lock (_sync)
        {
            if (ReferenceEquals(_activeTransaction, transaction))
            {
                _activeTransaction = null;
            }
        }
    }

    /// <summary>
    /// Holds the hash that first claimed a key, which detects reuse with different semantics, plus
    /// the shared preparation outcome.
    /// </summary>
    private sealed class HistoryEntry
    {
        internal HistoryEntry(TorlaVo.Core.Design.Serialization.DesignChangeSetHash changeSetHash)
        {
            ChangeSetHash = changeSetHash;
        }

        internal TorlaVo.Core.Design.Serialization.DesignChangeSetHash ChangeSetHash { get; }

        // Failed submissions are removed from history so they may retry.
        internal TaskCompletionSource<DesignTransaction> Preparation { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
