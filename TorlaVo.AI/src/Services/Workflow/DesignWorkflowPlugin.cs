/*
 * Exposes design-workflow operations as Semantic Kernel functions an AI model can call: adding
 * open questions and decisions, reporting status, reading and activating frozen specification run
 * plans, completing the Routing stage, and revising requirements. Editing calls obtain the
 * service's workflow, run the frozen-specification editable-intent check before changing anything,
 * and save through DesignWorkflowService. Some failures come back as strings the model can read,
 * while others surface as exceptions. Plan activation is gated by the rollout policy. It either
 * adopts a run already prepared under the same activation ID or activates a new one from the
 * current workflow's spec.
 */
using Microsoft.SemanticKernel;
using TorlaVo.AI.Models.Workflow;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TorlaVo.AI.Services.Workflow;
using System.ComponentModel;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Semantic Kernel plugin that exposes design workflow actions to the AI.
/// </summary>
public class DesignWorkflowPlugin
{
    private readonly DesignWorkflowService _workflowService;
    /// <summary>
    /// Activation checks this policy before doing any work; when no policy is injected, one is
    /// built from the environment.
    /// </summary>
    private readonly TorlaVo.Specification.SpecificationRolloutPolicy _specificationRollout;

    public DesignWorkflowPlugin(DesignWorkflowService workflowService, TorlaVo.Specification.SpecificationRolloutPolicy? specificationRollout = null)
    {
        _workflowService = workflowService;
        _specificationRollout = specificationRollout ?? TorlaVo.Specification.SpecificationRolloutPolicy.FromEnvironment();
    }

    [KernelFunction]
    [Description("Adds an open question to the current design workflow.")]
    public async Task<string> AddOpenQuestionAsync(
        [Description("The question to ask the user")] string question,
        [Description("Optional list of choices")] string[]? options = null)
    {
        // This call goes through EnsureWorkflow instead of returning early when CurrentWorkflow is
        // null, as the read-only functions do.
        var workflow = _workflowService.EnsureWorkflow();
        // The editable-intent check runs before the question is added and saved, so nothing is
        // changed or persisted ahead of it.
        TorlaVo.AI.Specification.SpecificationRunBinding.RequireEditableIntent(workflow);
        var q = new OpenQuestion
        {
            Question = question,
            Options = options != null ? new List<string>(options) : new List<string>()
        };

        workflow.OpenQuestions.Add(q);
        await DesignWorkflowService.SaveWorkflowAsync(workflow);
        // The generated ID is returned so the model can refer to this question in later calls.
        return $"Question added with ID: {q.Id}";
    }

    [KernelFunction]
    [Description("Records a decision or requirement for the current design.")]
    public async Task<string> RecordDecisionAsync(
        [Description("The topic of the decision")] string topic,
        [Description("The outcome or choice made")] string description,
        [Description("The rationale behind the choice")] string rationale)
    {
        var workflow = _workflowService.EnsureWorkflow();
        TorlaVo.AI.Specification.SpecificationRunBinding.RequireEditableIntent(workflow);
        var decision = new Decision
        {
            Topic = topic,
            Description = description,
            Rationale = rationale
        };

        workflow.Decisions.Add(decision);
        await DesignWorkflowService.SaveWorkflowAsync(workflow);
        return $"Decision recorded with ID: {decision.Id}";
    }

    [KernelFunction]
    [Description("Gets the current state of the workflow and any approved requirements.")]
    public string GetWorkflowStatus()
    {
        // This only reads CurrentWorkflow and never creates one. Board Family comes from the
        // workflow itself, not from workflow.Spec.
        var workflow = _workflowService.CurrentWorkflow;
        if (workflow == null) return "No active workflow.";
        
        return $"Current Stage: {workflow.CurrentStage}\n" +
               $"Board Family: {workflow.BoardFamily}\n" +
               $"Decisions: {workflow.Decisions.Count}\n" +
               $"Open Questions: {workflow.OpenQuestions.Count}";
    }

    [KernelFunction("get_frozen_specification")]
    [Description("Reads the active run's frozen specification, exact Git identities and unresolved preparation choices. This does not grant engineering readiness or fabrication release.")]
    public string GetFrozenSpecification()
    {
        var workflow = _workflowService.CurrentWorkflow;
        if (workflow is null) return "No active workflow.";
        // When Open finds no binding, the plain message is returned instead of JSON.
        var context = TorlaVo.AI.Specification.SpecificationRunBinding.Open(workflow);
        if (context is null) return "This workflow has no frozen specification binding.";
        var baseline = context.Baseline;
        // The anonymous object goes through canonical serialization. The plan entry is null when
        // the bound context has no plan.
        return TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(new
        {
            specification = baseline.Identity,
            record = baseline.Record,
            design = baseline.Snapshot.Root,
            origin = context.Input.Origin,
            plan = context.Plan?.Plan,
            finalStage = TorlaVo.AI.Specification.SpecificationRunBinding.FinalStage(workflow).ToString(),
            preparation = TorlaVo.Specification.SpecificationPreparation.Inspect(baseline.Snapshot)
        });
    }

    [KernelFunction("get_specification_run_plans")]
    [Description("Lists saved specification run plans in the local project. Use the returned plan ID and exact commit when activating; do not infer an ID or select a different source.")]
    public static string GetSpecificationRunPlans(string projectDirectory, string specificationWorkflowId)
    {
        var repository = new TorlaVo.Git.Specification.SpecificationGitRepository(projectDirectory, specificationWorkflowId);
        return TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(repository.RunPlans().Select(run => new
        {
            run.Identity,
            run.Plan,
            preparation = TorlaVo.Specification.SpecificationPreparation.Inspect(run.Baseline.Snapshot)
        }).ToArray());
    }

    [KernelFunction("activate_specification_run_plan")]
    [Description("Activates a saved run plan using the current workflow's explicit prepared design configuration. Requires an exact plan ID/commit from get_specification_run_plans. Pass a new activation UUID for a new execution and reuse it after an interrupted response. This preserves the existing workflow and selects a separate run with frozen source and destination. It does not generate CAD or grant readiness.")]
    public async Task<string> ActivateSpecificationRunPlanAsync(string projectDirectory, string specificationWorkflowId, string planId, string expectedPlanCommit, string activationId)
    {
        // The rollout check comes first, so nothing is parsed or read when the Generation stage is
        // not enabled.
        _specificationRollout.Require(TorlaVo.Specification.SpecificationRolloutStage.Generation);

        // Guid.Parse throws FormatException on a malformed ID. The plan identity pairs the ID with
        // the exact commit the caller expects.
        var plan = new TorlaVo.Specification.SpecificationRunPlanIdentity(Guid.Parse(planId), expectedPlanCommit);
        var activation = Guid.Parse(activationId);
        // A non-null result is treated as a run already prepared under this activation ID and
        // becomes the current workflow without a new activation. This is the reuse path the
        // description gives for an interrupted response.
        var prepared = await SpecificationPlanActivation.ReadAsync(projectDirectory, specificationWorkflowId, plan, activation).ConfigureAwait(false);
        if (prepared is not null)
        {
            _workflowService.CurrentWorkflow = prepared;
        }
        else
        {
            // Only the new-activation path requires an active execution for the project.
            TorlaVo.Git.AiTaskBranchManager.RequireActiveExecution(projectDirectory);
            var current = _workflowService.CurrentWorkflow ?? throw new InvalidOperationException("Prepare the explicit design configuration in the workflow first.");
            // A workflow that already has a run input hash is refused, so a new activation always
            // starts from a freshly prepared configuration.
            if (current.SpecificationRunInputHash is not null)
                throw new InvalidOperationException("Prepare a new design configuration before activating another frozen run.");
            // The current workflow's Spec is passed as the explicit design configuration for the
            // new run.
            await SpecificationPlanActivation.ActivateAsync(_workflowService, projectDirectory, specificationWorkflowId, plan, current.Spec, activation).ConfigureAwait(false);
        }
        // Both paths finish by reporting the frozen specification of whatever workflow is now
        // current.
        return GetFrozenSpecification();
    }

    [KernelFunction("complete_routing")]
    [Description("Completes the Routing stage only after the saved BoardPlacement .kicad_pcb artifact passes refill-aware connectivity, TorlaVo DRC, and native KiCad DRC gates. This does not route the live board; save routing changes first.")]
    public async Task<string> CompleteRoutingAsync()
    {
        var workflow = _workflowService.CurrentWorkflow;
        if (workflow == null)
            return "Error: No active workflow. Please start or load a design workflow first.";

        // The stage guard returns an error string instead of throwing, so the model sees the
        // expected stage.
        if (workflow.CurrentStage != WorkflowStage.Routing)
            return $"Error: Cannot complete routing in stage {workflow.CurrentStage}. " +
                   $"Expected {WorkflowStage.Routing}.";

        // Only the persisted board artifact is qualified; unsaved changes on the live board are
        // not seen.
        var boardPath = BoardDeterministicVerifier.FindBoardArtifact(workflow);
        if (boardPath is null)
            return "Error: No readable persisted BoardPlacement .kicad_pcb artifact is recorded. " +
                   "Save the board before completing routing.";

        try
        {
            // The board path is passed as the stage's artifact. An InvalidOperationException from
            // the stage gates becomes an error string, while any other exception propagates.
            await DesignWorkflowService.CompleteStageAsync(
                workflow, WorkflowStage.Routing, [boardPath]).ConfigureAwait(false);
        }
        catch (InvalidOperationException error)
        {
            return $"Error: {error.Message}";
        }

        // The ProductionExport name in this message is fixed text and is not read back from the
        // workflow.
        return $"Routing qualified from persisted board '{Path.GetFileName(boardPath)}'. " +
               $"Stage {WorkflowStage.Routing} is complete; workflow advanced to " +
               $"{WorkflowStage.ProductionExport}.";
    }

    [KernelFunction("revise_requirement")]
    [Description("Updates a requirement's description and invalidates downstream stages so they will be regenerated.")]
    public async System.Threading.Tasks.Task<string> ReviseRequirementAsync(
        [System.ComponentModel.Description("The requirement Id.")] string requirementId,
        [System.ComponentModel.Description("The new description.")] string newDescription)
    {
        var workflow = _workflowService.CurrentWorkflow;
        if (workflow == null)
            return "No active workflow.";
        // The lookup happens before the editable-intent check, but the not-found message is
        // returned only after that check has run.
        var requirement = workflow.Spec.AdditionalRequirements.Find(r => r.Id == requirementId);
        TorlaVo.AI.Specification.SpecificationRunBinding.RequireEditableIntent(workflow);
        if (requirement == null)
            return $"No requirement with Id '{requirementId}'.";

        requirement.Description = newDescription;
        // Editing resets the requirement's status to "draft".
        requirement.Status = "draft";
        // Downstream stages are invalidated before the save, so the persisted workflow already
        // reflects the invalidation.
        DesignWorkflowService.InvalidateDownstream(workflow, WorkflowStage.RequirementsIntake);
        await DesignWorkflowService.SaveWorkflowAsync(workflow);
        return $"Requirement {requirementId} revised; downstream stages invalidated.";
    }
}
