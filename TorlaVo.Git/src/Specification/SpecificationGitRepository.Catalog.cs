using LibGit2Sharp;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository
{
    /// <summary>
    /// Lists one page of up to 16 workflows retained in this repository, by ordinal workflow id
    /// after the query's cursor: each current draft, each workflow kept only as frozen baselines
    /// when asked for, and each known only from fetched drafts when asked for.
    /// </summary>
    public SpecificationProjectCatalog Catalog(SpecificationCatalogQuery query, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        query.Validate();
        using var repository = OpenRepository();
        const string drafts = "refs/heads/spec-drafts/", baselines = "refs/tags/spec-baselines/";
        // Remote-tracking refs count only when fetched drafts are asked for and they name one, as
        // in TrackedDrafts, so a fetch changes no other catalogue's hash.
        var references = ReferenceNames(repository, query.IncludeTrackedDrafts ? [drafts, baselines, "refs/remotes/"] : [drafts, baselines])
            .Where(name => name.StartsWith(drafts, StringComparison.Ordinal) ||
                name.StartsWith(baselines, StringComparison.Ordinal) || TrackedWorkflow(name) is not null)
            .Order(StringComparer.Ordinal)
            .Select(name => new CatalogRef(name, repository.Refs[name] is DirectReference direct ? direct.TargetIdentifier : "symbolic"))
            .ToArray();
        var refHash = query.ReferenceHash(references);
        // A later page must come from the same ref state as the first.
        query.RequireReferenceHash(refHash);
        var byWorkflow = references
            .Select(reference => (Workflow: CatalogWorkflow(reference.Name, drafts, baselines), Reference: reference))
            .Where(item => IsWorkflowId(item.Workflow) &&
                (query.AfterWorkflow is null || string.CompareOrdinal(item.Workflow, query.AfterWorkflow) > 0))
            .GroupBy(item => item.Workflow, item => item.Reference, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal);
        List<SpecificationCatalogEntry> entries = [];
        string? next = null;
        foreach (var group in byWorkflow)
        {
            token.ThrowIfCancellationRequested();
            var workflowRefs = group.ToArray();
            var draft = workflowRefs.FirstOrDefault(reference => reference.Name == drafts + group.Key);
            var frozen = workflowRefs.Where(reference => reference.Name.StartsWith(baselines, StringComparison.Ordinal)).ToArray();
            var tracked = workflowRefs.Where(reference => TrackedWorkflow(reference.Name) is not null).ToArray();
            if (draft is null && !(query.IncludeFrozen && frozen.Length != 0) && !(query.IncludeTrackedDrafts && tracked.Length != 0))
                continue;
            // The page is full and one more workflow remains, so the last entry is the cursor.
            if (entries.Count == 16)
            {
                next = entries[^1].WorkflowId;
                break;
            }
            var workflow = new SpecificationGitRepository(_projectDirectory, group.Key, _isBare, _actorName, _actorEmail);
            entries.Add(draft is not null ? workflow.DraftEntry(repository, draft, frozen.Length)
                : query.IncludeFrozen && frozen.Length != 0 ? workflow.FrozenEntry(repository, frozen, token)
                : workflow.TrackedEntry(repository, tracked, token));
        }
        return new(refHash, entries.AsReadOnly(), next);
    }

    private static string CatalogWorkflow(string name, string drafts, string baselines) =>
        name.StartsWith(drafts, StringComparison.Ordinal) ? name[drafts.Length..]
        : name.StartsWith(baselines, StringComparison.Ordinal) ? name[baselines.Length..].Split('/')[0]
        : TrackedWorkflow(name)!;

    private static bool IsWorkflowId(string value) =>
        value.Length is >= 1 and <= 80 &&
        value.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-');

    /// <summary>A current draft, read at its tip; a draft that cannot be read is listed with its issue.</summary>
    private SpecificationCatalogEntry DraftEntry(Repository repository, CatalogRef draft, int baselineCount)
    {
        try
        {
            var snapshot = Read(RequireCommit(repository, draft.Target));
            return new(WorkflowId: _workflowId, CommitId: draft.Target, ProductName: snapshot.Root.DesignContract.ProductName,
                Revision: snapshot.Root.Revision, RevisionHash: snapshot.RevisionHash, Issue: null, FrozenOnly: false,
                TrackedOnly: false, Baseline: null, BaselineCount: baselineCount, TrackedDrafts: null);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or KeyNotFoundException)
        {
            return new(WorkflowId: _workflowId, CommitId: draft.Target, ProductName: _workflowId, Revision: null,
                RevisionHash: null, Issue: ex.Message, FrozenOnly: false, TrackedOnly: false, Baseline: null,
                BaselineCount: baselineCount, TrackedDrafts: null);
        }
    }

    /// <summary>A workflow kept only as frozen baselines, summarized by its most recently tagged one.</summary>
    private SpecificationCatalogEntry FrozenEntry(Repository repository, CatalogRef[] frozen, CancellationToken token)
    {
        var latest = frozen
            .OrderByDescending(reference => (repository.Lookup(reference.Target) as TagAnnotation)?.Tagger?.When ?? DateTimeOffset.MinValue)
            .ThenBy(reference => reference.Name, StringComparer.Ordinal)
            .First();
        try
        {
            var baseline = CatalogBaseline(repository, _workflowId, latest, token);
            var snapshot = Read(RequireCommit(repository, baseline.ContentCommit));
            return new(WorkflowId: _workflowId, CommitId: baseline.ContentCommit, ProductName: snapshot.Root.DesignContract.ProductName,
                Revision: snapshot.Root.Revision, RevisionHash: snapshot.RevisionHash, Issue: null, FrozenOnly: true,
                TrackedOnly: false, Baseline: baseline, BaselineCount: frozen.Length, TrackedDrafts: null);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or KeyNotFoundException)
        {
            return new(WorkflowId: _workflowId, CommitId: latest.Target, ProductName: _workflowId, Revision: null,
                RevisionHash: null, Issue: ex.Message, FrozenOnly: true, TrackedOnly: false, Baseline: null,
                BaselineCount: frozen.Length, TrackedDrafts: null);
        }
    }

    /// <summary>
    /// A workflow known only from fetched drafts, summarized by its first readable source (else
    /// its first source and that source's issue).
    /// </summary>
    private SpecificationCatalogEntry TrackedEntry(Repository repository, CatalogRef[] tracked, CancellationToken token)
    {
        var sources = ReadTrackedDrafts(repository, tracked, token);
        var summary = sources.FirstOrDefault(source => source.Issue is null) ?? sources[0];
        return new(WorkflowId: _workflowId, CommitId: summary.Identity.CommitId, ProductName: summary.ProductName,
            Revision: summary.Revision, RevisionHash: summary.RevisionHash, Issue: summary.Issue, FrozenOnly: false,
            TrackedOnly: true, Baseline: null, BaselineCount: 0, TrackedDrafts: sources);
    }
}
