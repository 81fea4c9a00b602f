using System.Net.Http;
using Serilog;

namespace TorlaVo.AI.Diagnostics;

/// <summary>
/// Logs every non-success upstream response with the exact request body that produced it and the
/// response body. Both bodies are buffered, so the caller still reads the response as sent. The
/// Authorization header is never logged.
/// </summary>
internal sealed class HttpErrorLoggingHandler : DelegatingHandler
{
    private static readonly ILogger s_log = Log.ForContext<HttpErrorLoggingHandler>();

    public HttpErrorLoggingHandler(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Content is { } content)
            await content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string sent = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
            string received = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            s_log.Warning("{Method} {Uri} returned {Status}. Request: {Request} Response: {Response}",
                request.Method, request.RequestUri, (int)response.StatusCode, sent, received);
        }
        return response;
    }
}
