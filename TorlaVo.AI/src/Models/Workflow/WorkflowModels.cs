namespace TorlaVo.AI.Models.Workflow;

/// <summary>A workflow stage's lifecycle status.</summary>
public enum StageStatus
{
    /// <summary>
    /// Invalidated is separate from Failed: earlier output that upstream changes made stale, not a
    /// check that failed.
    /// </summary>
    NotStarted,
    InProgress,
    PendingApproval,
    Approved,
    Failed,
    Invalidated,
    Verified
}

/// <summary>The ordered stage sequence.
/// Complete is terminal.</summary>
public enum WorkflowStage
{
    /// <summary>
    /// Declaration order is the stage sequence, so reordering members changes both the sequence and
    /// the numeric values.
    /// </summary>
    RequirementsIntake, ProjectScaffolding, PinAllocation, ComponentSelection,
    SchematicGeneration, BoardPlacement, Routing, ProductionExport, Complete
}
