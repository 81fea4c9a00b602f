/*
 * Composes an addition of new parts on a single sheet occurrence into one change patch. The
 * attachments named in the scope are removed from the snapshot first. The code then builds a
 * circuit view and a deterministic proposal, and may ask an arrangement client for relations.
 * Caller-asserted, arranged, proposed and deterministic relations are merged into a relation
 * graph, and any failed assertion refuses the whole request. The placement passes run blocking
 * first and unblocked if that yields nothing. The returned patch concatenates the removals with
 * both operation sets of the pass result.
 */
using System.Collections.Immutable;
using System.Linq;
using TorlaVo.AI.Ir.Placement;

namespace TorlaVo.AI.Ir.Change;

/// <summary>
/// Composes a local addition: the parts a batch adds on one sheet occurrence, arranged, bound into
/// a relation graph and realized through the placement passes.
/// </summary>
public sealed partial class LocalAdditionComposer : IChangeComposer
{
    /// <inheritdoc />
    public async Task<ChangePatch> ComposeAsync(
        ChangeSnapshot snapshot,
        ChangeBatch batch,
        ChangeScope scope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(scope);
        cancellationToken.ThrowIfCancellationRequested();

        // Local additions are single-sheet: the batch names its sheet.
        var path = batch.NewParts.Select(p => p.TargetOccurrencePath).FirstOrDefault()
                   ?? scope.Sheets.FirstOrDefault()
                   ?? throw new ChangeComposeRefusedException(
                       UnableReason.InvalidBatch, "the request names no sheet");
        // Every new part must target the chosen path; with no new parts, Any is false and the
        // scope's sheet is used.
        if (batch.NewParts.Any(p => !string.Equals(p.TargetOccurrencePath, path, StringComparison.Ordinal)))
            throw new ChangeComposeRefusedException(
                UnableReason.Unsupported, "a local batch places its parts on one sheet occurrence");
        var occurrence = snapshot.FindOccurrence(path)
                         ?? throw new ChangeComposeRefusedException(
                             UnableReason.InvalidBatch, $"unknown occurrence {path}");

        // Attachments in the scope are removed before anything is arranged.
        var removals = new ChangePatch([.. scope.AttachmentItems
            .Where(snapshot.Items.ContainsKey)
            .OrderBy(id => id)
            .Select(id => (ChangeOperation)new RemoveItemOp(id))]);
        if (!removals.Operations.IsEmpty)
        {
            // Later steps must see the snapshot without the removed attachments, and the
            // occurrence is looked up again because the old one belongs to the previous snapshot.
            snapshot = ChangePatchApplier.Apply(snapshot, removals).Result;
            occurrence = snapshot.FindOccurrence(path)!;
        }

        var view = CircuitView.FromDocument(snapshot, occurrence, batch);
        var deterministic = DeterministicPlacementProposer.Propose(view);

        // The arrangement transport named once for the whole composition.
        var tier = _generation
            ? ArrangeTransports.ResolveForGeneration()
            : ArrangeTransports.Resolve();
        // An injected client takes precedence; otherwise a client is built only when a transport
        // resolves, so arrangement may be skipped entirely.
        var arrange = _arrange ?? (tier is null ? null : new SchematicArrangeClient(tier));

        PlacementRelations? arranged = null;
        // With no client or no new parts, arranged stays null and the graph receives empty
        // arranged relations.
        if (arrange is not null && !batch.NewParts.IsEmpty)
        {
            // Existing parts are passed as fixed and the caller's withdrawn attachments as
            // withdrawn.
            var request = new ArrangeRequestContext(view, deterministic)
            {
                Fixed = [.. view.Parts.Where(p => !p.IsNew).Select(p => p.Reference)],
                Withdrawn = [.. Caller(batch, RelationMode.Withdraw).Attach],
            };
            arranged = await arrange.ArrangeAsync(request, cancellationToken).ConfigureAwait(false);
        }

        var graph = PlacementRelationGraph.Build(view, new RelationInputs
        {
            Asserted = Caller(batch, RelationMode.Assert),
            Arranged = arranged ?? PlacementRelations.Empty,
            Proposed = Caller(batch, RelationMode.Propose),
            Deterministic = deterministic,
            Withdrawn = [.. Caller(batch, RelationMode.Withdraw).Attach.Select(e => e.Key)],
        });
        // All failures are joined into one message, for example "k1: reason; k2: reason".
        if (!graph.AssertionFailures.IsEmpty)
            throw new ChangeComposeRefusedException(
                UnableReason.RelationRejected,
                string.Join("; ", graph.AssertionFailures.Select(f => $"{f.Edge.Key}: {f.Reason}")));

        // The same session serves both pass runs.
        var uuids = _uuids ?? new SchematicUuidSession(null, "change.local-addition");

        // The blocking passes first; without a result the passes run again unblocked.
        var passes = Passes(snapshot, occurrence, path, batch, scope, graph, uuids, true, cancellationToken)
                     ?? Passes(snapshot, occurrence, path, batch, scope, graph, uuids, false, cancellationToken);
        var second = passes?.Item3;
        var first = passes?.Item2 ?? ChangePatch.Empty;
        // Obligations are checked only when one of the pass runs produced a result.
        if (passes is { } result)
            RequireObligations(result.Item1, path, result.Item3, graph, batch);

        // With no removals and no first operations, the second patch is returned as is rather than
        // rebuilt.
        if (second is null || (removals.Operations.IsEmpty && first.Operations.IsEmpty))
            return second!;
        // Order matters: removals precede the pass operations that were computed against the
        // reduced snapshot.
        return new ChangePatch([.. removals.Operations, .. first.Operations, .. second.Operations]);
    }
}
