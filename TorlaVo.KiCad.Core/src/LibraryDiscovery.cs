/*
 * Immutable records describing a library discovery search response, a scoped component-label
 * request and its response, and a command that pairs such a request with optional account,
 * organization and project identifiers and a component id.
 */
using System;
using System.Collections.Generic;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryDiscoveryResponse(
    int SchemaVersion,
    int Total,
    IReadOnlyList<LibraryDiscoveryComponent> Results,
    LibraryDiscoveryFacets Facets,
    IReadOnlyList<LibraryDiscoveryParameterCriterion> NormalizedParameters,
    string NextCursor);

/// <summary>
/// Retire defaults to false when a caller omits it.
/// </summary>
public sealed record LibraryScopedLabelRequest(
    CloudLibraryOwnerScope Scope,
    CloudComponentLabelKind Kind,
    string Value,
    long ExpectedVersion,
    bool Retire = false);

public sealed record LibraryScopedLabelsResponse(
    int SchemaVersion,
    Guid ComponentId,
    IReadOnlyList<LibraryDiscoveryLabel> Labels);

public sealed record LibraryScopedLabelCommand(
    string? AccountId,
    int? OrganizationId,
    Guid? ProjectId,
    Guid ComponentId,
    LibraryScopedLabelRequest Request);
