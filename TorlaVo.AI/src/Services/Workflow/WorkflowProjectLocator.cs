namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Where a project's durable design bundle lies: exactly one
/// <c>.torlavo/design-workflows/&lt;id&gt;/design-spec.json</c> under the project directory.
/// </summary>
public sealed record WorkflowProjectLocationResult(
    WorkflowProjectLocationStatus Status,
    string? ProjectDirectory,
    string? WorkflowId,
    string? WorkflowFilePath,
    IReadOnlyList<string> CandidateWorkflowIds,
    string Diagnostic);

/// <summary>The outcome of activating a project's design bundle; <see cref="Workflow"/> is set only when activated.</summary>
public sealed record WorkflowProjectActivationResult(
    WorkflowProjectActivationStatus Status,
    TorlaVo.AI.Models.Workflow.DesignWorkflow? Workflow,
    IReadOnlyList<string> CandidateWorkflowIds,
    string Diagnostic);

/// <summary>
/// Finds a project's design bundle. The project is a directory or a file in it (the
/// <c>.kicad_pro</c>); its bundles are the <c>design-spec.json</c> files under
/// <c>.torlavo/design-workflows/</c>, one directory per workflow id. More than one is ambiguous and
/// none is chosen.
/// </summary>
public static class WorkflowProjectLocator
{
    public static WorkflowProjectLocationResult LocateExactlyOne(string projectPath)
    {
        string directory;
        try
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return Invalid("No project path was given.");
            }

            directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectPath));
            if (File.Exists(directory))
            {
                directory = Path.GetDirectoryName(directory)!;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            return Invalid($"The project path is invalid: {exception.Message}");
        }

        if (!Directory.Exists(directory))
        {
            return Invalid($"The project directory '{directory}' does not exist.");
        }

        string root = Path.Combine(directory, ".torlavo", "design-workflows");
        List<string> ids;
        try
        {
            ids = Directory.Exists(root)
                ? Directory.EnumerateDirectories(root)
                    .Where(candidate => File.Exists(Path.Combine(candidate, "design-spec.json")))
                    .Select(candidate => Path.GetFileName(candidate))
                    .Order(StringComparer.Ordinal)
                    .ToList()
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Invalid($"The design workflows of '{directory}' could not be listed: {exception.Message}");
        }

        return ids.Count switch
        {
            0 => new(WorkflowProjectLocationStatus.None, directory, null, null, ids, $"No design workflow is stored under '{root}'."),
            1 => new(WorkflowProjectLocationStatus.Resolved, directory, ids[0], Path.Combine(root, ids[0], "design-spec.json"), ids,
                $"Design workflow '{ids[0]}' found."),
            _ => new(WorkflowProjectLocationStatus.Ambiguous, directory, null, null, ids,
                $"{ids.Count} design workflows are stored under '{root}' ({string.Join(", ", ids)}); none is chosen."),
        };
    }

    private static WorkflowProjectLocationResult Invalid(string diagnostic) =>
        new(WorkflowProjectLocationStatus.Invalid, null, null, null, [], diagnostic);
}
