namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>The assembled design's gate: ERC error count and whether the drawn nets match the
/// nets the design expects.</summary>
public sealed record AssembledDesignGateReport(int ErcErrors, bool ConnectivityConsistent)
{
    /// <summary>No ERC error and the drawn nets match the design's.</summary>
    public bool Passed => ErcErrors == 0 && ConnectivityConsistent;
}
