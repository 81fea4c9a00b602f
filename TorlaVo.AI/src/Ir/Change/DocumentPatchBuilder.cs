using System.Runtime.InteropServices;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>Builds a ChangePatch that copies a fully placed scratch schematic onto the
/// empty root sheet of a snapshot: its sheet header, its library symbols, then its
/// items.</summary>
public static class DocumentPatchBuilder
{
    public static ChangePatch FromScratch(ChangeSnapshot empty, Schematic scratch)
    {
        ArgumentNullException.ThrowIfNull(empty);
        ArgumentNullException.ThrowIfNull(scratch);
        var path = empty.Occurrences[0].Path;
        var operations = new List<ChangeOperation>
        {
            new SetSheetHeaderOp(empty.Root.Uuid, path, SheetHeader.Capture(scratch))
        };
        // Library symbols are added before items so that items referencing them resolve.
        foreach (var (libId, definition) in scratch.LibSymbols)
            operations.Add(new AddLibSymbolOp(empty.Root.Uuid, path, libId, definition));
        // Live items in file order come first, each once; live items missing from the
        // file order follow.
        var live = new HashSet<SchematicItem>(
            scratch.AllItems(), ReferenceEqualityComparer.Instance);
        var ordered = new HashSet<SchematicItem>(ReferenceEqualityComparer.Instance);
        // Ordered.Add inside the filter drops duplicate entries of the file order, so each item is
        // added once. Items in file order but no longer live are skipped.
        foreach (var item in scratch.FileOrderedItems.Where(
            item => live.Contains(item) && ordered.Add(item)))
            operations.Add(new AddItemOp(item.Id, item, path, null, item.HasExplicitUuid, true));
        // These items are added with the final flag false, marking that they lacked a file
        // position.
        foreach (var item in scratch.AllItems().Where(item => !ordered.Contains(item)))
            operations.Add(new AddItemOp(item.Id, item, path, null, item.HasExplicitUuid, false));
        return new ChangePatch(ImmutableCollectionsMarshal.AsImmutableArray(operations.ToArray()));
    }
}
