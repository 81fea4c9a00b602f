/*
 * Declares the where-used client. SearchAsync looks up a component, or one revision of it, within
 * a scope, paged by limit and cursor, with options to export and to filter to one project.
 * ReadOccurrencesAsync pages through the occurrences within one project. Reindex builds a command
 * from the current index status, and SubmitReindexAsync then sends it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public interface ILibraryWhereUsedClient
{
    Task<ComponentUsageResponse> SearchAsync(
        LibraryContext context,
        ComponentUsageScope scope,
        Guid componentId,
        Guid? revisionId = null,
        int limit = 25,
        string? cursor = null,
        bool export = false,
        Guid? projectFilter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Its page size defaults to 100, against 25 for SearchAsync.
    /// </summary>
    Task<ComponentUsageOccurrencesResponse> ReadOccurrencesAsync(
        LibraryContext context,
        ComponentUsageScope scope,
        Guid componentId,
        ComponentUsageProject project,
        Guid? revisionId = null,
        int limit = 100,
        string? cursor = null,
        CancellationToken cancellationToken = default);

    Task<ComponentIndexStatus> GetIndexStatusAsync(
        LibraryContext context,
        CancellationToken cancellationToken = default);

    ComponentUsageReindexCommand Reindex(
        LibraryContext context,
        ComponentIndexStatus status,
        string? rootSchematicPath = null,
        bool force = false,
        string? idempotencyKey = null);

    Task<ComponentIndexRequestResponse> SubmitReindexAsync(
        LibraryContext context,
        ComponentUsageReindexCommand command,
        CancellationToken cancellationToken = default);
}
