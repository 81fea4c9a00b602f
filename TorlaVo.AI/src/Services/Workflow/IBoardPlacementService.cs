using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Board Placement stage: derives the PCB from the workflow's approved design and component
/// selection and reports the result.</summary>
public interface IBoardPlacementService
{
    /// <summary>Generates the board for the workflow from its component selection.</summary>
    Task<BoardPlacementResult> GenerateBoardAsync(
        DesignWorkflow workflow,
        ComponentSelectionResult componentSelection,
        BlockAuthoringHook? blockAuthoringHookOverride = null,
        // Optional: a deadline for the routing session.
        DateTime? routeSessionDeadlineUtc = null);
}
