/*
 * Immutable records for library policy change history: each entry holds version numbers and before
 * and after policy documents, and a page groups entries with a nullable cursor string.
 */
namespace TorlaVo.KiCad.Core;

/// <summary>
/// Only the before documents are nullable; both after documents are always required.
/// </summary>
public sealed record LibraryPolicyHistoryEntry(
    long Id,
    string? ActorUserId,
    string ActorDisplayName,
    string Reason,
    long PreviousVersion,
    long Version,
    long OrganizationPolicyVersion,
    DateTime CreatedAtUtc,
    OrganizationLibraryPolicyDocument? BeforeOrganization,
    OrganizationLibraryPolicyDocument AfterOrganization,
    ProjectLibraryPolicyDocument? BeforeProject,
    ProjectLibraryPolicyDocument AfterProject
);

/// <summary>
/// Organization and project identifiers are both nullable.
/// </summary>
public sealed record LibraryPolicyHistoryPage(
    int SchemaVersion,
    int? OrganizationId,
    Guid? ProjectId,
    IReadOnlyList<LibraryPolicyHistoryEntry> Entries,
    string? NextCursor
);
