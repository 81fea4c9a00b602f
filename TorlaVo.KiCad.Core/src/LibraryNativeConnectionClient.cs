using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Manages the native library connections through which KiCad's own HTTP library reads governed
/// components: connections and their credentials, and the versioned asset sets they serve.
/// Commands are prepared first and sent later; each one is bound to this client and its context.
/// </summary>
public sealed partial class LibraryNativeConnectionClient(CloudTransport transport, TimeProvider? clock = null) : ILibraryNativeConnectionClient
{
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 32
    };
    /// <summary>
    /// Commands and credentials carry this object and are checked by reference, so only those
    /// prepared by this same client instance are accepted.
    /// </summary>
    private readonly object _identity = new();
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public async Task<IReadOnlyList<LibraryNativeConnection>> ListAsync(LibraryContext context, CancellationToken cancellationToken = default)
    {
        RequireContext(context, "library:read");
        var response = await transport.SendAsync<ConnectionList>(HttpMethod.Get, Route(context, ""), null, cancellationToken, options: Options());
        // Null entries all map to a null id and collapse in Distinct, so two of them fail the
        // count check. A single null is rejected by ValidateConnection.
        if (response is null || response.SchemaVersion != 1 || response.Connections is null || response.Connections.Count > 100 ||
            response.Connections.Select(static connection => connection?.ConnectionId).Distinct().Count() != response.Connections.Count)
            throw Invalid();
        return Array.AsReadOnly(response.Connections.Select(connection => ValidateConnection(connection, context)).ToArray());
    }

    /// <summary>
    /// The name is trimmed to 1..100 characters; a credential lives between one hour and 90 days.
    /// </summary>
    public LibraryNativeCommand CreateConnection(LibraryContext context, string name, int lifetimeSeconds = 2592000, string? idempotencyKey = null)
    {
        RequireContext(context, "library:prepare");
        name = name?.Trim() ?? "";
        // 3600 s is one hour and 7776000 s is 90 days. The default of 2592000 s is 30 days.
        if (!Text(name, 100) || lifetimeSeconds is < 3600 or > 7776000) throw Input("Enter a connection name and a lifetime between one hour and 90 days.");
        // Marked as returning a credential, so only IssueCredentialAsync can send it. Without a
        // connection id, no version is expected.
        return Command(context, HttpMethod.Post, Route(context, ""), new { name, lifetimeSeconds }, null, null, idempotencyKey, true);
    }

    public LibraryNativeCommand RotateCredential(LibraryContext context, LibraryNativeConnection connection, int lifetimeSeconds = 2592000, string? idempotencyKey = null)
    {
        RequireContext(context, "library:prepare");
        connection = Active(connection, context);
        if (lifetimeSeconds is < 3600 or > 7776000) throw Input("Choose a lifetime between one hour and 90 days.");
        return Command(context, HttpMethod.Post, Route(context, $"/{connection.ConnectionId:D}/credentials"), new { lifetimeSeconds },
            connection.ConnectionId, connection.Version, idempotencyKey, true);
    }

    public LibraryNativeCommand RevokeConnection(LibraryContext context, LibraryNativeConnection connection, string? idempotencyKey = null)
    {
        RequireContext(context, "library:prepare");
        connection = Active(connection, context);
        return Command(context, HttpMethod.Post, Route(context, $"/{connection.ConnectionId:D}/revoke"), new { }, connection.ConnectionId, connection.Version, idempotencyKey);
    }

    /// <summary>
    /// The issued token must be a plain token and expire in the future, within the longest
    /// lifetime; a rotation must answer for the connection it rotated.
    /// </summary>
    public async Task<LibraryNativeCredential> IssueCredentialAsync(LibraryContext context, LibraryNativeCommand command, CancellationToken cancellationToken = default)
    {
        RequireCommand(context, command, true);
        var response = await Send<IssuedCredential>(command, cancellationToken);
        var now = _clock.GetUtcNow().UtcDateTime;
        // Expiry must be UTC and in the future. It may lie at most 7776300 s ahead: the 90-day
        // maximum plus 300 s of tolerance.
        if (response is null || response.SchemaVersion != 1 || response.CredentialId == Guid.Empty || response.Token is null || !TokenPattern().IsMatch(response.Token) ||
            response.ExpiresAtUtc.Kind != DateTimeKind.Utc || response.ExpiresAtUtc <= now || response.ExpiresAtUtc > now.AddSeconds(7776000 + 300))
            throw Invalid();
        var connection = ValidateConnection(response.Connection, command.Context);
        // A creation command has no connection id and only needs an unrevoked connection. A
        // rotation must answer for the same connection with its version exactly one higher.
        if (connection.IsRevoked || command.ConnectionId is { } id && (connection.ConnectionId != id || connection.Version != command.ExpectedVersion + 1)) throw Invalid();
        return new LibraryNativeCredential(_identity, command.Context.AccountId, connection, response.CredentialId, response.Token, response.ExpiresAtUtc);
    }

    public async Task<LibraryNativeConnection> RevokeAsync(LibraryContext context, LibraryNativeCommand command, CancellationToken cancellationToken = default)
    {
        RequireCommand(context, command, false);
        var connection = ValidateConnection(await Send<LibraryNativeConnection>(command, cancellationToken), command.Context);
        // A revoke must report the connection as revoked, with its version advanced by exactly
        // one.
        if (!connection.IsRevoked || connection.ConnectionId != command.ConnectionId || connection.Version != command.ExpectedVersion + 1) throw Invalid();
        return connection;
    }

    /// <summary>
    /// One to 500 revisions of distinct components; the set is built against the connection's
    /// current version.
    /// </summary>
    public LibraryNativeCommand CreateAssetSet(LibraryContext context, LibraryNativeConnection connection, IReadOnlyList<LibraryNativeSelection> selection,
        string? idempotencyKey = null)
    {
        RequireContext(context, "library:prepare");
        connection = Active(connection, context);
        // Nulls are rejected before the Distinct clause reads ComponentId. Two revisions of the
        // same component fail the count check.
        if (selection is null || selection.Count is < 1 or > 500 || selection.Any(static item => item is null || item.ComponentId == Guid.Empty || item.RevisionId == Guid.Empty) ||
            selection.Select(static item => item.ComponentId).Distinct().Count() != selection.Count)
            throw Input("Choose one revision for each of 1 to 500 components.");
        // The expected connection version travels both in the body and as the request's
        // ExpectedVersion.
        return Command(context, HttpMethod.Post, Route(context, $"/{connection.ConnectionId:D}/asset-sets"),
            new { expectedConnectionVersion = connection.Version, selection = selection.Select(static item => new { item.ComponentId, item.RevisionId }).ToArray() },
            connection.ConnectionId, connection.Version, idempotencyKey);
    }

    public async Task<LibraryNativeAssetSet> SubmitAssetSetAsync(LibraryContext context, LibraryNativeCommand command, CancellationToken cancellationToken = default)
    {
        RequireCommand(context, command, false);
        var set = ValidateSet(await Send<LibraryNativeAssetSet>(command, cancellationToken), command.ConnectionId!.Value);
        // Reads back the payload serialized with Wire, whose web defaults give camelCase names.
        // Renaming the payload properties in CreateAssetSet breaks these lookups.
        var requested = command.Payload!.Value.GetProperty("selection").EnumerateArray()
            .Select(static item => new LibraryNativeSelection(item.GetProperty("componentId").GetGuid(), item.GetProperty("revisionId").GetGuid())).ToHashSet();
        // A fresh set must still be unpublished, must be built against the version the command
        // expected, and must hold exactly the requested pairs.
        if (set.IsPublished || set.ConnectionVersion != command.ExpectedVersion || !requested.SetEquals(set.Selection)) throw Invalid();
        return set;
    }

    public async Task<LibraryNativeAssetSet> ReadAssetSetAsync(LibraryContext context, Guid connectionId, Guid assetSetId, CancellationToken cancellationToken = default)
    {
        RequireContext(context, "library:read");
        if (connectionId == Guid.Empty || assetSetId == Guid.Empty) throw Input("Choose a native connection and asset set.");
        var set = ValidateSet(await transport.SendAsync<LibraryNativeAssetSet>(HttpMethod.Get, Route(context, $"/{connectionId:D}/asset-sets/{assetSetId:D}"), null,
            cancellationToken, options: Options()), connectionId);
        return set.AssetSetId == assetSetId ? set : throw Invalid();
    }

    /// <summary>
    /// Newest first: versions fall strictly and stay below beforeVersion, at most one set is active,
    /// and a next page is announced exactly when HasMore is set.
    /// </summary>
    public async Task<LibraryNativeAssetSetPage> ListAssetSetsAsync(LibraryContext context, Guid connectionId, long? beforeVersion = null,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context, "library:read");
        // A given beforeVersion must be at least 1. Null asks for the newest page.
        if (connectionId == Guid.Empty || beforeVersion is < 1) throw Input("Choose a native connection.");
        var suffix = $"/{connectionId:D}/asset-sets" + (beforeVersion is { } before ? "?beforeVersion=" + before.ToString(CultureInfo.InvariantCulture) : "");
        var page = await transport.SendAsync<LibraryNativeAssetSetPage>(HttpMethod.Get, Route(context, suffix), null, cancellationToken, options: Options());
        // The cursor must equal the last item's version, so a page that announces more needs at
        // least one item. The next request then returns only older sets.
        if (page is null || page.SchemaVersion != 1 || page.ConnectionId != connectionId || page.ConnectionVersion < 1 || page.Items is null || page.Items.Count > 100 ||
            page.HasMore != page.NextBeforeVersion.HasValue || page.HasMore && page.NextBeforeVersion != page.Items.LastOrDefault()?.Version ||
            page.Items.Any(item => item is null || item.AssetSetId == Guid.Empty || item.Version < 1 || beforeVersion is { } limit && item.Version >= limit ||
                !LibraryPackageValidation.Digest(item.ManifestSha256) || item.CreatedAtUtc.Kind != DateTimeKind.Utc || item.IsActive && !item.IsPublished) ||
            page.Items.Zip(page.Items.Skip(1)).Any(static pair => pair.First.Version <= pair.Second.Version) || page.Items.Count(static item => item.IsActive) > 1)
            throw Invalid();
        return page with { Items = Array.AsReadOnly(page.Items.Select(static item => item with { }).ToArray()) };
    }

    public LibraryNativeCommand PublishInstalled(LibraryContext context, LibraryNativeAssetSet set, string? idempotencyKey = null)
    {
        RequireContext(context, "library:prepare");
        // A null set is turned into Guid.Empty, so it fails validation with the invalid-response
        // error.
        set = ValidateSet(set, set?.ConnectionId ?? Guid.Empty);
        if (set.IsPublished) throw Input("This asset set is already published.");
        // The expected version here is the set's own Version, not the connection's.
        return Command(context, HttpMethod.Post, Route(context, $"/{set.ConnectionId:D}/asset-sets/{set.AssetSetId:D}/publish"),
            new { set.AssetSetId, set.ManifestSha256 }, set.ConnectionId, set.Version, idempotencyKey);
    }

    public async Task<LibraryNativeAssetSet> PublishInstalledAsync(LibraryContext context, LibraryNativeCommand command, CancellationToken cancellationToken = default)
    {
        RequireCommand(context, command, false);
        var set = ValidateSet(await Send<LibraryNativeAssetSet>(command, cancellationToken), command.ConnectionId!.Value);
        var payload = command.Payload!.Value;
        // The published set must carry the same id and digest that were sent. The digest is
        // compared ordinally.
        if (!set.IsPublished || set.AssetSetId != payload.GetProperty("assetSetId").GetGuid() || set.ManifestSha256 != payload.GetProperty("manifestSha256").GetString())
            throw Invalid();
        return set;
    }

    /// <summary>
    /// Writes KiCad's HTTP library file for the connection, readable by its owner only, into the
    /// private directory, which must lie outside the receiving project so the token never enters
    /// it. Returns what the user does next.
    /// </summary>
    public async Task<string> SavePrivateConfigurationAsync(LibraryContext context, LibraryNativeCredential credential, string privateDirectory,
        string receivingProjectDirectory, CancellationToken cancellationToken = default)
    {
        var token = RequireCredential(context, credential);
        if (!Path.IsPathFullyQualified(privateDirectory) || !Path.IsPathFullyQualified(receivingProjectDirectory)) throw Input("Use absolute folders.");
        // A separator is appended to both paths, so a sibling such as "/a/proj2" does not count as
        // inside "/a/proj". The project folder itself is rejected too. Windows compares ignoring
        // case.
        var project = Path.TrimEndingDirectorySeparator(Path.GetFullPath(receivingProjectDirectory)) + Path.DirectorySeparatorChar;
        if ((Path.TrimEndingDirectorySeparator(Path.GetFullPath(privateDirectory)) + Path.DirectorySeparatorChar).StartsWith(project,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new PluginException("The private configuration folder must lie outside the KiCad project.", null, "native_configuration_unsafe");
        var document = new
        {
            meta = new { version = 1.0 },
            name = credential.Connection.Name,
            description = "TorlaVo governed components",
            source = new
            {
                type = "REST_API",
                api_version = "v1",
                root_url = RootUrl(credential.Connection),
                token,
                timeout_parts_seconds = 60,
                timeout_categories_seconds = 600
            }
        };
        // One file per connection, named after its id as 32 hex digits, so a later save replaces
        // the earlier one.
        var path = Path.Combine(privateDirectory, credential.Connection.ConnectionId.ToString("N") + ".kicad_httplib");
        // A unique temporary name combined with CreateNew fails instead of writing into an
        // existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(privateDirectory);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            // On Unix the owner-only mode is applied when the file is created, not afterwards.
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            await using (var stream = new FileStream(temporary, options))
                await JsonSerializer.SerializeAsync(stream, document, new JsonSerializerOptions { WriteIndented = true }, cancellationToken);
            // The file appears under its final name only once it is fully written.
            File.Move(temporary, path, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are wrapped. Cancellation and other errors propagate
            // unchanged.
            throw new PluginException("The native library configuration cannot be saved on this device.", innerMessage: error.Message);
        }
        finally { File.Delete(temporary); }
        return $"Saved {path}; add it in KiCad's Symbol Libraries as a global HTTP library. The credential stays outside the project.";
    }

    /// <summary>
    /// Asks the connection's HTTP library root the way KiCad does (token authorization, API v1) and
    /// requires KiCad's root document: the categories and parts endpoints.
    /// </summary>
    public async Task CheckNativeCompatibilityAsync(LibraryContext context, LibraryNativeCredential credential, CancellationToken cancellationToken = default)
    {
        var token = RequireCredential(context, credential);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var request = new HttpRequestMessage(HttpMethod.Get, RootUrl(credential.Connection) + "/v1/");
        request.Headers.Authorization = new AuthenticationHeaderValue("Token", token);
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A declared length above 65536 bytes is not read. An empty or oversized body is
            // parsed as JSON null, so it reaches the failure below instead of raising.
            var bytes = response.Content.Headers.ContentLength is > 65536 ? [] : await response.Content.ReadAsByteArrayAsync(cancellationToken);
            using var root = JsonDocument.Parse(bytes.Length is 0 or > 65536 ? "null"u8.ToArray() : bytes);
            if (response.IsSuccessStatusCode && root.RootElement.ValueKind == JsonValueKind.Object &&
                root.RootElement.TryGetProperty("categories", out var categories) && categories.ValueKind == JsonValueKind.String &&
                root.RootElement.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.String)
                return;
        }
        catch (Exception error) when (error is HttpRequestException or JsonException || error is OperationCanceledException && !cancellationToken.IsCancellationRequested) { }
        throw new PluginException("KiCad could not read this native library connection. Check the server and retry.", null, "native_incompatible");
    }

    /// <summary>
    /// The saved configuration and the compatibility check both use this URL, so they address the
    /// same root.
    /// </summary>
    private string RootUrl(LibraryNativeConnection connection) => transport.Endpoint + $"/v1/library/native-connections/{connection.ConnectionId:D}/kicad";

    private LibraryNativeCommand Command(LibraryContext context, HttpMethod method, string path, object payload, Guid? connection, long? version, string? key, bool credential = false)
    {
        // A generated key is 32 hex digits. A caller's empty key is not replaced and fails the
        // length check.
        key ??= Guid.NewGuid().ToString("N");
        if (key.Length is 0 or > 100 || key.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.' and not ':')) throw Input("Use a shorter idempotency key.");
        // The payload is serialized now, so later changes to the source objects do not alter the
        // command.
        return new LibraryNativeCommand(_identity, context, method, path, JsonSerializer.SerializeToElement(payload, Wire), connection, version, key, credential);
    }

    private Task<T> Send<T>(LibraryNativeCommand command, CancellationToken cancellationToken) =>
        transport.SendAsync<T>(command.Method, command.Path, command.Payload, cancellationToken,
            options: Options() with { ExpectedVersion = command.ExpectedVersion, IdempotencyKey = command.IdempotencyKey });

    private void RequireCommand(LibraryContext context, LibraryNativeCommand command, bool credential)
    {
        RequireContext(context, "library:prepare");
        // The credential flag must match, so a credential-issuing command is sent only through
        // IssueCredentialAsync and never through another method.
        if (command is null || !ReferenceEquals(command.Identity, _identity) || command.ReturnsCredential != credential || !Same(command.Context, context))
            throw new PluginException("The native library request belongs to another cloud connection or context.", null, "context_changed");
    }

    private string RequireCredential(LibraryContext context, LibraryNativeCredential credential)
    {
        RequireContext(context, "library:read");
        // The connection's organization and project must match the current context, as well as the
        // account.
        if (credential is null || !ReferenceEquals(credential.Identity, _identity) || credential.AccountId != context.AccountId ||
            credential.Connection.OrganizationId != context.OrganizationId || credential.Connection.ProjectId != context.ProjectId)
            throw new PluginException("The native credential belongs to another cloud connection or context.", null, "context_changed");
        // A null token is treated as discarded, and the user is asked to rotate.
        return credential.Token ?? throw new PluginException("The native credential was already discarded. Rotate it to continue.", null, "native_credential_discarded");
    }

    private static bool Same(LibraryContext first, LibraryContext second) =>
        first.AccountId == second.AccountId && first.OrganizationId == second.OrganizationId && first.ProjectId == second.ProjectId;

    private static LibraryNativeConnection Active(LibraryNativeConnection connection, LibraryContext context)
    {
        connection = ValidateConnection(connection, context);
        return connection.IsRevoked ? throw Input("This native connection is revoked.") : connection;
    }

    private static LibraryNativeConnection ValidateConnection(LibraryNativeConnection? connection, LibraryContext context)
    {
        // Excluding long.MaxValue keeps the later "ExpectedVersion + 1" comparisons from
        // overflowing.
        if (connection is null || connection.SchemaVersion != 1 || connection.ConnectionId == Guid.Empty || !Text(connection.Name, 100) ||
            connection.OrganizationId != context.OrganizationId || connection.ProjectId != context.ProjectId || connection.Version is < 1 or long.MaxValue ||
            connection.CreatedAtUtc.Kind != DateTimeKind.Utc)
            throw Invalid();
        return connection with { };
    }

    /// <summary>
    /// The manifest is the exact bytes hashed by ManifestSha256; it names this connection and pins
    /// one package per selected revision.
    /// </summary>
    private static LibraryNativeAssetSet ValidateSet(LibraryNativeAssetSet? set, Guid connectionId)
    {
        // The digest is recomputed over the UTF-8 bytes as lowercase hex and compared ordinally,
        // so a digest differing only in case fails.
        if (set is null || set.SchemaVersion != 1 || set.AssetSetId == Guid.Empty || connectionId == Guid.Empty || set.ConnectionId != connectionId || set.Version < 1 ||
            set.ConnectionVersion < 1 || !LibraryPackageValidation.Digest(set.ManifestSha256) || set.ManifestJson is null || set.Selection is null ||
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(set.ManifestJson))) != set.ManifestSha256)
            throw Invalid();
        LibraryNativeInstallationManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<LibraryNativeInstallationManifest>(set.ManifestJson, Wire); }
        catch (JsonException) { throw Invalid(); }
        // SetEquals ignores repeats, so the count check is what rejects a package list with
        // repeated or extra entries.
        if (manifest is null || manifest.SchemaVersion != 1 || manifest.ConnectionId != connectionId || manifest.Packages is null ||
            !manifest.Packages.Select(static package => new LibraryNativeSelection(package.ComponentId, package.RevisionId)).ToHashSet().SetEquals(set.Selection) ||
            manifest.Packages.Count != set.Selection.Count)
            throw Invalid();
        return set with { Selection = Array.AsReadOnly(set.Selection.Select(static item => item with { }).ToArray()) };
    }

    private static void RequireContext(LibraryContext context, string capability)
    {
        ArgumentNullException.ThrowIfNull(context);
        LibraryContextClient.ValidateResponse(context, new LibraryContextSelection(context.AccountId, context.OrganizationId, context.ProjectId, null));
        if (!context.HasCapability(capability))
            throw new PluginException("The selected cloud context does not permit native library management.", 403, "context_changed");
    }

    private static string Route(LibraryContext context, string suffix)
    {
        var query = new List<string>();
        if (context.OrganizationId is { } organization) query.Add("organizationId=" + organization.ToString(CultureInfo.InvariantCulture));
        if (context.ProjectId is { } project) query.Add("projectId=" + project.ToString("D"));
        // The suffix may already carry beforeVersion, in which case the context parameters follow
        // with '&'.
        var separator = suffix.Contains('?') ? '&' : '?';
        return "/v1/library/native-connections" + suffix + (query.Count == 0 ? "" : separator + string.Join('&', query));
    }

    private static bool Text(string? value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl);
    /// <summary>
    /// 4 * 1024 * 1024 = 4194304 bytes, four times the candidates client's cap.
    /// </summary>
    private static CloudRequestOptions Options() => new() { RequestJsonOptions = Wire, ResponseJsonOptions = Wire, MaximumResponseBytes = 4 * 1024 * 1024 };
    private static PluginException Input(string message) => new(message, null, "invalid_native_request");
    private static PluginException Invalid() => new("TorlaVoWeb returned an invalid or mismatched native library response.", null, "invalid_library_response");

    /// <summary>
    /// 32 to 4096 characters from the URI unreserved set, so the token needs no escaping in headers
    /// or URLs.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._~-]{32,4096}$")]
    private static partial Regex TokenPattern();

    private sealed record ConnectionList(int SchemaVersion, IReadOnlyList<LibraryNativeConnection> Connections);

    private sealed record IssuedCredential(int SchemaVersion, LibraryNativeConnection Connection, Guid CredentialId, string Token, DateTime ExpiresAtUtc);
}
