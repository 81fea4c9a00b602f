/*
 * Immutable records describe a library discovery search, made of a request with a text query,
 * optional filter lists, parameter criteria, a page limit and a cursor, plus a versioned label
 * record.
 */
using System;
using System.Collections.Generic;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Unit, Min, Max, EnumValue and BoolValue are all optional, so one criterion may carry a range, a
/// single value, or neither.
/// </summary>
public sealed record LibraryDiscoveryParameterCriterion(
    LibraryDiscoveryParameterKind Kind,
    string Symbol,
    string SpecificationClass,
    string? Unit = null, decimal? Min = null, decimal? Max = null,
    string? EnumValue = null, bool? BoolValue = null,
    string? Qualifier = null, string? Conditions = null);

/// <summary>
/// Every member has a default, so a bare instance has schema version 2, an empty query, null filter
/// lists, a limit of 25 and no cursor.
/// </summary>
public sealed record LibraryDiscoveryRequest(
    int SchemaVersion = 2,
    string Query = "",
    CloudLibraryOwnerScope? OwnerScope = null,
    IReadOnlyList<string>? Categories = null,
    IReadOnlyList<string>? Packages = null,
    IReadOnlyList<LibraryLifecycleStatus>? Lifecycles = null,
    IReadOnlyList<string>? OrganizationReviews = null,
    IReadOnlyList<string>? Readiness = null,
    IReadOnlyList<LibraryDiscoveryParameterCriterion>? Parameters = null,
    int Limit = 25,
    string? Cursor = null);

public sealed record LibraryDiscoveryLabel(
    Guid Id,
    CloudComponentLabelKind Kind,
    CloudLibraryOwnerScope Scope,
    string Value,
    long Version,
    string UpdatedByUserId,
    DateTime UpdatedAtUtc);
