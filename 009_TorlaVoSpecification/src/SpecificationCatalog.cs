using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification.Transport;

namespace TorlaVo.Specification;

/// <summary>
/// One page request of a project's specification catalogue: the workflow after which the page
/// starts, the reference hash of the first page it continues, and which kinds of entries to list.
/// </summary>
public sealed record SpecificationCatalogQuery(
    string? AfterWorkflow,
    string? ExpectedRefHash,
    bool IncludeFrozen,
    bool IncludeTrackedDrafts)
{
    /// <summary>A cursor is a workflow id, and a later page names the reference hash of the first.</summary>
    public void Validate()
    {
        if (AfterWorkflow is not null)
        {
            SpecificationRemoteProtocol.ValidateWorkflow(AfterWorkflow);
            if (ExpectedRefHash is null)
                throw new ArgumentException("A later catalogue page needs the reference hash of the first.");
        }
        if (ExpectedRefHash is not null && !ArtifactHash.TryParse(ExpectedRefHash, out _))
            throw new ArgumentException("The catalogue reference hash is invalid.");
    }

    /// <summary>The hash of the listed references together with the kinds of entries asked for.</summary>
    public string ReferenceHash(IEnumerable<object> references) =>
        CanonicalDesignJson.ComputeHash(new
        {
            kind = "specification-catalog/v1",
            includeFrozen = IncludeFrozen,
            includeTrackedDrafts = IncludeTrackedDrafts,
            references = references.ToArray()
        }).ToString();

    /// <summary>Refuses a page read from another reference state than the one the query continues.</summary>
    public void RequireReferenceHash(string referenceHash)
    {
        if (ExpectedRefHash is not null && ExpectedRefHash != referenceHash)
            throw new InvalidOperationException("The saved specifications changed. Refresh the catalogue from its first page.");
    }
}

/// <summary>One catalogue page: the reference hash it was read at, its entries, and the cursor of the next page.</summary>
public sealed record SpecificationProjectCatalog(
    string RefHash,
    IReadOnlyList<SpecificationCatalogEntry> Entries,
    string? NextWorkflow);

/// <summary>
/// One retained workflow: its current draft, or its latest frozen baseline, or its fetched drafts,
/// summarized at one commit; an entry that cannot be read carries its issue instead.
/// </summary>
public sealed record SpecificationCatalogEntry(
    string WorkflowId,
    string CommitId,
    string ProductName,
    long? Revision,
    DesignRevisionHash? RevisionHash,
    string? Issue,
    bool FrozenOnly,
    bool TrackedOnly,
    SpecificationBaselineIdentity? Baseline,
    int BaselineCount,
    IReadOnlyList<SpecificationTrackedDraft>? TrackedDrafts);

/// <summary>One fetched draft of a workflow, summarized at the commit its ref names, or with its issue.</summary>
public sealed record SpecificationTrackedDraft(
    SpecificationTrackedDraftIdentity Identity,
    string ProductName,
    long? Revision,
    DesignRevisionHash? RevisionHash,
    string? Issue);
