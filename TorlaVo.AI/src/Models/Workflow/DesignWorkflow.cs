using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

/// <summary>
/// The top-level artifact that tracks the entire design workflow,
/// from specification through handoff.
/// </summary>
public class DesignWorkflow
{
    /// <summary>
    /// Bump this when the serialized shape changes; new instances are stamped with it through
    /// SchemaVersion's initializer.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    /// <summary>
    /// A new GUID is created for every instance, and a deserialized value then replaces it.
    /// </summary>
    public string WorkflowId { get; set; } = Guid.NewGuid().ToString();
    public string ProjectPath { get; set; } = string.Empty;
    /// <summary>
    /// Stored by name, so reordering the enum does not change saved files.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public WorkflowStage CurrentStage { get; set; }
    public Dictionary<WorkflowStage, StageStatus> StageStatuses { get; set; } = new();
    public DesignSpec Spec { get; set; } = new();
    public string BoardFamily { get; set; } = string.Empty;
    public string? SpecificationRunInputHash { get; set; }
    public List<Decision> Decisions { get; set; } = [];
    public List<OpenQuestion> OpenQuestions { get; set; } = [];
    public List<ReviewFinding> Findings { get; set; } = [];
    public List<StageApproval> Approvals { get; set; } = [];

    /// <summary>
    /// Maps each stage to the artifact files it produced (relative to project root).
    /// </summary>
    public Dictionary<WorkflowStage, List<string>> Artifacts { get; set; } = new();

    /// <summary>
    /// Tracks how content was generated for each stage.
    /// </summary>
    public Dictionary<WorkflowStage, GenerationMode> StageGenerationModes { get; set; } = new();

    /// <summary>
    /// Tracks the last qualified output identity for each stage.
    /// </summary>
    public Dictionary<WorkflowStage, string> StageQualificationIdentities { get; set; } = new();

    /// <summary>
    /// Starts at 1 for a new workflow.
    /// </summary>
    public int Revision { get; set; } = 1;

    public DesignWorkflow()
    {
        // Every stage gets an explicit NotStarted entry, so a lookup for any defined stage finds a
        // value on a freshly built workflow.
        foreach (var stage in Enum.GetValues<WorkflowStage>())
            StageStatuses[stage] = StageStatus.NotStarted;
    }
}
