using LibGit2Sharp;

namespace TorlaVo.Git;

/// <summary>
/// Wraps the LibGit2Sharp repository of one project directory: branches, staging, commits,
/// diffs and merges. Repository-relative paths use forward-slash separators.
/// </summary>
public sealed class GitService : IDisposable
{
    private readonly Repository? _repo;

    /// <param name="workingDirectory">The project directory; it is opened when it holds a Git repository.</param>
    public GitService(string workingDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        WorkingDirectory = workingDirectory;
        if (Repository.IsValid(workingDirectory))
            _repo = new Repository(workingDirectory);
    }

    public string WorkingDirectory { get; }

    public bool IsOpen => _repo is not null;

    private Repository Repo => _repo ?? throw new InvalidOperationException("No Git repository is open.");

    /// <summary>No staged, modified, deleted or untracked (non-ignored) files.</summary>
    public bool IsClean => !Repo.RetrieveStatus(StatusOptions()).IsDirty;

    public bool IsHeadDetached => Repo.Info.IsHeadDetached;

    /// <summary>The checked-out branch, or null when HEAD is detached or no repository is open.</summary>
    public string? CurrentBranch => _repo is null || _repo.Info.IsHeadDetached ? null : _repo.Head.FriendlyName;

    /// <summary>The SHA of the HEAD commit, or null on an unborn branch.</summary>
    public string? HeadCommitSha => _repo?.Head.Tip?.Sha;

    public void EnableLongPathSupport() => EnableLongPathSupport(Repo);

    /// <summary>
    /// Sets core.longpaths in the repository configuration on Windows, so paths beyond
    /// MAX_PATH can be checked out.
    /// </summary>
    public static void EnableLongPathSupport(Repository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        if (OperatingSystem.IsWindows() && repository.Config.Get<bool>("core.longpaths")?.Value != true)
            repository.Config.Set("core.longpaths", true, ConfigurationLevel.Local);
    }

    /// <summary>Creates a branch at the HEAD commit without checking it out.</summary>
    public void CreateBranch(string branchName) => Repo.CreateBranch(branchName);

    /// <summary>Checks out a local branch, discarding working-tree changes to tracked files.</summary>
    public void CheckoutBranch(string branchName) =>
        Commands.Checkout(Repo, LocalBranch(branchName), new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force });

    /// <summary>
    /// Checks out a local branch only while its tip is the expected commit. The checkout is not
    /// forced: working-tree changes that conflict with the branch make it fail.
    /// </summary>
    public void CheckoutBranchAtExpectedTip(string branchName, string expectedTipSha)
    {
        var branch = LocalBranch(branchName);
        if (!string.Equals(branch.Tip?.Sha, expectedTipSha, StringComparison.Ordinal))
            throw new InvalidOperationException($"Branch '{branchName}' is not at the expected commit {expectedTipSha}.");
        Commands.Checkout(Repo, branch);
    }

    public void DeleteBranch(string branchName) => Repo.Branches.Remove(branchName);

    public string? GetBranchTipSha(string branchName) => Repo.Branches[branchName]?.Tip?.Sha;

    public void StageAll() => Commands.Stage(Repo, "*");

    /// <summary>Stages exactly the given paths (additions, modifications and removals).</summary>
    public void StageTransactionPaths(IEnumerable<string> repositoryRelativePaths) =>
        Commands.Stage(Repo, repositoryRelativePaths, new StageOptions
        {
            ExplicitPathsOptions = new ExplicitPathsOptions { ShouldFailOnUnmatchedPath = false },
        });

    /// <summary>Commits the index to the current branch and returns the new commit SHA.</summary>
    public string Commit(string message)
    {
        var signature = NewSignature();
        return Repo.Commit(message, signature, signature).Sha;
    }

    /// <summary>
    /// Paths that differ between HEAD, the index and the working tree (untracked included,
    /// ignored excluded), sorted ordinally. A rename shows as its old and new path.
    /// </summary>
    public IReadOnlyList<string> GetWorkingChangedPaths() =>
        Repo.RetrieveStatus(StatusOptions())
            .Where(entry => entry.State is not FileStatus.Unaltered and not FileStatus.Ignored)
            .Select(entry => entry.FilePath.Replace('\\', '/'))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Whether every path's working file equals its content in the commit (as it would be checked
    /// out), and a path missing from the commit is missing from the working tree.
    /// </summary>
    public bool WorkingPathsMatchCommit(string commitSha, IEnumerable<string> repositoryRelativePaths)
    {
        var commit = Repo.Lookup<LibGit2Sharp.Commit>(commitSha)
            ?? throw new InvalidOperationException($"Commit {commitSha} not found.");
        foreach (var path in repositoryRelativePaths)
        {
            var fullPath = Path.Combine(Repo.Info.WorkingDirectory, path);
            if (commit[path]?.Target is not Blob blob)
            {
                if (File.Exists(fullPath) || Directory.Exists(fullPath)) return false;
                continue;
            }
            if (!File.Exists(fullPath)) return false;
            using var expected = new MemoryStream();
            blob.GetContentStream(new FilteringOptions(path)).CopyTo(expected);
            if (!expected.ToArray().AsSpan().SequenceEqual(File.ReadAllBytes(fullPath))) return false;
        }
        return true;
    }

    /// <summary>The newest <paramref name="count"/> commits reachable from HEAD.</summary>
    public IReadOnlyList<GitCommitInfo> GetLog(int count) =>
        Repo.Commits.Take(count).Select(commit => new GitCommitInfo(
            commit.Sha,
            commit.Id.ToString(7),
            commit.Author.Name,
            commit.Author.Email,
            commit.Author.When,
            commit.MessageShort,
            commit.Message,
            commit.Parents.Select(parent => parent.Sha).ToArray())).ToArray();

    /// <summary>The files a commit changed against its first parent (renames as delete plus add).</summary>
    public IReadOnlyList<GitCommitFileEntry> GetCommitFiles(string commitSha)
    {
        var commit = Repo.Lookup<LibGit2Sharp.Commit>(commitSha)
            ?? throw new InvalidOperationException($"Commit {commitSha} not found.");
        return Repo.Diff.Compare<TreeChanges>(commit.Parents.FirstOrDefault()?.Tree, commit.Tree,
                new CompareOptions { Similarity = SimilarityOptions.None })
            .Select(change => new GitCommitFileEntry(change.Path, ChangeType(change.Status)))
            .ToArray();
    }

    /// <summary>
    /// Changes from the tip of <paramref name="baseBranch"/> to HEAD, with the old and new
    /// content of each file.
    /// </summary>
    public List<GitDiffEntry> GetDiff(string baseBranch)
    {
        var baseTree = LocalBranch(baseBranch).Tip?.Tree;
        return Repo.Diff.Compare<TreeChanges>(baseTree, Repo.Head.Tip?.Tree)
            .Select(change => new GitDiffEntry(
                change.Path,
                ChangeType(change.Status),
                change.OldExists ? BlobText(change.OldOid) : string.Empty,
                change.Exists ? BlobText(change.Oid) : string.Empty))
            .ToList();
    }

    /// <summary>
    /// Checks out <paramref name="targetBranch"/> and merges <paramref name="sourceBranch"/> into
    /// it, fast-forwarding when possible.
    /// </summary>
    public void MergeBranch(string sourceBranch, string targetBranch)
    {
        var source = LocalBranch(sourceBranch);
        Commands.Checkout(Repo, LocalBranch(targetBranch));
        var result = Repo.Merge(source, NewSignature());
        if (result.Status == MergeStatus.Conflicts)
            throw new InvalidOperationException($"Merging '{sourceBranch}' into '{targetBranch}' produced conflicts.");
    }

    public void Dispose() => _repo?.Dispose();

    private Branch LocalBranch(string branchName) =>
        Repo.Branches[branchName] ?? throw new InvalidOperationException($"Branch '{branchName}' does not exist.");

    /// <summary>The configured user, else the same local identity the specification history uses.</summary>
    private Signature NewSignature()
    {
        var now = DateTimeOffset.UtcNow;
        return Repo.Config.BuildSignature(now) ?? new Signature("TorlaVo local user", "local-user@torlavo.local", now);
    }

    private string BlobText(ObjectId id) => Repo.Lookup<Blob>(id)?.GetContentText() ?? string.Empty;

    private static StatusOptions StatusOptions() => new()
    {
        IncludeIgnored = false,
        RecurseUntrackedDirs = true,
        DetectRenamesInIndex = false,
        DetectRenamesInWorkDir = false,
    };

    private static GitChangeType ChangeType(ChangeKind kind) => kind switch
    {
        ChangeKind.Added or ChangeKind.Copied => GitChangeType.Added,
        ChangeKind.Deleted => GitChangeType.Deleted,
        ChangeKind.Renamed => GitChangeType.Renamed,
        _ => GitChangeType.Modified,
    };
}
