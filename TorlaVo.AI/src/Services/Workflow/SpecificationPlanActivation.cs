using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Specification;
using TorlaVo.Specification;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Owns the preparation/execution boundary for a seed-keyed run plan: acquire its activation,
/// read evidence from that activation's design workflow, or atomically install the configured
/// workflow identified by the same activation.
/// </summary>
public static class SpecificationPlanActivation
{
    /// <summary>Reads the plan's workflow, if it has been prepared.</summary>
    /// <exception cref="InvalidDataException">The activation identity names an unbound workflow.</exception>
    public static async Task<DesignWorkflow?> ReadAsync(
        string projectDirectory, string specificationWorkflowId, SpecificationRunPlanIdentity plan, Guid activationId)
    {
        // An empty Guid would format as a fixed all-zero directory name that every caller shares,
        // so it is rejected up front.
        if (activationId == Guid.Empty)
            throw new ArgumentException("An activation identity is required.", nameof(activationId));

        var service = new DesignWorkflowService();
        // The workflow id is the activation Guid in "N" format, meaning 32 hex digits with no
        // hyphens. ActivateAsync derives the same id, so both methods resolve the same folder.
        var workflow = await service
            .LoadWorkflowAsync(Path.GetFullPath(projectDirectory), activationId.ToString("N"))
            .ConfigureAwait(false);
        if (workflow is null)
            return null;

        // A workflow that exists but carries no run binding cannot be adopted by a plan, so this
        // is an error rather than a null result.
        var context = SpecificationRunBinding.Open(workflow)
            ?? throw new InvalidDataException("This activation identity already names an unbound workflow.");
        if (context.Input.SpecificationWorkflowId != specificationWorkflowId || context.Input.Origin?.Identity != plan)
            throw new InvalidOperationException("This activation identity belongs to a different run plan.");
        return workflow;
    }

    /// <summary>
    /// Creates the configured workflow, binds the plan, and publishes it. An existing workflow
    /// is connectable only when its activation proof matches this exact plan.
    /// </summary>
    public static async Task<DesignWorkflow> ActivateAsync(
        DesignWorkflowService service, string projectDirectory, string specificationWorkflowId,
        SpecificationRunPlanIdentity plan, DesignSpec configuration, Guid activationId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(configuration);
        if (activationId == Guid.Empty)
            throw new ArgumentException("An activation identity is required.", nameof(activationId));

        string project = Path.GetFullPath(projectDirectory);
        string workflowId = activationId.ToString("N");
        string existing = Path.Combine(
            project, ".torlavo", "design-workflows", workflowId, "design-spec.json");
        // Serializing and deserializing makes a deep copy. Later changes to the caller's
        // configuration then cannot alter the spec that is bound and hashed.
        var spec = JsonSerializer.Deserialize<DesignSpec>(
            JsonSerializer.Serialize(configuration))!;
        var workflow = new DesignWorkflow
        {
            ProjectPath = project,
            WorkflowId = workflowId,
            BoardFamily = spec.BoardFamily,
            Spec = spec,
        };
        // The completeness check inspects the workflow as if it were in requirements intake, so
        // the stage is marked in progress before the check runs.
        workflow.StageStatuses[WorkflowStage.RequirementsIntake] = StageStatus.InProgress;
        var (complete, missing) = DesignSpecService.CheckCompleteness(workflow);
        if (!complete)
            throw new InvalidOperationException("Prepare the design configuration first: " + string.Join(", ", missing));
        cancellationToken.ThrowIfCancellationRequested();

        // Binding is attempted only when no spec file exists yet. Otherwise, the existing
        // publication is loaded and checked against this plan.
        if (!File.Exists(existing))
        {
            try
            {
                await SpecificationRunBinding.BindPlanAsync(
                    workflow, specificationWorkflowId, plan, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException && File.Exists(existing))
            {
                // A competing preparation published the same workflow first. The load below
                // decides whether this exact plan is its proven connector.
            }
        }
        // The workflow is reloaded from disk even after binding it here, so this method returns
        // the same published state for both winner and loser.
        var published = await new DesignWorkflowService().LoadWorkflowAsync(project, workflowId).ConfigureAwait(false)
            ?? throw new InvalidDataException("The activated workflow was not published completely.");
        var context = SpecificationRunBinding.Open(published)
            ?? throw new InvalidDataException("This activation identity already names an unbound workflow.");
        // The configuration hash is compared as well as the plan. This way the same plan prepared
        // with a different configuration is refused, and the earlier execution is left untouched.
        if (context.Input.SpecificationWorkflowId != specificationWorkflowId
            || context.Input.Origin is not { } publishedOrigin
            || publishedOrigin.Identity != plan
            || publishedOrigin.ConfigurationHash != SpecificationRunBinding.ConfigurationHash(spec))
        {
            throw new InvalidOperationException(
                "This activation identity belongs to a different plan or preparation. Its existing execution was preserved.");
        }

        // The service is switched to the workflow only after every identity check has passed.
        service.CurrentWorkflow = published;
        return published;
    }
}
