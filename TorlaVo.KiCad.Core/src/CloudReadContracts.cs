/*
 * Immutable records for a cloud component search reply: the response holds a schema version, a
 * total and components, and each component nests its own list of revision summaries.
 */
namespace TorlaVo.KiCad.Core;

public sealed record CloudComponentSummary(
    Guid ComponentId,
    string? Name,
    string? Manufacturer,
    string? ManufacturerPartNumber,
    string OwnerScope,
    IReadOnlyList<CloudRevisionSummary> Revisions);

public sealed record CloudRevisionSummary(
    Guid RevisionId,
    string? Label,
    string ContentKey,
    string CadReadiness);

public sealed record CloudComponentSearchResponse(
    int SchemaVersion,
    int Total,
    IReadOnlyList<CloudComponentSummary> Results);
