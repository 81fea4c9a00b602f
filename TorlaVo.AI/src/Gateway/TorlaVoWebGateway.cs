using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using Serilog;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Diagnostics;
using TorlaVo.AI.Telemetry;

namespace TorlaVo.AI.Gateway;

/// <summary>
/// <see cref="ILlmGateway"/> for the central TorlaVo Web gateway — THE
/// path to every model. Speaks the OpenAI-compatible wire format the api's
/// <c>/v1/chat/completions</c> serves: auth with the API key, the
/// route as <c>model</c>, and <c>X-PCBA-Run</c> attribution.
/// </summary>
public sealed class TorlaVoWebGateway : ILlmGateway
{
    private static readonly ILogger s_log = Log.ForContext<TorlaVoWebGateway>();
    private static readonly JsonSerializerOptions s_jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    /// <summary>
    /// The ONE shared handler chain for all web-gateway traffic. We own it and
    /// never hand it to <see cref="HttpClient"/> as disposable: the chain is a
    /// decorator of decorators, so disposing it once would break every client
    /// built over it. The pooled connections therefore outlive the per-run
    /// gateway instances.
    ///
    /// ORDER MATTERS, outermost to innermost:
    /// <list type="number">
    ///   <item><see cref="ChatRequestSanitizingHandler"/> — rewrites request
    ///         parameters before anything else sees them.</item>
    ///   <item><see cref="RunTagHandler"/> — every request self-describes as
    ///         the run that issued it.</item>
    ///   <item><see cref="TransientRetryHandler"/> — transient-failure retry.</item>
    ///   <item><see cref="HttpErrorLoggingHandler"/> — innermost, so it observes the
    ///         exact outbound bytes AND every upstream response (incl. retries).</item>
    /// </list>
    /// Static, so that every gateway instance shares one connection pool.
    /// </summary>
    private static readonly Lazy<HttpMessageHandler> s_sharedChain = new(() =>
        new ChatRequestSanitizingHandler(
        new RunTagHandler(
            new TransientRetryHandler(
                new HttpErrorLoggingHandler(
                    new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) })))));

    private readonly string _endpoint;
    private readonly string _apiKey;
    private readonly HttpClient _client;

    public TorlaVoWebGateway(string endpoint, string apiKey, HttpClient? httpClient = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        // Trailing slashes are trimmed because request paths are built by appending
        // "/chat/completions" and "/models" directly.
        _endpoint = endpoint.TrimEnd('/');
        _apiKey = apiKey;
        // An injected client is used as given and its handlers are bypassed; the fallback client
        // reuses the shared chain with disposeHandler false so disposing it never tears down the
        // pool.
        _client = httpClient ?? new HttpClient(s_sharedChain.Value, disposeHandler: false)
        {
            BaseAddress = new Uri(_endpoint),
            Timeout = TimeSpan.FromMinutes(3),
        };
    }

    /// <summary>Builds a gateway from persisted provider settings (after the
    /// call-time secret store resolves the key).</summary>
    public static TorlaVoWebGateway FromSettings(
        TorlaVo.AI.Configuration.AiProviderSettings settings, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The direct-provider fallback is retired: every model is routed
        // through the central web gateway. A stale settings file naming another
        // provider is a recoverable misconfig (reconnect), not a crash.
        if (settings.Provider != AiProviderType.TorlaVoWeb)
        {
            // Status 0 marks a misconfiguration raised locally, with no HTTP response behind it.
            throw new LlmMisconfiguredException(
                $"AI provider '{settings.Provider}' is no longer supported for direct connection — " +
                "all model access goes through your TorlaVo account. Connect it in AI Settings → Connect.",
                0, "provider_retired", null);
        }
        var key = settings.ResolveApiKey();
        // A missing key is reported as not connected rather than passed on, since the constructor
        // would throw a bare argument error.
        if (string.IsNullOrEmpty(key)) throw LlmMisconfiguredException.NotConnected("API key");
        return new TorlaVoWebGateway(
            string.IsNullOrEmpty(settings.Endpoint) ? "https://api.llm-gateway.example/v1" : settings.Endpoint,
            key, httpClient);
    }

    public async Task<LlmCompletion> CompleteAsync(LlmRequest request,
        LlmCallAccounting? accounting = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Pre-flight estimate is prompt characters / 4 plus the full MaxTokens allowance, e.g. a
        // 2,000-char prompt with MaxTokens 1,000 asks for 1,500 tokens. Checked before any HTTP
        // call, so an exhausted budget costs no request.
        if (accounting is { } pre
            && !pre.Ledger.CanSpend(pre.Stage, request.Prompt.Length / 4 + request.MaxTokens))
        {
            throw new LlmBudgetExhaustedException(pre.Stage,
                request.Prompt.Length / 4 + request.MaxTokens,
                pre.Ledger.RemainingTokens, pre.Ledger.BudgetTokens);
        }

        var messages = new List<Dictionary<string, string>>();
        // The system message is sent only when non-empty and always precedes the user message.
        if (!string.IsNullOrEmpty(request.System))
            messages.Add(new() { ["role"] = "system", ["content"] = request.System! });
        messages.Add(new() { ["role"] = "user", ["content"] = request.Prompt });

        var body = new Dictionary<string, object?>
        {
            ["model"] = request.Route,
            ["max_tokens"] = request.MaxTokens,
            ["messages"] = messages,
        };
        // Temperature is omitted entirely when unset, leaving the gateway default in effect.
        if (request.Temperature is { } t) body["temperature"] = t;

        using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint + "/chat/completions")
        {
            Content = new StringContent(JsonSerializer.Serialize(body, s_jsonOpts),
                Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        // The request's own tag wins; otherwise the ambient run tag is used, so every call carries
        // a run header.
        req.Headers.Add("X-PCBA-Run", request.RunTag ?? LlmRunContext.EffectiveTag);

        var sw = Stopwatch.StartNew();
        using var resp = await _client.SendAsync(req, ct).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        sw.Stop();

        if (!resp.IsSuccessStatusCode)
            throw MapFailure(request.Route, resp, raw);

        using var doc = JsonDocument.Parse(raw);
        // A missing choices array, empty array, absent message or null content all yield an empty
        // reply rather than an exception.
        var content = doc.RootElement
            .TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0
            && choices[0].TryGetProperty("message", out var msg)
            && msg.TryGetProperty("content", out var c)
            ? c.GetString() ?? "" : "";

        var usage = ParseUsage(doc, request.Prompt, content);
        if (accounting is { } post)
        {
            // The ledger records the inverse of IsAuthoritative, so estimated usage is flagged as
            // such. Nothing is recorded on a non-success status because MapFailure throws first.
            post.Ledger.Record(new LlmCallUsage(
                request.Route, post.Stage,
                usage.InputTokens, usage.OutputTokens,
                !usage.IsAuthoritative, sw.Elapsed));
        }
        return new LlmCompletion(content, usage, sw.Elapsed);
    }

    public Kernel CreateKernel(string route, params object[] plugins)
    {
        var builder = Kernel.CreateBuilder();
        // The kernel and chat service share this gateway's client, so they go through the same
        // handler chain and timeout.
        builder.AddOpenAIChatCompletion(route, _apiKey, httpClient: _client);
        var kernel = builder.Build();
        foreach (var plugin in plugins)
        {
            // Plugin names drop every "Plugin" substring from the type name, so a DesignPlugin
            // imports as "Design"; two types that reduce to the same name would collide.
            var pluginName = plugin.GetType().Name.Replace("Plugin", string.Empty);
            kernel.ImportPluginFromObject(plugin, JsonSerializerOptions.Web, pluginName);
        }
        return kernel;
    }

    public IChatCompletionService CreateChatService(string route)
        => new OpenAIChatCompletionService(route, _apiKey, httpClient: _client);

    public async Task<IReadOnlyList<string>> ListRoutesAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _endpoint + "/models");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        using var resp = await _client.SendAsync(req, ct).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw MapFailure("(models)", resp, raw);
        using var doc = JsonDocument.Parse(raw);
        var ids = new List<string>();
        // A response without "data" yields an empty list; entries lacking a string id are skipped.
        if (doc.RootElement.TryGetProperty("data", out var data))
            foreach (var m in data.EnumerateArray())
                if (m.TryGetProperty("id", out var id) && id.GetString() is { } s) ids.Add(s);
        return ids;
    }

    private static LlmUsage ParseUsage(JsonDocument doc, string prompt, string reply)
    {
        // Character-count / 4 fallbacks stand in when the gateway omits usage; e.g. a 400-char
        // reply counts as 100 output tokens.
        var input = prompt.Length / 4;
        var output = reply.Length / 4;
        var authoritative = false;
        if (doc.RootElement.TryGetProperty("usage", out var u))
        {
            var hasIn = u.TryGetProperty("prompt_tokens", out var pin);
            var hasOut = u.TryGetProperty("completion_tokens", out var pout);
            if (hasIn) input = pin.GetInt32();
            if (hasOut) output = pout.GetInt32();
            // Usage is authoritative only when both counts came from the gateway; a half-filled
            // usage object mixes real and estimated numbers and is recorded as estimated.
            authoritative = hasIn && hasOut;
        }
        return new LlmUsage(input, output, authoritative);
    }

    /// <summary>Parses the gateway's OpenAI-shaped error envelope into the
    /// typed taxonomy (<c>{"error":{"code","message"}}</c>).</summary>
    private static LlmGatewayException MapFailure(string route, HttpResponseMessage resp, string raw)
    {
        var status = (int)resp.StatusCode;
        string? code = null, message = null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                code = err.TryGetProperty("code", out var c) ? c.GetString() : null;
                message = err.TryGetProperty("message", out var m) ? m.GetString() : null;
            }
        }
        catch (JsonException) { /* non-JSON error body — keep status-only info */ }

        var detail = $"Gateway route '{route}' failed with status {status}"
                     + (code != null ? $" ({code})" : "")
                     + (message != null ? $": {message}" : ".");
        // The full raw error body is logged at warning level for every failure.
        s_log.Warning("Gateway {Route} returned {Status} {Code}: {Body}",
            route, status, code, raw);

        if (status == 429)
        {
            // Retry-After may come as a delta or an absolute date; a date is turned into a delay
            // from now, which can be negative if the date has already passed. Null when the header
            // is absent.
            var retryAfter = resp.Headers.RetryAfter?.Delta
                ?? (resp.Headers.RetryAfter?.Date is { } when
                    ? when - DateTimeOffset.UtcNow : (TimeSpan?)null);
            return new LlmQuotaException(detail, code, raw, retryAfter);
        }
        // Structural config faults (model_not_found, capability_unsupported,
        // no_routes_configured, model_not_available) plus auth errors are
        // unrecoverable without user action.
        if (status is 401 or 403
            || code is "model_not_found" or "capability_unsupported"
                   or "no_routes_configured" or "model_not_available")
        {
            return new LlmMisconfiguredException(detail, status, code, raw);
        }
        return new LlmUpstreamException(detail, status, code, raw);
    }
}
