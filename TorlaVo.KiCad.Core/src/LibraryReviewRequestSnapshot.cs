namespace TorlaVo.KiCad.Core;

/// <summary>
/// Provides the durable review-request fields that remain meaningful as a component moves from request through completion or undo.
/// </summary>
/// <param name="RequestId">The request identifier.</param>
/// <param name="State">The state value for this operation.</param>
/// <param name="Version">The version.</param>
/// <param name="RequestedReviewVersion">The requested review version.</param>
/// <param name="RequestedByUserId">The requested by user id.</param>
/// <param name="RequestedByDisplayName">The requested by display name.</param>
/// <param name="RequestedAtUtc">The requested at UTC.</param>
/// <param name="Reason">The reason.</param>
/// <param name="CompletedReviewVersion">The completed review version.</param>
/// <param name="CompletedByUserId">The completed by user id.</param>
/// <param name="CompletedByDisplayName">The completed by display name.</param>
/// <param name="CompletedAtUtc">The completed at UTC.</param>
public sealed record LibraryReviewRequestSnapshot(
    Guid RequestId,
    LibraryReviewRequestState State,
    long Version,
    long RequestedReviewVersion,
    string? RequestedByUserId,
    string? RequestedByDisplayName,
    DateTime RequestedAtUtc,
    string? Reason,
    long? CompletedReviewVersion,
    string? CompletedByUserId,
    string? CompletedByDisplayName,
    DateTime? CompletedAtUtc);
