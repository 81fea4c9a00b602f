namespace TorlaVo.Core.Erc;

/// <summary>
/// How a schematic's connectivity differs from the pin-to-net connections it was expected to have.
/// </summary>
public enum SemanticConnectivityMismatchKind
{
    /// <summary>A pin expected on a net is on no net.</summary>
    PinUnconnected,
    /// <summary>Pins expected on one net are split over several nets.</summary>
    NetSplit,
    /// <summary>Pins expected on different nets share one net.</summary>
    NetsMerged,
    /// <summary>A referenced symbol or pin is not in the schematic.</summary>
    PinMissing
}
