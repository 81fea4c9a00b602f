/*
 * Gathers the values needed to act on a library review request into one object with read-only
 * properties, taking account and project from a LibraryContext, and organization, component,
 * revision and content key from a LibraryReviewRequestResponse. The caller supplies the
 * idempotency key, reason and payload, and the internal constructor limits creation to this
 * assembly.
 */
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

public sealed class LibraryReviewRequestCommand {
    internal LibraryReviewRequestCommand(object connection, LibraryContext context, LibraryReviewRequestResponse response,
        string key, string reason, JsonElement payload) {
        Connection = connection;
        AccountId = context.AccountId;
        OrganizationId = response.OrganizationId;
        ProjectId = context.ProjectId;
        ComponentId = response.ComponentId;
        RevisionId = response.RevisionId;
        ContentKey = response.ContentKey;
        // Uses version 0 when the response carries no request.
        ExpectedVersion = response.Request?.Version ?? 0;
        IdempotencyKey = key;
        Reason = reason;
        Payload = payload;
    }
    internal object Connection { get; }
    internal JsonElement Payload { get; }
    public string AccountId { get; }
    public int OrganizationId { get; }
    public Guid? ProjectId { get; }
    public Guid ComponentId { get; }
    public Guid RevisionId { get; }
    public string ContentKey { get; }
    public long ExpectedVersion { get; }
    public string IdempotencyKey { get; }
    public string Reason { get; }
}
