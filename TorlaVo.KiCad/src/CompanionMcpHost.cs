using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TorlaVo.KiCad.AI;

namespace TorlaVo.KiCad;

/// <summary>
/// The companion as an MCP server for local clients such as Codex or Claude: streamable HTTP on
/// a free loopback port, every request authorized by a bearer token created for this launch.
/// Its tools list the tasks and run the companion's engineering operations on one task, under
/// that task's Access setting. Disposing stops the server and revokes the token.
/// </summary>
public sealed class CompanionMcpHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    private CompanionMcpHost(WebApplication app, string endpoint, string accessToken)
    {
        _app = app; Endpoint = endpoint; AccessToken = accessToken;
    }

    public string Endpoint { get; }

    public string AccessToken { get; }

    public static async Task<CompanionMcpHost> StartAsync(CompanionToolRouter tools, CancellationToken cancellationToken = default)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var expected = Encoding.ASCII.GetBytes("Bearer " + token);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // The window starts and stops this host; the process's signals (SIGTERM, Ctrl+C) stay the program's.
        builder.Services.AddSingleton<IHostLifetime, WindowLifetime>();
        builder.Services.AddMcpServer(options => options.ServerInfo = new() { Name = "torlavo-companion", Version = "1.0.0" })
            .WithHttpTransport()
            .WithTools(Tools(tools));
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            // The token is compared in constant time; anything else gets 401 before MCP sees it.
            var header = Encoding.ASCII.GetBytes(context.Request.Headers.Authorization.ToString());
            if (!CryptographicOperations.FixedTimeEquals(header, expected)) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
            await next(context);
        });
        app.MapMcp("/mcp");
        await app.StartAsync(cancellationToken);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new CompanionMcpHost(app, address.TrimEnd('/') + "/mcp", token);
    }

    private static IEnumerable<McpServerTool> Tools(CompanionToolRouter tools)
    {
        [Description("Lists the companion's tasks with their id, title, kind, status and saved project.")]
        async Task<string> ListTasks(CancellationToken cancellationToken) =>
            JsonSerializer.Serialize((await tools.Tasks.ListAsync(cancellationToken)).Select(task => new
            {
                id = task.Id, title = task.Title, kind = task.Kind, status = task.Status.ToString(), project = task.ProjectPath, access = task.AccessMode.ToString()
            }));

        [Description("Runs one engineering operation (for example tool_catalog, documents, inspect, analyze or propose_edits) on a task's saved design. Changes follow the task's Access setting.")]
        Task<string> Engineering(
            [Description("The task id from list_tasks.")] Guid taskId,
            [Description("The operation name; tool_catalog lists them.")] string operation,
            [Description("The operation's arguments as a JSON object.")] string argumentsJson,
            CancellationToken cancellationToken)
        {
            using var arguments = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            return tools.ExecuteAsync(taskId, operation, arguments.RootElement.Clone(), cancellationToken);
        }

        return [
            McpServerTool.Create(ListTasks, new McpServerToolCreateOptions { Name = "list_tasks" }),
            McpServerTool.Create(Engineering, new McpServerToolCreateOptions { Name = "engineering" })];
    }

    /// <summary>A lifetime that registers no console signal handlers, in place of the web host's console lifetime.</summary>
    private sealed class WindowLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
