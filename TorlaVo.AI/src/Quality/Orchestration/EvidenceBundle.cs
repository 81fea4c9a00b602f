using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Erc;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// Deterministic ground truth of one design state: digests of the schematic and board, both
/// quality scores, the ERC and DRC results and the worst-penalty violation lines the critique cites.
/// </summary>
public sealed record EvidenceBundle(
    string SchematicDigest,
    string BoardDigest,
    SchematicQualityScore Sqc,
    BoardQualityScore Bqc,
    ErcResult? Erc,
    DrcResult? Drc,
    IReadOnlyList<string> WorstViolationLines)
{
    /// <summary>Advisory lines for rules the quality profile leaves out of scoring.</summary>
    public IReadOnlyList<string> ProfileAdvisoryLines { get; init; } = [];

    /// <summary>The mean of the schematic and board overall scores.</summary>
    public double MeanOverall => (Sqc.Overall + Bqc.Overall) / 2.0;
}
