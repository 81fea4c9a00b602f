using System.Text.Json.Serialization;

namespace TorlaVo.AI.Design.Persistence;

/// <summary>
/// Non-authoritative diagnostics produced while reading a legacy or foreign project. They are
/// evidence for a human migration decision, never acceptance authority and never a mutation plan.
/// </summary>
public static class WorkflowImportFindingCodes
{
    /// <summary>
    /// These codes are stored as strings, so changing a value breaks matching against saved
    /// findings.
    /// </summary>
    public const string ArtifactUnreadable = "legacy-artifact-unreadable";
    public const string ProjectionUnextractable = "legacy-projection-unextractable";
    public const string RoutingProvenanceMissing = "legacy-routing-provenance-missing";
}

/// <summary>
/// Enumerated, recomputable causes that can stale downstream cached outputs for a pin/stage
/// decision-boundary change.
/// </summary>
public enum WorkflowInvalidationCondition
{
    /// <summary>
    /// Either condition marks stages depending on the changed decision as stale.
    /// </summary>
    ControllerOrPinCapabilityBindingsChanged,
    PinOrPadStrategyChanged
}

/// <summary>
/// Serialized by name, so renaming a member changes persisted workflow files and breaks reading
/// older ones.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WorkflowStageState>))]
public enum WorkflowStageState
{
    NotStarted,
    InProgress,
    Proposed,
    AwaitingApproval,
    Approved,
    VerificationFailed,
    Invalidated,
    Failed
}
