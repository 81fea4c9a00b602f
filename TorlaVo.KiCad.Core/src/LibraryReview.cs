/*
 * Defines the status values of a library review and records that describe a review and one of its
 * status transitions.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Members take underlying values in declaration order, so PendingReview is 0 and None is 6;
/// reordering them changes those numbers.
/// </summary>
public enum LibraryReviewStatus
{
    PendingReview,
    Approved,
    Draft,
    Reviewed,
    InReview,
    Rejected,
    None,
}

/// <summary>
/// Creator fields and CreatedAtUtc are non-nullable, while the reviewer, approver, reviewed
/// validator and fingerprint fields are nullable.
/// </summary>
public sealed record LibraryReviewSnapshot(
    Guid ReviewId,
    LibraryReviewStatus Status,
    long Version,
    string CreatedByUserId,
    string CreatedByDisplayName,
    DateTime CreatedAtUtc,
    string? ReviewedByUserId,
    string? ReviewedByDisplayName,
    DateTime? ReviewedAtUtc,
    string? ApprovedByUserId,
    string? ApprovedByDisplayName,
    DateTime? ApprovedAtUtc,
    string? ReviewedValidatorVersion,
    string? ReviewedEngineeringFingerprint);

/// <summary>
/// FromStatus is null when a transition has no prior status.
/// </summary>
public sealed record LibraryReviewTransitionSnapshot(
    Guid TransitionId,
    long ResultVersion,
    LibraryReviewStatus? FromStatus,
    LibraryReviewStatus ToStatus,
    string ActorUserId,
    string ActorDisplayName,
    string Reason,
    LibraryReviewChecklist Checklist,
    string ValidationVersion,
    string EngineeringFingerprint,
    DateTime OccurredAtUtc);
