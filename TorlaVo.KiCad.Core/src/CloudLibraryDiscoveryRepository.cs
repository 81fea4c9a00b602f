/*
 * Immutable record shapes for library discovery results: one component entry with part identity,
 * revision, review, lifecycle, labels and metadata, plus facet lists that pair a value with a
 * count.
 */
namespace TorlaVo.KiCad.Core;

/// <summary>
/// Record equality compares members by value, but the list members compare by reference, not by
/// content.
/// </summary>
public sealed record LibraryDiscoveryComponent(
    Guid ComponentId,
    string Name,
    string Manufacturer,
    string ManufacturerPartNumber,
    CloudLibraryOwnerScope OwnerScope,
    CloudRevisionSummary Revision,
    string? OrganizationReview,
    LibraryLifecycleStatus Lifecycle,
    IReadOnlyList<LibraryDiscoveryLabel> Labels,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Packages,
    LibraryDiscoveryMetadata Metadata,
    long? LifecycleBindingVersion,
    bool ReviewMatchesCurrentReadiness);

public sealed record LibraryDiscoveryFacet(string Value, int Count);

/// <summary>
/// Nothing here enforces order or unique values within a facet list.
/// </summary>
public sealed record LibraryDiscoveryFacets(
    IReadOnlyList<LibraryDiscoveryFacet> OwnerScopes,
    IReadOnlyList<LibraryDiscoveryFacet> Categories,
    IReadOnlyList<LibraryDiscoveryFacet> Packages,
    IReadOnlyList<LibraryDiscoveryFacet> Lifecycles,
    IReadOnlyList<LibraryDiscoveryFacet> OrganizationReviews,
    IReadOnlyList<LibraryDiscoveryFacet> Readiness);
