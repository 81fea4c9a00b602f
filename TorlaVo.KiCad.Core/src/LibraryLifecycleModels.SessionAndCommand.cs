/*
 * Models two objects of the library lifecycle flow: a session that holds a verifier and the
 * authorization state for one component revision, and a command that records a binding snapshot
 * with its expected versions. Each keeps the identity object it was built with and, in Require,
 * compares it by reference along with the account, organization and project, throwing
 * PluginException on any mismatch. Update advances the session's state and expiry from server
 * documents. Dispose drops the verifier, after which IsAuthorized is false and Require, Credential
 * and Update all throw.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// A live, bounded and revocable lifecycle authorization. It never serializes
/// its verifier and deliberately has no public constructor or copy constructor.
/// </summary>
public sealed class LibraryLifecycleSession : IDisposable
{
    private string? _verifier;
    /// <summary>
    /// Compared with ReferenceEquals, so only the very same instance passes Require; an equal but
    /// different object fails.
    /// </summary>
    private readonly object _identity;
    private readonly TimeProvider _clock;

    public string AccountId { get; }
    public int? OrganizationId { get; }
    public Guid? ProjectId { get; }
    public Guid ComponentId { get; }
    public Guid RevisionId { get; }
    public Guid AuthorizationId { get; }
    public string State { get; private set; }
    public DateTime ExpiresAtUtc { get; private set; }

    /// <summary>
    /// Expiry must be strictly later than the injected clock's current time, so an expiry equal to
    /// now already counts as expired.
    /// </summary>
    public bool IsAuthorized =>
        _verifier is not null &&
        State == "authorized" &&
        ExpiresAtUtc > _clock.GetUtcNow().UtcDateTime;

    internal LibraryLifecycleSession(
        object identity,
        TimeProvider clock,
        LibraryContext context,
        string verifier,
        LibraryLifecycleAuthorizationDocument document)
    {
        _identity = identity;
        _clock = clock;
        _verifier = verifier;
        AccountId = context.AccountId;
        OrganizationId = context.OrganizationId;
        ProjectId = context.ProjectId;
        ComponentId = document.ComponentId;
        RevisionId = document.RevisionId;
        AuthorizationId = document.AuthorizationId;
        State = document.State;
        ExpiresAtUtc = document.ExpiresAtUtc;
    }

    internal void Require(
        object identity,
        LibraryContext context,
        Guid component,
        Guid revision)
    {
        if (_verifier is null ||
            !ReferenceEquals(identity, _identity) ||
            context.AccountId != AccountId ||
            context.OrganizationId != OrganizationId ||
            context.ProjectId != ProjectId ||
            component != ComponentId ||
            revision != RevisionId)
        {
            throw new PluginException(
                "The lifecycle verification belongs to a different or cleared component context.",
                403,
                "human_authentication_required");
        }
    }

    /// <summary>
    /// Without confirm the authorization id is left out of the credential; a cleared verifier
    /// throws a 403 instead of building one.
    /// </summary>
    internal CloudInteractiveCredential Credential(bool confirm) =>
        new(
            confirm ? AuthorizationId : null,
            _verifier ?? throw new PluginException(
                "Verify this lifecycle confirmation in your browser.",
                403,
                "human_authentication_required"));

    internal void Update(LibraryLifecycleAuthorizationDocument document)
    {
        // Since && binds tighter than ||, this reads as three cases. From pending, a
        // non-authorized document must keep the same expiry, while an authorized one may keep or
        // extend it but not shorten it. Once not pending, the document may not return to pending
        // and its expiry may not change. A cleared session rejects every update. For example,
        // pending until 10:00 then authorized until 10:05 is accepted, but authorized until 9:55
        // is rejected.
        if (State == "pending"
                && (document.State != "authorized"
                    ? document.ExpiresAtUtc != ExpiresAtUtc
                    : document.ExpiresAtUtc < ExpiresAtUtc)
            || State != "pending"
                && (document.State == "pending" || document.ExpiresAtUtc != ExpiresAtUtc)
            || _verifier is null)
        {
            throw LibraryLifecycleClient.InvalidResponse();
        }

        State = document.State;
        ExpiresAtUtc = document.ExpiresAtUtc;
    }

    public void Dispose()
    {
        _verifier = null;
        // With the state no longer pending and the verifier null, any later Update throws.
        State = "cleared";
    }

    public override string ToString() => "Library lifecycle verification (redacted)";
}

public sealed class LibraryLifecycleCommand
{
    private readonly object _identity;
    public string AccountId { get; }
    public int? OrganizationId { get; }
    public Guid? ProjectId { get; }
    public Guid ComponentId { get; }
    public Guid RevisionId { get; }
    public LibraryLifecycleBindingQuery Identity { get; }
    public long ExpectedComponentVersion { get; }
    public long ExpectedBindingVersion { get; }
    public string Reason { get; }
    public string IdempotencyKey { get; }
    internal JsonElement Payload { get; }

    internal LibraryLifecycleCommand(
        object identity,
        LibraryContext context,
        LibraryLifecycleBindingResponse snapshot,
        LibraryLifecycleBindingQuery query,
        string reason,
        string key,
        JsonElement payload)
    {
        _identity = identity;
        AccountId = context.AccountId;
        OrganizationId = context.OrganizationId;
        ProjectId = context.ProjectId;
        ComponentId = snapshot.ComponentId;
        RevisionId = snapshot.RevisionId;
        Identity = query;
        ExpectedComponentVersion = snapshot.ComponentVersion;
        // A snapshot with no binding yields an expected binding version of 0.
        ExpectedBindingVersion = snapshot.Binding?.Version ?? 0;
        Reason = reason;
        IdempotencyKey = key;
        Payload = payload;
    }

    internal void Require(object identity, LibraryContext context)
    {
        // Unlike the session's check, this one ignores component and revision and passes null
        // where the session passes 403.
        if (!ReferenceEquals(identity, _identity) ||
            context.AccountId != AccountId ||
            context.OrganizationId != OrganizationId ||
            context.ProjectId != ProjectId)
            throw new PluginException(
                "The lifecycle confirmation belongs to another cloud context.",
                null,
                "context_changed");
    }
}
