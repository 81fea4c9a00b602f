/*
 * Reads, checks and changes the review state of one component revision through a cloud transport.
 * GetAsync fetches a snapshot and passes it through ValidateResponse. PrepareDraft or
 * PrepareTransition turns a checked snapshot into a LibraryReviewCommand that carries a JSON
 * payload, an idempotency key and the expected versions. SubmitAsync sends that command and checks
 * that the reply matches what it predicted. Sign-offs other than a draft bootstrap need a
 * LibraryInteractiveSession. RequestInteractiveAuthorizationAsync creates that session with a
 * verifier and hashed challenge, and RefreshInteractiveAuthorizationAsync polls it. Commands and
 * sessions carry the client's private _identity object, and later calls hand it back to them.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public sealed class LibraryReviewClient : ILibraryReviewClient
{
    /// <summary>
    /// Shared by request and response serialization and by payload building. It uses camelCase
    /// names and rejects unknown JSON members. Enums are read and written as camelCase strings, and
    /// the false argument turns off integer enum values.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = CreateWireJson();
    private readonly CloudTransport _transport;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Passed into each command and session this client creates, and handed back to them through
    /// RequireConnection and RequireBinding.
    /// </summary>
    private readonly object _identity = new();

    public LibraryReviewClient(CloudTransport transport, TimeProvider? clock = null)
    {
        _transport = transport;
        // The clock drives the expiry checks in ValidateAuthorization and is passed to each new
        // interactive session.
        _clock = clock ?? TimeProvider.System;
    }

    private static JsonSerializerOptions CreateWireJson() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) },
    };

    public async Task<LibraryReviewResponse> GetAsync(LibraryContext context, Guid componentId, Guid revisionId, string? expectedContentKey = null, CancellationToken cancellationToken = default)
    {
        RequireContext(context);
        RequireIds(componentId, revisionId);
        // When a content key is expected, it must be 64 lowercase hex characters, and
        // ValidateResponse then also requires the reply to carry that same key.
        if (expectedContentKey != null && !IsDigest(expectedContentKey)) throw InvalidInput();
        // RequireContext has already thrown Forbidden when OrganizationId has no value, so the
        // null-forgiving access holds here.
        var response = await _transport.SendAsync<LibraryReviewResponse>(HttpMethod.Get, Path(context.OrganizationId!.Value, componentId, revisionId, context.ProjectId), null, cancellationToken, null, Options());
        return ValidateResponse(response, context, componentId, revisionId, expectedContentKey);
    }

    public LibraryReviewCommand PrepareDraft(LibraryContext context, LibraryReviewResponse snapshot, string reason, string? idempotencyKey = null)
    {
        RequireContext(context);
        if (snapshot == null) throw InvalidInput();
        // A draft may be prepared with any one of the prepare, review or approve capabilities.
        if (!context.HasCapability("library:prepare") && !context.HasCapability("library:review") && !context.HasCapability("library:approve")) throw Forbidden();
        // The snapshot is checked against its own ids and content key, but against the current
        // context's organization, and a copy with a frozen history is returned.
        snapshot = ValidateResponse(snapshot, context, snapshot.ComponentId, snapshot.RevisionId, snapshot.ContentKey);
        var (key, cleanReason) = ValidateCommand(reason, idempotencyKey);
        // The payload pins the content key and organization policy version seen in the snapshot,
        // along with the trimmed reason.
        var payload = JsonSerializer.SerializeToElement(new DraftBody(snapshot.ContentKey, snapshot.OrganizationPolicyVersion, cleanReason), WireJson);
        // The command is built with Draft status and a true flag, against false in
        // PrepareTransition; SubmitAsync branches on IsDraftBootstrap.
        return new(_identity, context, snapshot, LibraryReviewStatus.Draft, true, key, cleanReason, payload);
    }

    public LibraryReviewCommand PrepareTransition(LibraryContext context, LibraryReviewResponse snapshot, LibraryReviewStatus targetStatus, LibraryReviewChecklist? checklist, string reason, string? idempotencyKey = null)
    {
        RequireContext(context);
        if (snapshot == null) throw InvalidInput();
        snapshot = ValidateResponse(snapshot, context, snapshot.ComponentId, snapshot.RevisionId, snapshot.ContentKey);
        // Capability, state machine, readiness and checklist rules are applied before the reason
        // and key are checked.
        RequireTransition(context, snapshot, targetStatus, checklist);
        var (key, cleanReason) = ValidateCommand(reason, idempotencyKey);
        // Checklist notes share the 2000-character limit that ValidateResponse applies to history
        // entries.
        if (checklist?.Notes?.Length > 2000) throw InvalidInput();
        var payload = JsonSerializer.SerializeToElement(new TransitionBody(
            snapshot.ContentKey, targetStatus, snapshot.OrganizationPolicyVersion, checklist, cleanReason), WireJson);
        return new(_identity, context, snapshot, targetStatus, false, key, cleanReason, payload);
    }

    public async Task<LibraryReviewResponse> SubmitAsync(LibraryContext context, LibraryReviewCommand command, LibraryInteractiveSession? interactiveSession = null, CancellationToken cancellationToken = default)
    {
        RequireContext(context);
        ArgumentNullException.ThrowIfNull(command);
        // The command must be one this client instance prepared.
        command.RequireConnection(_identity);
        // If the account, organization or project changed since preparation, the command is
        // refused with the context_changed code.
        if (context.AccountId != command.AccountId || context.OrganizationId != command.OrganizationId || context.ProjectId != command.ProjectId)
            throw new PluginException("The review command belongs to a different cloud context.", null, "context_changed");
        CloudInteractiveCredential? credential = null;
        // A draft bootstrap needs no interactive session, only one of the three library
        // capabilities.
        if (command.IsDraftBootstrap)
        {
            if (!context.HasCapability("library:prepare") && !context.HasCapability("library:review") && !context.HasCapability("library:approve")) throw Forbidden();
        }
        else
        {
            // Transitions need the capability for the target status plus a session that exists, is
            // bound to this client and context, and is authorized.
            RequireTargetCapability(context, command.TargetStatus);
            if (interactiveSession == null) throw HumanRequired();
            interactiveSession.RequireBinding(_identity, context);
            if (!interactiveSession.IsAuthorized) throw HumanRequired();
            credential = interactiveSession.Credential(true);
        }
        // A draft bootstrap is POSTed to the /draft path and a transition is PUT to the plain
        // review path.
        var path = Path(command.OrganizationId, command.ComponentId, command.RevisionId, command.ProjectId, command.IsDraftBootstrap);
        LibraryReviewResponse response;
        try
        {
            response = await _transport.SendAsync<LibraryReviewResponse>(
                command.IsDraftBootstrap ? HttpMethod.Post : HttpMethod.Put,
                path,
                command.Payload,
                cancellationToken,
                null,
                Options(command, credential));
        }
        catch (PluginException exception) when (exception.ErrorCode == "human_authentication_required")
        {
            // The server reported that human verification is missing, so the session is disposed
            // before the error goes on, and a new authorization must be requested.
            interactiveSession?.Dispose();
            throw;
        }
        response = ValidateResponse(response, context, command.ComponentId, command.RevisionId, command.ContentKey);
        // The reply must keep the policy version the command expected and contain a review. For
        // transitions, the version must rise by exactly one and the status must equal the target.
        // For example, ExpectedVersion 3 with target Approved needs version 4, Approved.
        if (response.OrganizationPolicyVersion != command.ExpectedOrganizationVersion
            || response.Review == null
            || (!command.IsDraftBootstrap && (response.Review.Version != command.ExpectedVersion + 1 || response.Review.Status != command.TargetStatus)))
            throw InvalidResponse();
        if (!command.IsDraftBootstrap && command.TargetStatus != LibraryReviewStatus.Draft)
        {
            // Reviewed is checked against the reviewer and Approved against the approver. The
            // server-recorded signer must be this account, and the review must match current
            // readiness.
            var actor = command.TargetStatus == LibraryReviewStatus.Reviewed
                ? response.Review.ReviewedByUserId : response.Review.ApprovedByUserId;
            if (!response.ReviewMatchesCurrentReadiness || actor != command.AccountId) throw InvalidResponse();
        }
        return response;
    }

    public async Task<LibraryInteractiveSession> RequestInteractiveAuthorizationAsync(LibraryContext context, CancellationToken cancellationToken = default)
    {
        RequireHumanContext(context);
        // 32 random bytes become a 43-character base64url string with padding removed. The bytes
        // are zeroed in the finally block even if conversion throws.
        var verifierBytes = RandomNumberGenerator.GetBytes(32);
        string verifier;
        try { verifier = Convert.ToBase64String(verifierBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        finally { CryptographicOperations.ZeroMemory(verifierBytes); }
        // Only the lowercase hex SHA-256 of the ASCII verifier, 64 characters, goes to the server.
        // The verifier itself stays in the returned session.
        var challenge = Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var response = await _transport.SendAsync<LibraryInteractiveAuthorizationDocument>(
            HttpMethod.Post, "/v1/library/interactive-authorizations",
            new InteractiveBody(context.OrganizationId!.Value, challenge), cancellationToken, null, Options());
        response = ValidateAuthorization(response, context.OrganizationId.Value);
        // A newly created authorization must still be pending.
        if (response.State != "pending") throw InvalidResponse();
        return new(_identity, _clock, context, verifier, response);
    }

    public async Task<LibraryInteractiveAuthorizationDocument> RefreshInteractiveAuthorizationAsync(LibraryContext context, LibraryInteractiveSession session, CancellationToken cancellationToken = default)
    {
        RequireHumanContext(context);
        ArgumentNullException.ThrowIfNull(session);
        // Binding is checked before the request so a session from another client or context never
        // sends its credential.
        session.RequireBinding(_identity, context);
        LibraryInteractiveAuthorizationDocument response;
        try
        {
            response = await _transport.SendAsync<LibraryInteractiveAuthorizationDocument>(
                HttpMethod.Get, "/v1/library/interactive-authorizations/" + session.AuthorizationId.ToString("D"),
                null, cancellationToken, null, Options(null, session.Credential(false)));
        }
        catch (PluginException exception) when (exception.ErrorCode == "human_authentication_required")
        {
            // Same handling as in SubmitAsync: a lost human verification disposes the session.
            session.Dispose();
            throw;
        }
        // Checked again after the await, so Update only runs while the binding still holds.
        session.RequireBinding(_identity, context);
        // The document must describe the same authorization id the session holds.
        response = ValidateAuthorization(response, context.OrganizationId!.Value, session.AuthorizationId);
        session.Update(response);
        return response;
    }

    /// <summary>
    /// Expired and revoked documents may have a past expiry, but pending or authorized ones may
    /// not. No expiry may lie more than 16 minutes ahead. For example, at 12:00 a pending document
    /// expiring at 12:20 or at 11:59 is rejected.
    /// </summary>
    private LibraryInteractiveAuthorizationDocument ValidateAuthorization(LibraryInteractiveAuthorizationDocument document, int organizationId, Guid? id = null)
    {
        if (document == null || document.SchemaVersion != 1 || document.AuthorizationId == Guid.Empty ||
            (id.HasValue && document.AuthorizationId != id.Value) || document.OrganizationId != organizationId ||
            document.State is not ("pending" or "authorized" or "expired" or "revoked") ||
            document.ExpiresAtUtc.Kind != DateTimeKind.Utc ||
            document.ExpiresAtUtc > _clock.GetUtcNow().AddMinutes(16).UtcDateTime ||
            (document.State is "pending" or "authorized" &&
                document.ExpiresAtUtc <= _clock.GetUtcNow().UtcDateTime))
            throw InvalidResponse();
        return document;
    }

    /// <summary>
    /// Public and static, so callers can check snapshots they hold. Every mismatch throws the
    /// generic invalid-response error rather than returning false.
    /// </summary>
    public static LibraryReviewResponse ValidateResponse(LibraryReviewResponse response, LibraryContext context, Guid componentId, Guid revisionId, string? expectedContentKey = null)
    {
        RequireContext(context);
        RequireIds(componentId, revisionId);
        // The policy version must lie in 0 to long.MaxValue minus 1, and history is capped at 100
        // entries.
        if (response == null || response.SchemaVersion != 1 || response.OrganizationId != context.OrganizationId!.Value ||
            response.ComponentId != componentId || response.RevisionId != revisionId || !IsDigest(response.ContentKey) ||
            (expectedContentKey != null && response.ContentKey != expectedContentKey) ||
            response.OrganizationPolicyVersion is < 0 or >= long.MaxValue || response.History == null || response.History.Count > 100)
            throw InvalidResponse();

        var review = response.Review;
        // Required fields grow with status. Every review needs a creator and UTC creation time.
        // Reviewed and Approved also need a reviewer, a UTC review time, a validator version of up
        // to 80 characters and a digest fingerprint. Approved also needs an approver and a UTC
        // approval time.
        if (review != null && (review.ReviewId == Guid.Empty || !Enum.IsDefined(review.Status) ||
            review.Version is <= 0 or >= long.MaxValue || !Actor(review.CreatedByUserId, review.CreatedByDisplayName) || !Utc(review.CreatedAtUtc) ||
            (review.Status != LibraryReviewStatus.Draft && (!Actor(review.ReviewedByUserId, review.ReviewedByDisplayName) || !Utc(review.ReviewedAtUtc) ||
                !Text(review.ReviewedValidatorVersion, 80) || !IsDigest(review.ReviewedEngineeringFingerprint))) ||
            (review.Status == LibraryReviewStatus.Approved && (!Actor(review.ApprovedByUserId, review.ApprovedByDisplayName) || !Utc(review.ApprovedAtUtc))))) throw InvalidResponse();
        if (review != null)
        {
            // Fields from later stages must be absent. Timestamps must not go backwards; a lifted
            // comparison with a null side is false and passes.
            if (review.Status == LibraryReviewStatus.Draft && (review.ReviewedByUserId != null || review.ReviewedByDisplayName != null || review.ReviewedAtUtc != null ||
                    review.ReviewedValidatorVersion != null || review.ReviewedEngineeringFingerprint != null)
                || review.Status != LibraryReviewStatus.Approved && (review.ApprovedByUserId != null || review.ApprovedByDisplayName != null || review.ApprovedAtUtc != null)
                || review.ReviewedAtUtc < review.CreatedAtUtc || review.ApprovedAtUtc < review.ReviewedAtUtc) throw InvalidResponse();
        }
        var readiness = response.Readiness;
        // Readiness, when present, must be ready and describe this revision and content key.
        if (readiness != null && (!readiness.IsReady || readiness.RevisionId != revisionId || readiness.ContentKey != response.ContentKey ||
            !Text(readiness.ValidatorVersion, 80) || !IsDigest(readiness.EngineeringFingerprint))) throw InvalidResponse();
        // A reported match flag, when sent, must agree with ReviewMatchesCurrentReadiness.
        if (response.ReportedMatchesCurrentReadiness is { } reported && reported != response.ReviewMatchesCurrentReadiness) throw InvalidResponse();

        // History runs newest first, so each ResultVersion must be strictly below the previous one
        // and not above the review version. For example, 5, 4, 2 passes, while 5, 5 or 4, 6
        // throws. Any entry without a review throws.
        var last = long.MaxValue;
        var ids = new HashSet<Guid>();
        foreach (var transition in response.History)
        {
            if (transition == null || review == null || transition.TransitionId == Guid.Empty || !ids.Add(transition.TransitionId) ||
                transition.ResultVersion <= 0 || transition.ResultVersion >= last || transition.ResultVersion > review.Version ||
                !Enum.IsDefined(transition.ToStatus) || transition.FromStatus is { } f && !Enum.IsDefined(f) ||
                !Actor(transition.ActorUserId, transition.ActorDisplayName) || !Text(transition.Reason, 2000, multiline: true) ||
                transition.Checklist?.Notes?.Length > 2000 || !Utc(transition.OccurredAtUtc) ||
                transition.ToStatus == LibraryReviewStatus.Reviewed && transition.Checklist?.IsComplete != true ||
                !ValidHistoryTransition(transition.FromStatus, transition.ToStatus) ||
                transition.ToStatus != LibraryReviewStatus.Draft && (!Text(transition.ValidationVersion, 80) || !IsDigest(transition.EngineeringFingerprint)) ||
                transition.ValidationVersion != null && !Text(transition.ValidationVersion, 80) ||
                transition.EngineeringFingerprint != null && !IsDigest(transition.EngineeringFingerprint)) throw InvalidResponse();
            last = transition.ResultVersion;
        }
        // A non-empty history implies a review, because the loop throws otherwise. Its newest
        // entry must describe the current version and status.
        if (response.History.Count > 0 && (response.History[0].ResultVersion != review!.Version || response.History[0].ToStatus != review.Status))
            throw InvalidResponse();
        // The history is copied into a read-only array, so later changes to the caller's list do
        // not reach the returned record.
        return response with { History = Array.AsReadOnly(response.History.ToArray()) };
    }

    private static void RequireTransition(LibraryContext context, LibraryReviewResponse snapshot, LibraryReviewStatus target, LibraryReviewChecklist? checklist)
    {
        RequireTargetCapability(context, target);
        // The move must be legal from the current status, so a snapshot without a review cannot be
        // transitioned here and needs a draft bootstrap instead.
        if (snapshot.Review == null || !ValidHistoryTransition(snapshot.Review.Status, target))
            throw new PluginException("Refresh and reconcile the current review status before changing it.", 409, "invalid_review_transition");
        // Reviewed and Approved need a ready revision. Approval also needs the review to match
        // current readiness, and Reviewed needs a complete checklist.
        if (target != LibraryReviewStatus.Draft && snapshot.Readiness?.IsReady != true ||
            (target == LibraryReviewStatus.Approved && !snapshot.ReviewMatchesCurrentReadiness))
            throw new PluginException("This exact revision has not passed its current CAD validation.", 409, "revision_not_ready");
        if (target == LibraryReviewStatus.Reviewed && checklist?.IsComplete != true) throw InvalidInput();
    }

    /// <summary>
    /// Allowed moves: none to Draft, Draft to Reviewed, Reviewed to Draft or Approved, Approved to
    /// Draft. Draft to Draft is refused.
    /// </summary>
    private static bool ValidHistoryTransition(LibraryReviewStatus? previous, LibraryReviewStatus target) => previous switch
    {
        null => target == LibraryReviewStatus.Draft,
        LibraryReviewStatus.Draft => target == LibraryReviewStatus.Reviewed,
        LibraryReviewStatus.Reviewed => target is LibraryReviewStatus.Draft or LibraryReviewStatus.Approved,
        LibraryReviewStatus.Approved => target == LibraryReviewStatus.Draft,
        _ => false,
    };

    private static void RequireTargetCapability(LibraryContext context, LibraryReviewStatus target)
    {
        if (!Enum.IsDefined(target)) throw InvalidInput();
        // Draft and any other defined status need either review or approve.
        bool allowed = target switch
        {
            LibraryReviewStatus.Reviewed => context.HasCapability("library:review"),
            LibraryReviewStatus.Approved => context.HasCapability("library:approve"),
            _ => context.HasCapability("library:review") || context.HasCapability("library:approve"),
        };
        if (!allowed) throw Forbidden();
    }

    private static void RequireHumanContext(LibraryContext context)
    {
        RequireContext(context);
        // The prepare capability alone cannot start or refresh an interactive authorization.
        if (!context.HasCapability("library:review") && !context.HasCapability("library:approve")) throw Forbidden();
    }

    private static void RequireContext(LibraryContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        try
        {
            // The context client's selection and response checks are reused, and their
            // ArgumentException becomes the invalid_review error.
            var selection = new LibraryContextSelection(context.AccountId, context.OrganizationId, context.ProjectId, null);
            LibraryContextClient.ValidateSelection(selection);
            LibraryContextClient.ValidateResponse(context, selection);
        }
        catch (ArgumentException) { throw InvalidInput(); }
        // Every operation also needs an organization and the library:read capability.
        if (!context.OrganizationId.HasValue || !context.HasCapability("library:read"))
            throw Forbidden();
    }

    private static (string Key, string Reason) ValidateCommand(string reason, string? key)
    {
        // A null reason becomes empty and then fails Text, so a non-blank reason is always
        // required.
        var cleanReason = reason?.Trim() ?? "";
        // A missing key becomes a fresh 36-character GUID, which passes the key checks.
        key ??= Guid.NewGuid().ToString("D");
        // Keys are 1 to 100 characters of ASCII letters, digits, dash, underscore, dot or colon.
        if (!Text(cleanReason, 2000, multiline: true) || key.Length is < 1 or > 100 || key.Any(c =>
            !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_' or '.' or ':'))) throw InvalidInput();
        return (key, cleanReason);
    }

    /// <summary>
    /// For organization 7 with a project and the draft flag, the result is
    /// /v1/library/organizations/7/components/{id}/revisions/{id}/review/draft?projectId={id}, with
    /// the number formatted invariantly.
    /// </summary>
    private static string Path(int organizationId, Guid componentId, Guid revisionId, Guid? projectId, bool draft = false) => "/v1/library/organizations/" +
        organizationId.ToString(CultureInfo.InvariantCulture) + "/components/" + componentId.ToString("D") + "/revisions/" + revisionId.ToString("D") +
        "/review" + (draft ? "/draft" : "") + (projectId is null ? "" : "?projectId=" + projectId.Value.ToString("D"));

    /// <summary>
    /// Reads pass no command, so no expected version or idempotency key is sent.
    /// </summary>
    private static CloudRequestOptions Options(LibraryReviewCommand? command = null, CloudInteractiveCredential? credential = null) => new()
    {
        RequestJsonOptions = WireJson,
        ResponseJsonOptions = WireJson,
        ExpectedVersion = command?.ExpectedVersion,
        IdempotencyKey = command?.IdempotencyKey,
        InteractiveCredential = credential,
    };

    private static void RequireIds(Guid componentId, Guid revisionId)
    {
        if (componentId == Guid.Empty || revisionId == Guid.Empty) throw InvalidInput();
    }

    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase digits fail.
    /// </summary>
    internal static bool IsDigest(string? value) => value?.Length == 64 &&
        value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Must be non-blank and within the maximum length. Control characters are refused, except tab,
    /// line feed and carriage return when multiline is set.
    /// </summary>
    private static bool Text(string? value, int maximum, bool multiline = false) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(c => char.IsControl(c) && !(multiline && c is '\t' or '\n' or '\r'));

    /// <summary>
    /// User ids may have up to 450 characters and display names up to 200.
    /// </summary>
    private static bool Actor(string? id, string? name) => Text(id, 450) && Text(name, 200);
    /// <summary>
    /// Null or a non-UTC kind fails.
    /// </summary>
    private static bool Utc(DateTime? value) => value is { Kind: DateTimeKind.Utc };
    private static PluginException InvalidInput() => new("The review contains invalid or incomplete values. Review the checklist and reason.", null, "invalid_review");
    private static PluginException InvalidResponse() => new("TorlaVoWeb returned an invalid or mismatched component review response.");
    private static PluginException Forbidden() => new("Your current account or API key cannot perform this component review action.", 403, "review_forbidden");
    private static PluginException HumanRequired() => new("Verify this library review session in your browser before signing off.", 403, "human_authentication_required");

    /// <summary>
    /// Serialized with WireJson, so properties go out camelCased, such as
    /// expectedOrganizationVersion.
    /// </summary>
    private sealed record DraftBody(string ContentKey, long ExpectedOrganizationVersion, string Reason);
    private sealed record TransitionBody(string ContentKey, LibraryReviewStatus TargetStatus, long ExpectedOrganizationVersion, LibraryReviewChecklist? Checklist, string Reason);
    /// <summary>
    /// Carries only the verifier hash, never the verifier.
    /// </summary>
    private sealed record InteractiveBody(int OrganizationId, string VerifierSha256);
}
