using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Specification;

/// <summary>The schematic stage of a specification run as the qualified publication sees it.</summary>
internal static class SpecificationSchematicGeneration
{
    /// <summary>
    /// The files the schematic stage recorded beside its sheets (the persisted design and audits
    /// the board layout stage reads), kept in the stage's artifact list once a qualified package
    /// replaces the sheets. KiCad schematic documents and files inside the workflow's
    /// qualified package directory are left out: the package supplies those itself.
    /// </summary>
    internal static IReadOnlyList<string> RetainedLayoutArtifacts(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        if (!workflow.Artifacts.TryGetValue(WorkflowStage.SchematicGeneration, out var artifacts) || artifacts is null)
            return [];
        var packageDirectory = string.IsNullOrWhiteSpace(workflow.ProjectPath) || string.IsNullOrWhiteSpace(workflow.WorkflowId)
            ? null
            : Path.GetFullPath(Path.Combine(workflow.ProjectPath, ".torlavo", "design-workflows", workflow.WorkflowId, "schematic-package"))
              + Path.DirectorySeparatorChar;
        return artifacts
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Where(path => !path.EndsWith(".kicad_sch", StringComparison.OrdinalIgnoreCase))
            .Where(path => packageDirectory is null ||
                           !Path.GetFullPath(path).StartsWith(packageDirectory, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
