/*
 * Declares the client for native library connections: listing them, creating and revoking them,
 * rotating their credentials, building and submitting asset sets, publishing installed sets, and
 * saving private configuration. Methods that return a LibraryNativeCommand do so without a task,
 * from a context and an optional idempotency key. The async methods take such a command and send
 * it, so a caller builds first and submits second.
 */
namespace TorlaVo.KiCad.Core;

public interface ILibraryNativeConnectionClient
{
    Task<IReadOnlyList<LibraryNativeConnection>> ListAsync(
        LibraryContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default lifetime of 2592000 seconds is 2592000 / 86400 = 30 days, and RotateCredential
    /// uses the same default.
    /// </summary>
    LibraryNativeCommand CreateConnection(
        LibraryContext context,
        string name,
        int lifetimeSeconds = 2592000,
        string? idempotencyKey = null);

    LibraryNativeCommand RotateCredential(
        LibraryContext context,
        LibraryNativeConnection connection,
        int lifetimeSeconds = 2592000,
        string? idempotencyKey = null);

    LibraryNativeCommand RevokeConnection(
        LibraryContext context,
        LibraryNativeConnection connection,
        string? idempotencyKey = null);

    Task<LibraryNativeCredential> IssueCredentialAsync(
        LibraryContext context,
        LibraryNativeCommand command,
        CancellationToken cancellationToken = default);

    Task<LibraryNativeConnection> RevokeAsync(
        LibraryContext context,
        LibraryNativeCommand command,
        CancellationToken cancellationToken = default);

    LibraryNativeCommand CreateAssetSet(
        LibraryContext context,
        LibraryNativeConnection connection,
        IReadOnlyList<LibraryNativeSelection> selection,
        string? idempotencyKey = null);

    Task<LibraryNativeAssetSet> SubmitAssetSetAsync(
        LibraryContext context,
        LibraryNativeCommand command,
        CancellationToken cancellationToken = default);

    Task<LibraryNativeAssetSet> ReadAssetSetAsync(
        LibraryContext context,
        Guid connectionId,
        Guid assetSetId,
        CancellationToken cancellationToken = default);

    Task<LibraryNativeAssetSetPage> ListAssetSetsAsync(
        LibraryContext context,
        Guid connectionId,
        long? beforeVersion = null,
        CancellationToken cancellationToken = default);

    LibraryNativeCommand PublishInstalled(
        LibraryContext context,
        LibraryNativeAssetSet set,
        string? idempotencyKey = null);

    Task<LibraryNativeAssetSet> PublishInstalledAsync(
        LibraryContext context,
        LibraryNativeCommand command,
        CancellationToken cancellationToken = default);

    Task<string> SavePrivateConfigurationAsync(
        LibraryContext context,
        LibraryNativeCredential credential,
        string privateDirectory,
        string receivingProjectDirectory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a plain Task with no value, so a caller learns the outcome only from whether the
    /// task completes or fails.
    /// </summary>
    Task CheckNativeCompatibilityAsync(
        LibraryContext context,
        LibraryNativeCredential credential,
        CancellationToken cancellationToken = default);
}
