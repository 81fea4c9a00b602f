/*
 * Turns structural placement relations into advisory block order, grouping hints and
 * support-ownership hints, merged into a reviewed intent when one is given. Steers reports whether
 * the relations mention any default-order block at all. From builds the merged ReconciledIntent,
 * and it keeps the reviewed intent's other fields unchanged.
 */
using TorlaVo.AI.Ir.Intent;

namespace TorlaVo.AI.Ir.Placement;

// Structural signal -> advisory shape (design sec5); SAME types as reviewed intent (no parallel IR, design sec8).
internal static class RelationIntent
{
    internal static bool Steers(PlacementRelations flowSource, IReadOnlyList<string> defaultOrder)
    {
        ArgumentNullException.ThrowIfNull(flowSource);
        ArgumentNullException.ThrowIfNull(defaultOrder);
        var blocks = defaultOrder.ToHashSet(StringComparer.Ordinal);
        // True when any flow entry or any group root names a block from defaultOrder; relations
        // that mention only unknown blocks do not steer.
        return flowSource.Flow.Any(blocks.Contains)
               || flowSource.Groups.Any(group => group.Roots.Any(blocks.Contains));
    }

    internal static ReconciledIntent From(
        CircuitView view,
        PlacementRelationGraph graph,
        PlacementRelations flowSource,
        IReadOnlyList<string> defaultOrder,
        ReconciledIntent? reviewed,
        bool includeOwnership = false)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(flowSource);
        ArgumentNullException.ThrowIfNull(defaultOrder);
        var blocks = defaultOrder.ToHashSet(StringComparer.Ordinal);
        // ToDictionary throws on duplicate part references.
        var blockOf = view.Parts.ToDictionary(p => p.Reference, p => p.Block, StringComparer.Ordinal);

        // A non-empty reviewed order wins outright. Otherwise the flow is filtered to known blocks
        // and de-duplicated, and missing default blocks are appended in default order. For
        // example, flow [B, X, B] with default [A, B, C] gives [B, A, C].
        var order = reviewed is not null && !reviewed.IsEmpty
            ? reviewed.BlockOrder.ToList()
            : flowSource.Flow.Where(blocks.Contains).Distinct(StringComparer.Ordinal).ToList();
        order.AddRange(defaultOrder.Where(b => !order.Contains(b, StringComparer.Ordinal)));

        var groupingHints = (reviewed?.GroupingHints ?? []).ToList();
        var groupedRoots = groupingHints.SelectMany(g => g.BlockIds).ToHashSet(StringComparer.Ordinal);
        foreach (var relation in flowSource.Groups)
        {
            // groupedRoots.Add returns false for a block already claimed by a reviewed hint or an
            // earlier group, so each block appears in at most one hint. A group left with no new
            // roots is dropped.
            var roots = relation.Roots.Where(b => blocks.Contains(b) && groupedRoots.Add(b)).ToList();
            if (roots.Count > 0)
            {
                groupingHints.Add(new GroupingHint(roots, relation.Heading));
            }
        }

        // With includeOwnership false, this Where removes every edge, leaving only reviewed hints.
        // Otherwise an edge becomes a hint only when owner and member are both known parts in
        // different blocks; the hint assigns the member to the owner's block.
        var supportHints = graph.Admitted
            .Where(_ => includeOwnership)
            .Select(e => e.Edge)
            .Where(e => blockOf.TryGetValue(e.Owner, out _)
                && blockOf.TryGetValue(e.Member, out _)
                && !string.Equals(blockOf[e.Owner], blockOf[e.Member], StringComparison.Ordinal))
            .Select(e => new SupportOwnershipHint(e.Member, blockOf[e.Owner]))
            .ToList();
        supportHints.AddRange(reviewed?.SupportOwnershipHints ?? []);
        // The first hint for each SupportRef is kept, so a graph-derived hint overrides a reviewed
        // hint for the same reference.
        var distinctSupportHints = supportHints
            .GroupBy(h => h.SupportRef, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();

        return (reviewed ?? ReconciledIntent.Empty) with
        {
            BlockOrder = order,
            GroupingHints = groupingHints,
            SupportOwnershipHints = distinctSupportHints
        };
    }
}
