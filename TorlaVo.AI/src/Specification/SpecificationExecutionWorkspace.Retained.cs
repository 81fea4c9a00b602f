using LibGit2Sharp;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

internal static partial class SpecificationExecutionWorkspace
{
    /// <summary>
    /// The isolated working tree and AI task branch one admitted activation executes in:
    /// <c>work/&lt;activation&gt;</c> on <c>ai/&lt;activation&gt;</c>. The execution must be the
    /// activation's own workflow, or the workflow it resumes.
    /// </summary>
    public static RetainedExecution Retained(
        string project, string workflow, SpecificationRunPlanIdentity plan, string projectCommit,
        Guid activationId, string work, SpecificationExecutionIdentity identity, SpecificationExecutionIdentity? resumeFrom)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(workflow);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectCommit);
        ArgumentNullException.ThrowIfNull(identity);
        if (identity.WorkflowId != (resumeFrom?.WorkflowId ?? activationId.ToString("N")))
            throw new InvalidDataException("The retained execution belongs to a different activation.");
        return new(project, Path.Combine(work, activationId.ToString("N")), "ai/" + activationId.ToString("N"));
    }

    /// <summary>A retained execution's working tree and branch, publishable to its bare repository.</summary>
    internal sealed class RetainedExecution(string repository, string directoryPath, string branchName)
    {
        public string DirectoryPath { get; } = directoryPath;
        public string BranchName { get; } = branchName;

        /// <summary>
        /// Pushes the committed execution to the bare repository under <see cref="BranchName"/>;
        /// the branch tip in the working tree must be that commit, and the push only fast-forwards.
        /// </summary>
        public void Publish(string commitId, CancellationToken token)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(commitId);
            token.ThrowIfCancellationRequested();
            var target = "refs/heads/" + BranchName;
            using (var source = new Repository(DirectoryPath))
            {
                if (source.Branches[BranchName]?.Tip?.Sha != commitId)
                    throw new InvalidDataException("The retained branch does not hold the committed execution.");
                // The working tree was fetched from the bare repository as its origin.
                var origin = source.Network.Remotes["origin"];
                if (origin is null || Path.TrimEndingDirectorySeparator(Path.GetFullPath(origin.Url)) != Path.TrimEndingDirectorySeparator(Path.GetFullPath(repository)))
                    throw new InvalidDataException("The retained working tree was not fetched from this repository.");
                source.Network.Push(origin, target + ":" + target);
            }
            using var bare = new Repository(repository);
            if (bare.Refs[target]?.TargetIdentifier != commitId)
                throw new InvalidOperationException("The bare repository did not take the committed execution.");
        }
    }
}
