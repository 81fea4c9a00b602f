/*
 * Holds one IC occurrence on a supply rail, with its rail and ground pins, owned caps, group and
 * item ids. The constructor takes SupplyPin from the first owned cap and falls back to the first
 * rail pin for AnchorPin, so the order of caps decides both. IsRepresentative compares identity
 * with the group's first attached occurrence.
 */
using System.Collections.Immutable;

using TorlaVo.Core.Import;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

/// <summary>
/// 同一 rail を複数 pin で受けた IC の 1 出現。
/// </summary>
internal sealed class IcRail
{
    internal IcRail(
        IcPart ic, SupplyNet rail, RailGroup group,
        IReadOnlyList<NetPinRef> railPins, IReadOnlyList<NetPinRef> groundPins,
        IReadOnlyList<OwnedCap> caps, ImmutableArray<Guid> itemIds)
    {
        Ic = ic;
        Rail = rail;
        Group = group;
        RailPins = railPins;
        GroundPins = groundPins;
        Caps = caps;
        ItemIds = itemIds;

        SupplyPin = caps.Count > 0 ? caps[0].OwnPin : null;
        // When caps is empty, railPins must hold at least one pin, or indexing it throws.
        AnchorPin = SupplyPin ?? railPins[0];
    }

    public IcPart Ic { get; }
    public SupplyNet Rail { get; }
    public RailGroup Group { get; }
    public IReadOnlyList<NetPinRef> RailPins { get; }
    public IReadOnlyList<NetPinRef> GroundPins { get; }
    public IReadOnlyList<OwnedCap> Caps { get; }

    /// <summary>最初の所有 cap が載っている pin。所有 cap が無ければ null。</summary>
    public NetPinRef? SupplyPin { get; }

    /// <summary>SupplyPin、無ければ rail pin の先頭。</summary>
    public NetPinRef AnchorPin { get; }

    /// <summary>group の代表 occurrence であれば true。</summary>
    public bool IsRepresentative => ReferenceEquals(Group.Representative, this);

    public ImmutableArray<Guid> ItemIds { get; }
}
