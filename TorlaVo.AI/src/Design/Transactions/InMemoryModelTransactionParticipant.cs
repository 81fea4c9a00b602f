/*
 * Exposes an in-memory model, reached only through getter and replacer delegates, as a transaction
 * participant that can roll itself back. SnapshotAsync stores a clone of the current model, and it
 * must run before Apply, Materialize, ValidateReadBack, GetObservedImpact, Preview and Accept,
 * which otherwise throw InvalidOperationException. Observed impact compares the snapshot with the
 * live model through semanticEquals, while Preview compares their describe strings. RestoreAsync
 * writes a fresh clone of the snapshot back and checks that it took effect. CleanupAsync drops the
 * snapshot so the next transaction can capture a new baseline.
 */
using TorlaVo.Core.Design.Changes;

namespace TorlaVo.AI.Design.Transactions;

public sealed class InMemoryModelTransactionParticipant<TModel> : IDesignTransactionParticipant
{
    private readonly Func<TModel> _getCurrent;
    private readonly Action<TModel> _replaceCurrent;
    private readonly Func<TModel, TModel> _clone;
    private readonly Func<DesignTransactionContext, TModel, CancellationToken, ValueTask> _apply;
    private readonly Func<TModel, TModel, bool> _semanticEquals;
    private readonly Func<TModel, string> _describe;
    /// <summary>
    /// The flag tracks capture separately from the stored value, so a clone that is null or default
    /// still counts as a captured snapshot.
    /// </summary>
    private TModel? _snapshot;
    private bool _hasSnapshot;

    public InMemoryModelTransactionParticipant(
        string id,
        DesignImpactSet impact,
        Func<TModel> getCurrent,
        Action<TModel> replaceCurrent,
        Func<TModel, TModel> clone,
        Func<DesignTransactionContext, TModel, CancellationToken, ValueTask> apply,
        Func<TModel, TModel, bool> semanticEquals,
        Func<TModel, string> describe)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Id = id;
        Impact = impact ?? throw new ArgumentNullException(nameof(impact));
        _getCurrent = getCurrent ?? throw new ArgumentNullException(nameof(getCurrent));
        _replaceCurrent = replaceCurrent ?? throw new ArgumentNullException(nameof(replaceCurrent));
        _clone = clone ?? throw new ArgumentNullException(nameof(clone));
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        _semanticEquals = semanticEquals ?? throw new ArgumentNullException(nameof(semanticEquals));
        _describe = describe ?? throw new ArgumentNullException(nameof(describe));
    }

    public string Id { get; }
    public DesignImpactSet Impact { get; }
    public bool SupportsLocalRollback => true;

    public ValueTask SnapshotAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        // Only the first call captures a snapshot, so calling SnapshotAsync again after apply
        // keeps the pre-change baseline until CleanupAsync resets it.
        if (!_hasSnapshot)
        {
            // The clone result is stored instead of the live instance, so the baseline is only as
            // independent of later edits as the clone delegate makes it.
            _snapshot = _clone(_getCurrent());
            _hasSnapshot = true;
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask ApplyAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot();
        // Apply receives the live model and nothing is written back here, so the delegate must
        // change that instance or update its owner itself.
        return _apply(context, _getCurrent(), cancellationToken);
    }

    /// <summary>
    /// An in-memory model has no separate materialize step, so this only checks the snapshot and
    /// cancellation.
    /// </summary>
    public ValueTask MaterializeAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        => RequireSnapshotAndContinue(cancellationToken);

    public ValueTask ValidateReadBackAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RequireSnapshotAndContinue(cancellationToken);
    }

    public ValueTask<DesignImpactSet> GetObservedImpactAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot();
        cancellationToken.ThrowIfCancellationRequested();
        // This returns the whole declared Impact rather than a computed diff, or nothing at all:
        // an apply that leaves the model semantically equal reports Empty even if Impact lists
        // several items.
        return ValueTask.FromResult(_semanticEquals(_snapshot!, _getCurrent())
            ? DesignImpactSetOperations.Empty()
            : Impact);
    }

    public ValueTask<DesignTransactionParticipantPreview> PreviewAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        RequireSnapshot();
        cancellationToken.ThrowIfCancellationRequested();
        var before = _describe(_snapshot!);
        var after = _describe(_getCurrent());
        // The descriptions are compared ordinally, so before "A" and after "B" give the single
        // diagnostic "A -> B", and the message depends only on whether that list is empty.
        var diagnostics = string.Equals(before, after, StringComparison.Ordinal)
            ? Array.Empty<string>()
            : [before + " -> " + after];
        return ValueTask.FromResult(new DesignTransactionParticipantPreview(
            Id,
            diagnostics.Length == 0 ? "No semantic model change." : "Semantic model state changed.",
            diagnostics));
    }

    /// <summary>
    /// Changes already sit in the live model, so accepting them needs no work beyond the
    /// precondition checks.
    /// </summary>
    public ValueTask AcceptAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        RequireSnapshot();
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.CompletedTask;
    }

    public ValueTask RestoreAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Without a snapshot there is nothing to roll back, so this returns quietly instead of
        // throwing during failure handling.
        if (!_hasSnapshot)
        {
            return ValueTask.CompletedTask;
        }

        // Cloning again keeps the stored snapshot apart from the restored live model, so Restore
        // can run more than once.
        _replaceCurrent(_clone(_snapshot!));
        // The getter is read again to confirm that replaceCurrent really installed the restored
        // state.
        if (!_semanticEquals(_snapshot!, _getCurrent()))
        {
            throw new InvalidOperationException($"Participant '{Id}' did not restore semantic equality.");
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask CleanupAsync(DesignTransactionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Clearing both fields lets the next SnapshotAsync capture a fresh baseline instead of
        // reusing this one.
        _snapshot = default;
        _hasSnapshot = false;
        return ValueTask.CompletedTask;
    }

    private void RequireSnapshot()
    {
        if (!_hasSnapshot)
        {
            throw new InvalidOperationException($"Participant '{Id}' has not captured a snapshot.");
        }
    }

    private ValueTask RequireSnapshotAndContinue(CancellationToken cancellationToken)
    {
        RequireSnapshot();
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.CompletedTask;
    }
}
