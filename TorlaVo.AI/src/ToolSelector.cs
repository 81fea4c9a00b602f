namespace TorlaVo.AI;

/// <summary>
/// Selects which SK plugins (tool schemas) to pass to the API based on context.
/// The kernel still has ALL plugins registered for execution — only the declaration
/// sent to the API is filtered.
/// </summary>
public static class ToolSelector
{
    /// <summary>
    /// Plugin class names whose tools are advertised to the main agent.
    /// </summary>
    private static readonly HashSet<string> s_mainAgentPlugins = new(StringComparer.OrdinalIgnoreCase)
    {
        // Tier 0 meta-tools
        "ViewPlugin", "UserChoicePlugin", "AnnotationOverlayPlugin",
        // Workspace / project
        "WorkspacePlugin",
        // Board / schematic
        "BoardPlugin", "SchematicPlugin",
        // Validation
        "DrcPlugin", "ErcPlugin",
        // Simulation
        "SimulationPlugin",
        // Cross-domain analysis tools
        "CrossReferencePlugin", "NetInspectorPlugin",
        // Utility
        "CalculatorPlugin",
        // FileSystem read — Git workflow info, config-file diffs (DesignRelease, layout)
        "FileSystemPlugin",
        // Git — read-only repo tools
        "GitPlugin",
        // Sub-agent delegation
        "SubAgentPlugin",
        // Analysis / knowledge tools
        "ComponentAnalysisPlugin", "FileAnalysisPlugin",
        "DatasheetAnalysisPlugin", "CorpusReviewPlugin",
        // Project scaffolding (single/module/batch initialization)
        "ProjectScaffoldingPlugin",
        // Design specification
        "DesignSpecPlugin",
        // Design lifecycle workflow
        "DesignWorkflowPlugin",
        // Pin allocation persistence (load/save side files)
        "PinAllocationPlugin",
        // Workflow stage pushers
        "ComponentSelectionPlugin", "SchematicGenerationPlugin",
        "BoardPlacementPlugin", "LayoutOptimizationPlugin",
        // Observation, flattening, and terminal export/completion operations
        "WorkflowProductionExportPlugin",
    };

    /// <summary>
    /// Returns the subset of plugin objects that should be advertised to the API.
    /// </summary>
    public static object[] Select(object[] allPlugins, bool hasBoardActive, bool hasSchematicActive, string userMessage)
    {
        // Matching uses the runtime type's simple name and ignores case, so a plugin whose class
        // is not listed is never advertised no matter the board, schematic or message arguments,
        // and a same-named class in another namespace would pass.
        return allPlugins.Where(p => s_mainAgentPlugins.Contains(p.GetType().Name)).ToArray();
    }

}
