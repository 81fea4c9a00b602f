/*
 * Defines immutable records for component usage data: a page of per-project results with scope,
 * totals, design and populated quantities, mapping facets and a cursor for the next page, plus a
 * single occurrence row carrying its schematic location, flags, mapping status and quantities.
 * Optional extras sit outside the positional parameters and are dropped from JSON output when
 * null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>Page of <c>occurrence-usage</c> rows for a component.</summary>
public sealed record ComponentUsageResponse(
    int SchemaVersion,
    ComponentUsageScope Scope,
    int? OrganizationId,
    Guid ComponentId,
    Guid? RevisionId,
    int TotalProjects,
    long TotalOccurrences,
    long DesignQuantity,
    long PopulatedQuantity,
    IReadOnlyList<ComponentUsageMappingFacet> MappingFacets,
    IReadOnlyList<ComponentUsageProject> Results,
    string? NextCursor)
{
    /// <summary>
    /// Selection is not a constructor parameter, so it is set with an object initializer. When it
    /// is null, serialization omits the property rather than writing null, but a value present in
    /// the input is still read.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ComponentUsageSelection? Selection { get; init; }
}

/// <summary>One component-on-board Occurrence row in the EDA Usage table.</summary>
public sealed record ComponentUsageOccurrence(
    Guid OccurrenceId,
    string SchematicPath,
    string SheetInstancePath,
    Guid SymbolUuid,
    int Unit,
    string Reference,
    bool IsDnp,
    bool IsNonPhysical,
    bool AnnotationIncomplete,
    Guid? RevisionId,
    ComponentUsageMappingStatus MappingStatus,
    string MappingCode,
    int DesignQuantity,
    int PopulatedQuantity)
{
    /// <summary>Mapped revision label.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RevisionLabel { get; init; }
}
