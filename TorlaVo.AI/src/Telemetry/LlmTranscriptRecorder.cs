using System.Text.Json;

namespace TorlaVo.AI.Telemetry;

/// <summary>
/// Append-only transcript of one session's model calls: one JSON line per call
/// (<c>llm-calls.jsonl</c>) with the session, the caller, the time, the prompt and the response.
/// </summary>
public sealed class LlmTranscriptRecorder
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LlmTranscriptRecorder(string path, string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        Path = path;
        SessionId = sessionId;
    }

    public string Path { get; }
    public string SessionId { get; }

    private int _calls;

    /// <summary>
    /// A sender that passes each prompt to <paramref name="inner"/> and appends the call to the
    /// transcript with its <see cref="LlmCallContext"/> labels, its index and whether the reply
    /// was a JSON value (<c>parseOk</c>); a failed call is not recorded.
    /// </summary>
    public Func<string, CancellationToken, Task<string>> Wrap(Func<string, CancellationToken, Task<string>> inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        return async (prompt, ct) =>
        {
            LlmCallContext.Labels labels = LlmCallContext.Current;
            string response = await inner(prompt, ct).ConfigureAwait(false);
            string line = JsonSerializer.Serialize(new
            {
                sessionId = SessionId,
                round = labels.Round,
                callIndex = Interlocked.Increment(ref _calls) - 1,
                stage = labels.Stage,
                specialistId = labels.SpecialistId,
                timestampUtc = DateTime.UtcNow,
                parseOk = IsJson(response),
                prompt,
                response,
            }) + "\n";
            await AppendLineAsync(line, ct).ConfigureAwait(false);
            return response;
        };
    }

    private static bool IsJson(string response)
    {
        string text = response.Trim();
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            int first = text.IndexOf('\n');
            int close = text.LastIndexOf("```", StringComparison.Ordinal);
            text = first < 0 || close <= first ? string.Empty : text[(first + 1)..close];
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public async Task AppendAsync(string caller, string prompt, string response, CancellationToken cancellationToken = default)
    {
        string line = JsonSerializer.Serialize(new
        {
            sessionId = SessionId,
            caller,
            timestampUtc = DateTime.UtcNow,
            prompt,
            response,
        }) + "\n";
        await AppendLineAsync(line, cancellationToken).ConfigureAwait(false);
    }

    private async Task AppendLineAsync(string line, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            await File.AppendAllTextAsync(Path, line, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
