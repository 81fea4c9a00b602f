using TorlaVo.AI.Ir.Placement;

namespace TorlaVo.AI.Ir.Change;

/// <summary>
/// The production <see cref="IChangeComposer"/>: local scopes go to the local addition composer, and
/// a scope covering everything on the one sheet of an empty document goes through the whole-sheet
/// scratch-document path.
/// </summary>
public sealed class SchematicChangeComposer : IChangeComposer
{
    private readonly IWholeSheetArranger? _arranger;
    /// <summary>
    /// The local composer gets no injected client, so it resolves its own arrangement transport per
    /// composition.
    /// </summary>
    private readonly LocalAdditionComposer _local = new LocalAdditionComposer((SchematicArrangeClient?)null);

    /// <summary>Without an arranger every scope goes to the local addition composer.</summary>
    public SchematicChangeComposer(IWholeSheetArranger? arranger = null) => _arranger = arranger;

    /// <inheritdoc />
    public async Task<ChangePatch> ComposeAsync(
        ChangeSnapshot snapshot,
        ChangeBatch batch,
        ChangeScope scope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(scope);
        // Only an empty document with exactly one occurrence qualifies; any existing item sends
        // the request to the local path.
        var everythingOnOneEmptySheet =
            snapshot.Items.Count == 0 && snapshot.Occurrences.Count == 1;
        if (_arranger is not null && everythingOnOneEmptySheet && scope.Everything)
        {
            // The arranger works on a deep copy so the snapshot itself is never modified; the
            // difference is turned into a patch afterwards.
            var scratch = TorlaVo.Core.Model.Schematic.SchematicCloning.DeepClone(snapshot.Root);
            // An arranger that realizes relations is handed the engine's arrangement for the batch.
            var relations = _arranger.RealizesRelations
                ? await ArrangedAsync(snapshot, batch, cancellationToken).ConfigureAwait(false)
                : null;
            // Relations may be null here, either because the arranger does not realize them or
            // because no arrangement could be obtained.
            await _arranger.ArrangeAsync(scratch, batch, relations, cancellationToken).ConfigureAwait(false);
            return DocumentPatchBuilder.FromScratch(snapshot, scratch);
        }

        return await _local.ComposeAsync(snapshot, batch, scope, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The arrangement the engine would earn for this batch: candidate view, deterministic
    /// proposal, one arrangement pass and a relation graph. Null unless the batch
    /// carries new parts and an arranger transport resolves.
    /// </summary>
    private static async Task<SheetRelations?> ArrangedAsync(
        ChangeSnapshot snapshot, ChangeBatch batch, CancellationToken cancellationToken)
    {
        // Any null return leaves the arranger to place parts on its own.
        if (batch.NewParts.IsEmpty) return null;
        var transport = ArrangeTransports.ResolveForGeneration();
        if (transport is null) return null;

        // Only one occurrence exists on this path, so the first one is the sheet.
        var view = CircuitView.FromDocument(snapshot, snapshot.Occurrences[0], batch);
        var deterministic = DeterministicPlacementProposer.Propose(view);
        var client = new SchematicArrangeClient(transport);
        var arranged = await client.ArrangeAsync(
            new ArrangeRequestContext(view, deterministic), cancellationToken).ConfigureAwait(false);
        if (arranged is null) return null;
        // No caller relations are included, so the graph holds only arranged and deterministic
        // edges.
        var graph = PlacementRelationGraph.Build(view, new RelationInputs
        {
            Arranged = arranged,
            Deterministic = deterministic,
        });
        return new SheetRelations(view, graph, arranged);
    }
}
