/*
 * Exposes two kernel functions for the PinAllocation stage of the active design workflow, both
 * read from the shared DesignWorkflowService. One checks a custom design's named connections
 * against the configured KiCad library, saves the review, and either completes the stage or marks
 * it Failed. The other parses pin requests from JSON, hands them to PinAllocationService, and
 * completes the stage only when no conflicts remain. The validation function throws when
 * preconditions are not met, while the allocation function reports every problem as a returned
 * error string.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.SemanticKernel;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Library;
using TorlaVo.Git;
using TorlaVo.Specification;

namespace TorlaVo.AI.Services.Workflow;

public class PinAllocationPlugin
{
    /// <summary>
    /// Case-insensitive binding lets model-written JSON such as "componentId" or "preferredPin"
    /// fill the request properties.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static readonly JsonSerializerOptions _jsonOptionsWriteIndented = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Passed to CompleteStageAsync after a conflict-free allocation; these are the same file names
    /// PinAllocationService writes into the workflow folder.
    /// </summary>
    private static readonly string[] _stageArtifacts =
    [
        "pin-allocation.json",
        "pin-allocation.md"
    ];

    private readonly DesignWorkflowService _workflowService;
    /// <summary>
    /// Called on every validation run, so the library reflects the current configuration; a missing
    /// provider and a provider returning null both end in the same error.
    /// </summary>
    private readonly Func<LibraryService?>? _libraryProvider;

    public PinAllocationPlugin(
        DesignWorkflowService workflowService,
        Func<LibraryService?>? libraryProvider = null)
    {
        _workflowService = workflowService;
        _libraryProvider = libraryProvider;
    }

    [KernelFunction("validate_named_connections")]
    [Description("Checks the active custom design's exact PART and NET declarations against selected KiCad symbols and footprint pads, including inherited pins, ambiguous names and conflicting nets. Saves the review and advances PinAllocation only when declared connections resolve. Does not allocate Arduino pins, change parts, or verify MCU peripheral mux, voltage compatibility or unused-pin intent; review those against data sheets separately.")]
    public async Task<string> ValidateNamedConnectionsAsync(
        CancellationToken cancellationToken = default)
    {
        var workflow = _workflowService.CurrentWorkflow
            ?? throw new InvalidOperationException("Start a design workflow first.");
        if (workflow.CurrentStage != WorkflowStage.PinAllocation)
            throw new InvalidOperationException(
                "Check named connections in the PinAllocation stage.");

        var library = _libraryProvider?.Invoke()
            ?? throw new InvalidOperationException(
                "Configure the project's KiCad libraries first.");
        // This runs before anything is inspected or written, so a failure here leaves no review
        // file and no stage change behind.
        AiTaskBranchManager.RequireActiveExecution(workflow.ProjectPath);
        var review = await NamedConnectionReviewService.InspectAsync(
            workflow, library, cancellationToken).ConfigureAwait(false);
        var reviewPath = await NamedConnectionReviewService.SaveAsync(
            workflow, review, cancellationToken).ConfigureAwait(false);
        // An empty problem list is the only way this function completes the stage; the saved
        // review path becomes its artifact.
        if (review.Problems.Count == 0)
            await DesignWorkflowService.CompleteStageAsync(
                workflow, WorkflowStage.PinAllocation, [reviewPath]
            ).ConfigureAwait(false);
        else
        {
            // On problems the stage is marked Failed rather than completed, and the review path is
            // recorded once even across repeated runs, then persisted.
            workflow.StageStatuses[WorkflowStage.PinAllocation] = StageStatus.Failed;
            if (!workflow.Artifacts.TryGetValue(
                WorkflowStage.PinAllocation, out var artifacts))
            {
                artifacts = [];
                workflow.Artifacts[WorkflowStage.PinAllocation] = artifacts;
            }
            if (!artifacts.Contains(reviewPath)) artifacts.Add(reviewPath);
            await DesignWorkflowService.SaveWorkflowAsync(workflow);
        }

        // The review is returned whether or not it passed, so the caller can see each problem.
        return Core.Design.Serialization.CanonicalDesignJson.Serialize(review);
    }

    [KernelFunction("allocate_pins")]
    [Description("Allocates Arduino Uno R3 pins for the requested components based on their required functions.")]
    public async Task<string> AllocatePinsAsync(
        [Description("The JSON array of pin allocation requests. Each object should have ComponentId, RequiredFunction (e.g. 'I2C', 'PWM', 'GPIO'), Description, and optionally PreferredPin.")] string requestsJson)
    {
        // Unlike validation, this function reports failures as returned text instead of throwing.
        var workflow = _workflowService.CurrentWorkflow;
        if (workflow == null)
            return "Error: No active workflow. Please start a design workflow first.";
        if (workflow.CurrentStage != WorkflowStage.PinAllocation)
            return $"Error: Cannot allocate pins in stage {workflow.CurrentStage}. Expected {WorkflowStage.PinAllocation}.";

        List<PinAllocationRequest>? requests;
        try
        {
            requests = JsonSerializer.Deserialize<List<PinAllocationRequest>>(requestsJson, _jsonOptions);
        }
        catch (Exception ex)
        {
            return $"Error parsing requests JSON: {ex.Message}";
        }

        // A JSON literal null deserializes to null, and "[]" gives an empty list; both are
        // rejected here.
        if (requests == null || requests.Count == 0)
            return "Error: No pin allocation requests provided.";

        try
        {
            // The service throws NotSupportedException for specification-bound workflows; the
            // catch below turns that into an error string.
            var result = await PinAllocationService.AllocatePinsAsync(workflow, requests);

            // With conflicts the stage stays open, but the service has already written the report
            // files listing them.
            if (result.UnresolvedConflicts.Count == 0)
            {
                // Mark stage complete
                await DesignWorkflowService.CompleteStageAsync(workflow, WorkflowStage.PinAllocation, _stageArtifacts);
                return $"Successfully allocated pins. Stage {WorkflowStage.PinAllocation} is complete.\n\nAllocations:\n{JsonSerializer.Serialize(result.Allocations, _jsonOptionsWriteIndented)}";
            }
            else
            {
                return $"Failed to allocate all pins due to conflicts:\n{string.Join("\n", result.UnresolvedConflicts)}\n\nPlease review requirements or override pins.";
            }
        }
        catch (Exception ex)
        {
            return $"Error during pin allocation: {ex.Message}";
        }
    }
}
