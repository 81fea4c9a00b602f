/*
 * Immutable record of an organization's library policy: a schema version, a long policy version,
 * and seven review, separation-of-duties, offline-placement and lifecycle settings, each wrapped
 * in LibraryPolicySetting, plus an unwrapped integer limit on cached authorization age.
 */
namespace TorlaVo.KiCad.Core;

public sealed record OrganizationLibraryPolicyDocument(
    int SchemaVersion,
    long Version,
    LibraryPolicySetting<LibraryReviewRequirement> ReviewFieldRequirement,
    LibraryPolicySetting<LibraryReviewMinimum> PlacementReviewMinimum,
    LibraryPolicySetting<LibraryReviewMinimum> ReleaseReviewMinimum,
    LibraryPolicySetting<LibrarySeparationOfDuties> SeparationOfDuties,
    LibraryPolicySetting<LibraryOfflinePlacementPolicy> OfflineNewPlacement,
    LibraryPolicySetting<LibraryLifecycleStatus[]> PlacementLifecycleRestrictions,
    LibraryPolicySetting<LibraryLifecycleStatus[]> ReleaseLifecycleRestrictions,
    int MaximumCachedAuthorizationAgeSeconds);
