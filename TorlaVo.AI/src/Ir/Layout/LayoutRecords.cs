using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Where a block hangs on the sheet: the header (connector) pin whose net it shares, or the power
/// section when no header carries one of its signals.
/// </summary>
public sealed record Anchor(DesignPart? Header, string PinKey, string Net, bool IsPowerSection)
{
    public static Anchor PowerSection { get; } = new(null, string.Empty, string.Empty, true);
}

/// <summary>
/// A block's request for a lane beside its header pin: the room it needs above and below the
/// lane, an explicit column if any, and a Y to align with if any.
/// </summary>
public sealed record LaneRequest(string HeaderRefDes, string PinKey, long AboveIu, long BelowIu, int? Column, long? AlignY);

/// <summary>The lane a block got: its centre Y and its column.</summary>
public sealed record Lane(string HeaderRefDes, string PinKey, long CenterY, int Column);

/// <summary>One step of a region's reading order: a part's pin and the net it reaches.</summary>
public sealed record ReadingStep(string RefDes, string Pin, string Net);

/// <summary>
/// How one region (functional block) reads: its id, topology family, reading steps, support
/// owners, interior and boundary nets, channel signature, anchoring header parts, the parts that
/// may move, and each part's role.
/// </summary>
public sealed record RegionReadingPlan(
    string RegionId,
    string TopologyFamily,
    ImmutableArray<ReadingStep> Steps,
    ImmutableDictionary<string, string> SupportOwners,
    ImmutableArray<string> InteriorNets,
    ImmutableArray<string> BoundaryNets,
    string ChannelSignature,
    ImmutableArray<string> AnchorParts,
    ImmutableArray<string> MovableParts,
    ImmutableDictionary<string, string> Roles);

/// <summary>Regions that repeat one channel: their shared signature and the region ids, canonical first.</summary>
public sealed record ReadingChannelGroup(string Signature, ImmutableArray<string> RegionIds);

/// <summary>
/// One offered reference/value pair geometry: the direction it came from, its outward step, the
/// placement and both justifications. Two candidates are equal when their placement and
/// justifications are, whatever direction or step offered them, so repeats are dropped.
/// </summary>
public readonly record struct SymbolTextPairCandidate(
    string Kind,
    int OutwardStep,
    TextPlacement Placement,
    Core.Model.Schematic.TextJustifyH ReferenceJustifyH,
    Core.Model.Schematic.TextJustifyH ValueJustifyH)
{
    public bool Equals(SymbolTextPairCandidate other) =>
        Placement == other.Placement
        && ReferenceJustifyH == other.ReferenceJustifyH
        && ValueJustifyH == other.ValueJustifyH;

    public override int GetHashCode() => HashCode.Combine(Placement, ReferenceJustifyH, ValueJustifyH);

    /// <summary>The candidate as one line: kind and step, then each field's offset and justification.</summary>
    public string Canonical => System.FormattableString.Invariant(
        $"{Kind}/step{OutwardStep}:ref({Placement.ReferenceOffset.X},{Placement.ReferenceOffset.Y}){ReferenceJustifyH};value({Placement.ValueOffset.X},{Placement.ValueOffset.Y}){ValueJustifyH}");
}

/// <summary>A power flag whose pin is not on the net it was placed for: the net it sits on, if any.</summary>
public sealed record FlagAnchorRailFinding(string Net, string Reference, string? ActualNet);
