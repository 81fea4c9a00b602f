using System.ComponentModel;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace TorlaVo.KiCad;

/// <summary>
/// A minimal MCP server over stdio (started with --mcp-test-server) that an external MCP
/// connection can be tried against. Its one tool echoes the text it is given.
/// </summary>
public static class CompanionMcpTestServer
{
    public static async Task RunAsync(CancellationToken cancellationToken = default)
    {
        var options = new McpServerOptions
        {
            ServerInfo = new Implementation { Name = "torlavo-companion-test", Version = "1.0.0" },
            ToolCollection = [McpServerTool.Create(Echo, new McpServerToolCreateOptions { Name = "echo" })]
        };
        await using var server = McpServer.Create(new StdioServerTransport(options), options);
        await server.RunAsync(cancellationToken);
    }

    [Description("Returns the given text unchanged.")]
    private static string Echo([Description("Text to return.")] string text) => text;
}
