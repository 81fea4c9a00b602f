using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// The bounded summary of one local workflow draft: its product and revision when its package
/// reads, whether it is present or awaits recovery, its content hash (or "unreadable"/"absent") and
/// an issue to show instead of the summary.
/// </summary>
public sealed record SpecificationLocalDraft(
    string WorkflowId,
    string ProductName,
    long? Revision,
    DesignRevisionHash? RevisionHash,
    bool Present,
    bool NeedsRecovery,
    string Status,
    string? Issue);

/// <summary>One workflow of the discovery catalogue: its committed entry and its local draft, either may be absent.</summary>
public sealed record SpecificationDiscoveryEntry(
    string WorkflowId,
    SpecificationCatalogEntry? Saved,
    SpecificationLocalDraft? Local);

/// <summary>One page of saved and local specifications, the hash of the state it was read at and the next cursor.</summary>
public sealed record SpecificationDiscoveryCatalog(
    string ReferenceHash,
    IReadOnlyList<SpecificationDiscoveryEntry> Entries,
    string? NextWorkflow);

/// <summary>What an interrupted local save left behind, read without moving any file.</summary>
public sealed record SpecificationRecoveryInspection(
    bool HasJournal,
    bool HasPending,
    bool CanRecover,
    string Message);

/// <summary>How an interrupted save was settled ("none" when nothing was interrupted) and where its files were kept.</summary>
public sealed record SpecificationRecoveryResult(
    string Outcome,
    string Message,
    string? ArchivePath = null);
