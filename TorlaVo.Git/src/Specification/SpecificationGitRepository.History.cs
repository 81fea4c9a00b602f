/*
 * Pages through the retained checkpoint history of one specification workflow stored in Git.
 * HistoryPage picks a ref set, which is a tracked draft, the draft ref, or every baseline tag of
 * the workflow. It fingerprints that set, turns each ref into a starting commit, and walks
 * first-parent chains for commits that changed the design package or the flow arrangement. When
 * baselines are involved, the walk is fully read and sorted by manifest revision; otherwise it
 * streams lazily and stops once a page is full. The fingerprint is checked again after the walk
 * and returned with the page's last commit as the continuation.
 */
using System.Text.Json;
using LibGit2Sharp;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository
{
    /// <summary>
    /// Reads one bounded page of retained automatic checkpoints and frozen save points from the exact
    /// ref set that supplied the workflow head.
    /// </summary>
    public SpecificationHistoryPage HistoryPage(
        SpecificationHistoryQuery query,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        query.Validate(_workflowId);
        token.ThrowIfCancellationRequested();
        using var repository = OpenRepository();
        var references = HistoryReferences(repository, query.TrackedSource);
        // The hash covers the workflow id and every ordered ref name and target, so a caller
        // holding an earlier page's hash notices any ref added, removed or moved before
        // continuing.
        var refs = HistoryReferenceHash(references);
        if (query.ExpectedRefHash is not null && query.ExpectedRefHash != refs)
            throw new InvalidOperationException(
                "The saved version history changed. Refresh it before loading older versions.");

        // currentTarget is set only when the whole set is the single draft ref; a tracked source
        // or any set of baseline tags yields null, even with one entry.
        var currentTarget = query.TrackedSource is null &&
            references is [{ Name: var currentRef, Target: var currentObject }] &&
            currentRef == DraftRef ? currentObject : null;
        var roots = new List<string>();
        foreach (var catalog in references)
        {
            token.ThrowIfCancellationRequested();
            if (catalog.Name.StartsWith("refs/tags/", StringComparison.Ordinal))
            {
                // The name is stripped of refs/tags/ and then of spec-baselines/{workflow}/, so
                // refs/tags/spec-baselines/w/v1 opens baseline v1. The tag object must still be
                // the one the ref points to, and the walk starts at the baseline's content commit
                // rather than at the tag.
                var name = catalog.Name["refs/tags/".Length..][
                    ("spec-baselines/" + _workflowId + "/").Length..];
                var view = OpenBaseline(name, null);
                if (view.Identity.TagObjectId != catalog.Target)
                    throw new InvalidOperationException(
                        "The frozen history changed. Refresh its saved versions.");

                roots.Add(view.Identity.ContentCommit);
            }
            else
            {
                // Draft and tracked refs already point at a commit, so their target is the walk
                // root.
                roots.Add(catalog.Target);
            }
        }

        var checkpoints = new List<SpecificationCheckpoint>();
        // The sequence is lazy: no commit is read until the paging loop below enumerates it.
        var commits = HistoryCheckpointCommits(repository, roots, token);
        if (references.Any(static reference =>
                reference.Name.StartsWith("refs/tags/", StringComparison.Ordinal)))
        {
            // Commits from several baseline chains are merged with the newest revision first, and
            // the SHA breaks ties so the order stays the same across pages. This sort reads the
            // whole walk before the first page entry, and the dictionary parses each package blob
            // only once.
            var revisions = new Dictionary<ObjectId, long>();
            commits = commits.OrderByDescending(
                    commit => HistoryManifestRevision(commit, revisions))
                .ThenBy(static commit => commit.Sha, StringComparer.Ordinal);
        }

        // A continuation skips everything up to and including AfterCommit, because the matching
        // commit belongs to the previous page.
        var inPage = query.AfterCommit is null;
        string? nextCommit = null;
        foreach (var commit in commits)
        {
            token.ThrowIfCancellationRequested();
            if (!inPage)
            {
                inPage = commit.Sha == query.AfterCommit;
                continue;
            }
            // A page holds 32 entries, and a next cursor is set only when a 33rd commit exists;
            // exactly 32 remaining commits end with nextCommit null. Breaking here also ends the
            // lazy walk early when no sort was applied.
            if (checkpoints.Count == 32)
            {
                nextCommit = checkpoints[^1].CommitId;
                break;
            }
            var (revision, hash) = PackageRevision(commit);
            checkpoints.Add(new(commit.Sha, commit.Parents.FirstOrDefault()?.Sha, revision, hash, false));
        }
        // inPage stays false only when AfterCommit never appeared, and this includes an empty
        // history queried with a cursor.
        if (!inPage)
            throw new InvalidOperationException(
                "The selected continuation is not in this saved version history. Refresh the list.");

        // A background conversation commit can publish between the catalog and walk. Reject that
        // impossible pair without blocking primary design reads while the walk is in progress.
        if (!HistoryReferenceHash(HistoryReferences(repository, query.TrackedSource)).Equals(
                refs, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The saved version history changed while it was being read. Refresh the list.");
        }
        return new(currentTarget, checkpoints.AsReadOnly(),
            new(refs, nextCommit));
    }
    private IEnumerable<Commit> HistoryCheckpointCommits(
        Repository repository, List<string> roots, CancellationToken token)
    {
        // visited is shared by all roots, so a chain stops at the first commit already walked from
        // an earlier root; overlapping baselines are therefore not walked twice.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        foreach (var root in roots)
        {
            for (var commit = RequireCommit(repository, root);
                 commit is not null && visited.Add(commit.Sha);
                 commit = commit.Parents.FirstOrDefault())
            {
                token.ThrowIfCancellationRequested();
                // The count includes every visited commit, not just the yielded ones, so the
                // 10,001st distinct commit fails the walk.
                if (visited.Count > 10_000)
                    throw new InvalidDataException(
                        "The retained history exceeds the supported traversal budget.");
                var parent = commit.Parents.FirstOrDefault();
                var package = commit.Tree[_prefix + "design-package.json"];
                // A commit is a checkpoint when it has a package and either the package blob or
                // the flow arrangement blob differs from its first parent's. A parentless commit
                // with a package always qualifies, and an arrangement missing on both sides counts
                // as unchanged.
                if (package is not null &&
                    (package.Target.Id != parent?.Tree[_prefix + "design-package.json"]?.Target.Id ||
                        commit.Tree[_prefix + "presentation/flow-arrangement.json"]?.Target.Id !=
                            parent?.Tree[_prefix + "presentation/flow-arrangement.json"]?.Target.Id))
                {
                    yield return commit;
                }
            }
        }
    }

    /// <summary>
    /// Reads the top-level revision and designRevisionHash fields of the package JSON; GetProperty
    /// throws when either is absent.
    /// </summary>
    private (long Revision, DesignRevisionHash Hash) PackageRevision(Commit commit)
    {
        if (commit.Tree[_prefix + "design-package.json"]?.Target is not Blob blob)
            throw new InvalidDataException(
                "This commit does not contain the requested specification workflow.");
        using var stream = blob.GetContentStream();
        using var document = JsonDocument.Parse(stream);
        return (document.RootElement.GetProperty("revision").GetInt64(),
            DesignRevisionHash.Parse(document.RootElement.GetProperty("designRevisionHash").GetString()!));
    }

    /// <summary>
    /// Gives the baseline sort key from revisionRoot.revision, which is a different field from the
    /// one PackageRevision reads. The cast relies on HistoryCheckpointCommits yielding only commits
    /// that have a package entry.
    /// </summary>
    private long HistoryManifestRevision(Commit commit, Dictionary<ObjectId, long> revisions)
    {
        var blob = (Blob)commit.Tree[_prefix + "design-package.json"].Target;
        if (revisions.TryGetValue(blob.Id, out var value))
            return value;
        using var stream = blob.GetContentStream();
        using var document = JsonDocument.Parse(stream);
        value = document.RootElement.GetProperty("revisionRoot").GetProperty("revision").GetInt64();
        revisions.Add(blob.Id, value);
        return value;
    }

    /// <summary>Resolves the identical ordered identity/target inputs for both pages.</summary>
    private CatalogRef[] HistoryReferences(
        Repository repository,
        SpecificationTrackedDraftIdentity? source)
    {
        // A tracked source is checked by RequireTrackedDraft and used alone; otherwise the draft
        // ref wins, and baseline tags are listed only when no draft ref exists.
        if (source is not null)
        {
            RequireTrackedDraft(repository, source);
            return [new(source.Reference, source.CommitId)];
        }
        if (DirectTarget(repository, DraftRef) is { } draft)
            return [new(DraftRef, draft)];
        var prefix = "refs/tags/spec-baselines/" + _workflowId + "/";
        // Ordinal sorting makes the array order, and with it the hash, independent of the order
        // ReferenceNames returns.
        return ReferenceNames(repository, [prefix])
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select(name => new CatalogRef(name,
                DirectTarget(repository, name)))
            .ToArray();
    }

    /// <summary>Hashes the workflow identity together with the exact ordered reference targets.</summary>
    private string HistoryReferenceHash(CatalogRef[] references) =>
        CanonicalDesignJson.ComputeHash(new { w = _workflowId, references }).ToString();
}
