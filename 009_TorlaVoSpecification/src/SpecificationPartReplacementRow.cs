using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// One reviewed line of a part replacement: a retained, added or retired pin, or an unused pad,
/// with its old and new keys, function, domain, connection and the reason given for it.
/// </summary>
public sealed record SpecificationPartReplacementRow(
    string Kind,
    DesignPinId? PinId,
    string? SymbolPinKey,
    string? FootprintPadKey,
    string? NewSymbolPinKey,
    string? NewFootprintPadKey,
    string Function,
    string ElectricalDomain,
    string Connection,
    DesignNetId? NetId,
    DesignPortId? PortId,
    string? CadAttachment,
    string? Reason,
    bool IsUnassigned)
{
    /// <summary>The pin sits on a net.</summary>
    public bool IsConnected => NetId is not null;
}
