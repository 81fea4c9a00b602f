/*
 * Runs one captured preparation end to end in a fresh working tree under work.
 * ExecuteCapturedAsync fetches every ref of the bare repository into that tree, checks out the
 * reviewed commit, then either activates the plan's workflow or reloads the one it resumes. It
 * writes the hosted request and stages it, then hands the workflow to RunStagesAsync, which
 * advances it stage by stage and stages each stage's outputs. Whatever state the stages reach,
 * including an error the run catches, is committed on the activation's AI task branch and reported
 * through onCommitted before an optional publish.
 */
using LibGit2Sharp;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Design.Transactions;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Benchmark;
using TorlaVo.AI.Services.Project;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Git;
using TorlaVo.Git.Specification;
using TorlaVo.Core.Library;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Runs one captured preparation in its isolated working tree: fetches the bare repository,
/// activates (or reopens) the bound workflow, runs its stages up to the plan's requested stage and
/// commits the outputs on the activation's AI task branch.
/// </summary>
public static class SpecificationLocalRun
{
    /// <summary>
    /// The order of the stages the loop walks; the filter in RunStagesAsync also compares them as
    /// enum values, so it relies on the enum sorting them the same way.
    /// </summary>
    private static readonly WorkflowStage[] Stages =
    [
        WorkflowStage.RequirementsIntake, WorkflowStage.ProjectScaffolding, WorkflowStage.PinAllocation,
        WorkflowStage.ComponentSelection, WorkflowStage.SchematicGeneration, WorkflowStage.BoardPlacement,
        WorkflowStage.Routing, WorkflowStage.ProductionExport,
    ];

    /// <summary>
    /// Returns after committing and, when publish is set, after pushing. Cancellation and errors
    /// other than the three caught types propagate out, and then nothing is committed.
    /// </summary>
    internal static async Task<SpecificationLocalRunResult> ExecuteCapturedAsync(
        SpecificationLaunchPreparation capture,
        AiProviderSettings settings,
        string work,
        Action<SpecificationLocalRunResult> onCommitted,
        IProgress<SpecificationRunActivity>? progress,
        bool publish,
        CancellationToken token,
        Func<string, CancellationToken, Task<string>>? layoutModel = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(onCommitted);
        // The "N" form is 32 hex digits with no hyphens, so it serves as the folder name, the
        // branch suffix and the request file suffix.
        var activation = capture.ActivationId.ToString("N");
        var directory = Path.Combine(work, activation);
        Directory.CreateDirectory(directory);
        using (var repository = new Repository(Repository.Init(directory)))
        {
            // Every ref of the bare repository, its specification refs included, is fetched so
            // the run plan and any resumed execution are readable in the working tree.
            repository.Network.Remotes.Add("origin", capture.ProjectDirectory);
            // The leading "+" force-updates local refs, so each ref mirrors the bare repository
            // exactly, run plan refs included.
            Commands.Fetch(repository, "origin", ["+refs/*:refs/*"], null, null);
            var commit = repository.Lookup<Commit>(capture.ProjectCommit)
                ?? throw new InvalidDataException("The reviewed project commit is missing from the repository.");
            // The reviewed commit gets its own base branch and is checked out before the task
            // branch begins from it.
            Commands.Checkout(repository, repository.CreateBranch("torlavo/base-" + activation, commit));
        }
        using var git = new GitService(directory);
        var branches = new AiTaskBranchManager(git);
        // The task branch must be started before any output is written, so that the commit below
        // lands on it.
        var task = branches.BeginTask(activation);
        var service = new DesignWorkflowService();
        DesignWorkflow workflow;
        string requestPath;
        if (capture.ResumeFrom is null)
        {
            // A fresh activation retains its run plan in the tree before activating. Publishing
            // later requires the activated workflow's id to equal the activation id in "N" form,
            // which this request path also uses.
            new SpecificationGitRepository(directory, capture.WorkflowId).RetainRunPlanForExecution(capture.ActivationId, capture.Plan.Identity);
            workflow = await SpecificationPlanActivation.ActivateAsync(
                service, directory, capture.WorkflowId, capture.Plan.Identity, capture.Configuration(), capture.ActivationId, token).ConfigureAwait(false);
            requestPath = $".torlavo/design-workflows/{activation}/hosted-run-request.json";
        }
        else
        {
            // A resumed run keeps the earlier execution's workflow id; Retained accepts that only
            // when the resumed identity names the same workflow.
            workflow = await service.LoadWorkflowAsync(directory, capture.ResumeFrom.WorkflowId).ConfigureAwait(false)
                ?? throw new InvalidDataException("The resumed execution has no saved workflow.");
            // Each resume writes its own file named after the activation, so repeated resumes of
            // one workflow do not overwrite each other's requests.
            requestPath = $".torlavo/design-workflows/{capture.ResumeFrom.WorkflowId}/resume-{activation}.json";
        }
        // The service's current workflow is what the catch below falls back to when a stage
        // throws.
        service.CurrentWorkflow = workflow;
        var request = Path.Combine(directory, requestPath);
        Directory.CreateDirectory(Path.GetDirectoryName(request)!);
        await File.WriteAllBytesAsync(request, capture.HostedRequest.ToArray(), token).ConfigureAwait(false);
        // The request is declared with the stage the run starts from, so the committed execution lists it.
        if (!workflow.Artifacts.TryGetValue(workflow.CurrentStage, out var declared))
            workflow.Artifacts[workflow.CurrentStage] = declared = [];
        declared.Add(request);
        await DesignWorkflowService.SaveWorkflowAsync(workflow).ConfigureAwait(false);
        // Staging the request at once keeps it in the commit even if the first stage fails;
        // StageOutputs also stages the workflow's design-spec.json when it exists.
        SpecificationExecutionWorkspace.StageOutputs(directory, workflow.WorkflowId, [request]);

        // Any value other than "schematic" or "board", null included, runs through
        // ProductionExport. For example, "board" maps to Routing, so the loop stops after Routing
        // and leaves ProductionExport for later.
        var through = capture.Plan.Plan.RequestedThrough switch
        {
            "schematic" => WorkflowStage.SchematicGeneration, "board" => WorkflowStage.Routing, _ => WorkflowStage.ProductionExport,
        };
        // The state stays "Stopped" when the stages end without error but before Complete, as with
        // a "schematic" plan.
        var state = "Stopped";
        try
        {
            workflow = await RunStagesAsync(workflow, service, settings, through, progress, layoutModel, token).ConfigureAwait(false);
            if (workflow.CurrentStage == WorkflowStage.Complete) state = "Complete";
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or IOException)
        {
            // A stage that refuses leaves its outputs so far committed for review; the stages keep the
            // workflow they last saved (a published schematic reloads it) as the service's current one.
            workflow = service.CurrentWorkflow ?? workflow;
            progress?.Report(new(workflow.CurrentStage.ToString(), error.Message, SpecificationRunActivityKind.Failed));
            state = "Needs attention";
        }
        // The commit takes every changed path of the working tree, not only the staged outputs,
        // and its message carries the final state.
        var commitId = branches.CommitChangesExact(
            task, "Specification run " + capture.Plan.Plan.Name + ": " + state, git.GetWorkingChangedPaths());
        var result = new SpecificationLocalRunResult(
            new(commitId, workflow.WorkflowId), directory, task.BranchName, state);
        // The result is reported before publishing, so the caller learns the commit even if the
        // push then throws.
        onCommitted(result);
        if (publish)
        {
            // Retained checks the execution's workflow against the activation; Publish pushes only
            // when the task branch tip equals commitId and the tree's origin is the bare
            // repository added above.
            SpecificationExecutionWorkspace.Retained(capture.ProjectDirectory, capture.WorkflowId, capture.Plan.Identity,
                capture.ProjectCommit, capture.ActivationId, work, result.Identity, capture.ResumeFrom).Publish(commitId, token);
        }
        return result;
    }

    /// <summary>Runs the workflow's stages in order from its current stage through <paramref name="through"/>; returns the workflow as last saved.</summary>
    private static async Task<DesignWorkflow> RunStagesAsync(
        DesignWorkflow workflow, DesignWorkflowService service, AiProviderSettings settings,
        WorkflowStage through, IProgress<SpecificationRunActivity>? progress,
        Func<string, CancellationToken, Task<string>>? layoutModel, CancellationToken token)
    {
        // These values carry from one stage to the next within one call; on a resumed run that
        // starts after a stage, the later stages rebuild them with ??=.
        PinAllocationResult? pins = null;
        ComponentSelectionResult? selection = null;
        LibraryService? library = null;
        // The filter stops the loop at through. The equality check below means a stage runs only
        // when the workflow stands on it, so a stage that leaves CurrentStage unchanged stops
        // every later stage from running.
        foreach (var stage in Stages.Where(stage => stage <= through))
        {
            if (workflow.CurrentStage != stage) continue;
            // Cancellation is checked only between stages; a stage already started is not
            // interrupted here.
            token.ThrowIfCancellationRequested();
            progress?.Report(new(stage.ToString(), "Running " + stage, SpecificationRunActivityKind.Started));
            List<string> outputs = [];
            switch (stage)
            {
                case WorkflowStage.RequirementsIntake:
                    await DesignSpecService.SaveDesignBriefAsync(workflow).ConfigureAwait(false);
                    await DesignWorkflowService.CompleteStageAsync(workflow, stage).ConfigureAwait(false);
                    break;
                case WorkflowStage.ProjectScaffolding:
                    // Trimming the separator keeps GetFileName from returning an empty project
                    // name for a path ending in a slash.
                    var project = Path.TrimEndingDirectorySeparator(workflow.ProjectPath);
                    var (_, projectFile, _, _) = await ProjectScaffoldingService.CreateProjectAsync(
                        Path.GetFileName(project), Path.GetDirectoryName(project)!).ConfigureAwait(false);
                    outputs.Add(projectFile);
                    await DesignWorkflowService.CompleteStageAsync(workflow, stage, [projectFile]).ConfigureAwait(false);
                    break;
                case WorkflowStage.PinAllocation:
                    // A specification-bound board checks its named PART and NET connections against
                    // the project's libraries, as validate_named_connections does.
                    library = new LibraryService();
                    library.Configure(workflow.ProjectPath);
                    await library.ScanLibrariesAsync().ConfigureAwait(false);
                    var review = await NamedConnectionReviewService.InspectAsync(workflow, library, token).ConfigureAwait(false);
                    // The review is written before the problem check, so it is on disk when the
                    // stage throws; that throw skips this stage's StageOutputs call.
                    var reviewPath = await NamedConnectionReviewService.SaveAsync(workflow, review, token).ConfigureAwait(false);
                    outputs.Add(reviewPath);
                    if (review.Problems.Count > 0)
                        throw new InvalidOperationException("The named connections do not resolve: " + string.Join("; ", review.Problems));
                    await DesignWorkflowService.CompleteStageAsync(workflow, stage, [reviewPath]).ConfigureAwait(false);
                    break;
                case WorkflowStage.ComponentSelection:
                    selection = await ComponentSelectionService.SelectComponentsAsync(workflow, pins, token).ConfigureAwait(false);
                    await DesignWorkflowService.CompleteStageAsync(workflow, stage).ConfigureAwait(false);
                    break;
                case WorkflowStage.SchematicGeneration:
                    selection ??= await ComponentSelectionService.SelectComponentsAsync(workflow, pins, token).ConfigureAwait(false);
                    // Symbols and footprints are harvested into the project as the benchmark does.
                    library = await BenchmarkRunner.PrepareProjectLibrariesAsync(workflow.WorkflowId, workflow.ProjectPath, selection).ConfigureAwait(false);
                    var schematic = await new SchematicGenerationService(library, settings)
                        .GenerateSchematicAsync(workflow, selection, null, progress, layoutModel, token).ConfigureAwait(false);
                    outputs.Add(schematic.SchematicPath);
                    // The workflow is saved before capture, so the captured circuit and the
                    // published package start from the workflow as it stands after generation.
                    await DesignWorkflowService.SaveWorkflowAsync(workflow).ConfigureAwait(false);
                    // The stage's gate takes the qualified package of the frozen circuit: it is
                    // published into the working tree, which verifies the stage and advances it.
                    var capture = await SpecificationSchematicInput.CaptureAsync(workflow, library, token).ConfigureAwait(false);
                    var publication = await SchematicQualifiedArtifactPublisher.PrepareAsync(
                        capture.Package(capture.Evaluate(token), token).RequirePackage(), workflow, () => capture.Source.Root,
                        new([new ParticipantSnapshotIsolationProvider()]), capture.Source.GetPredecessorHistory(), token).ConfigureAwait(false);
                    if (!publication.Verification.CanAccept)
                        throw new InvalidOperationException("The qualified schematic package did not pass its verification.");
                    // Only a verified publication is accepted. The published workflow is then read
                    // back into both the local and the service's current workflow, which keeps the
                    // catch in ExecuteCapturedAsync and the next stage on the advanced record.
                    await publication.Transaction.AcceptAsync(token).ConfigureAwait(false);
                    service.CurrentWorkflow = workflow = await publication.Plan.ReadPublishedWorkflowAsync(token).ConfigureAwait(false);
                    break;
                case WorkflowStage.BoardPlacement:
                    selection ??= await ComponentSelectionService.SelectComponentsAsync(workflow, pins, token).ConfigureAwait(false);
                    library ??= await BenchmarkRunner.PrepareProjectLibrariesAsync(workflow.WorkflowId, workflow.ProjectPath, selection).ConfigureAwait(false);
                    var board = await new BoardPlacementService(library, settings)
                        .GenerateBoardAsync(workflow, selection, token).ConfigureAwait(false);
                    outputs.Add(board.BoardPath);
                    await DesignWorkflowService.CompleteStageAsync(workflow, stage, [board.BoardPath]).ConfigureAwait(false);
                    break;
                case WorkflowStage.Routing:
                    // Routing generates nothing itself; it records the board that BoardPlacement
                    // persisted as its artifact.
                    var routed = BoardDeterministicVerifier.FindBoardArtifact(workflow)
                        ?? throw new InvalidOperationException("No persisted BoardPlacement board is recorded for routing.");
                    outputs.Add(routed);
                    await DesignWorkflowService.CompleteStageAsync(workflow, stage, [routed]).ConfigureAwait(false);
                    break;
                case WorkflowStage.ProductionExport:
                    var production = await SpecificationProductionPublication.PublishAsync(
                        service, Directory.CreateDirectory(Path.Combine(workflow.ProjectPath, "production")).FullName).ConfigureAwait(false);
                    if (production.Status != WorkflowProductionExportStatus.Completed)
                        throw new InvalidOperationException(production.Status + ": " + production.Message);
                    // The export works through the service, so the workflow is re-read from it to
                    // pick up the advanced stage.
                    workflow = service.CurrentWorkflow ?? workflow;
                    break;
            }
            // Paths are checked against workflow.ProjectPath; an empty list still stages the
            // workflow's saved record when it exists.
            SpecificationExecutionWorkspace.StageOutputs(workflow.ProjectPath, workflow.WorkflowId, outputs);
            progress?.Report(new(stage.ToString(), stage + " recorded", SpecificationRunActivityKind.Recorded));
        }
        // The returned workflow is the last one held, which may be a reloaded instance and not the
        // argument.
        return workflow;
    }
}
