using LibGit2Sharp;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository
{
    /// <summary>
    /// Opens the workflow's snapshot at a commit of any repository, a staged transfer included,
    /// without reading or filling the snapshot caches.
    /// </summary>
    private SpecificationSnapshot SnapshotAtCommit(Commit commit)
    {
        if (commit.Tree[_prefix.TrimEnd('/')]?.Target is not Tree tree)
            throw new InvalidDataException("This commit does not contain the requested specification workflow.");
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        ReadTree(tree, string.Empty, files);
        return SpecificationSnapshot.Open(files);
    }

    /// <summary>Adds one regular file to a tree being built, refusing a path Git would ignore.</summary>
    private void IncludeBlob(Repository repository, TreeDefinition tree, string path, byte[] content)
    {
        if (!_isBare && repository.Ignore.IsPathIgnored(path))
            throw new InvalidOperationException(
                "Required specification file is ignored by Git: " + path + ". Update the project's ignore policy explicitly.");
        // Wrapped read-only, so writing the blob cannot alter the caller's bytes.
        using var stream = new MemoryStream(content, writable: false);
        tree.Add(path, repository.ObjectDatabase.CreateBlob(stream), Mode.NonExecutableFile);
    }

    /// <summary>
    /// Reads each fetched draft at its ref's tip, ordered by ref name. A draft that cannot be read
    /// is listed with its issue instead of a revision, so one broken clone hides no other.
    /// </summary>
    private IReadOnlyList<SpecificationTrackedDraft> ReadTrackedDrafts(
        Repository repository, IReadOnlyList<CatalogRef> references, CancellationToken token)
    {
        if (references.Count > MaximumTrackedDrafts)
            throw new InvalidDataException("Cloned draft discovery exceeds its limit.");
        List<SpecificationTrackedDraft> drafts = [];
        foreach (var reference in references.OrderBy(reference => reference.Name, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            SpecificationTrackedDraftIdentity identity = new(reference.Name, reference.Target);
            try
            {
                identity.Validate(_workflowId);
                var snapshot = Read(RequireCommit(repository, reference.Target));
                drafts.Add(new SpecificationTrackedDraft(
                    Identity: identity,
                    ProductName: snapshot.Root.DesignContract.ProductName,
                    Revision: snapshot.Root.Revision,
                    RevisionHash: snapshot.RevisionHash,
                    Issue: null));
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or KeyNotFoundException)
            {
                drafts.Add(new SpecificationTrackedDraft(
                    Identity: identity, ProductName: _workflowId, Revision: null, RevisionHash: null, Issue: ex.Message));
            }
        }
        return drafts;
    }
}
