namespace TorlaVo.KiCad.Core;

/// <summary>
/// How Companion reaches an external MCP server: an HTTP(S) URL or a local process over stdio.
/// </summary>
public enum ExternalMcpTransport
{
    Http,
    Stdio
}

/// <summary>
/// Bearer tokens of HTTP external MCP servers, kept outside settings.json.
/// </summary>
public interface IExternalMcpCredentialStore
{
    string? Get(ExternalMcpServerConfig server);
    void Set(ExternalMcpServerConfig server, string token);
    void Delete(ExternalMcpServerConfig server);
}
