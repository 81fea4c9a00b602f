using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Export;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>What a production publication asks for: its instant, the assembly variant and the output profile.</summary>
public sealed record ProductionFabricationPublishRequest(
    DateTimeOffset GenerationInstantUtc,
    string VariantName,
    ProductionFabricationOutputProfile Profile);

/// <summary>One file of a published production package, as its exact census records it.</summary>
public sealed record ProductionFabricationFile(
    string RelativePath,
    string MediaType,
    ArtifactHash ContentHash,
    long ByteLength);

/// <summary>
/// A sealed production package: where it lies, the workflow revision and board it was bound to,
/// every hash of that binding (board, mechanical contract and intent, stackup, gate evidence,
/// settings, manifest, census, file set), its instant, Gerber identity and files.
/// </summary>
public sealed record WorkflowProductionExportResult(
    string FinalDirectoryPath,
    string ManifestPath,
    string CensusPath,
    string WorkflowId,
    int WorkflowRevision,
    string SourceBoardPath,
    ArtifactHash SourceBoardHash,
    string MechanicalContractHash,
    ArtifactHash MechanicalIntentHash,
    string PhysicalStackupContractHash,
    string? SchematicHierarchySha256,
    string? GateFingerprint,
    ArtifactHash ExportSettingsHash,
    ArtifactHash ManifestHash,
    ArtifactHash CensusContentHash,
    ArtifactHash FileSetHash,
    DateTimeOffset GenerationInstantUtc,
    GerberProjectIdentity GerberIdentity,
    IReadOnlyList<ProductionFabricationFile> Files);

/// <summary>How a publish-and-complete request ended.</summary>
public enum WorkflowProductionExportStatus
{
    Failed,
    PublishedButNotCompleted,
    Completed,
}

/// <summary>
/// The outcome of <see cref="WorkflowProductionExportPlugin.PublishCurrentAsync"/>: failed before
/// anything was sealed, sealed but the stage not completed (with the package), or completed.
/// </summary>
public sealed record WorkflowProductionExportOutcome(
    WorkflowProductionExportStatus Status,
    string? Message,
    WorkflowProductionExportResult? Package)
{
    public static WorkflowProductionExportOutcome Failed(string message) => new(WorkflowProductionExportStatus.Failed, message, null);

    public static WorkflowProductionExportOutcome PublishedButNotCompleted(WorkflowProductionExportResult package, string message) =>
        new(WorkflowProductionExportStatus.PublishedButNotCompleted, message, package);

    public static WorkflowProductionExportOutcome Completed(WorkflowProductionExportResult package) =>
        new(WorkflowProductionExportStatus.Completed, null, package);
}

/// <summary>The board document open in the editor: its file and whether it has unsaved edits.</summary>
public sealed record ProductionBoardDocumentContext(string FilePath, bool IsDirty);
