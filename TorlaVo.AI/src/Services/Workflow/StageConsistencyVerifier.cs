using System;
using System.Collections.Generic;
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Verifies that the schematic and board stages came out of the same generation
/// pipeline. If the schematic and the board were generated in different modes,
/// the two artifacts can be clean in isolation yet share no outline, placement
/// region, or refdes set — they are not the same board.
/// </summary>
public sealed class StageConsistencyVerifier : IStageVerifier
{
    /// <summary>
    /// This runs only at board placement, because by then both the schematic and the board have
    /// recorded a generation mode.
    /// </summary>
    public WorkflowStage Stage => WorkflowStage.BoardPlacement;

    public IReadOnlyList<ReviewFinding> Verify(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // The finding names the board placement stage, because that stage is the one being gated,
        // even though either stage may need regenerating.
        const string stage = nameof(WorkflowStage.BoardPlacement);

        // If either stage has no recorded mode, nothing is compared and no finding is raised. Only
        // two recorded modes that differ produce the error.
        if (workflow.StageGenerationModes.TryGetValue(WorkflowStage.SchematicGeneration, out var schematicMode)
            && workflow.StageGenerationModes.TryGetValue(WorkflowStage.BoardPlacement, out var boardMode)
            && schematicMode != boardMode)
        {
            return
            [
                new ReviewFinding
                {
                    Stage = stage,
                    Severity = "Error",
                    Description = $"Schematic was generated in {schematicMode} mode but the board in {boardMode} " +
                                  "mode. The schematic and board come from different generation pipelines and " +
                                  "are structurally inconsistent (outline, placement, refdes, and nets do not " +
                                  "correspond). Regenerate whichever stage fell back to the legacy generator " +
                                  "so both use the same connector-anchored pipeline, then run the stage again.",
                },
            ];
        }

        return [];
    }
}
