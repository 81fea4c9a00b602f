namespace TorlaVo.KiCad.Core;

/// <summary>Selectable native part container (`ASSET_SET.PART`); not a variant.</summary>
public sealed partial record LibraryNativeAssetSetSummary
{
    public int SchemaVersion { get; init; }

    public Guid ConnectionId { get; init; }

    public long ConnectionVersion { get; init; }

    public Guid PartEntityId { get; init; }

    /// <summary>
    /// Defaults to empty rather than null when an initializer omits it.
    /// </summary>
    public string Identity { get; init; } = "";

    public string SkuDisplayName { get; init; } = "";

    /// <summary>
    /// Defaults to Absent rather than the enum's zero value, so an initializer that omits a phase
    /// reports it absent.
    /// </summary>
    public TransportPhaseState Footprint { get; init; } = TransportPhaseState.Absent;

    public TransportPhaseState Symbol { get; init; } = TransportPhaseState.Absent;

    public TransportPhaseState Model3d { get; init; } = TransportPhaseState.Absent;

    /// <summary>Optional coarse checksum/profile bucket for DTO identity; catalog EIDs never imply runtime active.</summary>
    public string? ActivePartSignatureBucket { get; init; }
}
