/*
 * Builds and publishes a production fabrication package for a workflow's recorded board file, then
 * checks the result. The public entry point supplies two defaults: a gate that combines the
 * intrinsic verifier's findings with the board gate report's hashes, and a publisher that stages
 * the exported files plus a manifest. The internal overload checks the stage, id and board path,
 * and hashes the board and contracts. It runs the gate, then re-checks that nothing moved, both
 * before parsing the exact hashed bytes and again just before publication. Finally it confirms
 * that the returned file census carries the manifest bytes unchanged.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using TorlaVo.AI.Acceptance.Board;
using TorlaVo.AI.Ir.Production;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Ir.Synthesis.Stackup;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Export;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Publishes a fabrication package for the recorded board artifact only after the
/// deterministic production gate has passed and the workflow, board and
/// fabrication contracts are still bound to one stable revision.
/// </summary>
public static partial class WorkflowProductionExportService
{
    /// <summary>
    /// Emits no byte-order mark and throws on malformed UTF-8, so a corrupt board file raises
    /// DecoderFallbackException during parsing instead of being silently repaired with replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding s_strictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Production overload: it wires in the real gate and the staging publisher and delegates
    /// everything else to the internal overload.
    /// </summary>
    public static WorkflowProductionExportResult Publish(
        DesignWorkflow workflow,
        string parentDirectory,
        string directoryName,
        string filenamePrefix,
        ProductionFabricationPublishRequest request)
        => Publish(
            workflow,
            parentDirectory,
            directoryName,
            filenamePrefix,
            request,
            (candidate, boardPath) =>
            {
                // A fresh verifier inspects the workflow directly. Its findings are the only ones
                // the internal overload screens for unresolved errors.
                var intrinsicFindings = new ProductionExportOracleVerifier().Verify(candidate);
                // A missing report leaves all three hash fields null. The internal overload later
                // rejects that because the board hash then cannot match.
                var gateReport = BoardGateReport.TryLoad(boardPath);
                return new ProductionGateObservation(
                    intrinsicFindings,
                    gateReport?.BoardSha256,
                    gateReport?.SchematicHierarchySha256,
                    gateReport?.GateFingerprint);
            },
            (
            board,
            parent,
            directory,
            prefix,
            settings,
            manifestBytes,
            beforePublication) => DetachedFabricationFileCensusPublisher.Publish(
                board,
                parent,
                directory,
                prefix,
                settings,
                (detachedBoard, stagePath, actualPrefix, actualSettings) =>
                {
                    // Writes every fabrication output for the detached board into the staging
                    // directory and returns the list of created paths, which the manifest path is
                    // then appended to.
                    var files = FabricationExporter.ExportAllWithQualifiedPhysicalStackup(
                        detachedBoard,
                        stagePath,
                        actualPrefix,
                        actualSettings);
                    var manifestPath = Path.Combine(stagePath, "torlavo-production-export.v1.json");
                    // CreateNew throws if a file of that name already exists in the stage, so the
                    // manifest can never silently replace an exported file.
                    using var stream = new FileStream(
                        manifestPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None);
                    stream.Write(manifestBytes);
                    // Adding the manifest to the returned list is what lets the census include it;
                    // the internal overload fails if the census lacks this entry.
                    files.Add(manifestPath);
                    return files;
                },
                beforePublication));

    /// <summary>
    /// Testable core: the gate and the publisher are injected, and every step runs in a fixed
    /// order, each throwing before any later step can run.
    /// </summary>
    internal static WorkflowProductionExportResult Publish(
        DesignWorkflow workflow,
        string parentDirectory,
        string directoryName,
        string filenamePrefix,
        ProductionFabricationPublishRequest request,
        Func<DesignWorkflow, string, ProductionGateObservation> productionGate,
        Func<
            Board,
            string,
            string,
            string,
            FabricationExportSettings,
            byte[],
            Action?,
            DetachedFabricationFileCensusEvaluationResult> publisher)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(productionGate);
        ArgumentNullException.ThrowIfNull(publisher);

        // Stage and id are checked before any file access, and the id and revision are captured
        // here as the reference for every later staleness check.
        RequireCurrentProductionStage(workflow);
        var workflowId = RequireWorkflowId(workflow.WorkflowId);
        var workflowRevision = workflow.Revision;
        var boardPath = BoardDeterministicVerifier.FindBoardArtifact(workflow)
            ?? throw new InvalidOperationException(
                "Production export requires an existing recorded BoardPlacement .kicad_pcb artifact.");
        // Every later read, hash and comparison uses this returned path, not the one found just
        // above.
        boardPath = RequireProjectBoardArtifact(workflow.ProjectPath, boardPath);

        var mechanicalIntent = SpecMechanicalIntentResolver.Resolve(workflow.Spec);
        var stackupResolution = PhysicalStackupContractResolver.Analyze(
            workflow.Spec.PhysicalStackupContract,
            workflow.Spec.LayerCount);
        // An invalid stackup reports all resolver errors at once; a valid analysis with no
        // contract is rejected separately below.
        if (!stackupResolution.IsValid)
        {
            throw new PhysicalStackupContractException(stackupResolution.Errors);
        }

        var physicalStack = stackupResolution.Contract
            ?? throw new InvalidOperationException(
                "Production export requires an evidence-backed physical-stackup contract.");
        // "none" stands in when there is no mechanical contract. RequireCurrentBinding uses the
        // same fallback, so the two hashes stay comparable.
        var mechanicalContractHash = mechanicalIntent.MechanicalContract?.ContentHash ?? "none";
        var mechanicalIntentHash = WorkflowProductionExportBinding.ComputeMechanicalIntentHash(
            mechanicalIntent,
            mechanicalContractHash);
        // First snapshot hash, taken before the gate runs; later hashes must equal it.
        var sourceBoardHash = ArtifactHash.Compute(File.ReadAllBytes(boardPath));

        var gateObservation = productionGate(workflow, boardPath)
            ?? throw new InvalidOperationException("The production gate returned no result.");
        // Only findings whose severity is exactly "Error" (case-sensitive) and that are unresolved
        // block export. Warnings pass. With two such findings, both descriptions are joined with
        // "; " into one message.
        var blockedErrors = gateObservation.Findings
            .Where(finding => string.Equals(finding.Severity, "Error", StringComparison.Ordinal) && !finding.IsResolved)
            .ToArray();
        if (blockedErrors.Length > 0)
        {
            throw new InvalidOperationException(
                "Production export failed deterministic verification: "
                + string.Join("; ", blockedErrors.Select(static finding => finding.Description)));
        }

        // The gate may run for a long time, so the workflow, board path, board bytes and contracts
        // are re-verified against the values captured before it started.
        RequireCurrentBinding(
            workflow,
            workflowId,
            workflowRevision,
            boardPath,
            sourceBoardHash,
            mechanicalIntentHash,
            physicalStack.ContentHash);

        // The bytes are read once more and hashed. The parser below consumes exactly these bytes,
        // which ties the parsed board to the snapshot the gate evaluated.
        var boardBytes = File.ReadAllBytes(boardPath);
        var verifiedSourceBoardHash = ArtifactHash.Compute(boardBytes);
        if (verifiedSourceBoardHash != sourceBoardHash)
        {
            throw new InvalidOperationException(
                "The recorded board artifact changed while the production gate was running; retry against one stable revision.");
        }

        // The slice drops the "sha256:" prefix, leaving bare hex. For example, "sha256:ab12…"
        // becomes "ab12…", which is compared case-insensitively with the gate report's hash.
        var sourceBoardHashText = verifiedSourceBoardHash.ToString()["sha256:".Length..];
        if (!string.Equals(gateObservation.BoardSha256, sourceBoardHashText, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(gateObservation.SchematicHierarchySha256)
            || string.IsNullOrWhiteSpace(gateObservation.GateFingerprint))
        {
            throw new InvalidOperationException(
                "The production gate did not return evidence bound to the exact board snapshot.");
        }

        Board exportBoard;
        try
        {
            exportBoard = KicadPcbParser.Parse(s_strictUtf8.GetString(boardBytes));
        }
        catch (Exception exception) when (
            exception is DecoderFallbackException
            or TorlaVo.Core.IO.ParseException
            or FormatException
            or InvalidOperationException
            or OverflowException)
        {
            throw new InvalidDataException(
                "The exact production board snapshot could not be parsed.",
                exception);
        }

        // With no mechanical contract, the flag defaults to false.
        var exportCoordinateWarningExpected = mechanicalIntent.MechanicalContract?.UseDatumForFabricationOutputs
            ?? false;
        // Layer order follows the stackup's copper rows and is carried unchanged into both the
        // export settings and the manifest's layer list.
        var expectedCopperLayers = physicalStack.CopperRows
            .Select(static row => row.BoardLayer
                ?? throw new InvalidOperationException(
                    "A resolved copper row lost its board-layer identity."))
            .ToArray();
        var gerberIdentity = WorkflowProductionExportBinding.BuildGerberIdentity(
            workflow,
            sourceBoardHash,
            mechanicalContractHash,
            physicalStack.ContentHash,
            exportCoordinateWarningExpected);
        var exportSettings = WorkflowProductionExportBinding.BuildSettings(
            request,
            expectedCopperLayers,
            exportCoordinateWarningExpected,
            gerberIdentity);
        var exportSettingsHash = WorkflowProductionExportBinding.ComputeSettingsHash(exportSettings);
        // Round-trip "O" formatting under the invariant culture keeps the manifest bytes identical
        // for the same request instant on any machine.
        var generationInstantUtc = request.GenerationInstantUtc.ToString(
            "O",
            CultureInfo.InvariantCulture);
        // Canonical JSON serialization gives stable bytes, so the manifest hash computed later
        // matches the file the publisher writes.
        var manifestBytes = CanonicalDesignJson.SerializeToUtf8Bytes(
            WorkflowProductionExportManifestDocument.Create(
                new WorkflowProductionExportManifestBody(
                    "torlavo.ai.workflow-production-export",
                    1,
                    "torlavo.workflow-production-export-service",
                    "v1",
                    "torlavo.production-fabrication.comprehensive",
                    1,
                    workflowId,
                    workflowRevision,
                    Path.GetFileName(boardPath),
                    sourceBoardHash,
                    mechanicalContractHash,
                    mechanicalIntentHash,
                    physicalStack.ContentHash,
                    gateObservation.SchematicHierarchySha256,
                    gateObservation.GateFingerprint,
                    exportSettingsHash,
                    generationInstantUtc,
                    filenamePrefix,
                    request.VariantName,
                    exportCoordinateWarningExpected,
                    expectedCopperLayers.Select(static layer => layer.ToString()).ToArray(),
                    gerberIdentity.Name,
                    gerberIdentity.ProjectId,
                    gerberIdentity.Revision,
                    gerberIdentity.SameCoordinatesId)));
        // The callback repeats the full binding check, so a workflow or board change during
        // staging aborts publication rather than being published.
        var publication = publisher(
            exportBoard,
            parentDirectory,
            directoryName,
            filenamePrefix,
            exportSettings,
            manifestBytes,
            () => RequireCurrentBinding(
                workflow,
                workflowId,
                workflowRevision,
                boardPath,
                sourceBoardHash,
                mechanicalIntentHash,
                physicalStack.ContentHash));
        // All three conditions must hold: an exact census, a non-null document and a non-null
        // census hash. A missing one fails the whole export even if files were staged.
        if (publication is not { IsExact: true, Document: { } publishedCensus, CensusContentHash: { } publishedCensusHash })
        {
            throw new InvalidDataException(
                "The production publisher did not return an exact independently evaluated file census.");
        }

        // SingleOrDefault also throws if two census entries share the manifest's relative path, so
        // a duplicate manifest cannot pass.
        var manifestDescriptor = publishedCensus.Body.Files.SingleOrDefault(
            file => string.Equals(
                file.RelativePath,
                "torlavo-production-export.v1.json",
                StringComparison.Ordinal))
            ?? throw new InvalidDataException(
                "The exact production file census does not contain its workflow-binding manifest.");
        var publishedManifestHash = ArtifactHash.Compute(manifestBytes);
        // Both the hash and the length must match the locally built bytes; a manifest that differs
        // in either means the census does not describe what this call produced.
        if (manifestDescriptor.ContentHash != publishedManifestHash
            || manifestDescriptor.ByteLength != manifestBytes.Length)
        {
            throw new InvalidDataException(
                "The production file census does not bind the exact workflow manifest bytes.");
        }

        // The result paths are rebuilt from the caller's arguments and the fixed manifest and
        // census file names, not taken from the publisher.
        var directoryPath = Path.Combine(Path.GetFullPath(parentDirectory), directoryName);
        var producedFiles = publishedCensus.Body.Files
            .Select(file => new ProductionFabricationFile(
                file.RelativePath,
                file.MediaType,
                file.ContentHash,
                file.ByteLength))
            .ToArray();
        return new WorkflowProductionExportResult(
            directoryPath,
            Path.Combine(directoryPath, "torlavo-production-export.v1.json"),
            Path.Combine(directoryPath, "torlavo-fabrication-file-census.v1.json"),
            workflowId,
            workflowRevision,
            boardPath,
            sourceBoardHash,
            mechanicalContractHash,
            mechanicalIntentHash,
            physicalStack.ContentHash,
            gateObservation.SchematicHierarchySha256,
            gateObservation.GateFingerprint,
            exportSettingsHash,
            publishedManifestHash,
            publishedCensusHash,
            publishedCensus.Body.FileSetHash,
            request.GenerationInstantUtc,
            gerberIdentity,
            producedFiles);
    }

    /// <summary>
    /// The check fails if any of three conditions holds: another current stage, an invalidated
    /// ProductionExport status, or a revision of zero or less. A stage with no recorded status
    /// reads as the enum default.
    /// </summary>
    private static void RequireCurrentProductionStage(DesignWorkflow workflow)
    {
        if (workflow.CurrentStage != WorkflowStage.ProductionExport)
        {
            throw new InvalidOperationException(
                $"Production export cannot run while the workflow is at {workflow.CurrentStage}.");
        }

        if (workflow.StageStatuses.GetValueOrDefault(WorkflowStage.ProductionExport) == StageStatus.Invalidated)
        {
            throw new InvalidOperationException(
                "The ProductionExport stage is invalidated and must be reactivated before publication.");
        }

        if (workflow.Revision <= 0)
        {
            throw new InvalidOperationException(
                "Production export requires a positive workflow revision.");
        }
    }

    /// <summary>
    /// A null id raises ArgumentNullException. An empty id, one with leading or trailing
    /// whitespace, or one containing any control character is rejected; for example, " abc" differs
    /// from its trimmed form and throws. A valid id is returned unchanged.
    /// </summary>
    private static string RequireWorkflowId(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length == 0
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || value.Any(char.IsControl))
        {
            throw new InvalidOperationException(
                "Production export requires a stable non-empty workflow id.");
        }

        return value;
    }

    /// <summary>
    /// Gate evidence. The hash fields are nullable because the board gate report may be absent, and
    /// the internal overload checks them before use.
    /// </summary>
    internal sealed record ProductionGateObservation(
        IReadOnlyList<ReviewFinding> Findings,
        string? BoardSha256,
        string? SchematicHierarchySha256,
        string? GateFingerprint);

    /// <summary>
    /// Shared staleness check, run both after the gate and just before publication. It throws on
    /// any difference from the values captured at the start.
    /// </summary>
    private static void RequireCurrentBinding(
        DesignWorkflow workflow,
        string workflowId,
        int workflowRevision,
        string boardPath,
        ArtifactHash sourceBoardHash,
        ArtifactHash mechanicalIntentHash,
        string physicalStackupContractHash)
    {
        var currentBoardPath = BoardDeterministicVerifier.FindBoardArtifact(workflow);
        // The current board path is normalized and compared against the captured path, ignoring
        // case only on Windows; a board that can no longer be found counts as unbound.
        var currentBoardStillBound = currentBoardPath is not null
            && string.Equals(
                Path.GetFullPath(currentBoardPath),
                boardPath,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        if (!string.Equals(workflow.WorkflowId, workflowId, StringComparison.Ordinal)
            || workflow.Revision != workflowRevision
            || workflow.CurrentStage != WorkflowStage.ProductionExport
            || workflow.StageStatuses.GetValueOrDefault(WorkflowStage.ProductionExport) == StageStatus.Invalidated
            || !currentBoardStillBound)
        {
            throw new InvalidOperationException(
                "The workflow changed while the production gate was running; retry against one stable revision.");
        }

        // Both the board and the contracts are re-derived from current state and hashed the same
        // way as at the start, so any edit since then changes a hash.
        var currentBoardHash = ArtifactHash.Compute(File.ReadAllBytes(boardPath));
        var intent = SpecMechanicalIntentResolver.Resolve(workflow.Spec);
        var currentMechanicalContractHash = intent.MechanicalContract?.ContentHash ?? "none";
        var currentMechanicalHash = WorkflowProductionExportBinding.ComputeMechanicalIntentHash(
            intent,
            currentMechanicalContractHash);
        // Unlike the earlier Analyze call, this uses Resolve, and a stackup that no longer
        // resolves yields a null hash in the ordinal comparison below.
        var currentStackup = PhysicalStackupContractResolver.Resolve(
            workflow.Spec.PhysicalStackupContract,
            workflow.Spec.LayerCount);
        if (currentBoardHash != sourceBoardHash
            || currentMechanicalHash != mechanicalIntentHash
            || !string.Equals(
                currentStackup?.ContentHash,
                physicalStackupContractHash,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The board or fabrication contracts changed while the production package was being prepared.");
        }
    }

    /// <summary>
    /// Requires every directory from the leaf directory up to the project root
    /// to be a real directory and not a reparse point.
    /// </summary>
    private static void RequireNonReparseDirectoryChain(string projectRoot, string leafDirectory)
    {
        // Walks upward one parent at a time. For root /p and leaf /p/a/b, it checks /p/a/b, then
        // /p/a, then /p, and returns.
        var current = leafDirectory;
        while (true)
        {
            FileAttributes attributes;
            try
            {
                // Attributes are read without following the path as a file, so a missing or
                // inaccessible entry surfaces as an IOException or access error and is wrapped
                // below.
                attributes = File.GetAttributes(current);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException(
                    "The production board artifact directory chain is unavailable.",
                    exception);
            }

            // Each level must be a directory and must not carry the reparse-point flag; a plain
            // file anywhere in the chain is rejected too.
            if ((attributes & FileAttributes.Directory) == 0
                || (attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException(
                    "The production board artifact must be reached only through non-reparse directories.");
            }

            // This is plain string equality, so the loop stops only when a parent has exactly the
            // same text as projectRoot, case-insensitively on Windows.
            if (string.Equals(
                current,
                projectRoot,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                return;
            }

            // GetDirectoryName returns null at the filesystem root, so a leaf outside projectRoot
            // is walked all the way up and then rejected.
            current = Path.GetDirectoryName(current)
                ?? throw new InvalidOperationException(
                    "The production board artifact directory escaped the workflow project directory.");
        }
    }
}
