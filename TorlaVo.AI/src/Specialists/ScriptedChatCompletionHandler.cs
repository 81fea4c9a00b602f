using Microsoft.SemanticKernel.Connectors.OpenAI;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// Offline scripted transport: an <see cref="HttpMessageHandler"/> injected into a throwaway
/// <see cref="HttpClient"/> for the specialist's <see cref="OpenAIChatCompletionService"/>. Hands
/// back the next FIFO chat-completion body per <see cref="SendAsync"/> call and captures every
/// request body; reaches no network.
/// </summary>
internal sealed class ScriptedChatCompletionHandler : HttpMessageHandler
{
    /// <summary>
    /// The final-completion fallback body used when the queue runs dry — ensures the round trip
    /// terminates cleanly instead of failing on an empty queue.
    /// </summary>
    private const string EmptyFinalCompletion = """{"id":"chatcmpl-empty","object":"chat.completion","created":1700000000,"model":"gpt-recorded","choices":[{"index":0,"finish_reason":"stop","message":{"role":"assistant","content":""}}],"usage":{"prompt_tokens":0,"completion_tokens":0,"total_tokens":0}}""";

    /// <summary>
    /// The queue is consumed strictly FIFO: one body per HTTP request regardless of what the
    /// request asks for.
    /// </summary>
    private readonly Queue<string> _bodies = new();
    private readonly List<string> _capturedRequests = [];

    /// <summary>
    /// Appends <paramref name="body"/> to the handout queue. A tool-invoking turn requires two
    /// queued entries: the first returns a <c>tool_calls</c> completion, the second returns a
    /// <c>stop</c> completion whose <c>content</c> becomes the reply. A handler whose queue runs
    /// dry returns an empty-content <c>stop</c> completion.
    /// </summary>
    public void Enqueue(string body) => _bodies.Enqueue(body);

    /// <summary>
    /// Request bodies captured by <see cref="SendAsync"/>, in order.
    /// </summary>
    public IReadOnlyList<string> CapturedRequests => _capturedRequests;

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.Content is not null)
        {
            // Request bodies are read and kept in arrival order, matching the order in which
            // queued bodies are handed out.
            _capturedRequests.Add(await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }

        // When the queue is empty the handler answers with an empty-content `stop` completion
        // instead of failing. An extra model round trip beyond what the script queued therefore
        // ends the turn with an empty reply rather than throwing.
        string body = _bodies.Count > 0 ? _bodies.Dequeue() : EmptyFinalCompletion;
        return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"),
        };
    }
}
