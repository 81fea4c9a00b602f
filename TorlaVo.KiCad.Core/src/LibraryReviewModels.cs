using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>One append-only state transition returned by review APIs.</summary>
public sealed record LibraryReviewRequestEventSnapshot(
    Guid EventId,
    long ResultVersion,
    LibraryReviewRequestState State,
    long ReviewVersion,
    string? ActorUserId,
    string? ActorDisplayName,
    string? Reason,
    DateTime OccurredAtUtc);

/// <summary>Current review snapshot plus the append-only event history.</summary>
public sealed record LibraryReviewRequestResponse(
    int SchemaVersion,
    int OrganizationId,
    Guid ComponentId,
    Guid RevisionId,
    string ContentKey,
    long OrganizationPolicyVersion,
    long ReviewVersion,
    LibraryReviewRequestSnapshot Request,
    IReadOnlyList<LibraryReviewRequestEventSnapshot> History);

/// <summary>One pending review item visible to an authorized reviewer in an organization.</summary>
public sealed record LibraryPendingReviewRequest(
    Guid ComponentId,
    Guid RevisionId,
    Guid? ProjectId,
    string ContentKey,
    string? ComponentName,
    string? RevisionLabel,
    LibraryReviewRequestSnapshot Request);

/// <summary>Paginated organization-scoped review queue response.</summary>
public sealed record LibraryPendingReviewResponse(
    int SchemaVersion,
    int OrganizationId,
    Guid? ProjectId,
    IReadOnlyList<LibraryPendingReviewRequest> Requests,
    bool IsTruncated,
    string? NextCursor = null);
