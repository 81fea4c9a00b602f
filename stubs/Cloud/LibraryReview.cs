// The library stand-in's organization review routes (Library.cs): each revision's review is in
// review by the account, and the review requests the program sends are stored in
// <data>/library/review-requests.json and answered from there.
using System.Text.Json;

namespace TorlaVo.CloudStub;

public sealed record StoredReviewRequest(Guid ComponentId, Guid RevisionId, Guid RequestId, Guid EventId, string Reason, DateTime RequestedAtUtc);

public static partial class Library
{
    /// <summary>The validator version the stand-in reports for every ready revision.</summary>
    public const string ValidatorVersion = "torlavo-stub-validator-1";

    private const string Route = "/organizations/{organizationId:int}/components/{componentId:guid}/revisions/{revisionId:guid}";

    private static void MapReview(WebApplication app)
    {
        app.MapGet("/v1/library" + Route + "/review", (int organizationId, Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
            Organization(context, data, organizationId, componentId, revisionId, (c, r) => Results.Json(new
            {
                schemaVersion = 1, organizationId, componentId, revisionId, contentKey = r.ContentKey, organizationPolicyVersion = 1L,
                review = Review(data, c, r), history = Array.Empty<object>(),
                readiness = new { revisionId, contentKey = r.ContentKey, validatorVersion = ValidatorVersion, engineeringFingerprint = Fingerprint(r), isReady = true },
                reviewMatchesCurrentReadiness = false
            })));

        app.MapGet("/v2/library" + Route + "/review-request", (int organizationId, Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
            Organization(context, data, organizationId, componentId, revisionId, (_, r) => Results.Json(ReviewRequest(data, organizationId, r, componentId))));

        // A request for review of the revision's current review version, with the reason given;
        // one request a revision, refused when the versions sent are not the current ones.
        app.MapPost("/v2/library" + Route + "/review-request", async (int organizationId, Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
        {
            JsonElement body;
            try { body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body); }
            catch (JsonException) { return Account.Error(400, "invalid_request", "The body is not JSON."); }
            return Organization(context, data, organizationId, componentId, revisionId, (_, r) =>
            {
                if (!body.TryGetProperty("contentKey", out var key) || key.GetString() != r.ContentKey
                    || !body.TryGetProperty("expectedReviewVersion", out var review) || review.GetInt64() != 1
                    || !body.TryGetProperty("expectedOrganizationVersion", out var policy) || policy.GetInt64() != 1)
                    return Account.Error(409, "version_conflict", "The revision's review or policy changed; read it again.");
                var reason = body.TryGetProperty("reason", out var text) ? text.GetString() ?? "" : "";
                lock (data.Gate)
                {
                    var stored = Load<StoredReviewRequest>(data, "review-requests.json");
                    if (stored.Any(s => s.RevisionId == revisionId)) return Account.Error(409, "review_request_exists", "A review request for this revision is already pending.");
                    stored.Add(new StoredReviewRequest(componentId, revisionId, Guid.NewGuid(), Guid.NewGuid(), reason, DateTime.UtcNow));
                    Save(data, "review-requests.json", stored);
                }
                return Results.Json(ReviewRequest(data, organizationId, r, componentId));
            });
        });
    }

    /// <summary>
    /// Answers for a revision of the catalogue in the one organization.
    /// </summary>
    private static IResult Organization(HttpContext context, CloudData data, int organizationId, Guid componentId, Guid revisionId, Func<StoredComponent, StoredRevision, IResult> answer)
    {
        if (Account.Guard(context, data) is { } denied) return denied;
        if (organizationId != OrganizationId) return Account.Error(403, "library_forbidden", "This account is not a member of that organization.");
        return Find(data, componentId, revisionId) is ({ } component, { } revision) ? answer(component, revision) : Missing();
    }

    private static object Review(CloudData data, StoredComponent component, StoredRevision revision)
    {
        var account = AccountId(data);
        return new
        {
            reviewId = Guid.Parse(Sha256("review/" + revision.RevisionId)[..32]), status = "inReview", version = 1L,
            createdByUserId = account, createdByDisplayName = "Local account", createdAtUtc = revision.CreatedAtUtc,
            reviewedByUserId = account, reviewedByDisplayName = "Local account", reviewedAtUtc = revision.CreatedAtUtc,
            approvedByUserId = (string?)null, approvedByDisplayName = (string?)null, approvedAtUtc = (DateTime?)null,
            reviewedValidatorVersion = ValidatorVersion, reviewedEngineeringFingerprint = Fingerprint(revision)
        };
    }

    private static object ReviewRequest(CloudData data, int organizationId, StoredRevision revision, Guid componentId)
    {
        var stored = Load<StoredReviewRequest>(data, "review-requests.json").FirstOrDefault(s => s.RevisionId == revision.RevisionId);
        var account = AccountId(data);
        return new
        {
            schemaVersion = 2, organizationId, componentId, revisionId = revision.RevisionId, contentKey = revision.ContentKey,
            organizationPolicyVersion = 1L, reviewVersion = 1L,
            request = stored is null ? null : new
            {
                requestId = stored.RequestId, state = "pending", version = 1L, requestedReviewVersion = 1L, requestedByUserId = account,
                requestedByDisplayName = "Local account", requestedAtUtc = stored.RequestedAtUtc, reason = stored.Reason,
                completedReviewVersion = (long?)null, completedByUserId = (string?)null, completedByDisplayName = (string?)null, completedAtUtc = (DateTime?)null
            },
            history = stored is null ? [] : new object[]
            {
                new { eventId = stored.EventId, resultVersion = 1L, state = "pending", reviewVersion = 1L, actorUserId = account,
                    actorDisplayName = "Local account", reason = stored.Reason, occurredAtUtc = stored.RequestedAtUtc }
            }
        };
    }

    /// <summary>The engineering fingerprint of a revision: its content key hashed with the validator version.</summary>
    public static string Fingerprint(StoredRevision revision) => Sha256(ValidatorVersion + "/" + revision.ContentKey);

    private static List<T> Load<T>(CloudData data, string name)
    {
        var path = Path.Combine(data.Root, "library", name);
        lock (data.Gate) return File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), Json) ?? [] : [];
    }

    private static void Save<T>(CloudData data, string name, List<T> items)
    {
        Directory.CreateDirectory(Path.Combine(data.Root, "library"));
        File.WriteAllText(Path.Combine(data.Root, "library", name), JsonSerializer.Serialize(items, Json));
    }
}
