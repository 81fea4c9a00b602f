/*
 * Records the outcome of placing footprints on a board: the board file path, footprint and
 * edge-cut counts, and the generation mode used.
 */
namespace TorlaVo.AI.Models.Workflow;

public class BoardPlacementResult
{
    public string BoardPath { get; set; } = string.Empty;
    public int FootprintsPlaced { get; set; }
    public int EdgeCutsGenerated { get; set; }
    public GenerationMode Mode { get; set; }
}
