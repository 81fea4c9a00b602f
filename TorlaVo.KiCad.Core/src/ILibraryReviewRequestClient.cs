/*
 * Declares the review request client and the two states a request can be in, Pending and
 * Completed.
 */
namespace TorlaVo.KiCad.Core;

public enum LibraryReviewRequestState
{
    Pending,
    Completed,
}

public interface ILibraryReviewRequestClient
{
    /// <summary>
    /// The result may be null, and Prepare accepts a nullable request, so a null result can be
    /// passed straight on.
    /// </summary>
    Task<LibraryReviewRequestResponse?> GetAsync(
        LibraryContext context,
        Guid componentId,
        Guid revisionId,
        string? expectedContentKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The cursor comes after the cancellation token, so a positional call must give a token before
    /// it can give a cursor.
    /// </summary>
    Task<LibraryPendingReviewResponse> GetPendingAsync(
        LibraryContext context,
        int limit = 25,
        CancellationToken cancellationToken = default,
        string? cursor = null);

    LibraryReviewRequestCommand Prepare(
        LibraryContext context,
        LibraryReviewResponse review,
        LibraryReviewRequestResponse? request,
        string reason,
        string? idempotencyKey = null);

    Task<LibraryReviewRequestResponse> SubmitAsync(
        LibraryContext context,
        LibraryReviewRequestCommand command,
        CancellationToken cancellationToken = default);
}
