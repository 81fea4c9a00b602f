/*
 * Declares one async read of the review reconciliation status for a library context.
 */
namespace TorlaVo.KiCad.Core;

public interface ILibraryReviewReconciliationClient
{
    Task<LibraryReviewReconciliationStatusResponse> GetReconciliationAsync(
        LibraryContext context,
        CancellationToken cancellationToken = default);
}
