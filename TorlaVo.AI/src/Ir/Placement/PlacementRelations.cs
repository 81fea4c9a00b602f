using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>One pin of a circuit part: its number, name and the net it is on (null when it has no
/// usable net).</summary>
public sealed record CircuitPin(string Number, string Name, string? Net);

/// <summary>
/// One part of a normalized <see cref="CircuitView"/>: its reference, library id, value, the block
/// it belongs to, what kind of part it is, and its pins in pin order.
/// </summary>
public sealed record CircuitPart(
    string Reference,
    string LibId,
    string Value,
    string Block,
    bool IsConnector,
    bool IsPowerFlag,
    bool IsAnchorConnector,
    bool PlanAddressed,
    ImmutableArray<CircuitPin> Pins)
{
    /// <summary>A part the plan adds (not one already drawn on the sheet).</summary>
    public bool IsNew => PlanAddressed;
}

/// <summary>
/// A member part attached to its owner at the owner's named pins, on a side, with the class of
/// obligation it carries (Other until the graph settles it).
/// </summary>
public sealed record AttachRelation(
    string Member,
    string Owner,
    ImmutableArray<string> OwnerPins,
    AttachSide Side,
    ObligationClass Class)
{
    /// <summary>Names the attachment of member to owner; a withdrawal names it the same way
    /// whatever source proposes it.</summary>
    public string Key => Member + "->" + Owner;
}

/// <summary>Block roots shown together under one heading.</summary>
public sealed record GroupRelation(ImmutableArray<string> Roots, string Heading);

/// <summary>The attach, group and flow relations of one source.</summary>
public sealed record PlacementRelations(
    ImmutableArray<AttachRelation> Attach,
    ImmutableArray<GroupRelation> Groups,
    ImmutableArray<string> Flow)
{
    public static PlacementRelations Empty { get; } = new([], [], []);
}

/// <summary>The relations offered to <see cref="PlacementRelationGraph.Build"/> by source, and the
/// keys of the attachments the caller withdrew.</summary>
public sealed class RelationInputs
{
    public PlacementRelations Asserted { get; init; } = PlacementRelations.Empty;
    public PlacementRelations Arranged { get; init; } = PlacementRelations.Empty;
    public PlacementRelations Proposed { get; init; } = PlacementRelations.Empty;
    public PlacementRelations Deterministic { get; init; } = PlacementRelations.Empty;
    public ImmutableHashSet<string> Withdrawn { get; init; } = [];
}

/// <summary>An attach relation the graph refused, where it came from, and why.</summary>
public sealed record RejectedEdge(AttachRelation Edge, RelationSource Source, string Reason);

/// <summary>The ledger entry of one admitted edge; Required when its class must hold.</summary>
public sealed record Obligation(AdmittedEdge Edge, bool Required);
