/*
 * Verifies signed offline authorizations so that a library component can be copied for placement
 * without a live server call. The client fetches the server's P-256 key and builds a verifier
 * bound to the transport endpoint. It then requests a signed receipt for one component revision
 * and checks it before returning both. The session keeps that verifier and receipt and re-checks
 * them on each use, with a time that cannot fall back before the moment they were trusted. The
 * verifier's constructor and the client report their rejections with one shared exception whose
 * code is offline_authorization_invalid.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>Verifies fresh P-256 receipts from the bounded trusted-key document.</summary>
public sealed partial class LibraryOfflineAuthorizationVerifier
{
    private const string SignatureDomain = "torlavo.library.offline.v1\0";
    private readonly string _endpoint;
    private readonly LibraryOfflineVerificationKey _trustedKey;
    /// <summary>
    /// Decoded SPKI bytes whose lowercase hex SHA-256 equals the trusted key's KeyId.
    /// </summary>
    private readonly byte[] _publicKey;

    public LibraryOfflineAuthorizationVerifier(string endpoint, LibraryOfflineVerificationKey authenticatedOnlineKey)
    {
        // The normalized endpoint must also equal the key's Issuer, so a key issued for another
        // server is refused.
        _endpoint = ServerUrl.Normalize(endpoint, true);
        _trustedKey = authenticatedOnlineKey ?? throw Invalid();
        try
        {
            if (_trustedKey.SchemaVersion != 1 || _trustedKey.Algorithm != "ES256"
                || _trustedKey.Issuer != _endpoint || !LibraryPackageValidation.Digest(_trustedKey.KeyId))
                throw Invalid();
            // The 1024-byte cap bounds the decoded key before any hashing or import.
            _publicKey = Decode(_trustedKey.PublicKeySpki, 1024);
            // Tying the key id to a hash of the exact bytes means a different key can never be
            // presented under a known id.
            if (Convert.ToHexStringLower(SHA256.HashData(_publicKey)) != _trustedKey.KeyId)
                throw Invalid();
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(_publicKey, out var read);
            // A read count below the array length means trailing bytes followed the DER structure.
            // The curve check enforces the P-256 curve that ES256 names.
            if (read != _publicKey.Length || key.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                throw Invalid();
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException or FormatException)
        {
            // Parse and import failures are reported the same way as policy mismatches, so callers
            // handle a single exception type.
            throw Invalid();
        }
    }

    /// <summary>
    /// A decision passes only if it matches this package and these versions exactly and is allowed
    /// without review or errors. It may have at most 64 findings, none blocking, defined enum
    /// values and seven distinct rules. The offline-placement rule then decides whether cached use
    /// is acceptable.
    /// </summary>
    private static bool ValidDecision(
        LibraryUseDecision decision,
        LibraryPlacementPackage package,
        LibraryPolicyVersions versions)
    {
        if (decision is null || decision.SchemaVersion != 1 || decision.ComponentId != package.ComponentId
            || decision.RevisionId != package.RevisionId || decision.ContentKey != package.ContentKey
            || decision.Operation != LibraryPolicyOperation.CopyForPlacement || decision.Versions != versions
            || versions.OrganizationVersion < 0 || versions.ProjectVersion < 0 || !decision.IsAllowed
            || decision.RequiresDraftReviewRecord || decision.Errors is null || decision.Errors.Count != 0
            || decision.Findings is null || decision.Findings.Count > 64 || decision.Findings.Any(
                finding => finding is null || finding.IsBlocking)
            || !Enum.IsDefined(decision.LifecycleStatus)
            || decision.ReviewStatus is { } reviewStatus && !Enum.IsDefined(reviewStatus) || decision.Rules is null
            || decision.Rules.Count != 7
            || decision.Rules.Any(
                rule => rule is null || !Enum.IsDefined(rule.Rule) || !Enum.IsDefined(rule.Mode)
                || !Enum.IsDefined(rule.OrganizationMode) || !Enum.IsDefined(rule.Source) || rule.Values is null)
            || decision.Rules.Select(rule => rule.Rule).Distinct().Count() != 7)
            return false;
        var offline = decision.Rules.Single(rule => rule.Rule == LibraryPolicyRule.OfflineNewPlacement);
        // True only when the named rule is enforced (Always or OverrideInProject) and its values
        // meet the given test.
        bool NeedsEvidence(LibraryPolicyRule name, Func<IReadOnlyList<string>, bool> needs) =>
            decision.Rules.Single(item => item.Rule == name) is var current && current.Mode is
                LibraryPolicyMode.Always or LibraryPolicyMode.OverrideInProject && needs(current.Values);
        // The offline rule needs exactly one value, and that value must be one of the two known
        // strings.
        if (offline.Values is not [var offlineValue] || offlineValue is not ("allowCachedPolicy" or "requireOnlineValidation"))
            return false;
        // When the offline rule itself is enforced, only allowCachedPolicy permits the copy, and
        // the evidence rules below are not consulted.
        if (offline.Mode is LibraryPolicyMode.Always or LibraryPolicyMode.OverrideInProject)
            return offline.Values is [var disabled] && disabled == "allowCachedPolicy";
        // Otherwise the copy is refused if an enforced rule would need review evidence. That means
        // a required review field, a review minimum other than ["any"], or any lifecycle
        // restriction.
        if (NeedsEvidence(LibraryPolicyRule.ReviewFieldRequirement,
                values => values is ["required"]) || NeedsEvidence(
                LibraryPolicyRule.PlacementReviewMinimum, values => values is not ["any"]) ||
            NeedsEvidence(LibraryPolicyRule.PlacementLifecycleRestrictions, values => values.Count != 0))
            return false;
        return true;
    }

    /// <summary>
    /// Accepts only unpadded base64url. It rejects empty input, characters outside A–Z, a–z, 0–9,
    /// '-' and '_', and input longer than the encoding of maximumBytes. For 1024 bytes that limit
    /// is (1026 / 3) * 4 = 1368 characters.
    /// </summary>
    private static byte[] Decode(string value, int maximumBytes)
    {
        if (string.IsNullOrEmpty(value) || value.Length > (maximumBytes + 2) / 3 * 4
            || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
            throw Invalid();
        var standard = value.Replace('-', '+').Replace('_', '/');
        // Restores padding. A 122-character value has 122 % 4 = 2, so (4 - 2) % 4 = 2 '=' are
        // added, while a multiple of four gets none. A remainder of 1 cannot be valid, and
        // FromBase64String throws.
        standard += new string('=', (4 - standard.Length % 4) % 4);
        var bytes = Convert.FromBase64String(standard);
        // Re-encoding must reproduce the input exactly. This rejects non-canonical forms whose
        // unused trailing bits are non-zero.
        return bytes.Length <= maximumBytes && Convert.ToBase64String(bytes).TrimEnd('=')
            .Replace('+', '-').Replace('/', '_') == value ? [.. bytes] : throw Invalid();
    }

    internal static PluginException Invalid() => new(
        "A current online check is required. The cached authorization is missing, expired, or does not match this account, project and component package.",
        errorCode: "offline_authorization_invalid");

    /// <summary>
    /// Web defaults, but names are case-sensitive, unknown properties and missing required
    /// constructor parameters fail, nesting stops at depth 32, and enums are camelCase strings.
    /// </summary>
    internal static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 32,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

}

/// <summary>Authenticated, fresh authorization for one component/copy operation.</summary>
public sealed class VerifiedLibraryOfflineAuthorization
{
    public DateTimeOffset IssuedAt { get; }
    public DateTimeOffset ValidUntil { get; }
    public LibraryUseDecision Decision { get; }
    public string Endpoint { get; }
    public string AccountId { get; }
    public int? OrganizationId { get; }
    public Guid? ProjectId { get; }
    public string ManifestSha256 { get; }

    internal VerifiedLibraryOfflineAuthorization(
        DateTimeOffset issuedAt,
        DateTimeOffset validUntil,
        LibraryUseDecision decision,
        string endpoint,
        string accountId,
        int? organizationId,
        Guid? projectId,
        string manifestSha256)
    {
        IssuedAt = issuedAt;
        ValidUntil = validUntil;
        Endpoint = endpoint;
        AccountId = accountId;
        OrganizationId = organizationId;
        ProjectId = projectId;
        ManifestSha256 = manifestSha256;
        // Copies every list, including each rule's Values, into new read-only arrays. Later
        // changes to the caller's lists therefore cannot change the verified decision.
        Decision = decision with
        {
            Findings = Array.AsReadOnly(decision.Findings.ToArray()),
            Errors = Array.AsReadOnly(decision.Errors.ToArray()),
            Rules = Array.AsReadOnly(decision.Rules.Select(rule => rule with
            {
                Values = Array.AsReadOnly(rule.Values.ToArray()),
            }).ToArray()),
        };
    }
}

/// <summary>Use one instance for one workflow; stores only its authenticated verifier and response.</summary>
public sealed class LibraryOfflineAuthorizationSession
{
    private readonly TimeProvider _clock;
    private LibraryOfflineAuthorizationVerifier? _verifier;
    private LibrarySignedOfflineAuthorization? _receipt;
    /// <summary>
    /// Wall-clock time at verification, paired with the monotonic timestamp taken just after.
    /// Require uses the pair to measure elapsed time.
    /// </summary>
    private DateTimeOffset _trustedAtUtc;
    private long _trustedAtTimestamp;

    public LibraryOfflineAuthorizationSession(TimeProvider? timeProvider = null)
    {
        _clock = timeProvider ?? TimeProvider.System;
    }

    public void RememberAuthenticatedResponse(
        LibraryOfflineAuthorizationVerifier verifier,
        LibrarySignedOfflineAuthorization receipt,
        LibraryContext context,
        LibraryPlacementPackage package,
        LibraryPolicyVersions versions)
    {
        // Clearing first ensures that a failed verification leaves no earlier receipt usable.
        Clear();
        var now = _clock.GetUtcNow();
        verifier.Verify(receipt, context, package, versions, now);
        _verifier = verifier;
        _receipt = receipt;
        _trustedAtUtc = now;
        // GetTimestamp is monotonic, so elapsed time measured from it is unaffected by wall-clock
        // changes.
        _trustedAtTimestamp = _clock.GetTimestamp();
    }

    /// <summary>Verifies with locally elapsed time so wall-clock changes cannot extend a receipt.</summary>
    public VerifiedLibraryOfflineAuthorization Require(
        LibraryContext context,
        LibraryPlacementPackage package,
        LibraryPolicyVersions lastKnownVersions)
    {
        if (_verifier is null || _receipt is null)
            throw LibraryOfflineAuthorizationVerifier.Invalid();
        // Example: trusted at 10:00 with 5 minutes elapsed gives 10:05. If the wall clock was set
        // back to 9:50, 10:05 is still used.
        var monotonicNow = _trustedAtUtc + _clock.GetElapsedTime(_trustedAtTimestamp);
        var clockNow = _clock.GetUtcNow();
        // The later of the two times is used, so moving the clock forward still counts.
        if (clockNow < monotonicNow)
            clockNow = monotonicNow;
        try
        {
            return _verifier.Verify(_receipt, context, package, lastKnownVersions, clockNow);
        }
        catch
        {
            // Any failure, including expiry or a context mismatch, drops the stored state. Later
            // calls then throw until a new response is remembered.
            Clear();
            throw;
        }
    }

    public void Clear()
    {
        _verifier = null;
        _receipt = null;
        _trustedAtUtc = default;
        _trustedAtTimestamp = 0;
    }
}

/// <summary>Fetches the trusted key and a verified offline authorization for one copy operation.</summary>
public sealed class LibraryOfflineAuthorizationClient
{
    private readonly CloudTransport _transport;

    public LibraryOfflineAuthorizationClient(CloudTransport transport)
    {
        _transport = transport;
    }

    public async Task<(LibraryOfflineAuthorizationVerifier Verifier, LibrarySignedOfflineAuthorization Receipt)>
        IssueAsync(
            LibraryContext context,
            LibraryPlacementPackage package,
            LibraryPolicyVersions versions,
            CancellationToken cancellationToken = default)
    {
        // The context is re-validated against its own account, organization and project before
        // anything is sent.
        context = LibraryContextClient.ValidateResponse(
            context,
            new LibraryContextSelection(context.AccountId, context.OrganizationId, context.ProjectId));
        package = LibraryPackageValidation.Normalize(package, context, package.ComponentId, package.RevisionId);
        // Callers without the library:prepare capability, or with negative policy versions, are
        // refused before any network call.
        if (!context.HasCapability("library:prepare")
            || versions.OrganizationVersion < 0
            || versions.ProjectVersion < 0)
            throw LibraryOfflineAuthorizationVerifier.Invalid();
        var options = new CloudRequestOptions
        {
            RequestJsonOptions = LibraryOfflineAuthorizationVerifier.Json,
            ResponseJsonOptions = LibraryOfflineAuthorizationVerifier.Json,
        };
        var key = await _transport.SendAsync<LibraryOfflineVerificationKey>(
            HttpMethod.Get,
            "/v1/library/offline-verification-key",
            null,
            cancellationToken,
            options: options).ConfigureAwait(false);
        // The verifier is built from the fetched key and the transport's own endpoint. Its
        // constructor rejects a key whose issuer is another server.
        var verifier = new LibraryOfflineAuthorizationVerifier(_transport.Endpoint, key);
        var path = $"/v1/library/components/{package.ComponentId:D}/revisions/{package.RevisionId:D}"
            + "/offline-authorization";
        // Example: organization 42 plus a project gives "?organizationId=42&projectId=<hyphenated
        // guid>". With neither, the path has no query.
        var query = new List<string>();
        if (context.OrganizationId is { } organizationId)
            query.Add($"organizationId={organizationId.ToString(CultureInfo.InvariantCulture)}");
        if (context.ProjectId is { } projectId)
            query.Add($"projectId={projectId:D}");
        if (query.Count != 0)
            path += "?" + string.Join('&', query);
        // Binds the receipt request to this exact package content, so a receipt for other content
        // should not verify against this package.
        var binding = new LibraryCopyBinding(
            package.ContentKey,
            package.MaterializationId,
            package.ValidatorVersion,
            package.EngineeringFingerprint,
            package.ManifestSha256);
        var receipt = await _transport.SendAsync<LibrarySignedOfflineAuthorization>(
            HttpMethod.Post,
            path,
            new CopyBody(versions.OrganizationVersion, versions.ProjectVersion, binding),
            cancellationToken,
            options: options).ConfigureAwait(false);
        // The receipt is checked against the current system UTC time, not a TimeProvider, before
        // being returned.
        verifier.Verify(receipt, context, package, versions, DateTimeOffset.UtcNow);
        return (verifier, receipt);
    }

    /// <summary>
    /// Serialized with the Web defaults, so the property names are camelCase, such as
    /// expectedOrganizationVersion.
    /// </summary>
    private sealed record CopyBody(long ExpectedOrganizationVersion, long ExpectedProjectVersion, LibraryCopyBinding Binding);
}
