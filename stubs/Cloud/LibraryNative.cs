// The library stand-in's native KiCad library connections (Library.cs): connections of the scope
// a request selects, each with the hash of its one live credential, kept in
// <data>/library/native-connections.json. Creating a connection or rotating its credential issues
// a new token (only its SHA-256 is stored) and bumps the connection's version; revoking ends it.
// KiCad's HTTP library reads the connection's root with that token ("Authorization: Token ...").
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.CloudStub;

public sealed record StoredNativeConnection(Guid ConnectionId, string Name, int? OrganizationId, Guid? ProjectId, long Version, DateTime CreatedAtUtc,
    bool IsRevoked, string TokenSha256, DateTime ExpiresAtUtc);

public static partial class Library
{
    private const string NativeRoute = "/v1/library/native-connections";

    private static void MapNative(WebApplication app)
    {
        app.MapGet(NativeRoute, (HttpContext context, CloudData data) => Scoped(context, data, scope => Results.Json(new
        {
            schemaVersion = 1, connections = Load<StoredNativeConnection>(data, "native-connections.json").Where(c => InScope(c, scope)).Select(Connection)
        })));

        app.MapPost(NativeRoute, async (HttpContext context, CloudData data) =>
        {
            var body = await Body(context);
            return Scoped(context, data, scope =>
            {
                if (body is not { } sent || !sent.TryGetProperty("name", out var name) || name.GetString() is not { Length: > 0 and <= 100 } text
                    || !sent.TryGetProperty("lifetimeSeconds", out var lifetime) || !lifetime.TryGetInt32(out var seconds) || seconds is < 3600 or > 7776000)
                    return Account.Error(400, "invalid_request", "Name the connection and give a lifetime between one hour and 90 days.");
                var created = new StoredNativeConnection(Guid.NewGuid(), text.Trim(), scope.OrganizationId, scope.ProjectId, 1, DateTime.UtcNow, false, "", DateTime.UtcNow);
                return Issue(data, created, seconds);
            });
        });

        app.MapPost(NativeRoute + "/{connectionId:guid}/credentials", async (Guid connectionId, HttpContext context, CloudData data) =>
        {
            var body = await Body(context);
            return Scoped(context, data, scope => Current(context, data, connectionId, scope, out var connection) is { } refused ? refused
                : body is not { } sent || !sent.TryGetProperty("lifetimeSeconds", out var lifetime) || !lifetime.TryGetInt32(out var seconds) || seconds is < 3600 or > 7776000
                    ? Account.Error(400, "invalid_request", "Give a lifetime between one hour and 90 days.")
                    : Issue(data, connection! with { Version = connection.Version + 1 }, seconds));
        });

        app.MapPost(NativeRoute + "/{connectionId:guid}/revoke", (Guid connectionId, HttpContext context, CloudData data) =>
            Scoped(context, data, scope =>
            {
                if (Current(context, data, connectionId, scope, out var connection) is { } refused) return refused;
                var revoked = connection! with { Version = connection.Version + 1, IsRevoked = true, TokenSha256 = "" };
                SaveConnection(data, revoked);
                return Results.Json(Connection(revoked));
            }));

        app.MapGet(NativeRoute + "/{connectionId:guid}/asset-sets", (Guid connectionId, HttpContext context, CloudData data) =>
            Scoped(context, data, scope => Load<StoredNativeConnection>(data, "native-connections.json").FirstOrDefault(c => c.ConnectionId == connectionId && InScope(c, scope)) is not { } connection
                ? Account.Error(404, "not_found", "No such native connection.")
                : Results.Json(new { schemaVersion = 1, connectionId, connectionVersion = connection.Version, items = Array.Empty<object>(), hasMore = false, nextBeforeVersion = (long?)null })));

        // KiCad's HTTP library root: the token of a live credential reads the categories and parts endpoints.
        app.MapGet(NativeRoute + "/{connectionId:guid}/kicad/v1/", (Guid connectionId, HttpContext context, CloudData data) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            var stored = Load<StoredNativeConnection>(data, "native-connections.json").FirstOrDefault(c => c.ConnectionId == connectionId);
            if (stored is null || stored.IsRevoked || stored.ExpiresAtUtc <= DateTime.UtcNow || !header.StartsWith("Token ", StringComparison.Ordinal)
                || Sha256(header["Token ".Length..]) != stored.TokenSha256)
                return Account.Error(401, "unauthorized", "The native library token is not valid.");
            var root = $"{context.Request.Scheme}://{context.Request.Host}{NativeRoute}/{connectionId:D}/kicad/v1";
            return Results.Json(new { categories = root + "/categories.json", parts = root + "/parts" });
        });
    }

    private static bool InScope(StoredNativeConnection connection, Scope scope) => connection.OrganizationId == scope.OrganizationId && connection.ProjectId == scope.ProjectId;

    /// <summary>Refuses a connection of another scope, a revoked one, or an If-Match other than its version.</summary>
    private static IResult? Current(HttpContext context, CloudData data, Guid connectionId, Scope scope, out StoredNativeConnection? connection)
    {
        connection = Load<StoredNativeConnection>(data, "native-connections.json").FirstOrDefault(c => c.ConnectionId == connectionId && InScope(c, scope));
        if (connection is null) return Account.Error(404, "not_found", "No such native connection.");
        if (connection.IsRevoked) return Account.Error(409, "native_connection_revoked", "This native connection is revoked.");
        return context.Request.Headers.IfMatch.ToString() == $"\"{connection.Version}\"" ? null
            : Account.Error(412, "version_conflict", "The connection changed; read it again.");
    }

    private static IResult Issue(CloudData data, StoredNativeConnection connection, int lifetimeSeconds)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var expires = DateTime.UtcNow.AddSeconds(lifetimeSeconds);
        var issued = connection with { TokenSha256 = Sha256(token), ExpiresAtUtc = expires };
        SaveConnection(data, issued);
        return Results.Json(new { schemaVersion = 1, connection = Connection(issued), credentialId = Guid.NewGuid(), token, expiresAtUtc = expires });
    }

    private static void SaveConnection(CloudData data, StoredNativeConnection connection)
    {
        lock (data.Gate)
        {
            var stored = Load<StoredNativeConnection>(data, "native-connections.json").Where(c => c.ConnectionId != connection.ConnectionId).Append(connection).ToList();
            Save(data, "native-connections.json", stored);
        }
    }

    private static object Connection(StoredNativeConnection c) => new
    {
        schemaVersion = 1, connectionId = c.ConnectionId, name = c.Name, organizationId = c.OrganizationId, projectId = c.ProjectId, version = c.Version,
        createdAtUtc = DateTime.SpecifyKind(c.CreatedAtUtc, DateTimeKind.Utc), isRevoked = c.IsRevoked
    };
}
