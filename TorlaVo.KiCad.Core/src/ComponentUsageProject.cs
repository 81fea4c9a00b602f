/*
 * Carries one project's usage totals and snapshot identity for the component usage response. It
 * also has optional source metadata, and System.Text.Json leaves each optional property out of the
 * output when it is null.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Represents one project-level usage summary in the component usage response.
/// </summary>
public sealed record ComponentUsageProject(
    Guid ProjectId,
    string ProjectName,
    Guid SnapshotId,
    string SourceBranch,
    string SourceCommitSha,
    DateTime IndexedAtUtc,
    string Freshness,
    long OccurrenceCount,
    long DesignQuantity,
    long PopulatedQuantity,
    long DnpOccurrenceCount,
    long IncompleteAnnotationCount)
{
    /// <summary>
    /// Each optional property is init-only and nullable, so serialized output omits the key rather
    /// than writing null. Reading JSON is unaffected, and a missing key deserializes to null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ComponentUsageSourceKind? SourceKind { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceReference { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceDisplayName { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParserVersion { get; init; }

    /// <summary>
    /// Unlike the required long counts above, Generation is nullable so that an unset value can be
    /// dropped from output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Generation { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsArchived { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RootSchematicPath { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? HistoricalSourceId { get; init; }
}
