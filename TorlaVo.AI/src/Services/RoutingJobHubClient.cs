using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Serilog;

namespace TorlaVo.AI.Services;

/// <summary>
/// Thin wrapper over a SignalR <see cref="HubConnection"/> for the server's
/// <c>/hubs/routing</c> per-job progress group. Builds the connection URL with
/// the API key on the query string as <c>access_token</c>.
///
/// <para>
/// After <see cref="ConnectAndJoinAsync"/> returns, progress broadcasts for the
/// joined job land on the registered <c>"progress"</c> handler.
/// </para>
/// </summary>
public sealed class RoutingJobHubClient : IAsyncDisposable
{
    private static readonly Serilog.ILogger s_log = Log.Logger.ForContext<RoutingJobHubClient>();
    /// <summary>
    /// Case-insensitive matching lets payloads sent in PascalCase still bind to the DTO.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNamingPolicy  = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _baseUrl;
    private readonly string _apiKey;
    private readonly Func<string, HubConnection> _connectionFactory;
    private HubConnection? _connection;

    /// <summary>
    /// Exposed so test code can assert the wire contract without needing
    /// access to internals. Uses camelCase property names with
    /// case-insensitive matching.
    /// </summary>
    public static JsonSerializerOptions JsonOptions => s_jsonOptions;

    /// <summary>
    /// Uses the real <see cref="HubConnection"/> builder. <paramref name="baseUrl"/>
    /// is the same form used for REST calls, e.g. <c>http://localhost:5000</c>.
    /// The three-argument overload lets tests inject a stub connection factory
    /// that captures the URL and handler registrations without dialing a server.
    /// </summary>
    public RoutingJobHubClient(string baseUrl, string apiKey)
        : this(baseUrl, apiKey, DefaultConnectionFactory)
    {
    }

    public RoutingJobHubClient(string baseUrl, string apiKey,
        Func<string, HubConnection> connectionFactory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        // The key may be empty or whitespace; only null is rejected, unlike the base URL.
        ArgumentNullException.ThrowIfNull(apiKey);
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _baseUrl           = baseUrl;
        _apiKey            = apiKey;
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Builds the fully-qualified hub URL, embedding the API key on the
    /// query string. Trailing slashes on the base URL are trimmed and the
    /// API key is URL-escaped.
    /// </summary>
    public static string BuildHubUrl(string baseUrl, string apiKey)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentNullException.ThrowIfNull(apiKey);
        var trimmedBase = baseUrl.TrimEnd('/');
        return $"{trimmedBase}/hubs/routing?access_token={Uri.EscapeDataString(apiKey)}";
    }

    /// <summary>
    /// Connects to the hub, registers <c>onProgress</c> for the connection's
    /// lifetime, and joins the per-job group. Awaits until the join
    /// invocation has completed.
    /// </summary>
    public async Task ConnectAndJoinAsync(Guid jobId,
        Action<RoutingJobProgressClientDto> onProgress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(onProgress);
        // Calling this method again overwrites the previous connection without stopping it, so
        // only the latest connection is disposed.
        var url = BuildHubUrl(_baseUrl, _apiKey);

        // Construct the connection. The default factory builds it against
        // `/hubs/routing?access_token=…` with automatic reconnect enabled.
        _connection = _connectionFactory(url);

        // Register handlers BEFORE Start() so the server can never broadcast
        // into a connection that isn't wired yet.
        _connection.On<RoutingJobProgressClientDto>("progress", onProgress);
        var connection = _connection;
        connection.Reconnected += async _ =>
        {
            try { await connection.InvokeAsync("JoinJob", jobId); }
            catch (Exception ex) { s_log.Warning(ex, "Error rejoining routing-hub group for job {JobId}", jobId); }
        };

        s_log.Information("Connecting to routing hub for job {JobId}", jobId);
        // Start must finish before the join call, because InvokeAsync fails on a connection that
        // is not yet connected.
        await _connection.StartAsync(ct);

        // The join runs once per call. After an automatic reconnect the server may see a new
        // connection id, so the Reconnected handler above rejoins the group.
        await _connection.InvokeAsync("JoinJob", jobId, ct);
        s_log.Information("Joined routing-hub group for job {JobId}", jobId);
    }

    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            // Stop errors are logged and swallowed so that DisposeAsync still runs and the field
            // is still cleared. A failed stop never blocks disposal.
            try { await _connection.StopAsync(); }
            catch (Exception ex) { s_log.Warning(ex, "Error stopping routing-hub connection"); }
            await _connection.DisposeAsync();
            // Clearing the field makes a second DisposeAsync a no-op.
            _connection = null;
        }
    }

    private static HubConnection DefaultConnectionFactory(string hubUrl) =>
        new HubConnectionBuilder()
            .WithUrl(hubUrl)
            .WithAutomaticReconnect()
            .Build();
}
