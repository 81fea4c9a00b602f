/*
 * Reads a component revision's lifecycle evidence and its exact-variant binding from the cloud
 * library service, and records a new binding only after a browser-confirmed session. Each server
 * document goes through a static validator that checks schema version, ids, text limits, UTC times
 * and cross-field rules, then returns a copy; a failed check throws the same
 * invalid_library_response error. Recording takes a fixed order: load the binding, build a command
 * with Prepare, open a session with RequestAuthorizationAsync, refresh it until IsAuthorized
 * holds, then call ConfirmAsync. Commands and sessions carry this instance's private token and the
 * context, and the PUT is conditional on the binding version and carries an idempotency key.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>Validated lifecycle and exact-variant binding client.</summary>
public sealed class LibraryLifecycleClient : ILibraryLifecycleClient
{
    /// <summary>
    /// One shared serializer configuration, used both for payloads built in Prepare and for every
    /// request and response sent through Options.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = CreateJson();
    private CloudTransport _transport;
    /// <summary>
    /// A private token created per client instance and handed to every command and session this
    /// client creates, and again to their Require checks, so that they are tied to this instance.
    /// </summary>
    private readonly object _identity;
    /// <summary>
    /// Used for the expiry checks in ValidateAuthorization and handed to each session this client
    /// creates.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <summary>Initializes the lifecycle client.</summary>
    public LibraryLifecycleClient(
        CloudTransport transport,
        TimeProvider? clock = null)
    {
        _transport = transport;
        _identity = new object();
        // A null clock falls back to the system clock.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Loads current lifecycle and variant evidence.</summary>
    public async Task<LibraryLifecycleResponse> GetAsync(
        LibraryContext context,
        Guid component,
        Guid revision,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context);
        LibraryLifecycleResponse response = await _transport.SendAsync<LibraryLifecycleResponse>(
            HttpMethod.Get, Path(context, component, revision, "lifecycle"),
            cancellationToken: cancellationToken, options: Options());
        // The response is checked against the ids that were requested, so a document for another
        // component or revision is rejected.
        return ValidateResponse(response, component, revision);
    }

    /// <summary>Loads the exact-variant lifecycle binding.</summary>
    public async Task<LibraryLifecycleBindingResponse> GetBindingAsync(
        LibraryContext context,
        Guid component,
        Guid revision,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context);
        LibraryLifecycleBindingResponse response = await _transport.SendAsync<LibraryLifecycleBindingResponse>(
            HttpMethod.Get, Path(context, component, revision, "lifecycle-binding"),
            cancellationToken: cancellationToken, options: Options());
        // Returns the validated copy, not the deserialized instance.
        return ValidateBinding(response, component, revision);
    }

    /// <summary>Prepares one independently confirmed revision-and-variant command.</summary>
    public LibraryLifecycleCommand Prepare(
        LibraryContext context,
        LibraryLifecycleBindingResponse snapshot,
        LibraryLifecycleBindingQuery identity,
        string reason,
        string? idempotencyKey = null)
    {
        RequireContext(context);
        // The snapshot is checked against its own ids, so this step catches empty ids and broken
        // invariants but not a snapshot that belongs to another revision.
        snapshot = ValidateBinding(snapshot, snapshot.ComponentId, snapshot.RevisionId);
        // Without a caller key, a fresh key of 32 hex digits is made, so a retry reuses a key only
        // if the caller passes the same one.
        string key = idempotencyKey ?? Guid.NewGuid().ToString("N");
        // The identity must match the snapshot's manufacturer and part number with exact,
        // case-sensitive equality. The reason may span lines and hold up to 2000 characters after
        // trimming; the key may hold up to 100 ASCII letters, digits or the characters - _ . :
        // only.
        if (!snapshot.CanConfirm ||
            !ValidIdentity(identity) ||
            identity.ExactManufacturer != snapshot.Manufacturer ||
            identity.ExactManufacturerPartNumber != snapshot.ManufacturerPartNumber ||
            !Text(reason?.Trim(), 2000, true) ||
            !Text(key, 100, false) || key.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.' and not ':'))
        {
            throw new PluginException("Provide the exact visible ordering-code identity and a reason for an editable component.", null, "invalid_lifecycle_binding");
        }
        // The expected versions let the server reject the write if the component or binding
        // changed since the snapshot; with no binding yet, 0 is sent as the expected binding
        // version.
        var payload = new
        {
            identity,
            expectedComponentVersion = snapshot.ComponentVersion,
            expectedBindingVersion = snapshot.Binding?.Version ?? 0,
            reason = reason!.Trim()
        };
        // The payload is serialized here, once, so the body that is sent matches the fields that
        // the command exposes.
        var element = JsonSerializer.SerializeToElement(payload, Wire);
        return new LibraryLifecycleCommand(
            _identity,
            context,
            snapshot,
            identity with { },
            reason!.Trim(),
            key,
            element);
    }

    /// <summary>Records one independently confirmed binding and refreshes it.</summary>
    public async Task<LibraryLifecycleBindingResponse> ConfirmAsync(
        LibraryContext context,
        LibraryLifecycleCommand command,
        LibraryLifecycleSession session,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context);
        // The command and the session each receive this client's token and the context before any
        // request is sent.
        command.Require(_identity, context);
        session.Require(_identity, context, command.ComponentId, command.RevisionId);
        if (!session.IsAuthorized)
        {
            throw new PluginException("Confirm this lifecycle session in your browser before recording the binding.", 403, "human_authentication_required");
        }
        LibraryLifecycleBindingResponse response =
            await _transport.SendAsync<LibraryLifecycleBindingResponse>(
                HttpMethod.Put, Path(context, command.ComponentId, command.RevisionId, "lifecycle-binding"), command.Payload,
                cancellationToken, options: Options(command.ExpectedBindingVersion, command.IdempotencyKey,
                    session.Credential(true)));
        response = ValidateBinding(response, command.ComponentId, command.RevisionId);
        // A successful write must leave the component version unchanged, raise the binding version
        // by exactly one and store the identity that was sent; for example, an expected version of
        // 0 must come back as 1. A null binding fails the version test first, so its identity is
        // never read.
        if (response.ComponentVersion != command.ExpectedComponentVersion ||
            response.Binding?.Version != command.ExpectedBindingVersion + 1 ||
            response.Binding.Identity != command.Identity)
        {
            throw InvalidResponse();
        }
        return response;
    }

    /// <summary>Requests a browser-tab-bound interactive authorization session.</summary>
    public async Task<LibraryLifecycleSession> RequestAuthorizationAsync(
        LibraryContext context,
        Guid component,
        Guid revision,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context);
        // The verifier is 32 random bytes written as unpadded base64url, which gives 43
        // characters.
        byte[] verifierBytes = RandomNumberGenerator.GetBytes(32);
        string verifier;
        try
        {
            verifier = Convert.ToBase64String(verifierBytes)
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        finally
        {
            // The raw random bytes are cleared even if encoding throws.
            CryptographicOperations.ZeroMemory(verifierBytes);
        }
        // Only the lowercase hex SHA-256 of the verifier, 64 characters, is posted; the verifier
        // itself stays in the session.
        string challenge = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        LibraryLifecycleAuthorizationDocument response = await _transport.SendAsync<LibraryLifecycleAuthorizationDocument>(
            HttpMethod.Post,
            Path(context, component, revision, "lifecycle-binding/interactive-authorizations"),
            new { verifierHash = challenge }, cancellationToken, options: Options());
        ValidateAuthorization(response, context, component, revision);
        // A new authorization has to start out pending; any other valid state is treated as a
        // mismatched response.
        if (response.State != "pending") { throw InvalidResponse(); }
        return new LibraryLifecycleSession(_identity, _clock, context, verifier, response);
    }

    /// <summary>Reloads a pending authorization with its original browser-tab proof.</summary>
    public async Task<LibraryLifecycleAuthorizationDocument> RefreshAuthorizationAsync(
        LibraryContext context,
        LibraryLifecycleSession session,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context);
        // The session is checked against its own ids, so this only ties it to this client and
        // context.
        session.Require(_identity, context, session.ComponentId, session.RevisionId);
        LibraryLifecycleAuthorizationDocument response;
        try
        {
            response = await _transport.SendAsync<LibraryLifecycleAuthorizationDocument>(
                HttpMethod.Get,
                "/v1/library/lifecycle-authorizations/" + session.AuthorizationId.ToString("D"), null,
                cancellationToken, options: Options(credential: session.Credential(false)));
        }
        catch (PluginException exception) when (exception.ErrorCode == "human_authentication_required")
        {
            session.Dispose();
            throw;
        }
        // The refreshed document must name the same authorization id as the session before the
        // session takes its state.
        ValidateAuthorization(response, context, session.ComponentId, session.RevisionId, session.AuthorizationId);
        session.Update(response);
        return response;
    }

    /// <summary>
    /// Checks an authorization document against the context, the revision and, when given, the
    /// expected authorization id. The expiry must be UTC and at most 16 minutes ahead of now;
    /// pending or authorized documents must not already have expired, while expired or revoked ones
    /// may carry a past time. With now at 12:00, an expiry of 12:17 fails, and a pending document
    /// expiring at 11:59 also fails.
    /// </summary>
    private void ValidateAuthorization(
        LibraryLifecycleAuthorizationDocument? response,
        LibraryContext context,
        Guid component,
        Guid revision,
        Guid? id = null)
    {
        if (response is null ||
            response.SchemaVersion != 1 ||
            response.AuthorizationId == Guid.Empty ||
            id is not null && response.AuthorizationId != id.Value ||
            response.OrganizationId != context.OrganizationId ||
            response.ProjectId != context.ProjectId ||
            response.ComponentId != component ||
            response.RevisionId != revision ||
            !OptionalText(response.Manufacturer, 500) ||
            !OptionalText(response.ManufacturerPartNumber, 500) ||
            response.State is not ("pending" or "authorized" or "expired" or "revoked") ||
            !Utc(response.ExpiresAtUtc) ||
            response.ExpiresAtUtc > _clock.GetUtcNow().UtcDateTime.AddMinutes(16) ||
            response.State is "pending" or "authorized" && response.ExpiresAtUtc <= _clock.GetUtcNow().UtcDateTime)
        {
            throw InvalidResponse();
        }
    }

    /// <summary>Validates response invariants and URL safety before display/use.</summary>
    public static LibraryLifecycleResponse ValidateResponse(LibraryLifecycleResponse response, Guid component, Guid revision)
    {
        // A null binding version passes the range test; a present one must lie between 1 and
        // long.MaxValue minus 1. Observations are limited to 32, are allowed only when a binding
        // exists, and MorePermittedObservations may be set only on a full page of exactly 32.
        if (response is null || response.SchemaVersion != 1 || component == Guid.Empty ||
            revision == Guid.Empty || response.ComponentId != component || response.RevisionId != revision ||
            response.BindingVersion is < 1 or long.MaxValue ||
            !ValidEvidence(response.Evidence) ||
            response.Observations is null || response.Observations.Count > 32 ||
            response.Observations.Any(item => !ValidObservation(item)) ||
            response.BindingVersion is null && response.Observations.Count != 0 ||
            response.MorePermittedObservations && response.Observations.Count != 32)
        {
            throw InvalidResponse();
        }
        var first = response.Observations.FirstOrDefault();
        // Verified evidence needs a binding and must equal the first observation by record
        // equality. Unverified evidence with observations present needs Unknown status and a first
        // observation that fails the stricter evidence check.
        if (!response.Evidence.HasVerifiedVariant
                ? first is not null && (response.Evidence.Status != LibraryLifecycleStatus.Unknown ||
                    ValidEvidence(first))
                : response.BindingVersion is null || response.Evidence != first)
        {
            throw InvalidResponse();
        }
        // When evidence is unverified and there are no observations, first is null, but the checks
        // below then have nothing to enumerate, so it is never dereferenced.
        LibraryLifecycleEvidence identity = response.Evidence.HasVerifiedVariant ? response.Evidence : first!;
        // Every observation must name the same corpus part and the same ordering code, trimmed and
        // compared without regard to case, and observation times must never increase, so the list
        // runs newest first; for example, 10:00 then 09:00 passes, but 09:00 then 10:00 throws.
        if (response.Observations.Any(item => item.CorpusPartPublicId != identity.CorpusPartPublicId ||
                !string.Equals(item.ExactOrderingCode?.Trim(), identity.ExactOrderingCode?.Trim(), StringComparison.OrdinalIgnoreCase)) ||
            response.Observations.Zip(response.Observations.Skip(1)).Any(
                pair => pair.First.ObservedAtUtc!.Value < pair.Second.ObservedAtUtc!.Value))
        {
            throw InvalidResponse();
        }
        // The result holds copied records and a new read-only array, so later changes to the
        // deserialized list do not reach callers.
        return response with
        {
            Evidence = response.Evidence with { },
            Observations = Array.AsReadOnly(response.Observations.Select(item => item with { }).ToArray())
        };
    }

    /// <summary>Validates an exact-variant binding response before use.</summary>
    public static LibraryLifecycleBindingResponse ValidateBinding(
        LibraryLifecycleBindingResponse response,
        Guid component,
        Guid revision)
    {
        // Component and binding versions must lie between 1 and long.MaxValue minus 1. History is
        // limited to 100 entries with distinct versions, and a present binding must carry a valid
        // identity, a confirmer name and a UTC confirmation time.
        if (response is null || response.SchemaVersion != 1 || component == Guid.Empty ||
            revision == Guid.Empty || response.ComponentId != component ||
            response.RevisionId != revision || response.ComponentVersion is < 1 or long.MaxValue ||
            !OptionalText(response.Manufacturer, 500) || !OptionalText(response.ManufacturerPartNumber, 500) ||
            response.History is null || response.History.Count > 100 ||
            response.Binding is { Version: < 1 or long.MaxValue } ||
            response.Binding is not null &&
                (!ValidIdentity(response.Binding.Identity) ||
                    !Text(response.Binding.ConfirmedByDisplayName, 512, false) ||
                    !Utc(response.Binding.ConfirmedAtUtc)) ||
            response.History.Any(item => item is null ||
                !Text(item.ActorDisplayName, 512, false) ||
                !Text(item.ExactOrderingCode, 200, false) ||
                !Text(item.Reason, 2000, true) ||
                !Utc(item.CreatedAtUtc) ||
                item.Version is < 1 or long.MaxValue) ||
            response.History.Select(item => item.Version).Distinct().Count() != response.History.Count)
        {
            throw InvalidResponse();
        }
        // The identity is copied as well, so the returned binding shares no record instance with
        // the deserialized one.
        return response with
        {
            Binding = response.Binding is null
                ? null
                : response.Binding with { Identity = response.Binding.Identity with { } },
            History = Array.AsReadOnly(response.History.Select(item => item with { }).ToArray())
        };
    }

    /// <summary>
    /// Unverified evidence is valid only with Unknown or NotApplicable status and every detail
    /// field null. Verified evidence must also pass ValidObservation and have a non-blank source
    /// status and source.
    /// </summary>
    private static bool ValidEvidence(LibraryLifecycleEvidence evidence)
    {
        if (evidence is null || !Enum.IsDefined(evidence.Status))
        {
            return false;
        }
        if (!evidence.HasVerifiedVariant)
        {
            return evidence.Status is LibraryLifecycleStatus.Unknown
                or LibraryLifecycleStatus.NotApplicable &&
                evidence.SourceStatus is null &&
                evidence.ObservedAtUtc is null &&
                evidence.Source is null &&
                evidence.LastTimeBuyDate is null &&
                evidence.SourceUrl is null &&
                evidence.DocumentPublicId is null &&
                evidence.CorpusPartPublicId is null &&
                evidence.ExactOrderingCode is null;
        }
        return ValidObservation(evidence) &&
            Text(evidence.SourceStatus, 200, false) &&
            Text(evidence.Source, 200, false);
    }

    /// <summary>
    /// Source status and source may be empty here but not longer than 200 characters. The mapped
    /// source status must agree with Status, so "  NRND " needs NotRecommendedForNewDesigns, and an
    /// unmapped code needs Unknown. A last-time-buy date is allowed only with LastTimeBuy status.
    /// </summary>
    private static bool ValidObservation(LibraryLifecycleEvidence evidence)
    {
        return evidence is not null && evidence.HasVerifiedVariant &&
            Enum.IsDefined(evidence.Status) &&
            RawText(evidence.SourceStatus, 200) &&
            RawText(evidence.Source, 200) &&
            evidence.ObservedAtUtc is { } observed && Utc(observed) &&
            SourceStatus(evidence.SourceStatus!) == evidence.Status &&
            evidence.CorpusPartPublicId is { } part && part != Guid.Empty &&
            Text(evidence.ExactOrderingCode, 200, false) &&
            evidence.DocumentPublicId != Guid.Empty &&
            (evidence.LastTimeBuyDate is null || evidence.Status == LibraryLifecycleStatus.LastTimeBuy) &&
            (evidence.SourceUrl is null ||
                Text(evidence.SourceUrl, 2048, false) && SafeUrl(evidence.SourceUrl) is not null);
    }

    /// <summary>Returns only an absolute HTTP or HTTPS URL without embedded credentials.</summary>
    public static string? SafeUrl(string? value)
    {
        // Only absolute http or https URLs pass, with no user info and no control characters; a
        // null value fails at TryCreate.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme is not ("http" or "https") ||
            uri.UserInfo.Length != 0 ||
            value is not null && value.Any(char.IsControl))
        {
            return null;
        }
        // Returns the normalized form that Uri produces, not the caller's string.
        return uri.AbsoluteUri;
    }

    /// <summary>Provides English status labels for non-localized callers.</summary>
    public static string StatusLabel(LibraryLifecycleStatus status) => status switch
    {
        LibraryLifecycleStatus.NotRecommendedForNewDesigns => "Not recommended for new designs",
        LibraryLifecycleStatus.LastTimeBuy => "Last time buy",
        LibraryLifecycleStatus.EndOfLife => "End of life",
        LibraryLifecycleStatus.NotApplicable => "Not applicable",
        _ => status.ToString()
    };

    /// <summary>
    /// An ordering variant is optional, but when present it must be non-blank text of up to 200
    /// characters.
    /// </summary>
    private static bool ValidIdentity(LibraryLifecycleBindingQuery? identity) => identity is not null &&
        identity.CorpusPartPublicId != Guid.Empty &&
        Text(identity.CorpusManufacturerSlug, 100, false) &&
        Text(identity.ExactManufacturer, 200, false) &&
        Text(identity.ExactManufacturerPartNumber, 200, false) &&
        (identity.OrderingVariant is null || Text(identity.OrderingVariant, 200, false));

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1308:Normalize strings to uppercase", Justification = "External source status codes are lowercase.")]
    private static LibraryLifecycleStatus SourceStatus(string value) => value.Trim().ToLowerInvariant() switch
    {
        "announced" => LibraryLifecycleStatus.Announced,
        "active" => LibraryLifecycleStatus.Active,
        "nrnd" or "not recommended for new designs" => LibraryLifecycleStatus.NotRecommendedForNewDesigns,
        "ltb" or "last time buy" => LibraryLifecycleStatus.LastTimeBuy,
        "eol" or "end of life" => LibraryLifecycleStatus.EndOfLife,
        "obsolete" or "discontinued" => LibraryLifecycleStatus.Obsolete,
        _ => LibraryLifecycleStatus.Unknown
    };

    private static void RequireContext(LibraryContext context)
    {
        // The context is checked against a selection built from its own account, organization and
        // project ids, then it must also grant library:read. That one capability is the only check
        // this method makes for both reads and writes.
        LibraryContextClient.ValidateResponse(context, new LibraryContextSelection(context.AccountId, context.OrganizationId, context.ProjectId, null));
        if (!context.HasCapability("library:read"))
        {
            throw new PluginException("The selected cloud context does not permit lifecycle reads.", 403, "context_changed");
        }
    }

    /// <summary>
    /// Text must be non-blank and within the length limit. Control characters are refused, except
    /// that tab, CR and LF are allowed when multiline is true, so "a\nb" passes only as multiline.
    /// </summary>
    private static bool Text(string? value, int maximum,
        bool multiline = false) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum &&
        !value.Any(c => char.IsControl(c) && (!multiline || c is not ('\t' or '\n' or '\r')));

    /// <summary>
    /// Unlike Text, an empty or whitespace-only value passes.
    /// </summary>
    private static bool RawText(string? value, int maximum) =>
        value is not null && value.Length <= maximum && !value.Any(char.IsControl);

    private static bool OptionalText(string? value, int maximum) => value is null || Text(value, maximum, false);

    /// <summary>
    /// Only UTC values later than DateTime.MinValue pass, so a default DateTime fails.
    /// </summary>
    private static bool Utc(DateTime date) => date.Kind == DateTimeKind.Utc && date > DateTime.MinValue;

    /// <summary>
    /// Builds the revision route with the given suffix, adding organizationId and then projectId as
    /// query parameters only when they are set; when neither is set, no question mark is added.
    /// </summary>
    private static string Path(LibraryContext context, Guid component, Guid revision, string suffix)
    {
        if (component == Guid.Empty || revision == Guid.Empty)
        {
            throw new PluginException("Select an exact component revision.", null, "invalid_lifecycle_binding");
        }
        var query = new List<string>();
        if (context.OrganizationId is { } organization)
        {
            query.Add("organizationId=" + organization.ToString(CultureInfo.InvariantCulture));
        }
        if (context.ProjectId is { } project)
        {
            query.Add("projectId=" + project.ToString("D"));
        }
        return $"/v1/library/components/{component:D}/revisions/{revision:D}/{suffix}" +
            (query.Count == 0 ? "" : "?" + string.Join('&', query));
    }

    /// <summary>
    /// Each request uses the shared serializer, a 512 KiB response limit and, when given, the
    /// expected version, the idempotency key and the interactive credential.
    /// </summary>
    private static CloudRequestOptions Options(
        long? version = null,
        string? key = null,
        CloudInteractiveCredential? credential = null) => new()
    {
        RequestJsonOptions = Wire,
        ResponseJsonOptions = Wire,
        ExpectedVersion = version,
        IdempotencyKey = key,
        InteractiveCredential = credential,
        MaximumResponseBytes = 524288
    };

    /// <summary>
    /// Web defaults give camelCase names. Unknown members and missing required constructor
    /// parameters fail deserialization, nesting is limited to 16 levels, and statuses travel only
    /// as camelCase strings because integer values are not allowed.
    /// </summary>
    private static JsonSerializerOptions CreateJson() => new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16,
        Converters =
        {
            new JsonStringEnumConverter<LibraryLifecycleStatus>(
                JsonNamingPolicy.CamelCase, false)
        }
    };

    /// <summary>
    /// Every failed validation produces this error, with no status code and a single error code.
    /// </summary>
    internal static PluginException InvalidResponse() => new("TorlaVoWeb returned invalid or mismatched lifecycle evidence.", null, "invalid_library_response");
}
