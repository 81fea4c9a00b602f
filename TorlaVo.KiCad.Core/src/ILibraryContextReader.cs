namespace TorlaVo.KiCad.Core;

/// <summary>
/// Reads the library context of an account, organization or project; null identifiers select the
/// personal context.
/// </summary>
public interface ILibraryContextReader
{
    Task<LibraryContext> GetAsync(
        int? organizationId = null,
        Guid? projectId = null,
        string? expectedAccountId = null,
        CancellationToken cancellationToken = default);
}
