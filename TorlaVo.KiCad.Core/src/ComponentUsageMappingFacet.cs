namespace TorlaVo.KiCad.Core;

/// <summary>
/// Represents one mapping status count in the component usage response.
/// </summary>
public sealed record ComponentUsageMappingFacet(
    ComponentUsageMappingStatus Status,
    long Count);
