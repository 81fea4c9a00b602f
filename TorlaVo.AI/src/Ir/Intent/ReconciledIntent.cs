namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// A layout intent after <see cref="LayoutIntentReconciler"/> checked it against the design: the
/// block order, the blocks that start a new grid row, the sheets, the grouping, ownership,
/// channel, template and annotation intents that survived, the paper hint, and the repairs the
/// reconciler made on the way.
/// </summary>
public sealed record ReconciledIntent(
    IReadOnlyList<string> BlockOrder,
    IReadOnlySet<string> RowBreakBefore,
    IReadOnlyList<SheetPlanEntry> Sheets,
    IReadOnlyList<GroupingHint> GroupingHints,
    IReadOnlyList<SupportOwnershipHint> SupportOwnershipHints,
    IReadOnlyList<ChannelGroup> ChannelGroups,
    IReadOnlyList<BlockLayoutTemplate> Templates,
    IReadOnlyList<AnnotationIntent> Annotations,
    PaperHint? Paper,
    IReadOnlyList<string> Repairs)
{
    /// <summary>The intent that asks for nothing: the planner's own layout stands.</summary>
    public static ReconciledIntent Empty { get; } = new(
        [], new HashSet<string>(StringComparer.Ordinal), [], [], [], [], [], [], null, []);

    /// <summary>Whether the intent asks for nothing (repairs alone do not count).</summary>
    public bool IsEmpty =>
        BlockOrder.Count == 0 && RowBreakBefore.Count == 0 && Sheets.Count == 0
        && GroupingHints.Count == 0 && SupportOwnershipHints.Count == 0 && ChannelGroups.Count == 0
        && Templates.Count == 0 && Annotations.Count == 0 && Paper is null;

    /// <summary>The identity of this intent's content, as a <see cref="ReconciledIntentSnapshot"/> of it records.</summary>
    internal string StableIdentity => new ReconciledIntentSnapshot(this).StableIdentity;
}
