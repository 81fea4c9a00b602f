/*
 * Runs the production export stage of a design run and keeps a record of the package for Git.
 * PublishAsync checks for an open run, an active task branch and a run bound to ProductionExport.
 * It then drives WorkflowProductionExportPlugin with two callbacks. The publish callback records
 * the result in a shared local and rewrites preflight failures. The completion callback then
 * retains the package and completes the stage. RetainAsync writes a canonical JSON index of the
 * package and stages it with the census.
 */
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Git.Specification;
using TorlaVo.Specification;
namespace TorlaVo.AI.Specification;
/// <summary>Final production publication stage and Git package twin.</summary>
internal static class SpecificationProductionPublication
{
    public static Task<WorkflowProductionExportOutcome> PublishAsync(DesignWorkflowService service, string directory)
    {
        var workflow = service.CurrentWorkflow ?? throw new InvalidOperationException("Open the design run first.");
        TorlaVo.Git.AiTaskBranchManager.RequireActiveExecution(workflow.ProjectPath);
        SpecificationRunBinding.RequireExecution(workflow, TorlaVo.AI.Models.Workflow.WorkflowStage.ProductionExport);
        WorkflowProductionExportResult? published = null;
        var plugin = new WorkflowProductionExportPlugin(service, null, TimeProvider.System,
            (candidate, parent, name, prefix, request) =>
            {
                // Storing the result here is what lets the completion callback find the package;
                // if that callback runs without it, it throws.
                try { return published = WorkflowProductionExportService.Publish(candidate, parent, name, prefix, request); }
                catch (TorlaVo.Core.Export.FabricationExportPreflightException exception) { throw new InvalidOperationException("Manufacturing preflight needs attention: " + string.Join("; ", exception.Issues.Select(issue => issue.Code + ": " + issue.Message)), exception); }
            },
            async (candidate, controls) =>
            {
                await RetainAsync(candidate, published ?? throw new InvalidOperationException("The production package was not observed.")).ConfigureAwait(false);
                await DesignWorkflowService.CompleteStageAsync(candidate, TorlaVo.AI.Models.Workflow.WorkflowStage.ProductionExport, controls, null, true).ConfigureAwait(false);
            });
        return plugin.PublishCurrentAsync(directory, "");
    }
    private static async Task RetainAsync(TorlaVo.AI.Models.Workflow.DesignWorkflow workflow, WorkflowProductionExportResult package)
    {
        // Branch and run checks are repeated because the workflow passed in here comes from the
        // plugin, not from the earlier lookup.
        TorlaVo.Git.AiTaskBranchManager.RequireActiveExecution(workflow.ProjectPath);
        SpecificationRunBinding.RequireExecution(workflow, TorlaVo.AI.Models.Workflow.WorkflowStage.ProductionExport);
        var directory = Path.Combine(workflow.ProjectPath, ".torlavo", "design-workflows", workflow.WorkflowId);
        // Paths are stored relative and with forward slashes. For example, a package in
        // project/out/pkg is stored as "out/pkg", and the census is stored relative to the package
        // directory. The census size is read from disk.
        var index = new SpecificationProductionPackageIndex("torlavo.specification.production-index.v1", workflow.WorkflowId, ArtifactHash.Parse(workflow.SpecificationRunInputHash ?? throw new InvalidOperationException("The production run has no frozen input.")), Path.GetRelativePath(workflow.ProjectPath, package.FinalDirectoryPath).Replace('\\', '/'), new(Path.GetRelativePath(package.FinalDirectoryPath, package.CensusPath).Replace('\\', '/'), package.CensusContentHash, new FileInfo(package.CensusPath).Length), package.Files.Select(file => new SpecificationProductionFile(file.RelativePath, file.ContentHash, file.ByteLength)).ToArray());
        index.Validate();
        // Every listed file and the census are read again and compared by size and hash. A file
        // changed since publishing stops retention before anything is written.
        foreach (var file in new[] { index.Census }.Concat(index.Files))
        {
            var bytes = await File.ReadAllBytesAsync(Path.Combine(package.FinalDirectoryPath, file.Path)).ConfigureAwait(false);
            if (bytes.Length != file.Size || ArtifactHash.Compute(bytes) != file.ContentHash) throw new InvalidDataException("A production file changed before Git retention: " + file.Path);
        }
        var inventoryPath = Path.Combine(directory, "production-package-index.json");
        var inventoryBytes = CanonicalDesignJson.SerializeToUtf8Bytes(index);
        // Running this again with an identical index rewrites the same bytes. A different index
        // for the same run is refused rather than overwritten.
        if (File.Exists(inventoryPath) && !((await File.ReadAllBytesAsync(inventoryPath).ConfigureAwait(false)).AsSpan().SequenceEqual(inventoryBytes))) throw new InvalidDataException("A different production package inventory is already retained for this execution.");
        await File.WriteAllBytesAsync(inventoryPath, inventoryBytes).ConfigureAwait(false);
        // Only the index and the census file are staged; the package files are covered through the
        // hashes in the index.
        SpecificationExecutionWorkspace.StageOutputs(workflow.ProjectPath, workflow.WorkflowId, [inventoryPath, package.CensusPath]);
    }
}
