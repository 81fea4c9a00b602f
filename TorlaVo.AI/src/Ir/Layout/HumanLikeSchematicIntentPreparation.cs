/*
 * Builds a short list of layout intent variants from one reconciled intent. The authored intent
 * comes first, then a copy with no row breaks, then a two-row split at the middle block when there
 * are at least four blocks, and last an optional copy reordered to a caller-supplied functional
 * order. The input is validated before any variant is built. A candidate is dropped when an
 * earlier entry already has the same block sequence and break set, so the surviving ids keep this
 * fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.AI.Ir.Intent;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>Prepares deterministic graph-agnostic intent candidates for schematic census.</summary>
public static class HumanLikeSchematicIntentPreparation
{
    public const string AuthoredId = "authored";
    public const string SingleRowId = "single-row";
    public const string BalancedTwoRowId = "two-row-balanced";
    public const string FunctionalOrderId = "functional-order";

    /// <summary>Creates an authored census, with generic optional functional-order permutation.</summary>
    public static SchematicIntentVariantCensus PrepareCensus(
        ReconciledIntent intent,
        IReadOnlyList<string>? functionalBlockOrder = null)
    {
        ArgumentNullException.ThrowIfNull(intent);
        Validate(intent);

        var seeds = new List<(string Id, ReconciledIntent Intent)> { (AuthoredId, intent) };
        AddIfDistinct(seeds, SingleRowId, intent with { RowBreakBefore = new HashSet<string>(StringComparer.Ordinal) });
        if (intent.BlockOrder.Count >= 4)
        {
            var breakBefore = new HashSet<string>(StringComparer.Ordinal)
            {
                intent.BlockOrder[intent.BlockOrder.Count / 2]
            };
            AddIfDistinct(seeds, BalancedTwoRowId, intent with { RowBreakBefore = breakBefore });
        }

        if (functionalBlockOrder is not null)
        {
            // Validation must run first, because the inversion count looks up each authored id in
            // the functional index and relies on every id being present.
            ValidateFunctionalOrder(intent, functionalBlockOrder);
            // A functional order that is only mildly shuffled adds no variant.
            if (IsSevereOrderInversion(intent.BlockOrder, functionalBlockOrder))
            {
                var remapped = RemapRowBreaksByPosition(intent, functionalBlockOrder);
                AddIfDistinct(seeds, FunctionalOrderId, intent with
                {
                    BlockOrder = functionalBlockOrder.ToArray(),
                    RowBreakBefore = remapped
                });
            }
        }

        return new SchematicIntentVariantCensus(seeds
            .Select(seed => new SchematicIntentVariantSeed(seed.Id, seed.Intent))
            .ToArray());
    }

    private static void AddIfDistinct(
        List<(string Id, ReconciledIntent Intent)> seeds,
        string candidateId,
        ReconciledIntent candidate)
    {
        // The earlier entry keeps its id, so an authored intent with no breaks suppresses the
        // single-row variant.
        if (seeds.Any(existing =>
                existing.Intent.BlockOrder.SequenceEqual(candidate.BlockOrder, StringComparer.Ordinal) &&
                existing.Intent.RowBreakBefore.SetEquals(candidate.RowBreakBefore)))
        {
            return;
        }

        seeds.Add((candidateId, candidate));
    }

    private static void ValidateFunctionalOrder(
        ReconciledIntent intent,
        IReadOnlyList<string> functionalBlockOrder)
    {
        if (functionalBlockOrder.Count != intent.BlockOrder.Count ||
            functionalBlockOrder.Any(string.IsNullOrWhiteSpace) ||
            functionalBlockOrder.Distinct(StringComparer.Ordinal).Count() != functionalBlockOrder.Count ||
            !functionalBlockOrder.ToHashSet(StringComparer.Ordinal).SetEquals(intent.BlockOrder))
        {
            throw new ArgumentException(
                "Functional block order must be an exact permutation of the reconciled block order.",
                nameof(functionalBlockOrder));
        }
    }

    private static bool IsSevereOrderInversion(
        IReadOnlyList<string> authored,
        IReadOnlyList<string> functional)
    {
        if (authored.Count < 2)
        {
            return false;
        }

        var functionalIndex = functional.Select((blockId, index) => (blockId, index)).ToDictionary(pair => pair.blockId, pair => pair.index, StringComparer.Ordinal);
        long inversions = 0;
        for (int left = 0; left < authored.Count - 1; left++)
        {
            for (int right = left + 1; right < authored.Count; right++)
            {
                // Each pair counts when the functional order places the later authored block
                // before the earlier one.
                if (functionalIndex[authored[left]] > functionalIndex[authored[right]])
                {
                    inversions++;
                }
            }
        }

        // For example, four blocks give 6 pairs; a full reversal has 6 inversions and is severe
        // since 12 > 6, while exactly 3 inversions is not, because 6 > 6 is false.
        long pairCount = (long)authored.Count * (authored.Count - 1) / 2;
        return inversions * 2 > pairCount;
    }

    private static HashSet<string> RemapRowBreaksByPosition(
        ReconciledIntent intent,
        IReadOnlyList<string> functionalBlockOrder)
    {
        // Breaks keep their positions, not their blocks. With authored A,B,C,D, a break before C
        // and functional D,C,B,A, index 2 maps to B. Index 0 never holds a break after validation,
        // so the remap cannot start a row at the first block.
        return intent.BlockOrder
            .Select((blockId, index) => (blockId, index))
            .Where(pair => intent.RowBreakBefore.Contains(pair.blockId))
            .Select(pair => functionalBlockOrder[pair.index])
            .ToHashSet(StringComparer.Ordinal);
    }

    private static void Validate(ReconciledIntent intent)
    {
        if (intent.IsEmpty)
        {
            throw new ArgumentException("Human-like intent preparation requires a non-empty intent.", nameof(intent));
        }

        if (intent.BlockOrder.Any(string.IsNullOrWhiteSpace) ||
            intent.BlockOrder.Distinct(StringComparer.Ordinal).Count() != intent.BlockOrder.Count)
        {
            throw new ArgumentException("Reconciled block order must contain unique non-empty IDs.", nameof(intent));
        }

        var known = intent.BlockOrder.ToHashSet(StringComparer.Ordinal);
        if (intent.RowBreakBefore.Any(blockId => !known.Contains(blockId)))
        {
            throw new ArgumentException("Every row-break ID must occur in the reconciled block order.", nameof(intent));
        }

        // A break before the first block would create an empty leading row, so it is rejected.
        if (intent.RowBreakBefore.Contains(intent.BlockOrder[0]))
        {
            throw new ArgumentException("The first reconciled block cannot begin a new row.", nameof(intent));
        }
    }
}
