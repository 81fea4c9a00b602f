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
