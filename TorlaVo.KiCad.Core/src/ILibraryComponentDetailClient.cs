namespace TorlaVo.KiCad.Core;

/// <summary>
/// Reads a component's catalog capabilities, detail, presentation and revision history, and
/// prepares a presentation that is not yet available.
/// </summary>
public interface ILibraryComponentDetailClient
{
    Task<LibraryCatalogCapabilities> GetCapabilitiesAsync(LibraryContext context, CancellationToken cancellationToken = default);
    Task<LibraryComponentDetailResponse> GetDetailAsync(LibraryContext context, Guid componentId, Guid revisionId, string contentKey, CancellationToken cancellationToken = default);
    Task<LibraryComponentPresentationResponse> GetPresentationAsync(LibraryContext context, Guid componentId, Guid revisionId, string contentKey, CancellationToken cancellationToken = default);
    Task<LibraryComponentRevisionHistoryResponse> GetHistoryAsync(LibraryContext context, Guid componentId, int limit = 25, string? cursor = null, CancellationToken cancellationToken = default);
    LibraryPresentationCommand Prepare(LibraryContext context, Guid componentId, Guid revisionId, string contentKey, string? idempotencyKey = null);
    Task<LibraryComponentPresentationResponse> SubmitAsync(LibraryContext context, LibraryPresentationCommand command, CancellationToken cancellationToken = default);
}
