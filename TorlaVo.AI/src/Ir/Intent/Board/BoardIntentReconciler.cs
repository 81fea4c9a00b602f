/*
 * Checks a board layout intent plan against the design's parts and the supplied block list, drops
 * entries it cannot use and normalizes the rest. Reconcile replaces null collections with empty
 * ones, builds a block-id set and a RefDes lookup, then runs three independent passes over
 * connector edges, regions and separation hints. All three passes append to one shared repairs
 * list, so notes appear in that pass order. Each pass filters invalid entries, discards duplicates
 * and then renumbers, clamps or caps what remains. Blocks the plan never placed are appended after
 * the explicit regions, in the order the layout planner returns.
 */
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Interfaces;

namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>
/// Repairs omissions and clamps values in a <see cref="BoardLayoutIntentPlan"/> against the design structure,
/// deterministically, without touching the LLM. Every repair is appended to the returned
/// <see cref="ReconciledBoardIntent.ReconciliationNotes"/>.
/// </summary>
public static class BoardIntentReconciler
{
    /// <summary>Side length of the square region grid (rows and columns are clamped to 0..2).</summary>
    public const int MaxGridDimension = 3;

    /// <summary>Safety cap on the number of separation hints kept.</summary>
    public const int MaxSeparationHints = 8;

    /// <summary>
    /// <para>Reconciliation policy:</para>
    /// <list type="bullet">
    ///   <item>Null, unknown, non-connector or duplicate RefDes on edges, or undefined edges → dropped;
    ///     duplicate by RefDes keeps the first.</item>
    ///   <item>Ranks are renumbered densely per edge, 0-based, ordered by rank then RefDes.</item>
    ///   <item>Regions: unknown blocks → dropped; grid coordinates clamped to 0..2;
    ///     omitted blocks auto-slotted at the tail via <see cref="ConnectorAnchoredLayoutPlanner.OrderBlocksByRegion"/>.</item>
    ///   <item>Separation hints: unknown or self block ids → dropped; duplicate pairs keep the first;
    ///     capped at <see cref="MaxSeparationHints"/>.</item>
    /// </list>
    /// </summary>
    public static ReconciledBoardIntent Reconcile(
        BoardDesign design,
        IReadOnlyList<(string BlockId, IReadOnlyList<DesignPart> Parts)> blocks,
        BoardLayoutIntentPlan plan)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(blocks);

        // A null plan yields the shared empty result with no repair notes at all.
        if (plan is null)
            return ReconciledBoardIntent.Empty;

        // Only the three lists are swapped for empty arrays when null; every other plan member is
        // copied unchanged, so the passes below can iterate without null checks.
        plan = plan with
        {
            ConnectorEdges = plan.ConnectorEdges ?? Array.Empty<ConnectorEdgeAssignment>(),
            Regions = plan.Regions ?? Array.Empty<BoardRegionAssignment>(),
            SeparationHints = plan.SeparationHints ?? Array.Empty<BlockSeparationHint>(),
        };

        var known = new HashSet<string>(blocks.Select(b => b.BlockId), StringComparer.Ordinal);
        // ToDictionary throws if two design parts share a RefDes, so unique RefDes values are a
        // precondition.
        var partsByRefDes = design.Parts.ToDictionary(p => p.RefDes, StringComparer.Ordinal);
        var repairs = new List<string>();

        var edges = ReconcileConnectorEdges(plan.ConnectorEdges, partsByRefDes, repairs);
        var (regions, regionAssignments) = ReconcileRegions(plan.Regions, blocks, known, repairs);
        var separations = ReconcileSeparationHints(plan.SeparationHints, known, repairs);

        return new ReconciledBoardIntent(regions, edges, regionAssignments, separations, repairs);
    }

    // ---------------------------------------------------------------- connector edges

    private static List<ConnectorEdgeAssignment> ReconcileConnectorEdges(
        IReadOnlyList<ConnectorEdgeAssignment> assignments,
        Dictionary<string, DesignPart> partsByRefDes,
        List<string> repairs)
    {
        var kept = new List<ConnectorEdgeAssignment>(assignments.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in assignments)
        {
            if (a.RefDes is null)
            {
                repairs.Add("dropped ConnectorEdgeAssignment: null RefDes");
                continue;
            }

            if (!Enum.IsDefined(a.Edge))
            {
                repairs.Add($"dropped ConnectorEdgeAssignment for '{a.RefDes}': undefined edge value {(int)a.Edge}");
                continue;
            }

            if (!partsByRefDes.TryGetValue(a.RefDes, out var part))
            {
                repairs.Add($"dropped ConnectorEdgeAssignment for unknown refdes '{a.RefDes}'");
                continue;
            }

            if (!BoardGenerator.IsConnectorPart(part))
            {
                repairs.Add($"dropped ConnectorEdgeAssignment for '{a.RefDes}': not a connector part");
                continue;
            }

            // Deduplication runs after the validity checks, so an invalid first entry for a RefDes
            // does not block a later valid one.
            if (!seen.Add(a.RefDes))
            {
                repairs.Add($"dropped duplicate ConnectorEdgeAssignment for '{a.RefDes}'");
                continue;
            }

            kept.Add(a);
        }

        var result = new List<ConnectorEdgeAssignment>(kept.Count);
        // Output is grouped by edge in ascending numeric enum order, whatever the input order was.
        foreach (var group in kept.GroupBy(a => a.Edge).OrderBy(g => (int)g.Key))
        {
            var rank = 0;
            // Ties on rank are broken by ordinal RefDes. For example, J1 at rank 2 and J3 and J2
            // at rank 5 become J1 0, J2 1, J3 2, and each of the three gets a renumbering note.
            foreach (var a in group.OrderBy(x => x.RankAlongEdge).ThenBy(x => x.RefDes, StringComparer.Ordinal))
            {
                // A note is written only when the rank actually changes, so an already dense 0,1,2
                // sequence produces no notes.
                if (a.RankAlongEdge != rank)
                {
                    repairs.Add(
                        $"renumbered ConnectorEdgeAssignment for '{a.RefDes}' on edge {a.Edge}: " +
                        $"rank {a.RankAlongEdge} -> {rank}");
                }

                result.Add(a with { RankAlongEdge = rank });
                rank++;
            }
        }

        return result;
    }

    // ---------------------------------------------------------------- regions

    private static (List<string> ExplicitRegions,
            List<BoardRegionAssignment> RegionAssignments)
        ReconcileRegions(
            IReadOnlyList<BoardRegionAssignment> assignments,
            IReadOnlyList<(string BlockId, IReadOnlyList<DesignPart> Parts)> blocks,
            HashSet<string> known,
            List<string> repairs)
    {
        var kept = new List<BoardRegionAssignment>(assignments.Count);
        foreach (var a in assignments)
        {
            if (a.BlockId is null)
            {
                repairs.Add("dropped BoardRegionAssignment: null BlockId");
                continue;
            }

            kept.Add(a);
        }

        // Each unknown block id is reported once, even when it appears in several assignments;
        // those entries are then skipped and never clamped or deduplicated.
        foreach (var id in kept.Select(a => a.BlockId).Where(id => !known.Contains(id)).Distinct(StringComparer.Ordinal))
            repairs.Add($"dropped BoardRegionAssignment for unknown block '{id}'");

        var clamped = new List<BoardRegionAssignment>(kept.Count);
        foreach (var a in kept.Where(a => known.Contains(a.BlockId)))
        {
            // The grid is 0..2 on both axes, so (-1, 4) becomes (0, 2) and is recorded with one
            // note.
            var row = Math.Clamp(a.GridRow, 0, MaxGridDimension - 1);
            var col = Math.Clamp(a.GridCol, 0, MaxGridDimension - 1);
            if (row != a.GridRow || col != a.GridCol)
            {
                repairs.Add(
                    $"clamped BoardRegionAssignment for '{a.BlockId}' to the {MaxGridDimension}x{MaxGridDimension} grid: " +
                    $"({a.GridRow},{a.GridCol}) -> ({row},{col})");
            }

            clamped.Add(a with { GridRow = row, GridCol = col });
        }

        // Densify ordering: distinct block ids in (row, col, blockId) order; first assignment per block wins.
        var ordered = new List<BoardRegionAssignment>(clamped.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Duplicates are resolved after sorting, so when a block has several assignments the one
        // with the lowest row, then column, wins rather than the earliest in the input. The sort
        // is stable, so identical cells keep their input order.
        foreach (var a in clamped.OrderBy(a => a.GridRow).ThenBy(a => a.GridCol).ThenBy(a => a.BlockId, StringComparer.Ordinal))
        {
            if (!seen.Add(a.BlockId))
            {
                repairs.Add($"dropped duplicate BoardRegionAssignment for '{a.BlockId}'");
                continue;
            }

            ordered.Add(a);
        }

        var explicitRegions = ordered.Select(a => a.BlockId).ToList();

        // Block ids must be unique here, because ToDictionary throws on a repeated key even though
        // the known set above tolerates repeats.
        var partialByInstance = blocks.ToDictionary(b => b.BlockId, b => b.Parts, StringComparer.Ordinal);
        // Omitted blocks keep the order of the blocks argument before the planner reorders them.
        var unassigned = blocks.Select(b => b.BlockId).Where(i => !seen.Contains(i)).ToList();
        if (unassigned.Count > 0)
        {
            foreach (var parts in ConnectorAnchoredLayoutPlanner.OrderBlocksByRegion(unassigned.Select(i => partialByInstance[i]).ToList()))
            {
                // Each part list the planner returns is mapped back to its block id by reference
                // identity, so the planner must hand back the same list instances it received;
                // First throws if no instance matches.
                var id = unassigned.First(i => ReferenceEquals(partialByInstance[i], parts));
                explicitRegions.Add(id);
                repairs.Add($"auto-slotted omitted block '{id}' at the tail");
            }
        }

        // The first list holds explicit blocks followed by auto-slotted ones, while the assignment
        // list holds only the clamped, deduplicated explicit entries.
        return (explicitRegions, ordered);
    }

    // ---------------------------------------------------------------- separation hints

    private static List<BlockSeparationHint> ReconcileSeparationHints(
        IReadOnlyList<BlockSeparationHint> hints,
        HashSet<string> known,
        List<string> repairs)
    {
        var kept = new List<BlockSeparationHint>(hints.Count);
        var seen = new HashSet<(string, string)>();
        foreach (var h in hints)
        {
            if (h.BlockIdA is null || h.BlockIdB is null)
            {
                repairs.Add("dropped BlockSeparationHint: null BlockIdA or BlockIdB");
                continue;
            }

            if (!Enum.IsDefined(h.Kind))
            {
                repairs.Add(
                    $"dropped BlockSeparationHint '{h.BlockIdA}'/'{h.BlockIdB}': undefined kind " +
                    $"value {(int)h.Kind}");
                continue;
            }

            if (!known.Contains(h.BlockIdA) || !known.Contains(h.BlockIdB))
            {
                // When A is known, B must be the unknown one; when both are unknown, only A is
                // named in the note.
                var unknown = known.Contains(h.BlockIdA) ? h.BlockIdB : h.BlockIdA;
                repairs.Add(
                    $"dropped BlockSeparationHint '{h.BlockIdA}'/'{h.BlockIdB}': unknown block " +
                    $"'{unknown}'");
                continue;
            }

            if (h.BlockIdA.Equals(h.BlockIdB, StringComparison.Ordinal))
            {
                repairs.Add($"dropped BlockSeparationHint '{h.BlockIdA}'/'{h.BlockIdB}': self-pair");
                continue;
            }

            // The pair is ordered ordinally so that (X,Y) and (Y,X) share one key. Kind is not
            // part of the key, so a second hint for the same pair is dropped even when its kind
            // differs.
            var key = string.CompareOrdinal(h.BlockIdA, h.BlockIdB) <= 0
                ? (h.BlockIdA, h.BlockIdB)
                : (h.BlockIdB, h.BlockIdA);
            if (!seen.Add(key))
            {
                repairs.Add(
                    $"dropped duplicate BlockSeparationHint '{h.BlockIdA}'/'{h.BlockIdB}' " +
                    $"(first hint for the pair wins)");
                continue;
            }

            kept.Add(h);
        }

        // The cap applies after all filtering and keeps the earliest valid hints in input order;
        // with ten valid hints, the last two are dropped with one note each.
        if (kept.Count > MaxSeparationHints)
        {
            foreach (var h in kept.Skip(MaxSeparationHints))
            {
                repairs.Add(
                    $"dropped BlockSeparationHint '{h.BlockIdA}'/'{h.BlockIdB}': " +
                    $"separation hint cap ({MaxSeparationHints}) reached");
            }

            kept = kept.Take(MaxSeparationHints).ToList();
        }

        return kept;
    }
}
