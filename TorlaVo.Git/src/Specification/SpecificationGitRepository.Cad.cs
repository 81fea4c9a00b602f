using LibGit2Sharp;
using TorlaVo.Git.Design;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository
{
    /// <summary>
    /// Reads every tracked CAD source from its bound project path at the tracked branch's tip, or
    /// at <paramref name="branchCommit"/> when a checked report named one, and reports the
    /// captured files against the retained sources. Nothing is written.
    /// </summary>
    private TrackedCadCapture CaptureTrackedCad(
        SpecificationSnapshot snapshot, string? branchCommit, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var tracking = SpecificationCadTracking.Read(snapshot)
            ?? throw new InvalidOperationException("Map the CAD sources to project files before checking them.");
        using var repository = OpenRepository();
        Commit commit;
        if (branchCommit is not null)
        {
            commit = RequireCommit(repository, branchCommit);
        }
        else
        {
            // A blank branch follows whichever branch the project has checked out.
            var branch = string.IsNullOrWhiteSpace(tracking.Branch) ? repository.Head : repository.Branches[tracking.Branch];
            commit = branch?.Tip ?? throw new InvalidOperationException(
                "The tracked CAD branch has no commit. Choose a committed branch for the CAD sources.");
        }
        var project = _projectDirectory.Replace('\\', '/').TrimEnd('/');
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var binding in tracking.Bindings)
        {
            token.ThrowIfCancellationRequested();
            var path = ArtifactPath(binding.ProjectPath, project)
                ?? throw new InvalidDataException("A tracked CAD path must stay inside the project: " + binding.ProjectPath);
            // A bound path with no regular file at the commit is left out; the report names it.
            if (commit[path] is not { Target: Blob blob, Mode: Mode.NonExecutableFile or Mode.ExecutableFile }) continue;
            if (blob.Size > ExecutionArtifactLimit)
                throw new InvalidDataException("A tracked CAD source exceeds the supported size: " + path);
            files[binding.SourceName] = BlobBytes(blob);
        }
        return new(SpecificationCadTrackingReport.Create(snapshot, tracking, commit.Sha, files), files);
    }
}
