using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// Strict JSON replies from a model: the reply must be one JSON value of the asked shape (a code
/// fence around it is tolerated). An unusable reply gets exactly one repair request quoting the
/// parse error; a second unusable reply yields null so the caller falls back to its own rules.
/// </summary>
public static class StrictJson
{
    private static readonly JsonSerializerOptions s_options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static async Task<T?> ParseWithOneRepairAsync<T>(
        Func<string, CancellationToken, Task<string>> sender,
        string prompt,
        CancellationToken ct = default)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(prompt);

        string reply = await sender(prompt, ct).ConfigureAwait(false);
        if (TryParse(reply, out T? value, out string error))
        {
            return value;
        }

        string repair = $"""
            {prompt}

            Your previous reply could not be used: {error}
            Previous reply:
            {reply}

            Reply again with ONLY the JSON, exactly in the shape asked above: no prose, no markdown code fences.
            """;
        string second;
        using (Telemetry.LlmCallContext.Begin(stage: "json-repair"))
        {
            second = await sender(repair, ct).ConfigureAwait(false);
        }

        return TryParse(second, out value, out _) ? value : null;
    }

    /// <summary>Parses a reply as <typeparamref name="T"/>; false with the reason when it is not one JSON value of that shape.</summary>
    public static bool TryParse<T>(string? reply, out T? value, out string error)
        where T : class
    {
        value = null;
        string text = Unfence(reply ?? string.Empty);
        if (text.Length == 0)
        {
            error = "the reply was empty";
            return false;
        }

        try
        {
            value = JsonSerializer.Deserialize<T>(text, s_options);
        }
        catch (JsonException ex)
        {
            error = $"invalid JSON ({ex.Message})";
            return false;
        }

        error = value is null ? "the reply was JSON null" : string.Empty;
        return value is not null;
    }

    private static string Unfence(string reply)
    {
        string text = reply.Trim();
        if (!text.StartsWith("```", StringComparison.Ordinal))
        {
            return text;
        }

        int firstLine = text.IndexOf('\n');
        int close = text.LastIndexOf("```", StringComparison.Ordinal);
        return firstLine < 0 || close <= firstLine ? string.Empty : text[(firstLine + 1)..close].Trim();
    }
}
