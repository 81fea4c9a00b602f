/*
 * Immutable record reporting a project's component index state and permission flags, serialized
 * with System.Text.Json; the positional members are always written, while the init-only extras are
 * left out of the JSON when null.
 */
using System;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public sealed record ComponentIndexStatus(
    int SchemaVersion,
    Guid ProjectId,
    long Version,
    long Generation,
    string State,
    string DefaultBranch,
    string SourceCommitSha,
    Guid? SnapshotId,
    DateTime? IndexedAtUtc,
    string? FailureCode,
    bool PublishPublicUsage,
    bool CanReindex,
    bool CanSetPublicUsage)
{
    /// <summary>
    /// Set with an object initializer after construction; a null value drops the property from the
    /// output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ComponentUsageSelection? Selection { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? HistoricalSourceId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RootSchematicPath { get; init; }
}
