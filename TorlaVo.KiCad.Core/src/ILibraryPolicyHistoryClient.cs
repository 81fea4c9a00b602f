/*
 * Declares two paged reads of policy history, one for the organization and one for the project.
 * Each takes a page size that defaults to 25 and an optional cursor.
 */
namespace TorlaVo.KiCad.Core;

public interface ILibraryPolicyHistoryClient
{
    Task<LibraryPolicyHistoryPage> GetOrganizationHistoryAsync(
        LibraryContext context,
        int limit = 25,
        string? cursor = null,
        CancellationToken cancellationToken = default);

    Task<LibraryPolicyHistoryPage> GetProjectHistoryAsync(
        LibraryContext context,
        int limit = 25,
        string? cursor = null,
        CancellationToken cancellationToken = default);
}
