/*
 * Declares the enums for library policy: each rule's mode, the rules themselves, the minimum
 * review level, separation of duties, offline placement, part lifecycle, the operations a policy
 * applies to, where a policy comes from, and the codes for its findings and its validation errors.
 */
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

public enum LibraryPolicyMode
{
    Always,
    OverrideInProject,
    Recommended,
    Disabled,
}

public enum LibraryPolicyRule
{
    ReviewFieldRequirement,
    PlacementReviewMinimum,
    ReleaseReviewMinimum,
    SeparationOfDuties,
    OfflineNewPlacement,
    PlacementLifecycleRestrictions,
    ReleaseLifecycleRestrictions,
}

/// <summary>
/// Members take the values 0, 1 and 2 in order from Any to Approved, so inserting or reordering one
/// changes the number each name carries.
/// </summary>
public enum LibraryReviewMinimum
{
    Any,
    Reviewed,
    Approved,
}

public enum LibrarySeparationOfDuties
{
    Allow,
    RequireDistinctActors,
}

public enum LibraryOfflinePlacementPolicy
{
    RequireOnlineValidation,
    AllowCachedPolicy,
}

public enum LibraryLifecycleStatus
{
    Unknown,
    Announced,
    Active,
    NotRecommendedForNewDesigns,
    LastTimeBuy,
    EndOfLife,
    Obsolete,
    NotApplicable,
}

public enum LibraryPolicyOperation
{
    PreparePlacement,
    CopyForPlacement,
    HttpLibraryRead,
    DesignRelease,
    MarkReviewed,
    MarkApproved,
}

public enum LibraryPolicySource
{
    Organization,
    Project,
}

public enum LibraryPolicyFindingCode
{
    ReviewRecordRequired,
    ReviewMinimumNotMet,
    ReviewDoesNotApplyToRevision,
    LifecycleRestricted,
    OnlineValidationRequired,
    CachedAuthorizationInvalid,
    CurrentEvidenceUnavailable,
    DistinctActorsRequired,
}

public enum LibraryPolicyValidationErrorCode
{
    InvalidVersion,
    OrganizationVersionConflict,
    ProjectVersionConflict,
    InvalidMode,
    InvalidValue,
    UnauthorizedOverride,
    MissingReviewCapability,
    MissingApprovalCapability,
    MissingReviewActor,
    OnlineReviewRequired,
}
