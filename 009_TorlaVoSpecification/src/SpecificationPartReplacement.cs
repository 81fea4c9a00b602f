using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

/// <summary>
/// A reviewed component replacement: the new choices and selected symbol/footprint, and for every
/// current pin and numbered pad whether it is retained, added, retired or left unused, with reasons.
/// </summary>
public sealed record SpecificationPartReplacement(
    SpecificationPartChange Choice,
    SpecificationConnectionPart Selection,
    IReadOnlyList<SpecificationRetainedPinMapping> RetainedPins,
    IReadOnlyList<SpecificationAddedPartPin> AddedPins,
    IReadOnlyList<SpecificationRetiredPartPin> RetiredPins,
    IReadOnlyList<SpecificationUnusedPartPad> UnusedPads,
    string Reason);

/// <summary>A current pin kept under the replacement's symbol terminal and footprint pad.</summary>
public sealed record SpecificationRetainedPinMapping(DesignPinId PinId, string SymbolPinKey, string FootprintPadKey);

/// <summary>A new pin with its function, electrical descriptor and either a signal or a no-connect reason.</summary>
public sealed record SpecificationAddedPartPin(
    string SymbolPinKey,
    string FootprintPadKey,
    string Function,
    LogicalEndpointDescriptor Descriptor,
    DesignNetId? NetId,
    string? NoConnectReason);

/// <summary>A current pin the replacement no longer has, with the reason.</summary>
public sealed record SpecificationRetiredPartPin(DesignPinId PinId, string Reason);

/// <summary>A numbered footprint pad left without a terminal, with the reason.</summary>
public sealed record SpecificationUnusedPartPad(string FootprintPadKey, string Reason);
