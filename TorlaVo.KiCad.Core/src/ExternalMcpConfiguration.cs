/*
 * Validates and normalizes settings for external MCP servers that are reached either over HTTP or
 * by launching a local command, and ties stored bearer tokens to those settings. Validate is the
 * one gate: ValidateAll, Snapshot and the credential store's Identity all call it first. Endpoint
 * holds the URL rules that Validate, Snapshot, Destination and Identity reuse. Fingerprint
 * serializes Snapshot's normalized copy, so entries that differ only in name padding or URL
 * spelling get the same fingerprint.
 */
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

public sealed record ExternalMcpServerConfig(
    Guid Id,
    string Name,
    bool Enabled,
    bool Trusted,
    ExternalMcpTransport Transport,
    string Url,
    string Command,
    IReadOnlyList<string> Arguments);

public static class ExternalMcpConfiguration
{
    /// <summary>
    /// The error text in ValidateAll repeats 16, so change both together.
    /// </summary>
    public const int MaximumServers = 16;

    public static void ValidateAll(IReadOnlyList<ExternalMcpServerConfig> servers)
    {
        // Duplicate Ids are found by comparing the count of distinct Ids with the list length.
        if (servers is null || servers.Count > MaximumServers ||
            servers.Any(server => server is null) || servers.Select(server => server.Id).Distinct().Count() != servers.Count) throw new PluginException("External MCP server settings must contain at most 16 unique servers.");
        foreach (var server in servers) Validate(server);
    }

    public static void Validate(ExternalMcpServerConfig server)
    {
        // Length is checked before trimming, so surrounding spaces count toward the 100 limit even
        // though Snapshot strips them.
        if (server is null || server.Id == Guid.Empty || string.IsNullOrWhiteSpace(server.Name) || server.Name.Length > 100 || HasControls(server.Name))
            throw new PluginException("An external MCP server needs an identifier and a name of at most 100 characters.");
        if (server.Arguments is null || server.Arguments.Count > 32 ||
            server.Arguments.Any(argument => argument is null || argument.Length > 2048 || HasControls(argument)))
            throw new PluginException("External MCP arguments must contain at most 32 single-line entries of 2048 characters each.");
        // A disabled server may stay untrusted; only enabling requires trust.
        if (server.Enabled && !server.Trusted) throw new PluginException("Trust the external MCP server before enabling it.");
        switch (server.Transport)
        {
            case ExternalMcpTransport.Http:
                Endpoint(server);
                // Endpoint runs first, so URL errors are reported before command or argument
                // errors.
                if (!string.IsNullOrEmpty(server.Command) || server.Arguments.Count != 0)
                    throw new PluginException("An HTTP MCP server cannot contain a command or arguments.");
                break;
            case ExternalMcpTransport.Stdio:
                if (!string.IsNullOrEmpty(server.Url) || string.IsNullOrWhiteSpace(server.Command) || server.Command.Length > 2048 || HasControls(server.Command)) throw new PluginException("A local MCP server needs a single-line executable and no HTTP URL.");
                // Only local commands are scanned, since HTTP entries were already required to
                // have no arguments.
                if (server.Arguments.Any(IsCredentialArgument)) throw new PluginException("Do not put credentials in MCP command arguments. Configure the local server's own secure credential storage.");
                break;
            default: throw new PluginException("Unsupported external MCP transport.");
        }
    }

    public static ExternalMcpServerConfig Snapshot(ExternalMcpServerConfig server)
    {
        Validate(server);
        // The copy blanks the URL for local commands and copies the arguments into a new read-only
        // array, so later edits to the caller's list do not reach the snapshot.
        return server with
        {
            Name = server.Name.Trim(),
            Url = server.Transport == ExternalMcpTransport.Http ? Endpoint(server).AbsoluteUri : "",
            Arguments = Array.AsReadOnly(server.Arguments.ToArray())
        };
    }

    public static string Fingerprint(ExternalMcpServerConfig server) =>
        Files.Hash(JsonSerializer.Serialize(Snapshot(server)));

    public static Uri Endpoint(ExternalMcpServerConfig server)
    {
        // HTTPS may go to any host, but plain HTTP only to a loopback host, so plain HTTP to
        // localhost passes and to a remote host fails.
        if (server.Url is null || server.Url.Length > 2048 || HasControls(server.Url) || !Uri.TryCreate(server.Url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)) || !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new PluginException("Use an HTTPS MCP URL (or HTTP loopback URL) without credentials, query parameters, or fragments.");
        return uri;
    }

    /// <summary>
    /// For HTTP this yields the scheme, host, port and path; for local servers it returns Command
    /// unvalidated.
    /// </summary>
    public static string Destination(ExternalMcpServerConfig server) => server.Transport == ExternalMcpTransport.Http
        ? Endpoint(server).GetLeftPart(UriPartial.Path)
        : server.Command;

    private static bool HasControls(string value) => value.Any(char.IsControl);

    private static bool IsCredentialArgument(string value)
    {
        // --API_KEY=x yields API_KEY, then API-KEY, which matches api-key case-insensitively.
        var name = value.Split('=', 2)[0].TrimStart('-', '/').Replace('_', '-');
        return name.Equals("token", StringComparison.OrdinalIgnoreCase) || name.Equals("access-token", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("api-key", StringComparison.OrdinalIgnoreCase) || name.Equals("apikey", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("password", StringComparison.OrdinalIgnoreCase) || name.Equals("authorization", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("secret", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class ExternalMcpCredentialStore(ICredentialStore? store = null) : IExternalMcpCredentialStore
{
    private readonly ICredentialStore _store = store ?? new CredentialStore();

    public string? Get(ExternalMcpServerConfig server) => _store.Get(Identity(server));
    public void Set(ExternalMcpServerConfig server, string token)
    {
        // Control characters, including line breaks, are rejected.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 8192 || token.Any(char.IsControl)) throw new PluginException("Enter a non-empty bearer token without line breaks.");
        _store.Set(Identity(server), token);
    }
    public void Delete(ExternalMcpServerConfig server) => _store.Delete(Identity(server));

    private static string Identity(ExternalMcpServerConfig server)
    {
        ExternalMcpConfiguration.Validate(server);
        if (server.Transport != ExternalMcpTransport.Http) throw new PluginException("Companion stores external MCP bearer tokens only for HTTP servers.");
        // The Id in N format and Files.Hash of the canonical URL form the key, so changing a
        // server's URL leaves its earlier token unreachable.
        return $"https://external-mcp.invalid/{server.Id:N}/{Files.Hash(ExternalMcpConfiguration.Endpoint(server).AbsoluteUri)}";
    }
}
