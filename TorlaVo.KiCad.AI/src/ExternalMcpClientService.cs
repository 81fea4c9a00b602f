using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Client for the engineer's external MCP servers (HTTP with a stored bearer token, or a local
/// process over stdio). Each discovery or call opens one session and closes it afterwards. Task
/// calls are approved and re-authorized before any server is contacted.
/// </summary>
public sealed class ExternalMcpClientService
{
    private readonly IExternalMcpCredentialStore _credentials;
    private readonly Func<IReadOnlyList<ExternalMcpServerConfig>> _servers;

    public ExternalMcpClientService(IExternalMcpCredentialStore credentials, Func<IReadOnlyList<ExternalMcpServerConfig>>? servers = null)
    {
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _servers = servers ?? (() => []);
    }

    /// <summary>Enabled and trusted servers, as validated snapshots. Contacts no server.</summary>
    public IReadOnlyList<ExternalMcpServerConfig> GetConfiguredServers() =>
        _servers().Where(server => server.Enabled && server.Trusted).Select(ExternalMcpConfiguration.Snapshot).ToArray();

    /// <summary>Lists the tools <paramref name="server"/> offers.</summary>
    public async Task<IReadOnlyList<ExternalMcpToolInfo>> ListToolsAsync(ExternalMcpServerConfig server, CancellationToken cancellationToken)
    {
        await using var client = await ConnectAsync(server, cancellationToken).ConfigureAwait(false);
        var tools = await client.ListToolsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        return tools.Select(tool => new ExternalMcpToolInfo(tool.Name, tool.Description ?? "", tool.JsonSchema.GetRawText())).ToArray();
    }

    public async Task<ExternalMcpResult> DiscoverAsync(
        Guid taskId,
        Guid serverId,
        Func<ExternalMcpInvocation, CancellationToken, Task<bool>> approve,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task> authorize)
    {
        if (Find(serverId) is not { } server)
            return new ExternalMcpResult("unavailable", "That external MCP server is not enabled and trusted. No server was contacted.");
        if (!await approve(Invocation(taskId, server, "tools/list", "{}"), cancellationToken).ConfigureAwait(false))
            return new ExternalMcpResult("denied", "Discovery was not approved. No server was contacted.");
        await authorize(cancellationToken).ConfigureAwait(false);
        var tools = await ListToolsAsync(server, cancellationToken).ConfigureAwait(false);
        return new ExternalMcpResult("ok", $"{server.Name} offers {tools.Count} tool(s).", tools);
    }

    public async Task<ExternalMcpResult> InvokeAsync(
        Guid taskId,
        Guid serverId,
        string toolName,
        string argumentsJson,
        Func<ExternalMcpInvocation, CancellationToken, Task<bool>> approve,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task> authorize)
    {
        if (string.IsNullOrWhiteSpace(toolName)) throw new PluginException("Name the external MCP tool to call.");
        Dictionary<string, object?> arguments;
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
            arguments = document.RootElement.EnumerateObject().ToDictionary(property => property.Name, property => (object?)property.Value.Clone());
        }
        catch (JsonException) { throw new PluginException("External MCP arguments must be one JSON object."); }
        if (Find(serverId) is not { } server)
            return new ExternalMcpResult("unavailable", "That external MCP server is not enabled and trusted. No server was contacted.");
        if (!await approve(Invocation(taskId, server, toolName, argumentsJson), cancellationToken).ConfigureAwait(false))
            return new ExternalMcpResult("denied", "The call was not approved. No server was contacted.");
        await authorize(cancellationToken).ConfigureAwait(false);
        await using var client = await ConnectAsync(server, cancellationToken).ConfigureAwait(false);
        var result = await client.CallToolAsync(toolName, arguments, cancellationToken: cancellationToken).ConfigureAwait(false);
        var text = string.Join("\n", result.Content.OfType<TextContentBlock>().Select(block => block.Text));
        return new ExternalMcpResult(result.IsError == true ? "error" : "ok", text);
    }

    private ExternalMcpServerConfig? Find(Guid serverId) => GetConfiguredServers().FirstOrDefault(server => server.Id == serverId);

    private static ExternalMcpInvocation Invocation(Guid taskId, ExternalMcpServerConfig server, string toolName, string argumentsJson) =>
        new(taskId, server.Id, server.Name,
            server.Transport == ExternalMcpTransport.Http ? server.Url : string.Join(' ', new[] { server.Command }.Concat(server.Arguments)),
            toolName, argumentsJson);

    private async Task<McpClient> ConnectAsync(ExternalMcpServerConfig server, CancellationToken cancellationToken)
    {
        server = ExternalMcpConfiguration.Snapshot(server);
        IClientTransport transport;
        if (server.Transport == ExternalMcpTransport.Http)
        {
            var headers = new Dictionary<string, string>();
            if (_credentials.Get(server) is { Length: > 0 } token) headers["Authorization"] = "Bearer " + token;
            transport = new HttpClientTransport(new HttpClientTransportOptions
            {
                Endpoint = ExternalMcpConfiguration.Endpoint(server), Name = server.Name, AdditionalHeaders = headers,
            });
        }
        else
        {
            transport = new StdioClientTransport(new StdioClientTransportOptions
            {
                Command = server.Command, Arguments = server.Arguments.ToList(), Name = server.Name,
            });
        }
        return await McpClient.CreateAsync(transport, cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
