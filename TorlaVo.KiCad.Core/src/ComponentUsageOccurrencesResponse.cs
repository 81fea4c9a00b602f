/*
 * Immutable page of component usage occurrences for one project snapshot, carrying the results, a
 * total and a cursor for the next page, plus optional provenance fields that JSON serialization
 * omits when null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public sealed record ComponentUsageOccurrencesResponse(
    int SchemaVersion,
    Guid ProjectId,
    Guid SnapshotId,
    int Total,
    IReadOnlyList<ComponentUsageOccurrence> Results,
    string NextCursor)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ComponentUsageSelection? Selection { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceCommitSha { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParserVersion { get; init; }

    /// <summary>
    /// Nullable so it can be absent: null drops it from the JSON, while a generation of 0 is still
    /// written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Generation { get; init; }

    /// <summary>
    /// Only null is omitted; an explicit false still appears in the output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsArchived { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RootSchematicPath { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? HistoricalSourceId { get; init; }
}
