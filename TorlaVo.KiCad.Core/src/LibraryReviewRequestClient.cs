/*
 * Reads the review request for one component revision, lists an organization's pending review
 * requests, and submits new review requests to the cloud library API. Each public entry point
 * first checks the library context and its capabilities, then sends through the shared transport
 * using JSON options that reject unknown members. Every response is checked field by field before
 * it is returned, and any mismatch throws the same invalid_review_request error. Submitting takes
 * two calls. Prepare checks a review and its current request and builds a command with an already
 * serialized body, and SubmitAsync accepts that command only on the same client instance and in a
 * matching context.
 */
namespace TorlaVo.KiCad.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using static System.Globalization.CultureInfo;

public sealed class LibraryReviewRequestClient : ILibraryReviewRequestClient
{
    /// <summary>
    /// Web defaults give camelCase property names, and Disallow makes deserialization fail on any
    /// JSON property the target type does not declare. The converter writes and reads request
    /// states as lowercase names. Options applies these settings to both request and response
    /// bodies.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true,
        IgnoreReadOnlyProperties = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters = { new StateConverter() }
    };

    private CloudTransport _transport;
    /// <summary>
    /// A fresh object per client that serves only as an identity token. Prepare stores it in each
    /// command, and SubmitAsync compares it by reference, so a command built by another client
    /// instance is rejected.
    /// </summary>
    private readonly object _connection;
    public LibraryReviewRequestClient(CloudTransport transport)
    {
        _transport = transport;
        _connection = new();
    }

    public async Task<LibraryReviewRequestResponse> GetAsync(
        LibraryContext context,
        Guid componentId,
        Guid revisionId,
        string? expectedContentKey = null,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context);
        // Empty GUIDs are rejected before any request is sent. An expected content key, when
        // given, must pass the digest check, and Validate later requires the response's key to
        // equal it.
        if (componentId == Guid.Empty || revisionId == Guid.Empty ||
            expectedContentKey is not null && !LibraryReviewClient.IsDigest(expectedContentKey))
            throw Invalid();
        // The body may deserialize to null. That null reaches Validate, whose SchemaVersion
        // pattern fails for null and throws Invalid.
        var value = await _transport.SendAsync<LibraryReviewRequestResponse?>(
            HttpMethod.Get, Path(context, componentId, revisionId), null,
            cancellationToken, options: Options()).ConfigureAwait(false);
        return Validate(value, context, componentId, revisionId, expectedContentKey);
    }

    public async Task<LibraryPendingReviewResponse> GetPendingAsync(
        LibraryContext context, int limit = 25,
        CancellationToken cancellationToken = default, string? cursor = null)
    {
        RequireContext(context);
        // The limit must be between 1 and 50, so the default of 25 passes. A null cursor is
        // allowed; any other cursor must pass ValidCursor.
        if (limit is < 1 or > 50 || !ValidCursor(cursor)) throw Invalid();
        // Listing pending requests needs the review or approve capability in addition to the
        // library:read capability that RequireContext checks.
        if (!context.HasCapability("library:review") &&
            !context.HasCapability("library:approve")) throw Forbidden();
        // RequireContext has already ensured OrganizationId is above zero, so Value cannot fail.
        // For example, organization 42 with limit 25, no project and no cursor gives
        // "/v2/library/organizations/42/review-requests/pending?limit=25".
        var path = "/v2/library/organizations/" +
            context.OrganizationId!.Value.ToString(InvariantCulture) +
            "/review-requests/pending?limit=" +
            limit.ToString(InvariantCulture) +
            (context.ProjectId is { } p ? $"&projectId={p:D}" : "") +
            (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
        var response = await _transport.SendAsync<LibraryPendingReviewResponse>(
            HttpMethod.Get, path, null, cancellationToken,
            options: Options()).ConfigureAwait(false);
        // The response must echo the context's organization and project, hold no more entries than
        // the limit, and set IsTruncated exactly when NextCursor is present. Each entry's snapshot
        // is checked against its own RequestedReviewVersion, which makes the pending version
        // equality hold, and its state must be Pending. No component and revision pair may appear
        // twice. The returned record gets a new list spread from the checked entries.
        if (response is { SchemaVersion: 2 } &&
            response.OrganizationId == context.OrganizationId &&
            response.ProjectId == context.ProjectId &&
            response.Requests is { } requests && requests.Count <= limit &&
            ValidCursor(response.NextCursor) &&
            response.IsTruncated == (response.NextCursor is not null) &&
            !requests.Any(r => r is null || r.ComponentId == Guid.Empty ||
                r.RevisionId == Guid.Empty || r.ProjectId == Guid.Empty ||
                context.ProjectId is { } expected &&
                    r.ProjectId != expected ||
                !LibraryReviewClient.IsDigest(r.ContentKey) ||
                !Text(r.ComponentName, 2000) || !Text(r.RevisionLabel, 2000) ||
                r.Request is not { } request ||
                !ValidSnapshot(request, request.RequestedReviewVersion) ||
                request.State != LibraryReviewRequestState.Pending) &&
            requests.Select(r => (r.ComponentId, r.RevisionId)).Distinct().Count() == requests.Count)
            return response with { Requests = [.. requests] };
        throw Invalid();
    }

    public LibraryReviewRequestCommand Prepare(
        LibraryContext context, LibraryReviewResponse review,
        LibraryReviewRequestResponse request, string reason,
        string? idempotencyKey = null)
    {
        RequireContext(context);
        if (!context.HasCapability("library:prepare")) throw Forbidden();
        if (review is null || request is null) throw Invalid();
        // The review is validated against its own ids and key, which checks its shape and its
        // match to the context. The request is then validated against the review's ids and key, so
        // both must describe the same revision and content.
        review = LibraryReviewClient.ValidateResponse(review, context,
            review.ComponentId, review.RevisionId, review.ContentKey);
        request = Validate(request, context, review.ComponentId,
            review.RevisionId, review.ContentKey);
        // The review must be InReview, and both the review version and the organization policy
        // version must agree between the two. A request read before the review or the policy moved
        // on fails here.
        if (review.Review?.Status != LibraryReviewStatus.InReview ||
            request.ReviewVersion != review.Review.Version ||
            request.OrganizationPolicyVersion !=
                review.OrganizationPolicyVersion) throw Invalid();
        // A null reason becomes an empty string, which Text rejects as blank. Reasons may span
        // lines, but control characters other than tab, LF and CR are rejected.
        var text = reason?.Trim() ?? "";
        // Without a caller key, a GUID in "N" format (32 hex digits) is used. Any key must be at
        // most 100 characters long and contain only ASCII letters, digits and - _ . :
        idempotencyKey ??= Guid.NewGuid().ToString("N");
        if (!Text(text, 2000, true) || !Text(idempotencyKey, 100) ||
            idempotencyKey.Any(c => !char.IsAsciiLetterOrDigit(c) &&
                c is not ('-' or '_' or '.' or ':')))
            throw Invalid();
        // The body is serialized once here, so the command carries fixed JSON with the properties
        // contentKey, expectedReviewVersion, expectedOrganizationVersion and reason.
        return new(_connection, context, request, idempotencyKey, text,
            JsonSerializer.SerializeToElement(new Body(request.ContentKey,
                request.ReviewVersion, request.OrganizationPolicyVersion,
                text), WireJson));
    }

    public async Task<LibraryReviewRequestResponse> SubmitAsync(
        LibraryContext context, LibraryReviewRequestCommand command,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context);
        ArgumentNullException.ThrowIfNull(command);
        if (!context.HasCapability("library:prepare")) throw Forbidden();
        // Besides the same-instance check, the account, organization and project must still match
        // the context passed to this call.
        if (command.Connection != _connection ||
            command.AccountId != context.AccountId ||
            command.OrganizationId != context.OrganizationId ||
            command.ProjectId != context.ProjectId)
            throw new PluginException(
                "The review request belongs to a different cloud connection or context.",
                errorCode: "context_changed");
        // Options(command) passes the command's ExpectedVersion and IdempotencyKey to the
        // transport. The response must carry the content key the command was prepared with.
        var value = await _transport.SendAsync<LibraryReviewRequestResponse?>(
            HttpMethod.Post, Path(context, command.ComponentId, command.RevisionId),
            command.Payload, cancellationToken, options: Options(command)).ConfigureAwait(false);
        return Validate(value, context, command.ComponentId,
            command.RevisionId, command.ContentKey);
    }

    public static LibraryReviewRequestResponse Validate(
        LibraryReviewRequestResponse response, LibraryContext context,
        Guid componentId, Guid revisionId, string? contentKey = null)
    {
        RequireContext(context);
        // The response must be schema 2, belong to the context's organization, and match the
        // requested component and revision. Both versions must be from 0 up to, but not including,
        // long.MaxValue. History must be present and hold at most 100 events.
        if (response is not { SchemaVersion: 2 } ||
            response.OrganizationId != context.OrganizationId ||
            componentId == Guid.Empty || revisionId == Guid.Empty ||
            response.ComponentId != componentId ||
            response.RevisionId != revisionId ||
            !LibraryReviewClient.IsDigest(response.ContentKey) ||
            contentKey is not null && contentKey != response.ContentKey ||
            response.OrganizationPolicyVersion is < 0 or >= long.MaxValue ||
            response.ReviewVersion is < 0 or >= long.MaxValue ||
            response.History is not { Count: <= 100 })
            throw Invalid();
        // With no current request, the history must be empty. Otherwise the first history event
        // must describe the current request, with equal ResultVersion and State.
        if (response.Request is null)
        {
            if (response.History.Count != 0) throw Invalid();
        }
        else if (!ValidSnapshot(response.Request, response.ReviewVersion) ||
            response.History.Count == 0 ||
            response.History[0].ResultVersion != response.Request.Version ||
            response.History[0].State != response.Request.State)
        {
            throw Invalid();
        }
        else
        {
            // History runs newest first, so ResultVersion must strictly decrease. For example, 7,
            // 5, 2 passes, while 7, 7 or 5, 7 throws. HashSet.Add returns false for a repeated
            // EventId, which also throws.
            var previousVersion = long.MaxValue;
            var ids = new HashSet<Guid>();
            foreach (var item in response.History)
            {
                if (item is null || item.EventId == Guid.Empty ||
                    !ids.Add(item.EventId) || item.ResultVersion is <= 0 or >= long.MaxValue ||
                    item.ResultVersion >= previousVersion ||
                    !Enum.IsDefined(item.State) || item.ReviewVersion <= 0 ||
                    item.ReviewVersion > response.ReviewVersion ||
                    !Text(item.ActorUserId, 450) ||
                    !Text(item.ActorDisplayName, 200) || !Text(item.Reason, 2000, true) ||
                    item.OccurredAtUtc.Kind != DateTimeKind.Utc)
                    throw Invalid();
                previousVersion = item.ResultVersion;
            }
        }
        // The returned record holds a new history list spread from the checked events.
        return response with { History = [.. response.History] };
    }

    /// <summary>
    /// A pending request must target exactly the current review version and have every completion
    /// field null. A completed request must have been completed at a later review version than
    /// requested, no later than the current one, at or after the request time, and must name who
    /// completed it. For example, with 3 requested and 5 current, a pending request fails, and
    /// completion at 4 or 5 passes while completion at 3 or 6 fails.
    /// </summary>
    private static bool ValidSnapshot(
        LibraryReviewRequestSnapshot? request, long reviewVersion)
    {
        return request is
        {
            RequestId: var requestId,
            State: LibraryReviewRequestState.Pending or
                LibraryReviewRequestState.Completed,
            Version: > 0 and < long.MaxValue,
            RequestedReviewVersion: > 0,
            Reason: var reason,
            RequestedByUserId: var requester,
            RequestedByDisplayName: var displayName,
            RequestedAtUtc: { Kind: DateTimeKind.Utc } requestedAt
        } && requestId != Guid.Empty && Text(requester, 450) &&
            Text(displayName, 200) &&
            Text(reason, 2000, true) &&
            request.RequestedReviewVersion <= reviewVersion &&
            (request.State == LibraryReviewRequestState.Pending
                ? request.RequestedReviewVersion == reviewVersion &&
                    request.CompletedReviewVersion is null &&
                    request.CompletedByUserId is null &&
                    request.CompletedByDisplayName is null &&
                    request.CompletedAtUtc is null
                : request.CompletedReviewVersion >
                        request.RequestedReviewVersion &&
                    request.CompletedReviewVersion <= reviewVersion &&
                    request.CompletedAtUtc is { Kind: DateTimeKind.Utc } completedAt &&
                    completedAt >= requestedAt &&
                    Text(request.CompletedByUserId, 450) &&
                    Text(request.CompletedByDisplayName, 200));
    }

    private static void RequireContext(LibraryContext? context)
    {
        // The pattern is also true for a null context or organization. The context is then checked
        // again through LibraryContextClient against its own ids, and that checked context must
        // grant library:read for every operation.
        if (context?.OrganizationId is not > 0) throw Invalid();
        context = LibraryContextClient.ValidateResponse(context,
            new(context.AccountId, context.OrganizationId, context.ProjectId));
        if (!context.HasCapability("library:read")) throw Forbidden();
    }

    /// <summary>
    /// GUIDs use the hyphenated D format, and projectId is appended only when the context is scoped
    /// to a project.
    /// </summary>
    private static string Path(LibraryContext context, Guid component, Guid revision) =>
        $"/v2/library/organizations/{context.OrganizationId!.Value.ToString(InvariantCulture)}/components/{component:D}/revisions/{revision:D}/review-request" +
        (context.ProjectId is { } p ? $"?projectId={p:D}" : "");

    private static CloudRequestOptions Options(LibraryReviewRequestCommand? command = null) =>
        new()
        {
            RequestJsonOptions = WireJson,
            ResponseJsonOptions = WireJson,
            ExpectedVersion = command?.ExpectedVersion,
            IdempotencyKey = command?.IdempotencyKey
        };

    /// <summary>
    /// The text must not be blank and must fit within max. Single-line text rejects every control
    /// character, while multiline text allows tab, LF and CR.
    /// </summary>
    private static bool Text(string? text, int max, bool multiline = false) =>
        !string.IsNullOrWhiteSpace(text) && text.Length <= max &&
            !text.Any(c => char.IsControl(c) &&
                (!multiline || c is not ('\t' or '\n' or '\r')));

    /// <summary>
    /// Null means no cursor. Any other cursor must be 1 to 2048 characters long with no whitespace
    /// or control characters.
    /// </summary>
    private static bool ValidCursor(string? cursor) =>
        cursor is null || cursor.Length is > 0 and <= 2048 &&
        !cursor.Any(c => char.IsControl(c) || char.IsWhiteSpace(c));

    /// <summary>
    /// Every failed check on input or on a response throws this same error, while capability
    /// failures use Forbidden with status 403.
    /// </summary>
    private static PluginException Invalid() => new(
        "The review request response or input cannot be verified. Refresh the exact Draft.",
        errorCode: "invalid_review_request");

    private static PluginException Forbidden() => new(
        "Your current cloud context does not permit this review request action.",
        403, "review_request_forbidden");

    private sealed record Body(
        string ContentKey, long ExpectedReviewVersion,
        long ExpectedOrganizationVersion, string Reason);

    private sealed class StateConverter : JsonConverter<LibraryReviewRequestState>
    {
        /// <summary>
        /// Only the string tokens "pending" and "completed" are accepted. Numeric values and any
        /// other names throw JsonException.
        /// </summary>
        public override LibraryReviewRequestState Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.String ? reader.GetString() switch
            {
                "pending" => LibraryReviewRequestState.Pending,
                "completed" => LibraryReviewRequestState.Completed,
                _ => throw new JsonException("Unknown review request state.")
            } : throw new JsonException("Review request state must be named.");

        /// <summary>
        /// Values outside the two named states throw instead of being written.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer, LibraryReviewRequestState value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value switch
            {
                LibraryReviewRequestState.Pending => "pending",
                LibraryReviewRequestState.Completed => "completed",
                _ => throw new JsonException("Unknown review request state.")
            });
    }

}
