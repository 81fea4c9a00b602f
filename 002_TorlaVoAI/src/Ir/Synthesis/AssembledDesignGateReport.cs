namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>The assembled design's gate: ERC error count and whether the drawn nets match the
/// nets the design expects.</summary>
public sealed record AssembledDesignGateReport(int ErcErrors, bool ConnectivityConsistent);
