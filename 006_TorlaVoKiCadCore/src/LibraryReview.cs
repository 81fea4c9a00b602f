using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Each item owns one bit so completed items combine with |; a new item needs an unused shift, as a
/// reused bit merges two items.
/// </summary>
[Flags]
public enum LibraryReviewChecklist
{
    /// <summary>
    /// Zero means no item completed.
    /// </summary>
    None = 0,
    SchematicFootprintKeepOut = 1 << 0,
    SymbolPinMapping = 1 << 1,
    FootprintBoardGeometry = 1 << 2,
    MechanicalMounts = 1 << 3,
    DiagnosticsResolved = 1 << 4,
}

public enum LibraryReviewStatus
{
    PendingReview,
    Approved,
}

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
