using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>Scores a schematic's render fitness from its quality score.</summary>
public interface IRenderFitnessCritic
{
    /// <summary>
    /// Returns a plain double; how it compares across schematics depends on the implementation.
    /// </summary>
    double Score(SchematicQualityScore schematicScore);
}
