using TorlaVo.AI.Vision.Caliper;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>Seam over the per-round schematic render and its page-area measurement. Returns null
/// when either leg could not be produced or measured (fail closed).</summary>
public interface IRenderRatchetStage
{
    /// <summary>
    /// The best ERC error count and page area so far are passed in so the round can be judged
    /// against the current best; a null result fails closed rather than counting as an improvement.
    /// </summary>
    Task<RenderRatchetRoundResult?> EvaluateAsync(
        Schematic schematic, SchematicQualityScore schematicScore, ErcResult? erc,
        int bestErcErrors, long bestPageAreaMm2, CancellationToken ct);
}
