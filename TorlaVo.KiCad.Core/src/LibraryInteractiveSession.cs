/*
 * Holds library-review state pinned to the client connection object and the account, organization
 * and project it was created under. The session keeps a verifier plus the authorization's state
 * and expiry: RequireBinding checks that a caller matches before Credential hands out the
 * verifier, and Update accepts only certain state and expiry moves from an incoming document.
 * Dispose drops the verifier, so Credential and Update throw afterwards and RequireBinding throws
 * for every caller. The review command captures component, revision, content key and expected
 * versions from a snapshot, and RequireConnection refuses use from another connection.
 */
using System.Security.Cryptography;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Pending browser approval for one exact library-review command. The verifier is
/// intentionally absent from ToString.
/// </summary>
public sealed class LibraryInteractiveSession : IDisposable
{
	private string? _verifier;
	private readonly object _clientIdentity;
	private readonly TimeProvider _clock;

	public string AccountId { get; }
	public int OrganizationId { get; }
	public Guid? ProjectId { get; }
	public Guid AuthorizationId { get; }
	public string State { get; private set; }
	public DateTime ExpiresAtUtc { get; private set; }
	/// <summary>
	/// All three must hold: a verifier is still held, the state is exactly "authorized", and expiry
	/// is strictly later than the injected clock's current time, so a disposed session is never
	/// authorized.
	/// </summary>
	public bool IsAuthorized => _verifier is not null && State == "authorized" && ExpiresAtUtc > _clock.GetUtcNow().UtcDateTime;

	internal LibraryInteractiveSession(
		object identity,
		TimeProvider clock,
		LibraryContext context,
		string verifier,
		LibraryInteractiveAuthorizationDocument document)
	{
		_clientIdentity = identity;
		_clock = clock;
		_verifier = verifier;
		AccountId = context.AccountId;
		// Value on a null OrganizationId throws, so a context without an organization cannot
		// create a session.
		OrganizationId = context.OrganizationId!.Value;
		ProjectId = context.ProjectId;
		AuthorizationId = document.AuthorizationId;
		State = document.State;
		ExpiresAtUtc = document.ExpiresAtUtc;
	}

	internal void RequireBinding(object identity, LibraryContext context)
	{
		// Identity is compared by reference, so an equal but separate connection object fails,
		// while two null ProjectIds count as matching.
		if (_verifier is null || !ReferenceEquals(identity, _clientIdentity) ||
			!string.Equals(context.AccountId, AccountId, StringComparison.Ordinal) ||
			context.OrganizationId != OrganizationId || context.ProjectId != ProjectId)
			throw new PluginException("The interactive review session belongs to a different or cleared cloud context.", 403, "human_authentication_required");
	}

	/// <summary>
	/// Only a sign-off credential carries the AuthorizationId; otherwise the verifier is sent
	/// alone.
	/// </summary>
	internal CloudInteractiveCredential Credential(bool signingOff) => _verifier is null
		? throw new PluginException("Verify this library review session in your browser before signing off.", 403, "human_authentication_required")
		: new CloudInteractiveCredential(signingOff ? AuthorizationId : null, _verifier);

	internal void Update(LibraryInteractiveAuthorizationDocument document)
	{
		if (_verifier is null)
			throw new PluginException("The interactive review session was cleared.", 403, "human_authentication_required");
		// The result means the move is allowed. Pending may become authorized only with an expiry
		// not earlier than the current one: pending until 10:00 then authorized until 10:05
		// passes, until 9:55 fails. Any other move from pending must keep the expiry exactly.
		// Authorized may go to any state but pending with the same expiry, and any other state
		// must repeat unchanged.
		bool changed = State switch
		{
			"pending" => document.State == "authorized" ? document.ExpiresAtUtc >= ExpiresAtUtc : document.ExpiresAtUtc == ExpiresAtUtc,
			"authorized" => document.State != "pending" && document.ExpiresAtUtc == ExpiresAtUtc,
			_ => document.State == State && document.ExpiresAtUtc == ExpiresAtUtc
		};
		if (!changed)
			throw new PluginException("TorlaVoWeb returned an invalid interactive review session state.");
		State = document.State;
		ExpiresAtUtc = document.ExpiresAtUtc;
	}

	public void Dispose()
	{
		// Re-verifying a pending session with this verifier can legitimately publish
		// it. After the local owner discards the pairing, the credential must be
		// unusable even if TorlaVoWeb has not yet observed the discard.
		_verifier = null;
		State = "cleared";
	}

	public override string ToString() => "Library interactive authorization (redacted)";
}

public sealed class LibraryReviewCommand
{
	private readonly object _clientIdentity;
	public string AccountId { get; }
	public int OrganizationId { get; }
	public Guid? ProjectId { get; }
	public Guid ComponentId { get; }
	public Guid RevisionId { get; }
	public string ContentKey { get; }
	public long ExpectedVersion { get; }
	public long ExpectedOrganizationVersion { get; }
	public string IdempotencyKey { get; }
	public string Reason { get; }
	public LibraryReviewStatus TargetStatus { get; }
	public bool IsDraftBootstrap { get; }
	internal System.Text.Json.JsonElement Payload { get; }

	/// <summary>
	/// Identity, context and snapshot values are copied here and stay fixed for the command's
	/// lifetime.
	/// </summary>
	internal LibraryReviewCommand(object identity, LibraryContext context, LibraryReviewResponse snapshot, LibraryReviewStatus status, bool bootstrap, string key, string reason, System.Text.Json.JsonElement payload)
	{
		_clientIdentity = identity;
		AccountId = context.AccountId;
		OrganizationId = context.OrganizationId!.Value;
		ProjectId = context.ProjectId;
		ComponentId = snapshot.ComponentId;
		RevisionId = snapshot.RevisionId;
		ContentKey = snapshot.ContentKey;
		// A draft bootstrap expects version 0 rather than the snapshot's review version.
		ExpectedVersion = bootstrap ? 0 : snapshot.Review.Version;
		ExpectedOrganizationVersion = snapshot.OrganizationPolicyVersion;
		IdempotencyKey = key;
		Reason = reason;
		TargetStatus = status;
		IsDraftBootstrap = bootstrap;
		Payload = payload;
	}

	internal void RequireConnection(object identity)
	{
		// Only the connection is checked here, by reference; account and project are not compared
		// again.
		if (!ReferenceEquals(identity, _clientIdentity))
			throw new PluginException("The review command belongs to a different cloud connection.", null, "context_changed");
	}
}
