/*
 * Applies an ordered list of schematic edits (add, remove, move or split items, embed or drop
 * library symbols, change sheet header or paper) and returns a receipt patch that undoes them.
 * Apply works on a deep copy of the snapshot's root, while ApplyInPlace mutates the given root
 * directly; both run every operation through ApplyOne against an index that is recaptured after
 * each step. ApplyOne performs one edit and returns the operations that reverse it. ApplyInPlace
 * gathers these newest-first, so replaying the receipt in order undoes the patch. If any operation
 * throws, the inverses gathered so far are replayed to restore the root before the exception
 * propagates.
 */
using System.Collections.Immutable;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>The only deterministic construction path for schematic changes.</summary>
public static class ChangePatchApplier
{
    /// <summary>Applies a patch to a new copy of the snapshot.</summary>
    public static AppliedChange Apply(ChangeSnapshot snapshot, ChangePatch patch)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(patch);
        // An addition installs the same instance the tool step made visible; the journal must
        // not share mutable items with it, or undoing would delete the instance that is shown.
        var detached = new ChangePatch(patch.Operations.Select(operation => operation is AddItemOp add
            ? add with { Item = Detached(add) }
            : operation).ToImmutableArray());
        // The deep clone leaves the snapshot's root untouched; only the copy is edited and
        // returned in the AppliedChange.
        return ApplyInPlace(SchematicCloning.DeepClone(snapshot.Root), detached);
    }

    /// <summary>
    /// Builds a fresh copy of the item to add, stamped with the target id, so the applied tree and
    /// the caller's operation no longer share that instance.
    /// </summary>
    private static SchematicItem Detached(AddItemOp add)
    {
        var copy = add.Item.Clone();
        copy.Id = add.Target;
        // A sheet's nested schematic is deep-cloned separately, so the copy's sub-schematic is its
        // own tree rather than whatever Clone gave it.
        if (add.Item is SchSheet sheet
            && sheet.SubSchematic is { } subSchematic
            && copy is SchSheet copiedSheet)
        {
            copiedSheet.SubSchematic = SchematicCloning.DeepClone(subSchematic);
        }

        return copy;
    }

    /// <summary>
    /// Applies a patch to the given root in place and returns the receipt. Used by the UI to
    /// commit the turn it already shows, without duplicating the whole document.
    /// </summary>
    /// <remarks>
    /// Operations apply in order against a live index, so later ones see earlier effects. The
    /// returned inverse replays in reverse, and each inverse is geometrically the exact undo
    /// rather than an estimate.
    /// </remarks>
    public static AppliedChange ApplyInPlace(Schematic root, ChangePatch patch)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(patch);
        // The index maps ids to items and owning files and occurrence paths to sheets; lookups in
        // ApplyOne go through it.
        var index = ChangeSnapshot.CaptureIndex(root);
        var inverses = new List<ChangeOperation>();
        var affected = new HashSet<Guid>();

        try
        {
            foreach (var operation in patch.Operations)
            {
                // Prepending each step's inverses puts them newest first: for operations A then B
                // the list becomes B's inverses followed by A's, while the order within one step's
                // inverses is kept.
                inverses.InsertRange(0, ApplyOne(index, operation, affected));
                // Recaptured because ApplyOne changed the tree, so later operations see items
                // added or removed by earlier ones.
                index = ChangeSnapshot.CaptureIndex(root);
            }
        }
        catch
        {
            // Restore in reverse if a later operation fails midway. Every inverse here is exact.
            var restore = new HashSet<Guid>();
            // Only steps that completed have inverses here, and they are already newest-first;
            // each gets a fresh index because the previous inverse changed the tree.
            foreach (var inverse in inverses)
            {
                // The ids touched while restoring go into a separate set that is discarded, as the
                // caller only sees the rethrown exception.
                ApplyOne(ChangeSnapshot.CaptureIndex(root), inverse, restore);
            }

            throw;
        }

        // The receipt is itself a patch, so undo is just another ApplyInPlace of it.
        var receipt = new ChangePatch(inverses.ToArray().ToImmutableArray());
        return new AppliedChange(
            root,
            ChangeSnapshot.Capture(root, historyDepth: 0),
            receipt,
            affected.ToArray().ToImmutableHashSet());
    }

    /// <summary>
    /// Performs one operation on the live tree and returns its inverse operations, adding the ids
    /// it touched to the given set; library-symbol and paper edits add nothing to that set.
    /// </summary>
    private static IEnumerable<ChangeOperation> ApplyOne(
        ChangeSnapshot index, ChangeOperation operation, HashSet<Guid> affected)
    {
        switch (operation)
        {
            case AddItemOp add:
            {
                var file = FileOf(index, add.OccurrencePath);
                // Ids must be unique across the whole indexed tree, not just within the target
                // file.
                if (index.Items.ContainsKey(add.Target))
                {
                    throw new ChangeApplyException(
                        $"Item {add.Target} already exists.");
                }

                // The given instance itself is stamped and installed, which is why Apply detaches
                // it first.
                add.Item.Id = add.Target;
                add.Item.HasExplicitUuid = add.Explicit;
                AddTyped(file, add.Item);
                if (add.InFileOrder)
                {
                    // The index may equal the count, which appends: with three ordered items,
                    // index 3 goes last, while 5 or a negative index falls back to Add.
                    if (add.FileOrderIndex is { } at
                        && at >= 0
                        && at <= file.FileOrderedItems.Count)
                    {
                        file.FileOrderedItems.Insert(at, add.Item);
                    }
                    else
                    {
                        file.FileOrderedItems.Add(add.Item);
                    }
                }

                affected.Add(add.Target);
                return [new RemoveItemOp(add.Target)];
            }

            case RemoveItemOp remove:
            {
                var (item, file) = ItemOf(index, remove.Target);
                // Captured before removal so the inverse can reinsert at the same slot; -1 means
                // the item was not in file order, and the inverse then leaves it out of file
                // order.
                var position = file.FileOrderedItems.IndexOf(item);
                // The typed removal runs first, so an unsupported item type throws before the file
                // order is touched.
                RemoveTyped(file, item);
                file.FileOrderedItems.Remove(item);
                affected.Add(remove.Target);
                // The inverse carries the removed instance itself, so re-adding restores it with
                // its own properties and explicit-uuid flag.
                return [new AddItemOp(
                    remove.Target,
                    item,
                    OccurrenceOf(index, file),
                    position >= 0 ? position : null,
                    item.HasExplicitUuid,
                    InFileOrder: position >= 0)];
            }

            case MoveItemOp move:
            {
                var (item, _) = ItemOf(index, move.Target);
                // The inverse moves by the negated delta, for example (10, -5) is undone by (-10,
                // 5).
                Translate(item, move.Delta);
                affected.Add(move.Target);
                return [new MoveItemOp(move.Target, new Vector2L(-move.Delta.X, -move.Delta.Y))];
            }

            case SetUuidExplicitOp set:
            {
                var (item, _) = ItemOf(index, set.Target);
                // The previous flag is kept so the inverse restores exactly that value.
                var before = item.HasExplicitUuid;
                item.HasExplicitUuid = set.Explicit;
                affected.Add(set.Target);
                return [new SetUuidExplicitOp(set.Target, before)];
            }

            case AddLibSymbolOp add:
            {
                var file = FileOf(index, add.OccurrencePath);
                // Library symbols are keyed by the name as written; a second definition under the
                // same name is refused.
                if (file.LibSymbols.ContainsKey(add.NameAsWritten))
                {
                    throw new ChangeApplyException(
                        $"{add.NameAsWritten} is already embedded in this sheet; reuse it.");
                }

                // Round-trip through the real grammar so the embedded definition is exactly what a
                // save would write, nested units and multi-line properties included.
                var reparsed = KicadSchParser.ParseLibSymbolDefinition(
                    KicadSchSerializer.SerializeLibSymbolDefinition(add.Definition));
                // The stored definition is the reparsed one, not the instance from the operation.
                file.LibSymbols[add.NameAsWritten] = reparsed;
                return [new RemoveLibSymbolOp(add.Target, add.OccurrencePath, add.NameAsWritten)];
            }

            case RemoveLibSymbolOp remove:
            {
                // The removed definition comes back through the out parameter so the inverse can
                // embed it again.
                if (!FileOf(index, remove.OccurrencePath).LibSymbols.Remove(
                        remove.NameAsWritten, out var definition))
                {
                    throw new ChangeApplyException(
                        $"{remove.NameAsWritten} is not embedded in this sheet.");
                }

                return [new AddLibSymbolOp(
                    remove.Target, remove.OccurrencePath, remove.NameAsWritten, definition)];
            }

            case SplitWireOp split:
            {
                var (item, file) = ItemOf(index, split.Target);
                // A split point on either endpoint would leave a zero-length wire, so only points
                // strictly between them pass.
                if (item is not SchWire wire || !OnSegment(split.At, wire.Start, wire.End)
                    || split.At == wire.Start
                    || split.At == wire.End)
                {
                    throw new ChangeApplyException("The split point is not strictly inside the wire.");
                }

                // Three new ids are checked: duplicates shrink the distinct count below three, and
                // any id already present in the index is also refused.
                var ids = new[] { split.FirstId, split.SecondId, split.JunctionId };
                if (ids.Distinct().Count() != ids.Length || ids.Any(index.Items.ContainsKey))
                {
                    throw new ChangeApplyException("The split's new ids must be distinct and unused.");
                }

                var position = file.FileOrderedItems.IndexOf(wire);
                // Both halves keep the original stroke width, style and colour and are marked
                // explicit, so their new ids are written out.
                var first = new SchWire
                {
                    Id = split.FirstId,
                    Start = wire.Start,
                    End = split.At,
                    StrokeWidth = wire.StrokeWidth,
                    StrokeStyle = wire.StrokeStyle,
                    StrokeColor = wire.StrokeColor,
                    HasExplicitUuid = true,
                };
                var second = new SchWire
                {
                    Id = split.SecondId,
                    Start = split.At,
                    End = wire.End,
                    StrokeWidth = wire.StrokeWidth,
                    StrokeStyle = wire.StrokeStyle,
                    StrokeColor = wire.StrokeColor,
                    HasExplicitUuid = true,
                };
                // A real KiCad junction, marked explicit so it is written and survives the save.
                var junction = new SchJunction
                {
                    Id = split.JunctionId,
                    Position = split.At,
                    HasExplicitUuid = true,
                };

                // The original wire leaves both its typed list and the file order, and the new
                // pieces are appended at the end of the file order rather than at the old slot.
                file.Wires.Remove(wire);
                file.FileOrderedItems.Remove(wire);
                file.Wires.Add(first);
                file.Wires.Add(second);
                file.Junctions.Add(junction);
                file.FileOrderedItems.AddRange([first, second, junction]);
                affected.UnionWith([split.Target, split.FirstId, split.SecondId, split.JunctionId]);

                var occurrence = OccurrenceOf(index, file);
                // With the three pieces removed the file order is back to its post-removal length,
                // so inserting the wire at its recorded position rebuilds the original sequence.
                return
                [
                    // The order is inverse: remove both halves first, then put the whole back.
                    new RemoveItemOp(split.JunctionId),
                    new RemoveItemOp(split.SecondId),
                    new RemoveItemOp(split.FirstId),
                    new AddItemOp(split.Target, wire, occurrence, position >= 0 ? position : null,
                        wire.HasExplicitUuid, InFileOrder: position >= 0),
                ];
            }

            case SetSheetHeaderOp set:
            {
                var file = FileOf(index, set.OccurrencePath);
                // The whole header is captured before the change so the inverse restores every
                // header field, not only the ones this operation sets.
                var before = SheetHeader.Capture(file);
                set.Header.ApplyTo(file);
                // The sheet's own uuid is reported as affected, since a header edit touches no
                // item.
                affected.Add(file.Uuid);
                return [new SetSheetHeaderOp(set.Target, set.OccurrencePath, before)];
            }

            case SetPaperOp paper:
            {
                var file = FileOf(index, paper.OccurrencePath);
                var before = file.Paper;
                file.Paper = paper.Paper;
                return [new SetPaperOp(paper.Target, paper.OccurrencePath, before)];
            }

            // Any operation type not handled above is rejected here; during ApplyInPlace the
            // completed steps are then rolled back.
            default:
                throw new ChangeApplyException(
                    $"Unsupported operation {operation.GetType().Name}.");
        }
    }

    /// <summary>
    /// Resolves an occurrence path to its sheet schematic and throws a ChangeApplyException when
    /// the path is unknown.
    /// </summary>
    private static Schematic FileOf(ChangeSnapshot index, string occurrencePath)
    {
        return index.FindOccurrence(occurrencePath)?.Sheet
               ?? throw new ChangeApplyException($"Unknown occurrence {occurrencePath}.");
    }

    /// <summary>
    /// Finds the path back to a file by reference, taking the first occurrence that shows it; First
    /// throws if the file is not in the index.
    /// </summary>
    private static string OccurrenceOf(ChangeSnapshot index, Schematic file)
    {
        return index.Occurrences.First(o => ReferenceEquals(o.Sheet, file)).Path;
    }

    private static (SchematicItem Item, Schematic File) ItemOf(ChangeSnapshot index, Guid id)
    {
        // An id must be present both as an item and with an owner file, or it counts as unknown.
        if (!index.Items.TryGetValue(id, out var item) || !index.OwnerFile.TryGetValue(id, out var file))
        {
            throw new ChangeApplyException($"Unknown item {id}.");
        }

        return (item, file);
    }

    /// <summary>
    /// Routes an item to the typed list that holds its kind; file order is handled separately by
    /// the caller.
    /// </summary>
    private static void AddTyped(Schematic file, SchematicItem item)
    {
        switch (item)
        {
            case SchWire wire: file.Wires.Add(wire); break;
            case SchJunction junction: file.Junctions.Add(junction); break;
            case SchNoConnect noConnect: file.NoConnects.Add(noConnect); break;
            case SchLabel label: file.Labels.Add(label); break;
            case SchGlobalLabel label: file.GlobalLabels.Add(label); break;
            case SchHierarchicalLabel label: file.HierarchicalLabels.Add(label); break;
            case SchSymbol symbol: file.Symbols.Add(symbol); break;
            case SchBus bus: file.Buses.Add(bus); break;
            case SchBusEntry entry: file.BusEntries.Add(entry); break;
            case SchText text: file.Texts.Add(text); break;
            case SchDirectiveLabel label: file.DirectiveLabels.Add(label); break;
            case SchTextBox box: file.TextBoxes.Add(box); break;
            case SchTable table: file.Tables.Add(table); break;
            case SchShape shape: file.Shapes.Add(shape); break;
            case SchSheet sheet: file.Sheets.Add(sheet); break;
            case SchImage image: file.Images.Add(image); break;
            case SchRuleArea area: file.RuleAreas.Add(area); break;
            case SchGroup group: file.Groups.Add(group); break;
            default: throw Unsupported(item);
        }
    }

    /// <summary>
    /// Mirror of AddTyped, removing the item from the matching typed list.
    /// </summary>
    private static void RemoveTyped(Schematic file, SchematicItem item)
    {
        switch (item)
        {
            case SchWire wire: file.Wires.Remove(wire); break;
            case SchJunction junction: file.Junctions.Remove(junction); break;
            case SchNoConnect noConnect: file.NoConnects.Remove(noConnect); break;
            case SchLabel label: file.Labels.Remove(label); break;
            case SchGlobalLabel label: file.GlobalLabels.Remove(label); break;
            case SchHierarchicalLabel label: file.HierarchicalLabels.Remove(label); break;
            case SchSymbol symbol: file.Symbols.Remove(symbol); break;
            case SchBus bus: file.Buses.Remove(bus); break;
            case SchBusEntry entry: file.BusEntries.Remove(entry); break;
            case SchText text: file.Texts.Remove(text); break;
            case SchDirectiveLabel label: file.DirectiveLabels.Remove(label); break;
            case SchTextBox box: file.TextBoxes.Remove(box); break;
            case SchTable table: file.Tables.Remove(table); break;
            case SchShape shape: file.Shapes.Remove(shape); break;
            case SchSheet sheet: file.Sheets.Remove(sheet); break;
            case SchImage image: file.Images.Remove(image); break;
            case SchRuleArea area: file.RuleAreas.Remove(area); break;
            case SchGroup group: file.Groups.Remove(group); break;
            default: throw Unsupported(item);
        }
    }

    private static ChangeApplyException Unsupported(SchematicItem item) =>
        new(
            $"Items of type {item.GetType().Name} are not supported in this slice.");

    /// <summary>
    /// Shifts an item's geometry by the delta; only the kinds listed move, and any other kind
    /// throws.
    /// </summary>
    private static void Translate(SchematicItem item, Vector2L delta)
    {
        switch (item)
        {
            case SchSymbol symbol:
                // A symbol's fields move with it so their placement relative to the symbol stays
                // the same.
                symbol.Position += delta;
                foreach (var field in symbol.Fields)
                {
                    field.Position += delta;
                }

                break;
            case SchWire wire:
                // Both ends shift, so the wire keeps its length and direction.
                wire.Start += delta;
                wire.End += delta;
                break;
            case SchJunction junction:
                junction.Position += delta;
                break;
            case SchNoConnect noConnect:
                noConnect.Position += delta;
                break;
            case SchLabel label:
                label.Position += delta;
                break;
            case SchGlobalLabel label:
                label.Position += delta;
                break;
            case SchHierarchicalLabel label:
                label.Position += delta;
                break;
            default:
                throw new ChangeApplyException(
                    $"Cannot move a {item.GetType().Name} in this slice.");
        }
    }

    private static bool OnSegment(Vector2L p, Vector2L a, Vector2L b)
    {
        // A zero cross product means p lies on the line through a and b; the range checks then
        // keep it between them. For a=(0,0), b=(10,0), p=(4,0) the cross is 0 and p is inside,
        // while p=(4,1) gives 10 and fails.
        var cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
        return cross == 0 && p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
               && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
    }
}
