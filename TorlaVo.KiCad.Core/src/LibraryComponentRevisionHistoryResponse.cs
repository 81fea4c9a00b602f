using System;
using System.Collections.Generic;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// One immutable reusable-component revision.
/// </summary>
public sealed record LibraryComponentRevisionHistoryEntry(
    Guid RevisionId,
    string Label,
    string ContentKey,
    DateTime CreatedAtUtc,
    string CreatedByUserId,
    string SourceId,
    string SourceRelease,
    string SourcePath,
    string SourceName,
    string SourceKind,
    string SourceDigest,
    string LicenseId,
    string LicenseUrl,
    string Attribution,
    bool RequiresAttribution,
    bool IsShareAlike,
    string CadReadiness,
    CloudOrganizationReview OrganizationReview);

/// <summary>
/// Queryable, keyset-paged revision spine for one logical component.
/// </summary>
public sealed record LibraryComponentRevisionHistoryResponse(
    int SchemaVersion,
    Guid ComponentId,
    int Total,
    IReadOnlyList<LibraryComponentRevisionHistoryEntry> Items,
    string NextCursor);
