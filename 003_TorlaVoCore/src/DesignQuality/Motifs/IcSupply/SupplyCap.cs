using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

/// <summary>一方の pin を rail に、反対の pin を接地に接続した cap。</summary>
internal sealed record SupplyCap(
    SchSymbol Symbol,
    string Reference,
    NetPinRef RailPin,
    NetPinRef GroundPin,
    SupplyNet Rail,
    SupplyNet Ground,
    decimal? Picofarads,
    string ValueText);
