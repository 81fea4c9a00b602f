using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>One design workflow recorded at an exact commit.</summary>
public sealed record SpecificationExecutionIdentity(string CommitId, string WorkflowId);

/// <summary>One file an execution declared for a stage, with whether it can be served.</summary>
public sealed record SpecificationExecutionArtifact(string Stage, string Path, string Availability, string? BlobId, long Size)
{
    public bool IsAvailable => Availability == "Available";

    /// <summary>An available KiCad board or schematic file, the only kinds the evaluator reads.</summary>
    public bool IsDesignArtifact => IsAvailable &&
        (Path.EndsWith(".kicad_pcb", StringComparison.OrdinalIgnoreCase) || Path.EndsWith(".kicad_sch", StringComparison.OrdinalIgnoreCase));

    /// <summary>An available schematic qualification review recorded by the schematic stage.</summary>
    public bool IsSchematicReview => IsAvailable && Stage == "SchematicGeneration" &&
        Path.EndsWith("/schematic-review/schematic-qualification.json", StringComparison.Ordinal);
}

/// <summary>One workflow stage of an execution: its recorded status and generation mode, whether
/// the plan asked for it, and the artifacts it declared.</summary>
public sealed record SpecificationExecutionStage(string Id, string Title, string Status, string GenerationMode,
    bool IsRequested, IReadOnlyList<SpecificationExecutionArtifact> Artifacts);

/// <summary>A recorded execution of a saved run plan, read at its exact commit.</summary>
public sealed record SpecificationExecutionView(
    SpecificationExecutionIdentity Identity,
    SpecificationRunPlanIdentity Plan,
    ArtifactHash InputHash,
    long CommittedAt,
    string CurrentStage,
    IReadOnlyList<SpecificationExecutionStage> Stages,
    IReadOnlyList<string> Notes,
    ArtifactHash ConfigurationHash)
{
    /// <summary>The workflow stages in their order; a plan's destination is an index into it.</summary>
    public static IReadOnlyList<string> StageIds { get; } =
    [
        "RequirementsIntake", "ProjectScaffolding", "PinAllocation", "ComponentSelection",
        "SchematicGeneration", "BoardPlacement", "Routing", "ProductionExport"
    ];

    /// <summary>The stage id in words: "PinAllocation" reads "Pin allocation".</summary>
    public static string StageTitle(string stageId) =>
        string.Concat(stageId.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + char.ToLowerInvariant(c) : c.ToString()));

    /// <summary>Every declared artifact of every stage, in stage order.</summary>
    public IReadOnlyList<SpecificationExecutionArtifact> Artifacts => [.. Stages.SelectMany(stage => stage.Artifacts)];

    /// <summary>
    /// Whether this recorded execution can be retried from its current stage: only a requested
    /// stage that failed, was invalidated, was interrupted in progress or never started can be;
    /// a complete run, or a stage awaiting or holding approval, cannot.
    /// </summary>
    [JsonIgnore]
    public SpecificationExecutionResumeReview Resume
    {
        get
        {
            if (CurrentStage == "Complete")
                return new(false, "This execution is complete; start a new reviewed run to change it.");
            var stage = Stages.FirstOrDefault(item => item.Id == CurrentStage);
            if (stage is null || !stage.IsRequested)
                return new(false, $"{StageTitle(CurrentStage)} is outside this run plan; start a new reviewed run.");
            return stage.Status is "Failed" or "Invalidated" or "InProgress" or "NotStarted"
                ? new(true, $"Retry {stage.Title.ToLowerInvariant()} ({stage.Status}) from commit {Identity.CommitId[..Math.Min(8, Identity.CommitId.Length)]}")
                : new(false, $"{stage.Title} is {stage.Status}; only a failed or interrupted stage can be retried.");
        }
    }
}

/// <summary>The continuation review of a recorded execution: whether it can be retried, and why in words.</summary>
public sealed record SpecificationExecutionResumeReview(bool CanResume, string Summary);
