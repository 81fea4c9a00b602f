using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>One pin of the member tied to one pin of its owner, on the net they share.</summary>
public sealed record TerminalPair(string MemberPin, string OwnerPin, string Net);

/// <summary>
/// An attach relation that passed every admission test: the relation (its class settled), where
/// it came from, the member-to-owner pin map it transcribes, and whether the member shares the
/// owner's block or sits adjacent to it.
/// </summary>
public sealed record AdmittedEdge(
    AttachRelation Edge,
    RelationSource Source,
    ImmutableArray<TerminalPair> TerminalMap,
    AttachKind Kind)
{
    /// <summary>The owner's pin end is taken on the sheet (another part or wire sits there), so
    /// the member cannot attach without moving what blocks it.</summary>
    public bool EndpointBlocked { get; init; }
}
