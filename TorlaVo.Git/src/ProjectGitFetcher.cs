using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace TorlaVo.Git;

/// <summary>
/// Clones a TorlaVoWeb-hosted bare repo for one project into a local super-project
/// cache directory and pulls updates from it. The repo lives under
/// <c>{apiBaseUrl}/git/{projectPublicId}.git</c>; the API key (
/// <see cref="TorlaVo.Core.ServerConfig.ApiKey"/>) is used as the bearer for libgit2's
/// <see cref="UsernamePasswordCredentials"/> flow (any non-empty username is accepted by the
/// server, so we use <c>x-token</c>).
///
/// One instance per (super-project, project) pair. The companion
/// <see cref="TorlaVo.Data.SuperProjectSync.ProjectSynchronizer"/> constructs this from each
/// <see cref="TorlaVo.Data.Entities.SuperProjectLink"/> row to drive checkouts; branch fetch
/// and branch checkout are implemented in this class because they're git-specific.
/// </summary>
public sealed class ProjectGitFetcher : IDisposable
{
    /// <summary>The remote name we register on the cloned repo. Keep the same name across the
    /// whole super-project tree (one <see cref="ProjectGitFetcher"/> per project, each registering
    /// the same remote name in its own repo) so callers don't have to track per-project names.</summary>
    public const string TorlaVoRemote = "torlavo";

    private static readonly Serilog.ILogger s_log = Serilog.Log.Logger.ForContext<ProjectGitFetcher>();

    private readonly string _remoteUrl;
    private readonly string _apiKey;
    private LibGit2Sharp.Repository? _repo;

    /// <param name="apiBaseUrl">TorlaVo API root, e.g. <c>https://server:5001</c>. Trailing slashes tolerated.</param>
    /// <param name="projectPublicId">The TorlaVo project's public ID (
    /// <see cref="TorlaVo.Data.Entities.SuperProjectLink.ProjectPublicId"/>).</param>
    /// <param name="apiKey">Bearer for the read-access endpoints. Same value as
    /// <see cref="TorlaVo.Core.ServerConfig.ApiKey"/>.</param>
    public ProjectGitFetcher(string apiBaseUrl, Guid projectPublicId, string apiKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiBaseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        _remoteUrl = $"{apiBaseUrl.TrimEnd('/')}/git/{projectPublicId:N}.git";
        _apiKey = apiKey;
    }

    public string RemoteUrl => _remoteUrl;

    /// <summary>
    /// List the remote branches the server currently advertises for this project. Returns
    /// short names (<c>main</c>, not <c>refs/heads/main</c>) so callers can present them
    /// directly. Buckets and PRs both end up as branches in this list — bucket branches use
    /// the <c>&lt;project&gt;/bucket/&lt;issue&gt;</c> naming convention (per
    /// <see cref="TorlaVo.Data.Helpers.BranchNameHelper"/>).
    /// </summary>
    public IReadOnlyList<RemoteBranchInfo> ListRemoteBranches()
    {
        try
        {
            var refs = Repository.ListRemoteReferences(_remoteUrl, ApiKeyCredentialsHandler).ToList();

            // HEAD is a symbolic ref the server publishes automatically; libgit2 surfaces it
            // alongside the real refs/heads/* entries. Resolve it here so callers can preselect
            // the project's default branch. ToList() materialises the refspec sequence so the
            // Where/Select chain below iterates an IEnumerable rather than re-querying.
            string? headTarget = null;
            foreach (var r in refs)
            {
                // The first symbolic HEAD found wins; the loop stops there, and non-symbolic
                // entries are skipped.
                if (!r.IsLocalBranch
                    && string.Equals(r.CanonicalName, "HEAD", StringComparison.Ordinal)
                    && r is SymbolicReference sym)
                {
                    headTarget = sym.TargetIdentifier;
                    break;
                }
            }

            // Sorting false before true with OrderByDescending puts the default branch first, and
            // the case-insensitive ThenBy orders the rest, so "Main" and "main" sit next to each
            // other.
            return refs
                .Where(r => r.CanonicalName.StartsWith("refs/heads/", StringComparison.Ordinal))
                .Select(r =>
                {
                    // Slicing off the 11-character "refs/heads/" prefix turns "refs/heads/main"
                    // into "main"; a nested name such as "refs/heads/a/bucket/7" keeps its slashes
                    // as "a/bucket/7".
                    var name = r.CanonicalName["refs/heads/".Length..];
                    // A ref that is not a DirectReference reports an empty tip SHA rather than
                    // null, so TipSha is never null.
                    var target = r is DirectReference direct ? direct.TargetIdentifier : string.Empty;
                    // Only the branch HEAD points at is flagged; if the server sends no symbolic
                    // HEAD, every entry is false and the list is purely alphabetical.
                    var isHead = headTarget != null
                        && string.Equals(headTarget, r.CanonicalName, StringComparison.Ordinal);
                    return new RemoteBranchInfo(name, target, isHead);
                })
                .OrderByDescending(b => b.IsHead)
                .ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException(BuildAuthHint(ex.Message), ex);
        }
    }

    /// <summary>Clone the remote into <paramref name="targetDir"/>. If the directory already
    /// contains a repo, this just opens it and fetches. Connection errors surface as
    /// <see cref="InvalidOperationException"/> with a friendlier message than libgit2's
    /// default — the server log has the full stack trace.</summary>
    public string EnsureCloned(string targetDir, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDir);
        Directory.CreateDirectory(targetDir);

        // An existing valid repo is only opened and fetched, never re-cloned, so local branches
        // and commits in the cache survive.
        if (Repository.IsValid(targetDir))
        {
            progress?.Report("Fetching latest from server…");
            // The handle is kept in _repo for CheckoutBranch and is released by Dispose; a second
            // EnsureCloned call replaces it without disposing the previous one.
            _repo = new Repository(targetDir);
            GitService.EnableLongPathSupport(_repo);
            EnsureRemote(_repo, _remoteUrl);
            try
            {
                FetchAll(_repo, ct);
            }
            catch (LibGit2SharpException ex)
            {
                throw new InvalidOperationException(BuildAuthHint(ex.Message), ex);
            }
            return targetDir;
        }

        // Partial / corrupted clone leftover. Without this, libgit2 fails with the misleading
        // "authentication required but no callback set" because the credential handler IS set
        // — what's actually wrong is a half-initialised .git directory in the way.
        if (Directory.EnumerateFileSystemEntries(targetDir).Any())
        {
            s_log.Warning("Cache directory {Dir} is non-empty but not a valid repo — wiping and re-cloning.", targetDir);
            progress?.Report("Cleaning partial clone state…");
            ResetCacheDir(targetDir);
        }

        progress?.Report($"Cloning {_remoteUrl}…");
        try
        {
            // Checkout is off, so the clone leaves the working directory without checked-out files
            // until CheckoutBranch chooses a branch.
            Repository.Clone(_remoteUrl, targetDir, new CloneOptions
            {
                FetchOptions = { CredentialsProvider = ApiKeyCredentialsHandler },
                Checkout = false,
            });
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException(BuildAuthHint(ex.Message), ex);
        }
        _repo = new Repository(targetDir);
        GitService.EnableLongPathSupport(_repo);
        // libgit2's clone defaults the remote name to "origin" — rename in-place to our
        // canonical name so the per-project layout is consistent across the tree.
        if (_repo.Network.Remotes["origin"] != null && _repo.Network.Remotes[TorlaVoRemote] == null)
            _repo.Network.Remotes.Rename("origin", TorlaVoRemote);
        // Called even after the rename so the remote URL always matches _remoteUrl exactly,
        // compared ordinally.
        EnsureRemote(_repo, _remoteUrl);
        s_log.Information("Cloned {Url} into {Path}", _remoteUrl, targetDir);
        return targetDir;
    }

    /// <summary>
    /// Create a local branch at the named remote branch (or reuse the existing local one) and
    /// check it out. When <paramref name="createFromBase"/> is provided and the new branch
    /// doesn't exist, we branch off the local equivalent of that base (or its remote-tracking
    /// branch when there is no local one).
    ///
    /// Returns the local commit SHA the branch is now pointing at — the sync service stores
    /// this in <c>SuperProjectLink.LastSyncCommit</c> and surfaces it in the sync status panel.
    /// </summary>
    public CheckoutResult CheckoutBranch(string branchName, string? createFromBase, IProgress<string>? progress = null)
    {
        var repo = _repo ?? throw new InvalidOperationException("Repository hasn't been opened — call EnsureCloned first.");
        ArgumentException.ThrowIfNullOrWhiteSpace(branchName);

        var local = repo.Branches[branchName];
        var createdNew = false;

        if (createFromBase != null)
        {
            // An explicit base never reuses an existing branch; it throws instead, so a stale
            // local branch is never silently checked out as the new one.
            if (local != null)
                throw new InvalidOperationException($"Cannot create branch '{branchName}': a local branch with that name already exists.");
            // Try local first, then fall back to the remote-tracking branch the fetcher just synced.
            var baseBranch = repo.Branches[createFromBase] ?? repo.Branches[$"{TorlaVoRemote}/{createFromBase}"]
                ?? throw new InvalidOperationException($"Base branch '{createFromBase}' not found locally or on the remote.");
            progress?.Report($"Creating branch {branchName} from {createFromBase}…");
            local = repo.CreateBranch(branchName, baseBranch.Tip);
            createdNew = true;
        }
        else if (local == null)
        {
            // No local branch with this name yet. Check if the remote tracking branch exists
            // (the normal case after a fresh fetch of a bucket branch) and create a local
            // tracking branch from it.
            var remoteBranch = repo.Branches[$"{TorlaVoRemote}/{branchName}"]
                ?? throw new InvalidOperationException($"Branch '{branchName}' not found locally or on the remote.");
            progress?.Report($"Creating local tracking branch for {branchName}…");
            local = repo.CreateBranch(branchName, remoteBranch.Tip);
            // Only branches created from the remote get upstream tracking; branches created from a
            // base have none.
            repo.Branches.Update(local, b => b.TrackedBranch = remoteBranch.CanonicalName);
            createdNew = true;
        }

        // Only checkout if HEAD isn't already on the target. This skips the (potentially
        // expensive) workdir update on re-runs of SyncNow against an already-checked-out
        // branch — the state is already correct, so there's nothing to do.
        var alreadyHead = !createdNew && string.Equals(repo.Head?.FriendlyName, branchName, StringComparison.Ordinal);
        if (!alreadyHead)
        {
            progress?.Report($"Checking out {branchName}…");
            // CheckoutModifiers.None does not force the checkout, so uncommitted changes that
            // conflict with the target make the checkout fail rather than be overwritten.
            Commands.Checkout(repo, local, new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.None });
        }

        // The seven-character slice assumes a full SHA; an unborn branch with no tip logs
        // "<empty>" and returns an empty CommitSha.
        s_log.Information("Checked out {Branch} ({Tip}) — {Action}", branchName, local.Tip?.Sha[..7] ?? "<empty>", createdNew ? "created" : "existing");
        return new CheckoutResult(branchName, local.Tip?.Sha ?? string.Empty, createdNew);
    }

    public sealed record RemoteBranchInfo(string Name, string TipSha, bool IsHead);

    /// <summary>Result of <see cref="CheckoutBranch"/>: the branch that's now checked out and the
    /// commit it pointed at — matches what the server's <c>BranchListEndpoint</c> reported, so the
    /// caller can compare against the server's <c>HeadSha</c> to confirm sync or detect drift.</summary>
    public sealed record CheckoutResult(string BranchName, string CommitSha, bool CreatedNew);

    // ── Helpers ────────────────────────────────────────────────────────

    /// <summary>Wipe the contents of a directory tree without removing the directory itself
    /// (so any external file handles or watchers survive). The FileAttributes.ReadOnly bit is
    /// cleared first because git's pack files are written read-only and an unguarded
    /// <see cref="File.Delete"/> on those raises UnauthorizedAccess.</summary>
    private static void ResetCacheDir(string targetDir)
    {
        foreach (var file in Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories))
        {
            var attrs = File.GetAttributes(file);
            // Clearing read-only first matters because Directory.Delete with recursive set fails
            // on read-only files on Windows.
            if ((attrs & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(targetDir))
        {
            if (Directory.Exists(entry))
                Directory.Delete(entry, recursive: true);
            else
                File.Delete(entry);
        }
    }

    private static void EnsureRemote(Repository repo, string targetUrl)
    {
        var existing = repo.Network.Remotes[TorlaVoRemote];
        if (existing == null)
        {
            repo.Network.Remotes.Add(TorlaVoRemote, targetUrl);
            return;
        }
        if (!string.Equals(existing.Url, targetUrl, StringComparison.Ordinal))
            repo.Network.Remotes.Update(TorlaVoRemote, r => r.Url = targetUrl);
    }

    private void FetchAll(Repository repo, CancellationToken ct)
    {
        // Cancellation is only checked before the fetch starts; a fetch already running is not
        // interrupted by the token.
        ct.ThrowIfCancellationRequested();
        var fetchOpts = new FetchOptions
        {
            CredentialsProvider = ApiKeyCredentialsHandler,
            Prune = true,
        };
        // The remote's own configured refspecs are reused, and Prune drops remote-tracking
        // branches the server no longer advertises.
        var localRefSpecs = repo.Network.Remotes[TorlaVoRemote].FetchRefSpecs
            .Select(s => s.Specification);
        Commands.Fetch(repo, TorlaVoRemote, localRefSpecs, fetchOpts, logMessage: null);
    }

    /// <summary>x-token username is just a placeholder; the server reads the actual API key from
    /// the Authorization header (same scheme we use on every other API call).</summary>
    private CredentialsHandler ApiKeyCredentialsHandler =>
        (url, fromUrl, types) => new UsernamePasswordCredentials { Username = "x-token", Password = _apiKey };

    /// <summary>Map libgit2's terse error messages into something actionable for the end user.</summary>
    private static string BuildAuthHint(string libgit2Message)
    {
        // Checking "authentication" or "401" before "connection" means a message containing both
        // is reported as an auth failure.
        if (libgit2Message.Contains("authentication", StringComparison.OrdinalIgnoreCase)
            || libgit2Message.Contains("401", StringComparison.Ordinal))
            return $"Authentication failed. Check that your API key is valid and has read access for this project. ({libgit2Message})";
        if (libgit2Message.Contains("could not resolve host", StringComparison.OrdinalIgnoreCase)
            || libgit2Message.Contains("connection", StringComparison.OrdinalIgnoreCase))
            return $"Cannot reach the TorlaVoWeb server. Verify the endpoint and your network. ({libgit2Message})";
        // Any other message passes through unchanged, and the original exception stays attached as
        // the inner exception.
        return libgit2Message;
    }

    public void Dispose()
    {
        _repo?.Dispose();
        // Clearing the field makes a repeat Dispose harmless and makes CheckoutBranch throw until
        // EnsureCloned runs again.
        _repo = null;
    }
}
