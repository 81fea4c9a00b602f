using System.Collections.Immutable;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// Validates, scopes, applies a candidate to a private copy, and checks it; accepted plans commit to the
/// one live document, and remembered outcomes answer a replayed request without drafting again.
public sealed class ChangeEngine
{
    /// <summary>
    /// This caps the replay cache. When it is exceeded, the oldest key is evicted first.
    /// </summary>
    private const int RememberedOutcomes = 64;

    private readonly IChangeComposer _composer;
    /// <summary>
    /// The same dictionary doubles as the lock for both collections, so _order is only touched
    /// while it is held.
    /// </summary>
    private readonly Dictionary<string, ChangeOutcome> _outcomes = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    public ChangeEngine(IChangeComposer composer)
        => _composer = composer ?? throw new ArgumentNullException(nameof(composer));

    public async Task<ChangeOutcome> ApplyAsync(
        ChangeSnapshot snapshot, ChangeBatch batch, ChangeScope scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(scope);

        // The key includes the revision, so a replay can only answer a request against the same
        // document state.
        var key = ChangeRequestKey.Of(snapshot.RevisionId, batch, scope);
        lock (_outcomes)
        {
            if (_outcomes.TryGetValue(key, out var replayed)) return replayed;
        }

        // Planning runs outside the lock. Two identical requests at once may both plan, and only
        // the first result is kept.
        var outcome = await PlanAsync(snapshot, batch, scope, cancellationToken).ConfigureAwait(false);
        // A cancellation is the caller's "stop", not an answer: replaying it would refuse the identical
        // request forever.
        if (outcome.Reason.GetValueOrDefault() != UnableReason.Cancelled)
            lock (_outcomes)
            {
                // TryAdd keeps an earlier racer's outcome and avoids enqueueing the key twice,
                // which would make eviction remove a key that is still live.
                if (_outcomes.TryAdd(key, outcome))
                {
                    _order.Enqueue(key);
                    // Only one entry can be over the limit at a time, so a single dequeue brings
                    // the cache back to its size.
                    if (_order.Count > RememberedOutcomes) _outcomes.Remove(_order.Dequeue());
                }
            }
        return outcome;
    }

    private async Task<ChangeOutcome> PlanAsync(
        ChangeSnapshot snapshot, ChangeBatch batch, ChangeScope scope, CancellationToken cancellationToken)
    {
        var validation = ChangeBatchValidator.Validate(batch, snapshot);
        if (validation.Length > 0) return ChangeOutcome.Unable(UnableReason.InvalidBatch, validation.AsSpan().ToArray());

        // The allowed set is computed before composing, and the checks below use that same set.
        var allowed = scope.Allowed(snapshot);
        ChangePatch? patch;
        try
        {
            patch = await _composer.ComposeAsync(snapshot, batch, scope, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return ChangeOutcome.Unable(UnableReason.Cancelled, []);
        }
        catch (ChangeComposeRefusedException refused)
        {
            return ChangeOutcome.Unable(refused.Reason, new[] { refused.Message });
        }
        // A null patch means the composer found nothing that fits, which is different from
        // refusing.
        if (patch is null) return ChangeOutcome.Unable(UnableReason.NoSpace, ["no candidate fits the scope"]);

        // The shared-sheet check runs before the scope check, so a patch that breaks both is
        // reported as SharedSheetFile.
        var shared = ChangeChecks.SharedSheets(patch, allowed, snapshot);
        if (shared.Length > 0) return ChangeOutcome.Unable(UnableReason.SharedSheetFile, shared.AsSpan().ToArray());

        var scoped = ChangeChecks.Scope(patch, allowed, snapshot);
        if (scoped.Length > 0) return ChangeOutcome.Unable(UnableReason.OutOfScope, scoped.AsSpan().ToArray());

        AppliedChange applied;
        ImmutableArray<string> collateral;
        try
        {
            // Everything up to the commit works on a private copy. The live document is not
            // touched during planning.
            applied = ChangePatchApplier.Apply(snapshot, patch);
            collateral = ChangeChecks.Preservation(snapshot, applied);
        }
        catch (ChangeApplyException refused)
        {
            return ChangeOutcome.Unable(UnableReason.InvalidBatch, new[] { refused.Message });
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A private failure up to here costs nothing; the same failure rethrown in the live tree would
            // have left it half built. Fail closed with a name the caller can act on.
            return ChangeOutcome.Unable(UnableReason.Unsupported, new[] { $"{error.GetType().Name}: {error.Message}" });
        }

        if (collateral.Length > 0) return ChangeOutcome.Unable(UnableReason.CollateralChange, collateral.AsSpan().ToArray());

        // Connectivity is checked only after text preservation has passed, and before acceptance
        // is judged.
        var connectivity = ConnectivityDelta.Check(snapshot, applied.Result, batch);
        if (connectivity.Length > 0) return ChangeOutcome.Unable(UnableReason.ConnectivityMismatch, connectivity.AsSpan().ToArray());

        var (specificationRefusals, electricalRefusals) = ChangeAcceptance.Evaluate(snapshot, applied, batch);
        // Specification refusals take precedence: electrical ones are reported only when the
        // specification passes.
        if (specificationRefusals.Length > 0)
            return ChangeOutcome.Unable(UnableReason.SpecificationRefused, specificationRefusals.AsSpan().ToArray());
        if (electricalRefusals.Length > 0)
            return ChangeOutcome.Unable(UnableReason.ElectricalRefused, electricalRefusals.AsSpan().ToArray());

        // The revision is recorded so that Commit can detect the document moving on after
        // planning.
        return ChangeOutcome.Accept(new CommittableChange(snapshot.RevisionId, patch, applied.Inverse, applied.Affected));
    }

    /// Applies an accepted plan to the one live document. A snapshot of the document taken afresh must
    /// name the same revision, or the context was stale.
    public static ChangeOutcome Commit(Schematic liveRoot, CommittableChange change, int historyDepth = 0)
    {
        ArgumentNullException.ThrowIfNull(liveRoot);
        ArgumentNullException.ThrowIfNull(change);
        // The revision is recomputed from the live tree rather than trusted from the caller.
        var current = ChangeSnapshot.Capture(liveRoot, historyDepth);
        if (!string.Equals(current.RevisionId, change.RevisionId, StringComparison.Ordinal))
            return ChangeOutcome.Unable(UnableReason.Stale, new[] { "the document changed after the snapshot was taken" });

        AppliedChange applied;
        try
        {
            // Any exception other than ChangeApplyException propagates from here and may leave the
            // live tree partly applied.
            applied = ChangePatchApplier.ApplyInPlace(liveRoot, change.Patch);
        }
        catch (ChangeApplyException refused)
        {
            return ChangeOutcome.Unable(UnableReason.InvalidBatch, new[] { refused.Message });
        }
        // The inverse and affected set come from the live application, replacing the ones computed
        // on the private copy.
        return ChangeOutcome.Accept(change with { Inverse = applied.Inverse, Affected = applied.Affected });
    }
}
