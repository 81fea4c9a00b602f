namespace TorlaVo.KiCad.Core;

/// <summary>
/// Reads, prepares and authorizes component packages, and downloads their declared assets.
/// </summary>
public interface ILibraryPackageClient
{
    Task<LibraryPreparationResponse> ReadPlacementPackageAsync(LibraryContext context, Guid componentId, Guid revisionId, string? expectedContentKey = null, CancellationToken cancellationToken = default);
    Task<LibraryPreparationResponse> ReadHttpLibraryPackageAsync(LibraryContext context, Guid componentId, Guid revisionId, string? expectedContentKey = null, CancellationToken cancellationToken = default);
    LibraryPrepareCommand Prepare(LibraryContext context, Guid componentId, Guid revisionId, string expectedContentKey, long expectedOrganizationVersion, long expectedProjectVersion, string? idempotencyKey = null);
    LibraryPrepareCommand PrepareHttpLibrary(LibraryContext context, Guid componentId, Guid revisionId, string expectedContentKey, long expectedOrganizationVersion, long expectedProjectVersion, string? idempotencyKey = null);
    Task<LibraryPreparationResponse> SubmitPrepareAsync(LibraryContext context, LibraryPrepareCommand command, CancellationToken cancellationToken = default);
    Task<LibraryPreparationResponse> AuthorizeCopyAsync(LibraryContext context, LibraryPlacementPackage package, long expectedOrganizationVersion, long expectedProjectVersion, CancellationToken cancellationToken = default);
    Task<CloudDownloadResult> DownloadAssetAsync(LibraryContext context, LibraryPlacementPackage package, LibraryPlacementPackageAsset asset, Stream stagingDestination, CancellationToken cancellationToken = default);
    Task<CloudDownloadResult> DownloadHttpLibraryAssetAsync(LibraryContext context, LibraryPlacementPackage package, LibraryPlacementPackageAsset asset, Stream stagingDestination, CancellationToken cancellationToken = default);
}
