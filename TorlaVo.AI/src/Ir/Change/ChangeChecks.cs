/*
 * Decides whether a composed patch may be applied and whether its result left alone everything the
 * scope did not open up, returning readable refusal messages where an empty array means the check
 * passed. Scope asks the allowed set about each operation, through its sheet occurrence or its
 * target item. SharedSheets resolves the file each operation lands in and asks whether that file
 * may be edited. Preservation compares the snapshot with the applied result file by file, using
 * serialized text, and reports structural and textual drift outside the affected ids.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// Whether a patch keeps to the scope, and whether its result preserves what the scope said it would leave
/// alone. Kept apart from the applier: checking is not doing.
public static class ChangeChecks
{
    /// Names every operation the scope does not license.
    public static ImmutableArray<string> Scope(ChangePatch patch, AllowedSet allowed, ChangeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(patch);
        ArgumentNullException.ThrowIfNull(allowed);
        ArgumentNullException.ThrowIfNull(snapshot);

        // Every offending operation is collected rather than stopping at the first, so one answer
        // lists all the refusals.
        var refusals = new List<string>();
        foreach (var op in patch.Operations)
        {
            // The first matching arm wins, so the five sheet-bound operation types are judged only
            // by their occurrence path. Any other operation is refused only when its target
            // already exists in the snapshot and is not licensed; a target unknown to the snapshot
            // passes.
            string? refusal
                = op switch
                  {
                      AddItemOp add => allowed.AllowsAdditionOn(add.OccurrencePath)
                          ? null
                          : $"addition on {add.OccurrencePath} is outside the scope's sheets",
                      AddLibSymbolOp add => allowed.AllowsAdditionOn(add.OccurrencePath)
                          ? null
                          : $"library addition on {add.OccurrencePath} is outside the scope's sheets",
                      RemoveLibSymbolOp remove => allowed.AllowsAdditionOn(remove.OccurrencePath)
                          ? null
                          : $"library removal on {remove.OccurrencePath} is outside the scope's sheets",
                      SetPaperOp set => allowed.AllowsPaperChange(set.OccurrencePath)
                          ? null
                          : $"paper change on {set.OccurrencePath} is not permitted",
                      SetSheetHeaderOp set => allowed.AllowsHeaderChange(set.OccurrencePath)
                          ? null
                          : $"header change on {set.OccurrencePath} needs the whole-document scope",
                      _ when snapshot.Items.ContainsKey(op.Target) && !allowed.AllowsExisting(op.Target) =>
                          $"item {op.Target} is fixed",
                      _ => null,
                  };
            if (refusal is not null) refusals.Add(refusal);
        }

        // ToArray yields a fresh array nobody else holds, so wrapping it as an immutable array
        // without copying is sound.
        return ImmutableCollectionsMarshal.AsImmutableArray(refusals.ToArray());
    }

    /// Changing one occurrence of a shared sheet changes the others, so a file-scoped change may not.
    public static ImmutableArray<string> SharedSheets(ChangePatch patch, AllowedSet allowed, ChangeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(patch);
        ArgumentNullException.ThrowIfNull(allowed);
        ArgumentNullException.ThrowIfNull(snapshot);

        var refusals = new List<string>();
        foreach (var op in patch.Operations)
        {
            // Only sheet-bound operations carry a path; every other operation is located through
            // its target below.
            var path = op switch
            {
                AddItemOp add => add.OccurrencePath,
                AddLibSymbolOp add => add.OccurrencePath,
                RemoveLibSymbolOp remove => remove.OccurrencePath,
                SetPaperOp set => set.OccurrencePath,
                SetSheetHeaderOp set => set.OccurrencePath,
                _ => null,
            };
            // A target missing from OwnerFile gives null, and such an operation is skipped rather
            // than refused.
            Schematic? owner = path is null
                ? snapshot.OwnerFile.GetValueOrDefault(op.Target)
                : snapshot.FindOccurrence(path)?.Sheet;
            if (owner is not null && allowed.RefusesSharedEdit(owner))
                refusals.Add($"{op.GetType().Name} on {op.Target} edits a sheet file used by several occurrences");
        }

        return ImmutableCollectionsMarshal.AsImmutableArray(refusals.ToArray());
    }

    /// Everything the scope did not renegotiate must be what it was. Item identity alone is not enough:
    /// the applier can rewrite untouched text while keeping the UUID. A minimal text check per file —
    /// occurrence topology and every untouched item's canonical bytes. Preventing the
    /// composer's own collateral changes (shifted siblings) is a prompt concern; catching what got past
    /// it is this check's.
    public static ImmutableArray<string> Preservation(ChangeSnapshot before, AppliedChange after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var refusals = new List<string>();

        // Ownership corresponds by position, not by path: relocating a whole child sheet legitimately
        // renames every path underneath it. The same-sized list is the topology-agreement evidence the
        // occurrences document gives, and a file the patch replaced counts as a changed acceptance.
        var changedFiles = new Dictionary<Schematic, Schematic>(ReferenceEqualityComparer.Instance);
        // With equal counts, occurrences are paired by index. TryAdd keeps the first pairing when
        // one file backs several occurrences, so a shared file maps to the sheet of its earliest
        // occurrence.
        if (before.Occurrences.Count == after.Result.Occurrences.Count)
            for (var i = 0; i < before.Occurrences.Count; i++)
                changedFiles.TryAdd(before.Occurrences[i].Sheet, after.Result.Occurrences[i].Sheet);
        else
        {
            // With differing counts, pairing falls back to matching paths.
            foreach (var occurrence in before.Occurrences)
            {
                var found = after.Result.FindOccurrence(occurrence.Path);
                // A lost occurrence ends the check at once; without its pair the per-file
                // comparison below has nothing to compare against.
                if (found is null)
                    return ImmutableCollectionsMarshal.AsImmutableArray(new[] { $"sheet occurrence {occurrence.Path} disappeared" });
                changedFiles.TryAdd(occurrence.Sheet, found.Sheet);
            }

            var known = before.Occurrences.Select(o => o.Path).ToHashSet(StringComparer.Ordinal);
            foreach (var occurrence in after.Result.Occurrences.Where(o => !known.Contains(o.Path)))
            {
                SheetOccurrence? ancestor = occurrence;
                // The walk starts at the new occurrence itself, so one whose own sheet symbol is
                // affected passes, as does any occurrence nested below an affected symbol.
                while (ancestor is not null && (ancestor.Symbol is null || !after.Affected.Contains(ancestor.Symbol.Id)))
                    ancestor = ancestor.Parent;
                if (ancestor is null)
                    refusals.Add($"sheet occurrence {occurrence.Path} appeared outside an added sheet");
            }
        }

        for (var i = 0; i < before.Files.Count; i++)
        {
            var file = before.Files[i];
            // This assumes every listed file is the sheet of at least one occurrence; otherwise
            // the indexer throws KeyNotFoundException.
            var changed = changedFiles[file];
            var acceptedChange = after.Affected.Contains(changed.Uuid);
            // The fast path applies only when nothing in either version of the file is affected
            // and its paper and library symbol names match.
            bool fileTopologyIdentical =
                !acceptedChange
                && !file.AllItems().Any(item => after.Affected.Contains(item.Id))
                && !after.Result.Items.Keys.Any(id => after.Affected.Contains(id) && ReferenceEquals(after.Result.OwnerFile[id], changed))
                && string.Equals(file.Paper, changed.Paper, StringComparison.Ordinal)
                && file.LibSymbols.Keys.Order(StringComparer.Ordinal)
                    .SequenceEqual(changed.LibSymbols.Keys.Order(StringComparer.Ordinal));
            if (fileTopologyIdentical)
            {
                // With nothing touched, the whole serialized file must match exactly, which also
                // catches rewrites of text outside the items.
                if (!string.Equals(KicadSchSerializer.Serialize(file), KicadSchSerializer.Serialize(changed), StringComparison.Ordinal))
                    refusals.Add($"untouched file {i} changed");
                continue;
            }

            // Otherwise untouched items are compared one by one, keyed by id.
            var originalTexts = UntouchedTexts(file, after.Affected);
            var resultTexts = UntouchedTexts(changed, after.Affected);
            foreach (var original in originalTexts)
            {
                // A missing key in a lookup yields an empty group, which is counted as a
                // disappearance. Sorting makes duplicate ids order-free: texts "b","a" before and
                // "a","b" after compare equal.
                var actual = resultTexts[original.Key].Order(StringComparer.Ordinal).ToList();
                if (actual.Count == 0)
                    refusals.Add($"untouched item {original.Key} disappeared");
                else if (!original.Order(StringComparer.Ordinal).SequenceEqual(actual, StringComparer.Ordinal))
                    refusals.Add($"untouched item {original.Key} changed");
            }

            // An unaffected id present only in the result is new text that no affected operation
            // accounts for.
            foreach (var id in resultTexts.Select(g => g.Key).Where(id => !originalTexts.Contains(id)))
                refusals.Add($"item {id} appeared outside the affected set");

            if (!acceptedChange)
            {
                // Instances are compared in order as path and page pairs, and only when the file's
                // own uuid is not in the affected set.
                bool sameInstances = file.SheetInstances
                    .Select(s => s.Path + "|" + s.Page).SequenceEqual(changed.SheetInstances.Select(s => s.Path + "|" + s.Page));
                if (!sameInstances) refusals.Add($"sheet instances of file {i} changed");
            }
        }

        return ImmutableCollectionsMarshal.AsImmutableArray(refusals.ToArray());
    }

    /// <summary>
    /// Groups the serialized text of each item whose id is outside the affected set, so repeated
    /// ids keep all their texts.
    /// </summary>
    private static ILookup<Guid, string> UntouchedTexts(Schematic file, ImmutableHashSet<Guid> affected)
        => file.AllItems()
            .Where(item => !affected.Contains(item.Id))
            .ToLookup(item => item.Id, item => KicadSchSerializer.SerializeItem(file, item));
}
