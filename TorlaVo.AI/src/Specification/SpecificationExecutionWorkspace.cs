using LibGit2Sharp;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// The Git working tree a specification run executes in: the project commit it starts from and
/// the outputs each stage hands to the run's commit.
/// </summary>
internal static partial class SpecificationExecutionWorkspace
{
    /// <summary>
    /// The full identity of the project commit a run of <paramref name="plan"/> starts from: the
    /// given commit when one is named (it must be an exact 40-character commit ID the repository
    /// holds), otherwise the commit the repository's HEAD points at.
    /// </summary>
    public static string ProjectCommit(string project, SpecificationRunPlanView plan, string? projectCommit)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(project);
        ArgumentNullException.ThrowIfNull(plan);
        using var repository = new Repository(project);
        if (projectCommit is null)
            return repository.Head.Tip?.Sha ??
                   throw new InvalidOperationException("The project has no commit to run " + plan.Plan.Name + " from. Commit the project first.");
        if (projectCommit.Length != 40 || !projectCommit.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
            throw new ArgumentException("Use an exact lowercase 40-character project commit ID.", nameof(projectCommit));
        return repository.Lookup<Commit>(projectCommit)?.Sha ??
               throw new InvalidDataException("The reviewed project commit is missing from the repository.");
    }

    /// <summary>
    /// Stages a stage's outputs, with the workflow's saved record when it is on disk, in the index
    /// of the run's working tree, so the run's commit carries what the saved workflow lists. Every
    /// output must be an existing file inside the working tree that Git does not ignore.
    /// </summary>
    public static void StageOutputs(string projectPath, string workflowId, IEnumerable<string> outputs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
        ArgumentNullException.ThrowIfNull(outputs);
        using var repository = new Repository(projectPath);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(repository.Info.WorkingDirectory
            ?? throw new InvalidOperationException("A specification run executes in a working tree, not a bare repository.")));
        var workflowRecord = Path.Combine(root, ".torlavo", "design-workflows", workflowId, "design-spec.json");
        var paths = new List<string>();
        var staged = File.Exists(workflowRecord) ? outputs.Append(workflowRecord) : outputs;
        foreach (var output in staged)
        {
            var full = Path.GetFullPath(Path.IsPathRooted(output) ? output : Path.Combine(root, output));
            var relative = Path.GetRelativePath(root, full);
            if (relative == "." || Path.IsPathRooted(relative) || relative == ".." ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidOperationException("A run output lies outside its working tree: " + output);
            if (!File.Exists(full))
                throw new FileNotFoundException("A run output to stage is missing.", full);
            relative = relative.Replace(Path.DirectorySeparatorChar, '/');
            if (repository.Ignore.IsPathIgnored(relative))
                throw new InvalidOperationException("Git ignores the run output " + relative + "; update the project's ignore rules.");
            paths.Add(relative);
        }
        Commands.Stage(repository, paths.Distinct(StringComparer.Ordinal));
    }
}
