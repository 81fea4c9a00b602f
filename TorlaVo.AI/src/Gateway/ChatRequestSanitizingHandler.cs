using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace TorlaVo.AI.Gateway;

/// <summary>
/// Rewrites chat-completion request parameters into the form the gateway reads before anything
/// else sees them: the OpenAI client library sends the completion cap as
/// <c>max_completion_tokens</c>, the gateway reads <c>max_tokens</c> (as
/// <see cref="TorlaVoWebGateway.CompleteAsync"/> sends it), and null-valued parameters are dropped.
/// Other requests pass through untouched.
/// </summary>
internal sealed class ChatRequestSanitizingHandler : DelegatingHandler
{
    public ChatRequestSanitizingHandler(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Method == HttpMethod.Post && request.Content is { } content
            && request.RequestUri?.AbsolutePath.EndsWith("/chat/completions", StringComparison.Ordinal) == true
            && JsonNode.Parse(await content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) is JsonObject body)
        {
            if (body["max_completion_tokens"] is { } cap && !body.ContainsKey("max_tokens"))
            {
                body.Remove("max_completion_tokens");
                body["max_tokens"] = cap;
            }
            foreach (var name in body.Where(p => p.Value is null).Select(p => p.Key).ToList())
                body.Remove(name);
            var replaced = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            foreach (var header in content.Headers.Where(h => h.Key is not ("Content-Type" or "Content-Length")))
                replaced.Headers.TryAddWithoutValidation(header.Key, header.Value);
            request.Content = replaced;
            content.Dispose();
        }
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
