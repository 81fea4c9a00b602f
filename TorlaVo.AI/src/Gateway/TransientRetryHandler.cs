using System.Net;
using System.Net.Http;
using Serilog;

namespace TorlaVo.AI.Gateway;

/// <summary>
/// Retries a request that failed transiently: a network failure, or a 408, 502, 503 or 504
/// response. Up to <see cref="MaxRetries"/> retries, waiting 1 s then 2 s, or the server's
/// Retry-After delta when it gives a shorter-than-a-minute one. The request content is buffered
/// first so every attempt sends the same bytes.
/// </summary>
internal sealed class TransientRetryHandler : DelegatingHandler
{
    private static readonly ILogger s_log = Log.ForContext<TransientRetryHandler>();

    internal const int MaxRetries = 2;

    public TransientRetryHandler(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Content is { } content)
            await content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
        for (int attempt = 0; ; attempt++)
        {
            TimeSpan delay = TimeSpan.FromSeconds(1 << attempt);
            try
            {
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (attempt >= MaxRetries || !IsTransient(response.StatusCode))
                    return response;
                if (response.Headers.RetryAfter?.Delta is { } after && after < TimeSpan.FromMinutes(1))
                    delay = after;
                s_log.Warning("Transient {Status} from {Uri}; retry {Attempt} in {Delay}",
                    (int)response.StatusCode, request.RequestUri, attempt + 1, delay);
                response.Dispose();
            }
            catch (HttpRequestException ex) when (attempt < MaxRetries && !cancellationToken.IsCancellationRequested)
            {
                s_log.Warning(ex, "Request to {Uri} failed; retry {Attempt} in {Delay}",
                    request.RequestUri, attempt + 1, delay);
            }
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool IsTransient(HttpStatusCode status) => status is HttpStatusCode.RequestTimeout
        or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;
}
