/*
 * Converts a schema-1 legacy workflow JSON document into a `WorkflowPackageV2` with one snapshot
 * for each of ten fixed v2 stages, and reads only the bytes and inspections it is given. `Import`
 * reads the bytes twice. It uses a raw `JsonDocument` to check which keys are present, to collect
 * unknown fields and to read approvals, and a typed `DesignWorkflow` for statuses and artifact
 * lists. Every stage starts from a default projection. Five stages are then mapped one-to-one, and
 * `ProjectComponentSelection`, `ProjectBoardPlacement` and `ProjectRouting` overwrite the derived
 * stages, using artifact inspections looked up through the context. Findings gathered along the
 * way become per-stage reason codes, and the manifest and decision lists keep legacy provenance
 * beside the stages.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.AI.Design.Persistence;
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Design.Adapters.LegacyWorkflow;

/// <summary>
/// Deterministic A0 importer for legacy workflow documents. It never writes to product stores.
/// </summary>
public static class LegacyWorkflowImporter
{
    /// <summary>
    /// Property names match case-insensitively, and enums may be written by name, so legacy values
    /// such as "Approved" deserialize into `StageStatus`.
    /// </summary>
    private static readonly JsonSerializerOptions LegacyJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Output order of the package's stages, and the keys of the projections dictionary; stage
    /// strings used anywhere below must match these exactly, since lookups are ordinal.
    /// </summary>
    private static readonly string[] V2StageOrder =
    [
        "requirements", "architecture", "pin-allocation", "components", "assets", "schematic", "board-setup",
        "placement", "routing", "production-release"
    ];

    /// <summary>
    /// Root properties whose names are not in this set are copied verbatim into the manifest as
    /// legacy-unknown-field entries; matching is case-insensitive, like the deserializer.
    /// </summary>
    private static readonly HashSet<string> KnownTopLevelProperties = new(
    [
        "SchemaVersion", "WorkflowId", "ProjectPath", "BoardFamily", "CurrentStage", "StageStatuses", "Spec",
        "Decisions", "OpenQuestions", "Findings", "Approvals", "Artifacts", "StageGenerationModes", "Revision"
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Throws `ArgumentException` for empty input, `JsonException` for malformed JSON, a non-object
    /// root or a null result, and `InvalidDataException` for any schema version other than 1.
    /// </summary>
    public static WorkflowPackageV2 Import(ReadOnlyMemory<byte> sourceBytes, LegacyWorkflowImportContext? context = null)
    {
        if (sourceBytes.IsEmpty)
        {
            throw new ArgumentException("Legacy workflow bytes cannot be empty.", nameof(sourceBytes));
        }

        context ??= new LegacyWorkflowImportContext("legacy-design-spec.json");

        // The raw document keeps what typed deserialization loses: whether a stage key was written
        // at all, properties without a model member, and approval objects as written.
        using var document = JsonDocument.Parse(sourceBytes);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Legacy workflow root must be an object.");
        }

        var workflow = JsonSerializer.Deserialize<DesignWorkflow>(sourceBytes.Span, LegacyJsonOptions)
            ?? throw new JsonException("Legacy workflow is null.");
        if (workflow.SchemaVersion != 1)
        {
            throw new InvalidDataException($"Unsupported legacy workflow schema {workflow.SchemaVersion}.");
        }

        var findings = new List<WorkflowImportFinding>();
        var manifest = BuildManifest(workflow, document.RootElement, sourceBytes.Span, context);
        var decisions = BuildLegacyDecisions(workflow, document.RootElement);
        // Presence comes from raw keys, so a stage written with status NotStarted and no artifacts
        // still counts as present and gets the unreadable-artifact check in `MapDirectStage`.
        var presentStages = ReadPresentStages(document.RootElement);
        // Each stage starts as NotStarted with source "legacy:missing", so a stage that no step
        // below fills still yields a snapshot.
        var projections = V2StageOrder.ToDictionary(
            stage => stage,
            stage => new Projection(stage),
            StringComparer.Ordinal);

        MapDirectStage(workflow, WorkflowStage.RequirementsIntake, "requirements", projections, findings, context,
            presentStages.Contains(WorkflowStage.RequirementsIntake));
        MapDirectStage(workflow, WorkflowStage.PinAllocation, "pin-allocation", projections, findings, context,
            presentStages.Contains(WorkflowStage.PinAllocation));
        MapDirectStage(workflow, WorkflowStage.ComponentSelection, "components", projections, findings, context,
            presentStages.Contains(WorkflowStage.ComponentSelection));
        MapDirectStage(workflow, WorkflowStage.SchematicGeneration, "schematic", projections, findings, context,
            presentStages.Contains(WorkflowStage.SchematicGeneration));
        MapDirectStage(workflow, WorkflowStage.ProductionExport, "production-release", projections, findings, context,
            presentStages.Contains(WorkflowStage.ProductionExport));

        // These run after the direct mappings and replace the entries for architecture, assets,
        // board-setup, placement and routing; they read the same legacy ComponentSelection data as
        // "components" but never touch that key.
        ProjectComponentSelection(workflow, projections, findings, context);
        ProjectBoardPlacement(workflow, projections, findings, context);
        ProjectRouting(workflow, projections, findings, context);

        var stages = V2StageOrder.Select(stage =>
        {
            var projection = projections[stage];
            // Reasons are the distinct finding codes for this stage, so two
            // legacy-artifact-unreadable findings on one stage give a single reason.
            var reasons = findings.Where(finding => string.Equals(finding.Stage, stage, StringComparison.Ordinal))
                .Select(finding => finding.Code).Distinct(StringComparer.Ordinal).ToArray();
            return new WorkflowStageSnapshot(
                stage,
                projection.State,
                TorlaVo.Core.Design.Verification.ArtifactQualificationLevel.DraftAiGenerated,
                projection.Source,
                projection.LegacyStatus,
                projection.ArtifactReferences,
                reasons);
        }).ToArray();

        return new WorkflowPackageV2
        {
            WorkflowId = workflow.WorkflowId,
            Revision = workflow.Revision,
            Stages = stages,
            Manifest = manifest,
            ImportFindings = findings,
            LegacyDecisions = decisions
        };
    }

    /// <summary>
    /// PendingApproval, Approved and Verified all become Proposed, so no v1 approval turns into a
    /// v2 approval; those statuses are kept as decision provenance instead. An unknown value throws
    /// and aborts the whole import.
    /// </summary>
    public static WorkflowStageState ConvertV1Status(StageStatus status) => status switch
    {
        StageStatus.NotStarted => WorkflowStageState.NotStarted,
        StageStatus.InProgress => WorkflowStageState.InProgress,
        StageStatus.Failed => WorkflowStageState.Failed,
        StageStatus.Invalidated => WorkflowStageState.Invalidated,
        StageStatus.PendingApproval or StageStatus.Approved or StageStatus.Verified => WorkflowStageState.Proposed,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown v1 status.")
    };

    /// <summary>
    /// Replaces the v2 projection with the converted legacy status and source "legacy:{stage}". An
    /// unreadable-artifact finding is raised only when the stage key was present or artifacts
    /// exist, and none of them has a readable inspection.
    /// </summary>
    private static void MapDirectStage(
        DesignWorkflow workflow,
        WorkflowStage legacyStage,
        string v2Stage,
        IDictionary<string, Projection> projections,
        ICollection<WorkflowImportFinding> findings,
        LegacyWorkflowImportContext context,
        bool stageWasPresent)
    {
        var status = GetStatus(workflow, legacyStage);
        var artifacts = GetArtifacts(workflow, legacyStage);
        projections[v2Stage] = new Projection(
            v2Stage,
            ConvertV1Status(status),
            $"legacy:{legacyStage}",
            status.ToString(),
            artifacts);

        if (stageWasPresent || artifacts.Length > 0)
        {
            // `Any` on an empty array is false, so a present stage with no artifacts yields a
            // finding whose reference is null.
            var readable = artifacts.Any(reference => context.FindInspection(reference)?.IsReadable == true);
            if (!readable)
            {
                findings.Add(new WorkflowImportFinding(
                    "legacy-artifact-unreadable",
                    v2Stage,
                    artifacts.Length > 0 ? artifacts[0] : null,
                    true,
                    $"Legacy stage '{legacyStage}' references no readable artifact."));
            }
        }
    }

    /// <summary>
    /// Architecture and assets are each taken from the first readable ComponentSelection artifact
    /// matching their own predicate, so the two may come from different artifacts or one may fail
    /// alone.
    /// </summary>
    private static void ProjectComponentSelection(
        DesignWorkflow workflow,
        IDictionary<string, Projection> projections,
        ICollection<WorkflowImportFinding> findings,
        LegacyWorkflowImportContext context)
    {
        var status = GetStatus(workflow, WorkflowStage.ComponentSelection);
        var artifacts = GetArtifacts(workflow, WorkflowStage.ComponentSelection);
        ProjectExtracted("architecture", WorkflowStage.ComponentSelection, status, artifacts,
            inspection => inspection.ArchitectureExtractable, projections, findings, context);
        ProjectExtracted("assets", WorkflowStage.ComponentSelection, status, artifacts,
            inspection => inspection.AssetsExtractable, projections, findings, context);
    }

    /// <summary>
    /// Board-setup and placement are split the same way from BoardPlacement artifacts, each with
    /// its own extraction predicate.
    /// </summary>
    private static void ProjectBoardPlacement(
        DesignWorkflow workflow,
        IDictionary<string, Projection> projections,
        ICollection<WorkflowImportFinding> findings,
        LegacyWorkflowImportContext context)
    {
        var status = GetStatus(workflow, WorkflowStage.BoardPlacement);
        var artifacts = GetArtifacts(workflow, WorkflowStage.BoardPlacement);
        ProjectExtracted("board-setup", WorkflowStage.BoardPlacement, status, artifacts,
            inspection => inspection.BoardSetupExtractable, projections, findings, context);
        ProjectExtracted("placement", WorkflowStage.BoardPlacement, status, artifacts,
            inspection => inspection.PlacementExtractable, projections, findings, context);
    }

    /// <summary>
    /// Routing has three sources, tried in order: an explicit legacy Routing status, then a routed
    /// BoardPlacement artifact, else the default NotStarted projection with no finding.
    /// </summary>
    private static void ProjectRouting(
        DesignWorkflow workflow,
        IDictionary<string, Projection> projections,
        ICollection<WorkflowImportFinding> findings,
        LegacyWorkflowImportContext context)
    {
        var routingStatus = GetStatus(workflow, WorkflowStage.Routing);
        var routingArtifacts = GetArtifacts(workflow, WorkflowStage.Routing);
        // Any explicit Routing status other than NotStarted wins, and BoardPlacement artifacts are
        // then not examined for routing.
        if (routingStatus != StageStatus.NotStarted)
        {
            projections["routing"] = new Projection(
                "routing",
                ConvertV1Status(routingStatus),
                "legacy:Routing",
                routingStatus.ToString(),
                routingArtifacts);
            // Unlike `MapDirectStage`, this check runs whenever Routing has a status, whether or
            // not the key was present, and is phrased with `All` so an empty list also reports.
            if (routingArtifacts.Length == 0 || routingArtifacts.All(reference => context.FindInspection(reference)?.IsReadable != true))
            {
                findings.Add(new WorkflowImportFinding(
                    "legacy-artifact-unreadable",
                    "routing",
                    routingArtifacts.Length > 0 ? routingArtifacts[0] : null,
                    true,
                    "Explicit legacy routing stage references no readable artifact."));
            }
            return;
        }

        // Takes the first readable BoardPlacement artifact, in list order, that has routing
        // geometry or a router result reference; unreadable or uninspected artifacts are skipped.
        var boardStatus = GetStatus(workflow, WorkflowStage.BoardPlacement);
        var routedArtifacts = GetArtifacts(workflow, WorkflowStage.BoardPlacement)
            .Select(context.FindInspection)
            .FirstOrDefault(inspection => inspection?.IsReadable == true
                && (inspection.ContainsRoutingGeometry || !string.IsNullOrWhiteSpace(inspection.RouterResultReference)));
        // A board with no routed artifact leaves routing at its default and adds no finding.
        if (routedArtifacts is null)
        {
            return;
        }

        // Routing found on a board whose placement never started is accepted only when the
        // artifact names manual or import router provenance; without it, routing stays NotStarted
        // with a finding.
        if (boardStatus == StageStatus.NotStarted)
        {
            if (string.IsNullOrWhiteSpace(routedArtifacts.ManualImportRouterProvenance))
            {
                findings.Add(new WorkflowImportFinding(
                    "legacy-routing-provenance-missing",
                    "routing",
                    routedArtifacts.ArtifactReference,
                    true,
                    "Routed legacy board has no separately identified manual/import router provenance."));
                projections["routing"] = new Projection(
                    "routing",
                    WorkflowStageState.NotStarted,
                    "legacy:BoardPlacement:routing-unproven",
                    boardStatus.ToString(),
                    [routedArtifacts.ArtifactReference]);
                return;
            }

            projections["routing"] = new Projection(
                "routing",
                WorkflowStageState.Proposed,
                $"legacy:BoardPlacement:{routedArtifacts.ManualImportRouterProvenance}",
                boardStatus.ToString(),
                [routedArtifacts.ArtifactReference]);
            return;
        }

        // When placement has a status, routing mirrors it, so an Approved board gives Proposed
        // routing from the routed artifact.
        projections["routing"] = new Projection(
            "routing",
            ConvertV1Status(boardStatus),
            "legacy:BoardPlacement:routed-artifact",
            boardStatus.ToString(),
            [routedArtifacts.ArtifactReference]);
    }

    /// <summary>
    /// Picks the first readable artifact the predicate accepts and keeps only that reference. If
    /// none qualifies, the stage is NotStarted with a finding, even when the legacy stage has no
    /// artifacts at all: an empty ComponentSelection gives unextractable findings with null
    /// references for both architecture and assets.
    /// </summary>
    private static void ProjectExtracted(
        string v2Stage,
        WorkflowStage legacyStage,
        StageStatus status,
        string[] artifacts,
        Func<LegacyArtifactInspection, bool> extractionPredicate,
        IDictionary<string, Projection> projections,
        ICollection<WorkflowImportFinding> findings,
        LegacyWorkflowImportContext context)
    {
        var extracted = artifacts
            .Select(context.FindInspection)
            .FirstOrDefault(inspection => inspection?.IsReadable == true && extractionPredicate(inspection!));
        if (extracted is not null)
        {
            projections[v2Stage] = new Projection(
                v2Stage,
                ConvertV1Status(status),
                $"legacy:{legacyStage}:projection",
                status.ToString(),
                [extracted.ArtifactReference]);
            return;
        }

        projections[v2Stage] = new Projection(
            v2Stage,
            WorkflowStageState.NotStarted,
            $"legacy:{legacyStage}:projection-unextractable",
            status.ToString(),
            artifacts);
        findings.Add(new WorkflowImportFinding(
            "legacy-projection-unextractable",
            v2Stage,
            artifacts.Length > 0 ? artifacts[0] : null,
            true,
            $"Required '{v2Stage}' fields could not be extracted from legacy '{legacyStage}'."));
    }

    /// <summary>
    /// The first entry holds the whole source as a lowercase SHA-256 hex string and a base64 copy.
    /// Artifact entries use the raw `Artifacts` lists, not `GetArtifacts`, so blank or duplicate
    /// references are listed too; their hash and readability come from the inspection, null and
    /// false when none exists.
    /// </summary>
    private static List<WorkflowManifestEntry> BuildManifest(
        DesignWorkflow workflow,
        JsonElement root,
        ReadOnlySpan<byte> sourceBytes,
        LegacyWorkflowImportContext context)
    {
        var manifest = new List<WorkflowManifestEntry>
        {
            new("legacy-workflow-source", context.SourceReference, null, ComputeSha256(sourceBytes), true,
                Convert.ToBase64String(sourceBytes))
        };

        foreach (var (stage, references) in workflow.Artifacts ?? new Dictionary<WorkflowStage, List<string>>())
        {
            foreach (var reference in references ?? [])
            {
                var inspection = context.FindInspection(reference);
                manifest.Add(new WorkflowManifestEntry(
                    stage == WorkflowStage.ProjectScaffolding ? "legacy-setup-artifact" : "legacy-artifact",
                    reference,
                    stage.ToString(),
                    inspection?.Sha256,
                    inspection?.IsReadable == true));
            }
        }

        // These two setup entries are added for every import, keyed by workflow id and marked
        // committed whatever the source contains.
        manifest.Add(new WorkflowManifestEntry(
            "legacy-setup-transaction",
            "legacy-setup:" + workflow.WorkflowId,
            WorkflowStage.ProjectScaffolding.ToString(),
            IsCommitted: true));
        manifest.Add(new WorkflowManifestEntry(
            "legacy-setup-provenance",
            "legacy-setup-provenance:" + workflow.WorkflowId,
            WorkflowStage.ProjectScaffolding.ToString(),
            IsCommitted: true));

        // `GetRawText` returns the value's JSON text as written; re-encoding it as UTF-8 gives the
        // bytes that are hashed and stored in base64.
        foreach (var property in root.EnumerateObject().Where(property => !KnownTopLevelProperties.Contains(property.Name)))
        {
            var rawBytes = Encoding.UTF8.GetBytes(property.Value.GetRawText());
            manifest.Add(new WorkflowManifestEntry(
                "legacy-unknown-field",
                property.Name,
                null,
                ComputeSha256(rawBytes),
                true,
                Convert.ToBase64String(rawBytes)));
        }

        return manifest;
    }

    /// <summary>
    /// Records Approved and Verified stage statuses, always a Complete entry, even when Complete is
    /// absent, and one entry per raw approval element with its JSON text kept.
    /// </summary>
    private static List<LegacyDecisionProvenance> BuildLegacyDecisions(
        DesignWorkflow workflow,
        JsonElement root)
    {
        var decisions = new List<LegacyDecisionProvenance>();
        foreach (var (stage, status) in (workflow.StageStatuses ?? new Dictionary<WorkflowStage, StageStatus>())
            .Where(value => value.Value is StageStatus.Approved or StageStatus.Verified))
        {
            decisions.Add(new LegacyDecisionProvenance(
                "legacy-stage-decision",
                stage.ToString(),
                status.ToString(),
                "Preserved as non-authoritative A0 legacy decision provenance."));
        }

        decisions.Add(new LegacyDecisionProvenance(
            "legacy-complete-stage",
            WorkflowStage.Complete.ToString(),
            GetStatus(workflow, WorkflowStage.Complete).ToString(),
            "Legacy Complete is provenance only and does not imply v2 completion."));

        if (TryGetProperty(root, "Approvals", out var approvals) && approvals.ValueKind == JsonValueKind.Array)
        {
            foreach (var approval in approvals.EnumerateArray())
            {
                decisions.Add(new LegacyDecisionProvenance(
                    "legacy-approval",
                    TryGetString(approval, "Stage"),
                    StageStatus.Approved.ToString(),
                    "Legacy approval lacks v2 verifier, identity, and hash bindings.",
                    approval.GetRawText()));
            }
        }

        return decisions;
    }

    /// <summary>
    /// A null dictionary gives NotStarted; a missing key gives the enum's zero value through
    /// `GetValueOrDefault`.
    /// </summary>
    private static StageStatus GetStatus(DesignWorkflow workflow, WorkflowStage stage) =>
        workflow.StageStatuses?.GetValueOrDefault(stage) ?? StageStatus.NotStarted;

    /// <summary>
    /// Drops blank references and duplicates (ordinal), keeping first-occurrence order; an absent
    /// dictionary or stage gives an empty array.
    /// </summary>
    private static string[] GetArtifacts(DesignWorkflow workflow, WorkflowStage stage) =>
        workflow.Artifacts?.GetValueOrDefault(stage)?.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToArray()
        ?? [];

    /// <summary>
    /// Keys are parsed case-insensitively; keys that do not parse are ignored, and numeric strings
    /// parse as enum values.
    /// </summary>
    private static HashSet<WorkflowStage> ReadPresentStages(JsonElement root)
    {
        var stages = new HashSet<WorkflowStage>();
        if (!TryGetProperty(root, "StageStatuses", out var values) || values.ValueKind != JsonValueKind.Object)
        {
            return stages;
        }

        foreach (var property in values.EnumerateObject())
        {
            if (Enum.TryParse<WorkflowStage>(property.Name, true, out var stage))
            {
                stages.Add(stage);
            }
        }

        return stages;
    }

    /// <summary>
    /// Linear case-insensitive scan where the first match wins when names repeat; `EnumerateObject`
    /// throws on non-objects, so callers pass objects only.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        var matches = element.EnumerateObject().Where(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)).Take(1).ToArray();
        if (matches.Length == 1)
        {
            value = matches[0].Value;
            return true;
        }
        value = default;
        return false;
    }

    private static string? TryGetString(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && TryGetProperty(element, name, out var value) &&
               value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters.
    /// </summary>
    private static string ComputeSha256(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Immutable stage result; references are copied into a new array so later changes to the
    /// caller's list do not reach the snapshot.
    /// </summary>
    private sealed class Projection(
        string stage,
        WorkflowStageState state = WorkflowStageState.NotStarted,
        string source = "legacy:missing",
        string? legacyStatus = null,
        IReadOnlyList<string>? artifactReferences = null)
    {
        internal string Stage { get; } = stage;
        internal WorkflowStageState State { get; } = state;
        internal string Source { get; } = source;
        internal string? LegacyStatus { get; } = legacyStatus;
        internal IReadOnlyList<string> ArtifactReferences { get; } = artifactReferences?.ToArray() ?? [];
    }
}
