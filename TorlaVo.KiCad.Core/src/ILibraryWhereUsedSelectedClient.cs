/*
 * Extends the where-used client with a ComponentUsageSelection argument. Each added overload
 * repeats a base method's parameters without defaults and puts the selection last, after the
 * cancellation token. GetCapabilitiesAsync returns the capabilities response, optionally for
 * archived items only.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public interface ILibraryWhereUsedSelectedClient : ILibraryWhereUsedClient
{
    Task<ComponentUsageCapabilitiesResponse> GetCapabilitiesAsync(
        LibraryContext context,
        bool archivedOnly = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The base overload has defaults and this one has none, so a call that leaves out any argument
    /// binds to the base SearchAsync. A selection is only passed when every argument is written
    /// out.
    /// </summary>
    Task<ComponentUsageResponse> SearchAsync(
        LibraryContext context,
        ComponentUsageScope scope,
        Guid componentId,
        Guid? revisionId,
        int limit,
        string? cursor,
        bool export,
        Guid? projectFilter,
        CancellationToken cancellationToken,
        ComponentUsageSelection selection);

    Task<ComponentUsageOccurrencesResponse> ReadOccurrencesAsync(
        LibraryContext context,
        ComponentUsageScope scope,
        Guid componentId,
        ComponentUsageProject project,
        Guid? revisionId,
        int limit,
        string? cursor,
        CancellationToken cancellationToken,
        ComponentUsageSelection selection);

    Task<ComponentIndexStatus> GetIndexStatusAsync(
        LibraryContext context,
        CancellationToken cancellationToken,
        ComponentUsageSelection selection);

    ComponentUsageReindexCommand Reindex(
        LibraryContext context,
        ComponentIndexStatus status,
        string? rootSchematicPath,
        bool force,
        string? idempotencyKey,
        ComponentUsageSelection selection);
}
