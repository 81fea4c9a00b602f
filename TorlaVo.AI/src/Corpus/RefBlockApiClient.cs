using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using TorlaVo.AI.Configuration;

namespace TorlaVo.AI.Corpus;

/// <summary>
/// The single sanctioned HTTP gateway for the reference-block corpus. The runtime authenticates with the
/// <see cref="AiProviderSettings.ReviewApiKey"/> bearer and queries the api's <c>/v1/corpus/blocks</c>
/// surface. Nothing here writes to the corpus.
/// </summary>
public sealed class RefBlockApiClient
{
    // Retrieval bodies are small (a few cards); cap the buffered size well above that so a misbehaving server
    // can't inflate one in-memory string per call.
    private const long MaxResponseBufferBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The client is shared across instances and reused rather than created per call. An injected
    /// client replaces it, along with its timeout and buffer cap.
    /// </summary>
    private static readonly HttpClient s_sharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        MaxResponseContentBufferSize = MaxResponseBufferBytes,
    };

    private static readonly JsonSerializerOptions s_jsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly Func<AiProviderSettings> _settingsProvider;
    private readonly HttpClient _http;

    public RefBlockApiClient(Func<AiProviderSettings> settingsProvider, HttpClient? http = null)
    {
        _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
        _http = http ?? s_sharedHttp;
    }

    /// <summary>
    /// Search over the corpus. Throws <see cref="RefBlockApiException"/> on non-2xx responses and
    /// <see cref="OperationCanceledException"/> on cancellation.
    /// </summary>
    public Task<RefBlockSearchResponse> SearchAsync(string query, int topK, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Settings are read on every call, so a changed base URL or key takes effect without
        // rebuilding the client.
        var settings = _settingsProvider();
        RequireConfigured(settings);
        var path = $"/v1/corpus/blocks/search?q={Uri.EscapeDataString(query)}&topK={topK}";
        var url = CombineUrl(settings.ReviewApiBaseUrl, path);
        return GetAsync<RefBlockSearchResponse>(url, settings, ct);
    }

    /// <summary>
    /// Fetch one block by its public id (<c>collection-slug/block-slug</c>). Returns <c>null</c> when the
    /// corpus has never seen that block — a legitimate product outcome, not an error.
    /// </summary>
    public Task<RefBlockDetail?> GetBlockAsync(string publicId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(publicId);
        var settings = _settingsProvider();
        RequireConfigured(settings);
        // Each segment is escaped on its own and rejoined with '/', so "power/ldo-3v3" keeps its
        // slash as a path separator while a space or '?' inside a slug becomes percent-encoded
        // instead of ending the path.
        var encodedPublicId = string.Join('/', publicId.Split('/').Select(Uri.EscapeDataString));
        var url = CombineUrl(settings.ReviewApiBaseUrl, "/v1/corpus/blocks/" + encodedPublicId);
        return GetAsync<RefBlockDetail>(url, settings, ct);
    }

    private static void RequireConfigured(AiProviderSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.ReviewApiBaseUrl) || string.IsNullOrWhiteSpace(settings.ReviewApiKey))
        {
            throw new RefBlockApiException(
                "Reference-block corpus API is not configured — set ReviewApiBaseUrl and ReviewApiKey in torlavo-ai.json.");
        }
    }

    /// <summary>
    /// Returns <c>null</c> on a 404 (API contract: missing block), throws <see cref="RefBlockApiException"/>
    /// on any other non-2xx response, otherwise deserializes the body (case-insensitive property match).
    /// </summary>
    private async Task<T?> GetAsync<T>(string url, AiProviderSettings settings, CancellationToken ct) where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ReviewApiKey);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // A 404 is checked before the body is read, so a missing block yields null without
        // buffering or surfacing the server's error text.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        // The body is read before the status check so that a failure carries the server's response
        // text in the exception. Bodies above the 8 MiB buffer cap fail here when the shared
        // client is used.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new RefBlockApiException((int)response.StatusCode, body);
        }

        // The result can be null when the body is the JSON literal null, so callers must handle
        // null even on a 2xx response.
        return JsonSerializer.Deserialize<T>(body, s_jsonOptions);
    }

    private static string CombineUrl(string baseUrl, string path) => baseUrl.TrimEnd('/') + path;
}

/// <summary>
/// Raised when a corpus call fails with a concrete non-2xx response (or when the bridge is unconfigured).
/// The HTTP status and response body are preserved for callers.
/// </summary>
public sealed class RefBlockApiException : Exception
{
    public RefBlockApiException()
    {
        ResponseBody = string.Empty;
    }

    public RefBlockApiException(int statusCode, string responseBody)
        : base($"Reference-block corpus API returned {statusCode}: {responseBody}")
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public RefBlockApiException(string message)
        : base(message)
    {
        ResponseBody = string.Empty;
    }

    public RefBlockApiException(string message, Exception innerException)
        : base(message, innerException)
    {
        ResponseBody = string.Empty;
    }

    /// <summary>
    /// This stays 0 when the exception comes from a missing configuration rather than a response.
    /// </summary>
    public int StatusCode { get; }

    public string ResponseBody { get; }
}
