namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// The layout intent as the model writes it (JSON, PascalCase, the contract the prompt builder
/// states): the sheet plan, one region per block, the flow, optional grouping, ownership, channel,
/// template and annotation intents, and a paper hint. The JSON binding leaves an omitted
/// collection null; nothing in it is trusted until <see cref="LayoutIntentReconciler"/> has
/// checked it against the design.
/// </summary>
public sealed record LayoutIntentPlan
{
    public IReadOnlyList<SheetPlanEntry> Sheets { get; init; } = [];
    public IReadOnlyList<RegionAssignment> Regions { get; init; } = [];
    public FlowDirection Flow { get; init; }
    public IReadOnlyDictionary<string, int> FlowRanks { get; init; } = new Dictionary<string, int>();
    public IReadOnlyList<GroupingHint> GroupingHints { get; init; } = [];
    public IReadOnlyList<SupportOwnershipHint> SupportOwnershipHints { get; init; } = [];
    public IReadOnlyList<ChannelGroup> ChannelGroups { get; init; } = [];
    public IReadOnlyList<BlockLayoutTemplate> Templates { get; init; } = [];
    public IReadOnlyList<AnnotationIntent> Annotations { get; init; } = [];
    public PaperHint? Paper { get; init; }
}

/// <summary>One sheet of the plan: its role, title and the block ids it holds.</summary>
public sealed record SheetPlanEntry(SheetRole Role, string Title, IReadOnlyList<string> BlockIds);

/// <summary>Where one block sits: its sheet role and zero-based grid cell (row-major reading order).</summary>
public sealed record RegionAssignment(string BlockId, SheetRole Role, int GridRow, int GridCol);

/// <summary>A visual grouping over several blocks under one heading.</summary>
public sealed record GroupingHint(IReadOnlyList<string> BlockIds, string Heading);

/// <summary>Co-locate a support part into its owner's block.</summary>
public sealed record SupportOwnershipHint(string SupportRef, string OwnerBlockId);

/// <summary>Blocks that are repeated copies of one channel.</summary>
public sealed record ChannelGroup(IReadOnlyList<string> BlockIds);

/// <summary>A coordinate-free intra-block layout for every block structurally identical to the
/// exemplar its signature names: support placements beside owner pins, and in-block wires.</summary>
public sealed record BlockLayoutTemplate(
    string? Signature,
    IReadOnlyList<SupportPlacement> SupportPlacements,
    IReadOnlyList<TemplateWire> InternalWires);

/// <summary>A support part placed on one side ("Left", "Right", "Above", "Below") of an owner pin.</summary>
public sealed record SupportPlacement(string? SupportRef, string? OwnerPin, string? Side);

/// <summary>A wire between two pins inside one block.</summary>
public sealed record TemplateWire(string? FromRef, string? FromPin, string? ToRef, string? ToPin);

/// <summary>A short engineering callout anchored to a block id or a refdes.</summary>
public sealed record AnnotationIntent(string Anchor, AnnotationKind Kind, string Text);

/// <summary>A paper size (A5..A0) and whether portrait is preferred.</summary>
public sealed record PaperHint(string? Size, bool PreferPortrait);
