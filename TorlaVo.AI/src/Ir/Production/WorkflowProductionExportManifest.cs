using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Production;

/// <summary>
/// What a workflow production export binds into its fabrication folder: the workflow revision, the
/// exact source board, contracts, gate and settings hashes, and the Gerber identity written.
/// </summary>
internal sealed record WorkflowProductionExportManifestBody(
    string SchemaId,
    int SchemaVersion,
    string ProducerId,
    string ProducerVersion,
    string ProfileId,
    int ProfileVersion,
    string WorkflowId,
    int WorkflowRevision,
    string BoardFileName,
    ArtifactHash SourceBoardHash,
    string MechanicalContractHash,
    ArtifactHash MechanicalIntentHash,
    string PhysicalStackupContractHash,
    string? SchematicHierarchySha256,
    string? GateFingerprint,
    ArtifactHash ExportSettingsHash,
    string GenerationInstantUtc,
    string FilenamePrefix,
    string? VariantName,
    bool ExportCoordinateWarningExpected,
    IReadOnlyList<string> CopperLayers,
    string GerberProjectName,
    string GerberProjectId,
    string GerberRevision,
    string GerberSameCoordinatesId);

/// <summary>The manifest body sealed with the hash of its canonical JSON.</summary>
internal sealed record WorkflowProductionExportManifestDocument(
    WorkflowProductionExportManifestBody Body,
    ArtifactHash BodyHash)
{
    internal static WorkflowProductionExportManifestDocument Create(WorkflowProductionExportManifestBody body) =>
        new(body, CanonicalDesignJson.ComputeHash(body));
}

/// <summary>
/// The workflow production manifest read back from a detached fabrication census: the parsed
/// document (null when unreadable), the hashes that bind it, and every issue found.
/// </summary>
internal sealed record WorkflowProductionExportManifestEvaluationResult(
    WorkflowProductionExportManifestDocument? Document,
    ArtifactHash? FileContentHash,
    ArtifactHash? CensusContentHash,
    ArtifactHash? FileSetHash,
    IReadOnlyList<WorkflowProductionExportManifestIssue> Issues);

internal sealed record WorkflowProductionExportManifestIssue(
    WorkflowProductionExportManifestIssueCode Code,
    string Diagnostic);
