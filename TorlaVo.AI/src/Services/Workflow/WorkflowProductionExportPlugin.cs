/*
 * Publishes a production package from the workflow's recorded board file, then tries to mark the
 * ProductionExport stage complete. PublishCurrentAsync runs its checks in a fixed order: the
 * workflow state, the recorded board artifact, the open editor document and the destination
 * folder. It then builds a revision-and-time folder name, calls the injected publisher on the
 * thread pool and checks the result again before calling the injected stage completer. Each run
 * ends in one of three outcomes: Failed when nothing was written, PublishedButNotCompleted when
 * sealed files exist but the stage was not completed, or Completed. The kernel function returns
 * that outcome as JSON.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Microsoft.SemanticKernel;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Ir.Synthesis.Stackup;
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Publishes deterministic production-package candidates from the exact persisted
/// board artifact recorded by an authoritative design workflow.
/// </summary>
public sealed class WorkflowProductionExportPlugin
{
    /// <summary>
    /// File-name prefix passed unchanged to the publisher for the generated output files.
    /// </summary>
    internal const string ProductionFilenamePrefix = "pcb";
    /// <summary>
    /// Folder names take the form this prefix, the workflow revision, a dash and a UTC stamp; for
    /// example, revision 7 gives "production-r7-" followed by yyyyMMddTHHmmssZ.
    /// </summary>
    internal const string ProductionDirectoryPrefix = "production-r";

    /// <summary>
    /// Web defaults give camelCase property names in the JSON returned by the kernel function.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly DesignWorkflowService _workflowService;
    /// <summary>
    /// Optional; when null, ValidateActiveDocumentAsync skips every editor-document check.
    /// </summary>
    private readonly Func<Task<ProductionBoardDocumentContext?>>? _activeBoardDocumentProvider;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// The public constructor sets this to WorkflowProductionExportService.Publish and the
    /// completer to DesignWorkflowService.CompleteStageAsync; the internal constructor lets callers
    /// pass their own.
    /// </summary>
    private readonly WorkflowProductionPublisher _publisher;
    private readonly WorkflowProductionStageCompleter _completeStage;

    /// <summary>
    /// Uses the system clock when none is given, and completes ProductionExport with
    /// replaceArtifacts true, so the new artifact list replaces the stage's earlier artifacts.
    /// </summary>
    public WorkflowProductionExportPlugin(
        DesignWorkflowService workflowService,
        Func<Task<ProductionBoardDocumentContext?>>? activeBoardDocumentProvider = null,
        TimeProvider? timeProvider = null)
        : this(
            workflowService,
            activeBoardDocumentProvider,
            timeProvider ?? TimeProvider.System,
            PublishThroughServiceOwnedStage,
            (workflow, artifacts) => DesignWorkflowService.CompleteStageAsync(
                workflow,
                WorkflowStage.ProductionExport,
                artifacts,
                generationMode: null,
                replaceArtifacts: true))
    {
    }

    /// <summary>
    /// Only the document provider may be null; the other dependencies throw ArgumentNullException.
    /// </summary>
    internal WorkflowProductionExportPlugin(
        DesignWorkflowService workflowService,
        Func<Task<ProductionBoardDocumentContext?>>? activeBoardDocumentProvider,
        TimeProvider timeProvider,
        WorkflowProductionPublisher publisher,
        WorkflowProductionStageCompleter completeStage)
    {
        ArgumentNullException.ThrowIfNull(workflowService);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(publisher);
        ArgumentNullException.ThrowIfNull(completeStage);

        _workflowService = workflowService;
        _activeBoardDocumentProvider = activeBoardDocumentProvider;
        _timeProvider = timeProvider;
        _publisher = publisher;
        _completeStage = completeStage;
    }

    /// <summary>
    /// Performs the explicit publish-and-complete operation. This API never
    /// authorizes an autonomy step and never marks hardware release.
    /// </summary>
    public async Task<WorkflowProductionExportOutcome> PublishCurrentAsync(
        string? parentDirectory = null,
        string variantName = "")
    {
        // Declared outside the try so the catch block can tell whether sealed files already exist
        // when it chooses between Failed and PublishedButNotCompleted.
        WorkflowProductionExportResult? package = null;
        try
        {
            var workflow = _workflowService.CurrentWorkflow;
            if (workflow is null)
                return WorkflowProductionExportOutcome.Failed(
                    "No active workflow. Start or load a design workflow before publishing production outputs.");

            var workflowPreflightError = ValidateWorkflowForPublication(workflow);
            if (workflowPreflightError is not null)
                return WorkflowProductionExportOutcome.Failed(workflowPreflightError);

            // A missing or unreadable board artifact stops the run before any file is written.
            var boardArtifact = BoardDeterministicVerifier.FindBoardArtifact(workflow);
            if (boardArtifact is null)
                return WorkflowProductionExportOutcome.Failed(
                    "No readable persisted BoardPlacement .kicad_pcb artifact is recorded. Save and qualify the board first.");
            // Normalized once so later checks compare full paths against the same string.
            var expectedBoardPath = Path.GetFullPath(boardArtifact);

            // First editor check, done before publishing so an unsaved or different open board
            // writes nothing.
            var activeDocumentError = await ValidateActiveDocumentAsync(expectedBoardPath)
                .ConfigureAwait(false);
            if (activeDocumentError is not null)
                return WorkflowProductionExportOutcome.Failed(activeDocumentError);

            // Id and revision are captured here so ValidatePublishedBinding can detect a workflow
            // that changed while files were written.
            var workflowId = workflow.WorkflowId;
            var workflowRevision = workflow.Revision;
            // Only null or empty falls back to the project root; a whitespace-only value passes
            // through and is rejected by ValidateDestinationParent.
            var destinationParent = string.IsNullOrEmpty(parentDirectory)
                ? workflow.ProjectPath
                : parentDirectory;
            var parentValidationError = ValidateDestinationParent(
                workflow.ProjectPath,
                destinationParent,
                out var normalizedDestinationParent);
            if (parentValidationError is not null)
                return WorkflowProductionExportOutcome.Failed(parentValidationError);
            // Safe to dereference because the out value is set whenever no error is returned.
            destinationParent = normalizedDestinationParent!;

            // The service receives an immutable instant. The wall-clock timestamp
            // is materialized only in the publication identity/directory name.
            var publicationTimeUtc = _timeProvider.GetUtcNow().ToUniversalTime();
            // Drops sub-second precision so the request instant and the folder stamp match; for
            // example, 12:00:05.900 becomes 12:00:05 in both.
            DateTimeOffset observedAtUtc = DateTimeOffset.FromUnixTimeSeconds(publicationTimeUtc.ToUnixTimeSeconds());
            var directoryName = ProductionDirectoryPrefix +
                                workflowRevision.ToString(CultureInfo.InvariantCulture) + "-" +
                                observedAtUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            // This path is compared later against the package's reported final directory.
            var expectedFinalDirectory = Path.Combine(destinationParent, directoryName);
            // A file with the folder's name also blocks publication, because the folder name must
            // be new; two runs in the same second at the same revision collide here.
            if (Directory.Exists(expectedFinalDirectory) || File.Exists(expectedFinalDirectory))
                return WorkflowProductionExportOutcome.Failed(
                    $"The immutable production-package destination already exists: '{expectedFinalDirectory}'.");

            var publishRequest = new ProductionFabricationPublishRequest(
                observedAtUtc,
                variantName,
                ProductionFabricationOutputProfile.ComprehensiveV1);

            package = await Task.Run(() => _publisher(
                    workflow,
                    destinationParent,
                    directoryName,
                    ProductionFilenamePrefix,
                    publishRequest))
                .ConfigureAwait(false);

            // From here on files exist, so every failure reports PublishedButNotCompleted with the
            // package instead of Failed.
            var bindingError = ValidatePublishedBinding(
                workflow,
                workflowId,
                workflowRevision,
                expectedBoardPath,
                expectedFinalDirectory,
                package);
            if (bindingError is not null)
            {
                return WorkflowProductionExportOutcome.PublishedButNotCompleted(
                    package,
                    DescribePublishedButNotCompleted(package, bindingError));
            }

            // Second editor check, because the user may have edited or switched boards while the
            // package was being written.
            activeDocumentError = await ValidateActiveDocumentAsync(expectedBoardPath)
                .ConfigureAwait(false);
            if (activeDocumentError is not null)
            {
                return WorkflowProductionExportOutcome.PublishedButNotCompleted(
                    package,
                    DescribePublishedButNotCompleted(package, activeDocumentError));
            }

            // The census file is the only artifact recorded for the stage.
            await _completeStage(workflow, [package.CensusPath]).ConfigureAwait(false);
            // The completer's return value is not used; success is judged by checking that the
            // same workflow object is still current, has reached Complete, and marks
            // ProductionExport as Verified.
            if (!ReferenceEquals(_workflowService.CurrentWorkflow, workflow) ||
                workflow.CurrentStage != WorkflowStage.Complete ||
                workflow.StageStatuses.GetValueOrDefault(WorkflowStage.ProductionExport) != StageStatus.Verified)
            {
                return WorkflowProductionExportOutcome.PublishedButNotCompleted(
                    package,
                    DescribePublishedButNotCompleted(
                        package,
                        "Workflow completion did not reach a verified Complete state."));
            }

            return WorkflowProductionExportOutcome.Completed(package);
        }
        catch (Exception exception) when (IsOperationalFailure(exception))
        {
            var message = package is null
                ? $"Production package publication failed: {exception.Message}"
                : DescribePublishedButNotCompleted(package, exception.Message);
            return package is null
                ? WorkflowProductionExportOutcome.Failed(message)
                : WorkflowProductionExportOutcome.PublishedButNotCompleted(package, message);
        }
    }

    /// <summary>
    /// Exposed to Semantic Kernel; operational failures come back as a serialized outcome rather
    /// than an exception.
    /// </summary>
    [KernelFunction("publish_production_package")]
    [Description(
        "Publishes a strict immutable production-package candidate from the current workflow's persisted board " +
        "and completes ProductionExport only after deterministic verification. This creates evidence but never " +
        "authorizes fabrication release. Save the active workflow board first.")]
    public async Task<string> PublishProductionPackageAsync(
        [Description("Existing fully qualified destination parent within the workflow project; empty uses the project root.")]
        string? parentDirectory = null,
        [Description("Assembly variant name; empty selects the default assembly.")]
        string variantName = "")
    {
        var outcome = await PublishCurrentAsync(parentDirectory, variantName).ConfigureAwait(false);
        return JsonSerializer.Serialize(outcome, s_jsonOptions);
    }

    /// <summary>
    /// Checks run in order: the stage must be ProductionExport, that stage must not be Invalidated,
    /// and the revision must be above zero, because the revision appears in the folder name; the
    /// first failing check's message is returned.
    /// </summary>
    private static string? ValidateWorkflowForPublication(DesignWorkflow workflow)
    {
        if (workflow.CurrentStage != WorkflowStage.ProductionExport)
        {
            return $"Cannot publish a production package in stage {workflow.CurrentStage}; " +
                   $"expected {WorkflowStage.ProductionExport}.";
        }

        if (workflow.StageStatuses.GetValueOrDefault(WorkflowStage.ProductionExport) ==
            StageStatus.Invalidated)
        {
            return "The ProductionExport stage is invalidated and must be reactivated before publication.";
        }

        if (workflow.Revision <= 0)
            return "Production package publication requires a positive workflow revision.";

        return null;
    }

    /// <summary>
    /// Static adapter so a method group fits the WorkflowProductionPublisher delegate used by the
    /// public constructor.
    /// </summary>
    private static WorkflowProductionExportResult PublishThroughServiceOwnedStage(
        DesignWorkflow workflow,
        string parentDirectory,
        string directoryName,
        string filenamePrefix,
        ProductionFabricationPublishRequest request)
        => WorkflowProductionExportService.Publish(
            workflow,
            parentDirectory,
            directoryName,
            filenamePrefix,
            request);

    /// <summary>
    /// Returns an error message or null; the out value is non-null only when null is returned, and
    /// then holds the full path without a trailing separator.
    /// </summary>
    private static string? ValidateDestinationParent(
        string projectPath,
        string destinationParent,
        out string? normalizedDestinationParent)
    {
        normalizedDestinationParent = null;
        if (string.IsNullOrWhiteSpace(projectPath) || !Path.IsPathFullyQualified(projectPath))
            return "The workflow project path must be fully qualified before production publication.";
        if (string.IsNullOrWhiteSpace(destinationParent) || !Path.IsPathFullyQualified(destinationParent))
            return "The production-package parent must be an existing fully qualified directory.";

        var normalizedProjectPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectPath));
        var normalizedDestination = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(destinationParent));
        // Containment test: with project /p, destination /p/out gives "out" and is accepted, /p
        // itself gives "." and is accepted, and /q gives "../q" and is rejected. On Windows a
        // different drive yields a rooted result, which is also rejected. A child folder whose
        // name merely starts with ".." is still accepted.
        var projectRelativePath = Path.GetRelativePath(normalizedProjectPath, normalizedDestination);
        var isWithinProject = projectRelativePath == "." ||
                              (!Path.IsPathRooted(projectRelativePath) &&
                               projectRelativePath != ".." &&
                               !projectRelativePath.StartsWith(
                                   ".." + Path.DirectorySeparatorChar,
                                   StringComparison.Ordinal) &&
                               !projectRelativePath.StartsWith(
                                   ".." + Path.AltDirectorySeparatorChar,
                                   StringComparison.Ordinal));
        if (!isWithinProject)
        {
            return "The production-package parent must stay inside the workflow project so its sealed census " +
                   "remains a durable workflow artifact.";
        }

        // Existence is checked last, so an outside path is reported as outside even when it does
        // not exist.
        if (!Directory.Exists(normalizedDestination))
            return "The production-package parent directory does not exist.";

        normalizedDestinationParent = normalizedDestination;
        return null;
    }

    /// <summary>
    /// Returns null when the document is acceptable or no provider was supplied; otherwise returns
    /// the first failing check's message: no document, unsaved changes, no full path, or a
    /// different file.
    /// </summary>
    private async Task<string?> ValidateActiveDocumentAsync(string expectedBoardPath)
    {
        if (_activeBoardDocumentProvider is null)
            return null;

        var context = await _activeBoardDocumentProvider().ConfigureAwait(false);
        if (context is null)
            return "No board document is active. Open the workflow's persisted board artifact before publishing.";
        if (context.IsDirty)
            return "The active board has unsaved changes. Save it before publishing a production package.";
        if (string.IsNullOrWhiteSpace(context.FilePath) || !Path.IsPathFullyQualified(context.FilePath))
            return "The active board does not have a fully qualified saved path.";
        if (!PathsEqual(Path.GetFullPath(context.FilePath), expectedBoardPath))
        {
            return "The active board is not the workflow's recorded BoardPlacement artifact. " +
                   "Open the workflow board before publishing.";
        }

        return null;
    }

    /// <summary>
    /// Confirms the same workflow object is still current, with unchanged id and revision, still in
    /// ProductionExport, and not invalidated. It then confirms that the recorded board, the
    /// package's source board and its final folder all match the expected paths, that both
    /// fixed-name files exist in that folder, and that the package names the same workflow id and
    /// revision.
    /// </summary>
    private string? ValidatePublishedBinding(
        DesignWorkflow workflow,
        string workflowId,
        int workflowRevision,
        string expectedBoardPath,
        string expectedFinalDirectory,
        WorkflowProductionExportResult package)
    {
        if (!ReferenceEquals(_workflowService.CurrentWorkflow, workflow) ||
            !string.Equals(workflow.WorkflowId, workflowId, StringComparison.Ordinal) ||
            workflow.Revision != workflowRevision ||
            workflow.CurrentStage != WorkflowStage.ProductionExport ||
            workflow.StageStatuses.GetValueOrDefault(WorkflowStage.ProductionExport) ==
            StageStatus.Invalidated)
        {
            return "The active workflow changed after publication.";
        }

        var currentBoard = BoardDeterministicVerifier.FindBoardArtifact(workflow);
        // Normalized before comparison so relative or oddly formed paths from the package do not
        // cause false mismatches.
        var manifestPath = Path.GetFullPath(package.ManifestPath);
        var censusPath = Path.GetFullPath(package.CensusPath);
        if (currentBoard is null ||
            !PathsEqual(Path.GetFullPath(currentBoard), expectedBoardPath) ||
            !PathsEqual(Path.GetFullPath(package.SourceBoardPath), expectedBoardPath) ||
            !PathsEqual(Path.GetFullPath(package.FinalDirectoryPath), expectedFinalDirectory) ||
            !Directory.Exists(expectedFinalDirectory) ||
            !PathsEqual(Path.GetDirectoryName(manifestPath), expectedFinalDirectory) ||
            !PathsEqual(Path.GetDirectoryName(censusPath), expectedFinalDirectory) ||
            !string.Equals(Path.GetFileName(manifestPath), "torlavo-production-export.v1.json", StringComparison.Ordinal) ||
            !string.Equals(Path.GetFileName(censusPath), "torlavo-fabrication-file-census.v1.json", StringComparison.Ordinal) ||
            !File.Exists(manifestPath) ||
            !File.Exists(censusPath) ||
            !string.Equals(package.WorkflowId, workflowId, StringComparison.Ordinal) ||
            package.WorkflowRevision != workflowRevision)
        {
            return "The package workflow, board, or final-directory binding changed after publication.";
        }

        return null;
    }

    /// <summary>
    /// Compares paths ignoring case on Windows and exactly elsewhere; callers pass full paths, and
    /// two nulls compare equal.
    /// </summary>
    private static bool PathsEqual(string? first, string? second)
        => string.Equals(
            first,
            second,
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    /// <summary>
    /// The message names the sealed folder so the user can find files that exist even though the
    /// stage was not completed.
    /// </summary>
    private static string DescribePublishedButNotCompleted(
        WorkflowProductionExportResult package,
        string reason)
        => $"The production package was sealed at '{package.FinalDirectoryPath}', " +
           $"but the workflow was not completed: {reason}";

    /// <summary>
    /// These types, and their subclasses such as ArgumentNullException or FileNotFoundException,
    /// are treated as reportable failures of the publish path; any other exception type propagates.
    /// </summary>
    private static bool IsOperationalFailure(Exception exception)
        => exception is ArgumentException or
            InvalidDataException or
            IOException or
            InvalidOperationException or
            JsonException or
            MechanicalIntentException or
            NotSupportedException or
            PhysicalStackupContractException or
            UnauthorizedAccessException;
}
