namespace TorlaVo.AI.Models;

/// <summary>
/// Represents a single tool/function call with its arguments, result, and timing.
/// </summary>
public sealed class ToolCallDetail
{
    public required string FunctionName { get; init; }
    public Dictionary<string, string> Arguments { get; init; } = new();
    public string? Result { get; set; }
    public TimeSpan Duration { get; set; }
    public bool Succeeded { get; set; } = true;

    /// <summary>
    /// Below one second the text is whole milliseconds, otherwise seconds to one decimal: 250 ms
    /// gives "250ms", 1,240 ms gives "1.2s".
    /// </summary>
    public string DurationText => Duration.TotalSeconds < 1
        ? $"{Duration.TotalMilliseconds:F0}ms"
        : $"{Duration.TotalSeconds:F1}s";

    /// <summary>True if the result contains a base64 PNG image.</summary>
    public bool HasImage => Result?.Contains("data:image/png;base64,", StringComparison.Ordinal) == true;

    /// <summary>Extracts the base64 data URI from the result, or null.</summary>
    public string? ExtractImageDataUri()
    {
        if (Result == null) return null;
        var idx = Result.IndexOf("data:image/png;base64,", StringComparison.Ordinal);
        if (idx < 0) return null;
        var end = idx;
        // The URI ends at the first whitespace, ']' or '"', or at the end of the string, so it can
        // be cut out of a JSON or list context.
        while (end < Result.Length && !char.IsWhiteSpace(Result[end]) && Result[end] != ']' && Result[end] != '"')
            end++;
        return Result[idx..end];
    }

    /// <summary>
    /// Image results never show their base64 text; other results longer than 500 characters are cut
    /// to 500 with "..." appended.
    /// </summary>
    public string ResultPreview => Result == null ? "(no result)"
        : HasImage ? "(screenshot)"
        : Result.Length > 500 ? Result[..500] + "..."
        : Result;
}
