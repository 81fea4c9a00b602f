using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// One part of a reviewed circuit: its reference and value, library symbol and footprint, the
/// hashes of the exact symbol and footprint files, the symbol's pins and the footprint's pad numbers.
/// </summary>
public sealed record SpecificationConnectionPart(
    string Reference,
    string Value,
    string Symbol,
    string Footprint,
    ArtifactHash SymbolFileHash,
    ArtifactHash FootprintFileHash,
    IReadOnlyList<SpecificationConnectionPin> Pins,
    IReadOnlyList<string> Pads);

/// <summary>How one logical pin of a defined part maps to its symbol pin and footprint pad.</summary>
public sealed record SpecificationDefinitionPin(DesignPinId PinId, string SymbolPinKey, string FootprintPadKey);
