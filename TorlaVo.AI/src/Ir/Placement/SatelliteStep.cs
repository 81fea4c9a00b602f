/*
 * Checks whether placement-intent obligations hold on a schematic sheet and, if required ones
 * fail, re-places the affected parts and checks again. ApplyAsync builds a relation graph from the
 * design and measures outcomes against its ledger. Recompose then gathers the parts that must
 * move. RepairAsync detaches those parts and their dangling owner stubs, then adds them back
 * through ChangeEngine using a batch from BatchFor that wires member pins to their owners. If the
 * add is refused or throws, the detachment is undone. Outcomes that do not hold are added to
 * warnings, followed by a summary line.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using TorlaVo.AI.Ir.Change;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Placement;

public static class SatelliteStep
{
    /// <summary>
    /// Public entry point; it passes no UUID session.
    /// </summary>
    public static Task<ImmutableArray<ObligationOutcome>> ApplyAsync(
        Schematic sheet, string occurrencePath, BoardDesign design,
        IReadOnlyDictionary<string, LibSymbol> loaded, PlacementRelations arranged,
        List<string> warnings, CancellationToken cancellationToken)
        => ApplyAsync(sheet, occurrencePath, design, loaded, arranged, warnings,
            (SchematicUuidSession?)null, cancellationToken);

    /// <summary>
    /// Passes no tree root, so the sheet itself is the root that gets snapshotted and committed.
    /// </summary>
    internal static Task<ImmutableArray<ObligationOutcome>> ApplyAsync(
        Schematic sheet, string occurrencePath, BoardDesign design,
        IReadOnlyDictionary<string, LibSymbol> loaded, PlacementRelations arranged,
        List<string> warnings, SchematicUuidSession? uuids, CancellationToken cancellationToken)
        => ApplyAsync(sheet, occurrencePath, design, loaded, arranged, warnings, uuids, null, cancellationToken);

    /// <summary>
    /// Only sheet, design, loaded and warnings are null-checked; a null arranged set falls back to
    /// PlacementRelations.Empty.
    /// </summary>
    internal static async Task<ImmutableArray<ObligationOutcome>> ApplyAsync(
        Schematic sheet, string occurrencePath, BoardDesign design,
        IReadOnlyDictionary<string, LibSymbol> loaded, PlacementRelations arranged,
        List<string> warnings, SchematicUuidSession? uuids, Schematic? treeRoot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(warnings);

        var circuit = CircuitView.FromDesign(design, loaded);
        var graph = PlacementRelationGraph.Build(circuit, new RelationInputs
        {
            Arranged = arranged ?? PlacementRelations.Empty,
            Deterministic = DeterministicPlacementProposer.Propose(circuit)
        });
        var outcomes = IntentLocalityMeasure.Measure(sheet, occurrencePath, graph.Ledger);
        var members = Recompose(graph, outcomes);
        // Repair runs only when at least one required obligation is not held.
        if (members.Count > 0)
        {
            var refused = await RepairAsync(sheet, occurrencePath, design, loaded, graph, members, uuids,
                    treeRoot ?? sheet, cancellationToken).ConfigureAwait(false);
            if (refused is not null)
                warnings.Add("PLACEMENT-INTENT: repair refused: " + refused);
            // The sheet was changed in place, either by the commit or by undoing the detachment,
            // so the ledger is measured again.
            outcomes = IntentLocalityMeasure.Measure(sheet, occurrencePath, graph.Ledger);
        }
        warnings.AddRange(outcomes.Where(o => o.Status != ObligationStatus.Held).Select(o => o.LedgerLine));
        warnings.Add(Summary(outcomes));
        return outcomes;
    }

    /// <summary>
    /// The worklist starts at the member of each failing required edge and follows admitted edges
    /// from owner to member. The result holds that member and everything it transitively owns.
    /// </summary>
    static HashSet<string> Recompose(
        PlacementRelationGraph graph, ImmutableArray<ObligationOutcome> outcomes)
    {
        var members = new HashSet<string>(StringComparer.Ordinal);
        foreach (var outcome in outcomes.Where(o => o.Obligation.Required && o.Status != ObligationStatus.Held))
        {
            var queue = new Queue<string>([outcome.Obligation.Edge.Edge.Member]);
            while (queue.Count > 0)
            {
                var member = queue.Dequeue();
                // Add returns false for a reference already seen, which stops cycles and shared
                // subtrees. Example: if R1 fails and admitted edges are R1→C3 and C3→R1, the set
                // ends as {R1, C3}.
                if (!members.Add(member)) continue;
                foreach (var edge in graph.Admitted.Where(e => e.Edge.Owner == member))
                    queue.Enqueue(edge.Edge.Member);
            }
        }
        return members;
    }

    static async Task<string?> RepairAsync(
        Schematic sheet, string occurrencePath, BoardDesign design,
        IReadOnlyDictionary<string, LibSymbol> loaded, PlacementRelationGraph graph,
        HashSet<string> members, SchematicUuidSession? uuids, Schematic root,
        CancellationToken cancellationToken)
    {
        // Sheet symbols are matched by their reference under occurrencePath, not by their id.
        var detachedIds = sheet.Symbols
            .Where(s => members.Contains(DocumentPlanProjection.ReferenceIn(s, occurrencePath)))
            .Select(s => s.Id).ToList();
        var removals = DocumentDetach.Detach(sheet, detachedIds).Operations.ToList();
        // The symbol removals collected so far are passed in so that owners being detached are
        // skipped.
        removals.AddRange(RedundantOwnerStubs(sheet, occurrencePath, design, loaded, graph, members, removals));
        // A stub may also be a target of the detach operations. DistinctBy keeps the first
        // operation for each target.
        var detached = ChangePatchApplier.ApplyInPlace(sheet, new ChangePatch(
            [.. removals.DistinctBy(r => r.Target).ToArray()]));
        string reason;
        try
        {
            // The snapshot is taken from the root after detaching, so the batch is composed
            // against the sheet without the members.
            var snapshot = ChangeSnapshot.Capture(root);
            var batch = BatchFor(snapshot, occurrencePath, design, loaded, graph, members);
            var movable = SchematicDesignEdit.ScopeFor(snapshot, batch).Movable;
            var scope = ChangeScope.WholeDocument(snapshot) with { Movable = movable };
            var add = await new ChangeEngine(new LocalAdditionComposer(null, uuids, true))
                .ApplyAsync(snapshot, batch, scope, cancellationToken).ConfigureAwait(false);
            // Commit happens only if the engine accepted the addition; otherwise the refusal
            // itself becomes the outcome.
            var outcome = add.Accepted ? ChangeEngine.Commit(root, add.Result) : add;
            if (outcome.Accepted) return null;
            reason = outcome.Reason + ": " + string.Join("; ", outcome.Evidence);
        }
        catch
        {
            // Any exception restores the detached symbols and stubs before it is rethrown, so the
            // sheet is not left half-emptied.
            ChangePatchApplier.ApplyInPlace(sheet, detached.Inverse);
            throw;
        }
        // A refusal also restores the sheet, and the reason is returned for the caller to report.
        ChangePatchApplier.ApplyInPlace(sheet, detached.Inverse);
        return reason;
    }

    /// <summary>
    /// Edges are taken only where the member moves and the owner stays. The wire stub at an owner
    /// pin is stripped only when its net would connect nothing but moving parts and that one owner
    /// pin.
    /// </summary>
    static IEnumerable<ChangeOperation> RedundantOwnerStubs(
        Schematic sheet, string occurrencePath, BoardDesign design,
        IReadOnlyDictionary<string, LibSymbol> loaded, PlacementRelationGraph graph,
        HashSet<string> members, List<ChangeOperation> removals)
    {
        var circuit = CircuitView.FromDesign(design, loaded);
        var gone = removals.Select(r => r.Target).ToHashSet();
        foreach (var edge in graph.Admitted.Where(e =>
            members.Contains(e.Edge.Member) && !members.Contains(e.Edge.Owner)))
        {
            var owner = sheet.Symbols.FirstOrDefault(s =>
                !gone.Contains(s.Id) &&
                DocumentPlanProjection.ReferenceIn(s, occurrencePath) == edge.Edge.Owner);
            if (owner is null) continue;
            foreach (var pair in edge.TerminalMap)
            {
                // Example: net N has pins R1.1 (member) and U1.5 (owner pin 5), so the stub at U1
                // pin 5 is stripped. If N also held C9.2, it would be kept. An empty pin list also
                // passes this check.
                if (!circuit.PinsOn(pair.Net).All(x => members.Contains(x.Part.Reference) ||
                    x.Part.Reference == edge.Edge.Owner && x.Pin.Number == pair.OwnerPin))
                    continue;
                if (!DocumentPinGeometry.TryPin(sheet, owner, pair.OwnerPin, out var pin)) continue;
                foreach (var stub in DocumentDetach.StripStub(sheet, pin.World).Operations)
                    yield return stub;
            }
        }
    }

    /// <summary>
    /// Builds a design containing only the member parts, then redirects each connection on a member
    /// pin that has an owner mapping.
    /// </summary>
    static ChangeBatch BatchFor(
        ChangeSnapshot snapshot, string occurrencePath, BoardDesign design,
        IReadOnlyDictionary<string, LibSymbol> loaded, PlacementRelationGraph graph,
        HashSet<string> members)
    {
        var sub = new BoardDesign();
        sub.Parts.AddRange(design.Parts.Where(p => members.Contains(p.RefDes)));
        var batch = DesignBatch.FromDesign(sub, loaded, occurrencePath);
        // Looks up the occurrence sheet, or the root if the occurrence is not found. When
        // references repeat, the first symbol wins.
        var existing = (snapshot.FindOccurrence(occurrencePath)?.Sheet ?? snapshot.Root).Symbols
            .GroupBy(s => DocumentPlanProjection.ReferenceIn(s, occurrencePath), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var wired = new Dictionary<string, TerminalRef>(StringComparer.Ordinal);
        foreach (var edge in graph.Admitted.Where(e => members.Contains(e.Edge.Member)))
            foreach (var pair in edge.TerminalMap)
            {
                var key = edge.Edge.Member + "." + pair.MemberPin;
                // An owner that is also moving is referenced as a new terminal in this same batch.
                // A staying owner is referenced by its existing symbol id. An owner found in
                // neither place gets no redirect.
                if (members.Contains(edge.Edge.Owner))
                    wired[key] = TerminalRef.New(edge.Edge.Owner, pair.OwnerPin);
                else if (existing.TryGetValue(edge.Edge.Owner, out var owner))
                    wired[key] = TerminalRef.Existing(occurrencePath, owner.Id, edge.Edge.Owner, pair.OwnerPin);
            }
        // Matched connections keep their terminal but now point to the owner terminal; unmatched
        // connections pass through unchanged.
        return batch with
        {
            Connections = [.. batch.Connections.Select(c =>
                wired.TryGetValue(c.Terminal.Reference + "." + c.Terminal.PinNumber, out var to)
                    ? new Connection(c.Terminal, null, to)
                    : c).ToArray()]
        };
    }

    /// <summary>
    /// Groups outcomes by edge class in key order and shows held over total. Example: class A with
    /// 3 outcomes, 2 of them held, gives "A 2/3".
    /// </summary>
    static string Summary(ImmutableArray<ObligationOutcome> outcomes)
        => "PLACEMENT-INTENT: summary " + string.Join(", ",
            outcomes.GroupBy(o => o.Obligation.Edge.Edge.Class).OrderBy(g => g.Key).Select(g =>
                g.Key + " " + g.Count(o => o.Status == ObligationStatus.Held).ToString(CultureInfo.InvariantCulture)
                + "/" + g.Count().ToString(CultureInfo.InvariantCulture)));
}
