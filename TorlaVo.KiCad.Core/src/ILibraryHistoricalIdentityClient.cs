namespace TorlaVo.KiCad.Core;

/// <summary>
/// Confirms that a retained package is still the same historical identity under current access.
/// </summary>
public interface ILibraryHistoricalIdentityClient
{
    Task ValidateAsync(
        LibraryContext context,
        VerifiedLibraryPackage retained,
        CancellationToken cancellationToken = default);
}
