/*
 * Declares the component review client. GetAsync reads the review of one component revision,
 * optionally checked against an expected content key, and the two Prepare methods turn that
 * snapshot into a command. One command is for a draft; the other moves the review to a target
 * status with a checklist and a reason. SubmitAsync sends a prepared command, optionally with the
 * session that RequestInteractiveAuthorizationAsync returns and
 * RefreshInteractiveAuthorizationAsync takes.
 */
namespace TorlaVo.KiCad.Core;

public interface ILibraryReviewClient
{
    Task<LibraryReviewResponse> GetAsync(
        LibraryContext context,
        Guid componentId,
        Guid revisionId,
        string? expectedContentKey = null,
        CancellationToken cancellationToken = default);

    LibraryReviewCommand PrepareDraft(
        LibraryContext context,
        LibraryReviewResponse snapshot,
        string reason,
        string? idempotencyKey = null);

    LibraryReviewCommand PrepareTransition(
        LibraryContext context,
        LibraryReviewResponse snapshot,
        LibraryReviewStatus targetStatus,
        LibraryReviewChecklist checklist,
        string reason,
        string? idempotencyKey = null);

    Task<LibraryReviewResponse> SubmitAsync(
        LibraryContext context,
        LibraryReviewCommand command,
        LibraryInteractiveSession? interactiveSession = null,
        CancellationToken cancellationToken = default);

    Task<LibraryInteractiveSession> RequestInteractiveAuthorizationAsync(
        LibraryContext context,
        CancellationToken cancellationToken = default);

    Task<LibraryInteractiveAuthorizationDocument> RefreshInteractiveAuthorizationAsync(
        LibraryContext context,
        LibraryInteractiveSession session,
        CancellationToken cancellationToken = default);
}
