/*
 * Takes a copy of a reconciled intent in the constructor, then computes its identity once, from
 * that private copy, through a prefixed serialization. The order matters: copying first keeps the
 * identity tied to exactly what is held. Value never returns the held copy itself, so the hashed
 * content stays as captured.
 */
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>
/// A detached copy of a <see cref="ReconciledIntent"/> taken at capture time, with a stable
/// identity over its content. Every read of <see cref="Value"/> hands out a fresh copy, so no
/// caller can change what another one sees.
/// </summary>
internal sealed class ReconciledIntentSnapshot
{
    private const string IdentityPrefix = "reconciled-intent-sha256/v1:";
    private readonly ReconciledIntent _captured;

    internal ReconciledIntentSnapshot(ReconciledIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // Because the copy is taken before hashing, later edits to the caller's intent change
        // neither the captured content nor the identity.
        _captured = Copy(intent);
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer => Write(writer, _captured));
    }

    /// <summary>Gets a fresh copy of the captured intent.</summary>
    internal ReconciledIntent Value => Copy(_captured);

    internal string StableIdentity { get; }

    /// <summary>
    /// Rebuilds the top-level lists, the row-break set and the nested BlockIds, SupportPlacements
    /// and InternalWires lists. Nested records are copied with "with", which is shallow, and Paper
    /// and the elements of the support hint, annotation and repair lists are reused as they are.
    /// The row-break set is rebuilt with an ordinal comparer.
    /// </summary>
    private static ReconciledIntent Copy(ReconciledIntent intent) => new(
        [.. intent.BlockOrder],
        new HashSet<string>(intent.RowBreakBefore, StringComparer.Ordinal),
        [.. intent.Sheets.Select(sheet => sheet with { BlockIds = [.. sheet.BlockIds] })],
        [.. intent.GroupingHints.Select(hint => hint with { BlockIds = [.. hint.BlockIds] })],
        [.. intent.SupportOwnershipHints],
        [.. intent.ChannelGroups.Select(group => group with { BlockIds = [.. group.BlockIds] })],
        [.. intent.Templates.Select(template => template with
        {
            SupportPlacements = [.. template.SupportPlacements],
            InternalWires = [.. template.InternalWires],
        })],
        [.. intent.Annotations],
        intent.Paper,
        [.. intent.Repairs]);

    /// <summary>
    /// Lists are written count first, so spreading the same values differently over adjacent lists
    /// changes the written sequence.
    /// </summary>
    private static void Write(StableIdentityWriter writer, ReconciledIntent intent)
    {
        // Lists keep their order (order is meaning); the row-break set is written sorted.
        writer.Add(intent.BlockOrder.Count);
        foreach (var id in intent.BlockOrder) writer.Add(id);
        writer.AddCollection(intent.RowBreakBefore);
        writer.Add(intent.Sheets.Count);
        foreach (var sheet in intent.Sheets)
        {
            // Enums are written as their numeric values, so the identity follows the numbers, not
            // the member names.
            writer.Add((int)sheet.Role);
            writer.Add(sheet.Title);
            AddList(writer, sheet.BlockIds);
        }
        writer.Add(intent.GroupingHints.Count);
        foreach (var hint in intent.GroupingHints)
        {
            AddList(writer, hint.BlockIds);
            writer.Add(hint.Heading);
        }
        writer.Add(intent.SupportOwnershipHints.Count);
        foreach (var hint in intent.SupportOwnershipHints)
        {
            writer.Add(hint.SupportRef);
            writer.Add(hint.OwnerBlockId);
        }
        writer.Add(intent.ChannelGroups.Count);
        foreach (var group in intent.ChannelGroups) AddList(writer, group.BlockIds);
        writer.Add(intent.Templates.Count);
        foreach (var template in intent.Templates)
        {
            writer.Add(template.Signature);
            writer.Add(template.SupportPlacements.Count);
            foreach (var placement in template.SupportPlacements)
            {
                writer.Add(placement.SupportRef);
                writer.Add(placement.OwnerPin);
                writer.Add(placement.Side);
            }
            writer.Add(template.InternalWires.Count);
            foreach (var wire in template.InternalWires)
            {
                writer.Add(wire.FromRef);
                writer.Add(wire.FromPin);
                writer.Add(wire.ToRef);
                writer.Add(wire.ToPin);
            }
        }
        writer.Add(intent.Annotations.Count);
        foreach (var annotation in intent.Annotations)
        {
            writer.Add(annotation.Anchor);
            writer.Add((int)annotation.Kind);
            writer.Add(annotation.Text);
        }
        // A presence flag comes before the paper fields, so an absent paper cannot be written the
        // same way as a present one.
        writer.Add(intent.Paper is not null);
        if (intent.Paper is { } paper)
        {
            writer.Add(paper.Size);
            writer.Add(paper.PreferPortrait);
        }
        AddList(writer, intent.Repairs);
    }

    /// <summary>
    /// The count-prefixed list writer used for every nested string list, including the repair list
    /// at the end.
    /// </summary>
    private static void AddList(StableIdentityWriter writer, IReadOnlyList<string> values)
    {
        writer.Add(values.Count);
        foreach (var value in values) writer.Add(value);
    }
}
