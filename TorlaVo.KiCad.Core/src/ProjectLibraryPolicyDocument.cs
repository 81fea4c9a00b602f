/*
 * Defines a project's library policy record and a response record that returns an organization's
 * policy document together with the organization's id.
 */
namespace TorlaVo.KiCad.Core;

/// <summary>
/// Has the same seven settings as OrganizationLibraryPolicyDocument, but each is wrapped in
/// LibraryProjectPolicyValue instead, and there is no cached-authorization-age field.
/// </summary>
public sealed record ProjectLibraryPolicyDocument(
    int SchemaVersion,
    long Version,
    LibraryProjectPolicyValue<LibraryReviewRequirement> ReviewFieldRequirement,
    LibraryProjectPolicyValue<LibraryReviewMinimum> PlacementReviewMinimum,
    LibraryProjectPolicyValue<LibraryReviewMinimum> ReleaseReviewMinimum,
    LibraryProjectPolicyValue<LibrarySeparationOfDuties> SeparationOfDuties,
    LibraryProjectPolicyValue<LibraryOfflinePlacementPolicy> OfflineNewPlacement,
    LibraryProjectPolicyValue<LibraryLifecycleStatus[]> PlacementLifecycleRestrictions,
    LibraryProjectPolicyValue<LibraryLifecycleStatus[]> ReleaseLifecycleRestrictions);

/// <summary>
/// The response has its own SchemaVersion as well as the one inside Policy, so the two values are
/// stored separately and may differ.
/// </summary>
public sealed record OrganizationLibraryPolicyResponse(
    int SchemaVersion,
    int OrganizationId,
    OrganizationLibraryPolicyDocument Policy);
