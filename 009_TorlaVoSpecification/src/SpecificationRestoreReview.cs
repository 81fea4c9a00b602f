/*
 * Builds a read-only preview of restoring requirement statements from a saved snapshot into the
 * current draft. The constructor does all the work once. It runs the restore edit to get the
 * post-restore state, lists each requirement whose wording would change, and describes the impact
 * of those changes. It also summarizes how many CAD sources are retained. The caller must set
 * Reviewed, then call RequireReviewed with the same four inputs before applying the restore.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Cad;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>Pure preview state for restoring one saved specification snapshot as a new draft.</summary>
public sealed class SpecificationRestoreReview : SpecificationViewForm
{
    private bool _reviewed;
    public string Scope { get; } = "Restore requirement statement text as a new draft revision. Current acceptance methods, numeric inputs, questions, choices, sources and CAD stay in place. Review their compatibility with the restored wording. Later versions and frozen baselines remain available.";
    public SpecificationRestoreReview(SpecificationSnapshot current, SpecificationSnapshot historical, string currentCommit, string sourceCommit)
    {
        // The edit is built only to obtain its After state for the impact description, and it gets
        // a fresh random identifier on each preview.
        SpecificationEdit edit = SpecificationEdit.RestoreRequirementStatements(current, historical, sourceCommit, "restore-preview-" + Guid.NewGuid().ToString("N"));
        CurrentHash = current.RevisionHash; SourceHash = historical.RevisionHash;
        CurrentCommit = currentCommit; SourceCommit = sourceCommit;
        CurrentRevision = current.Root.Revision; SourceRevision = historical.Root.Revision;
        // ToDictionary throws on duplicate requirement ids. Every current requirement id must also
        // exist in the historical snapshot, or the lookup below throws.
        var old = historical.Root.DesignContract.Requirements.ToDictionary(item => item.Id);
        // Only requirements whose current statement differs from the saved one are listed. A null
        // current statement is shown as "(unspecified)".
        Changes = current.Root.DesignContract.Requirements.Where(item => item.Statement != old[item.Id].Statement)
            .Select(item => new SpecificationRestoredRequirement(item.Id.Value, item.Statement ?? "(unspecified)", old[item.Id].Statement)).ToArray().AsReadOnly();
        Impacts = SpecificationChangeImpact.Describe(edit.After, Changes.Select(change => change.ObjectId)).AsReadOnly();
        // A missing CAD document counts as zero sources and selects the "unknown agreement"
        // message.
        int sources = SpecificationCadDocument.Read(current)?.Sources.Count ?? 0;
        CadSummary = sources == 0 ? "No imported CAD source is available for reconciliation. CAD agreement remains unknown."
            : $"Retaining {sources} current imported CAD sources. Existing relationships are checked against the restored intent; missing relationships remain unverified.";
    }
    public DesignRevisionHash CurrentHash { get; }
    public DesignRevisionHash SourceHash { get; }
    public string CurrentCommit { get; }
    public string SourceCommit { get; }
    public long CurrentRevision { get; }
    public long SourceRevision { get; }
    public string Summary => $"Requirements to restore: {Changes.Count}. From saved revision {SourceRevision} into current draft revision {CurrentRevision}.";
    public string CadSummary { get; }
    public IReadOnlyList<SpecificationRestoredRequirement> Changes { get; }
    public IReadOnlyList<string> Impacts { get; }
    public bool Reviewed { get => _reviewed; set => Set(ref _reviewed, value); }
    public void RequireReviewed(SpecificationSnapshot current, SpecificationSnapshot historical, string currentCommit, string sourceCommit)
    {
        // Review must be confirmed first, so an unreviewed preview fails even when its inputs
        // still match.
        if (!Reviewed) throw new InvalidOperationException("Review the restoration and its impact before applying it.");
        // The review is tied to the exact hashes and commits captured at construction. If any of
        // the four differs, for example the current draft was saved again, the old review no
        // longer applies.
        if (current.RevisionHash != CurrentHash || historical.RevisionHash != SourceHash || currentCommit != CurrentCommit || sourceCommit != SourceCommit)
            throw new InvalidOperationException("The restoration inputs changed. Preview and review the current restoration again.");
    }
}
