using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Specialists.Tools;

/// <summary>
/// Shared JSON + error shape for the specialist pack. Every specialist tool returns a JSON string through this
/// helper so the specialist models see a consistent envelope: domain payload on success, <c>{ "error", "tool" }</c> on failure.
/// </summary>
internal static class SpecialistToolJson
{
    /// <summary>
    /// NumberHandling allows named floating-point literals, so a NaN or Infinity in a payload
    /// serializes as the strings "NaN" or "Infinity" instead of throwing. Null properties are
    /// dropped, so optional fields are simply absent.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>Success envelope. Pass any record/dictionary; the serializer uses camelCase keys.</summary>
    public static string Serialize<T>(T payload) => JsonSerializer.Serialize(payload, s_json);

    /// <summary>Failure envelope: <c>{ "error": "...", "tool": "name" }</c>.</summary>
    public static string Fail(string error, string tool) => Serialize(new ToolError(error, tool));

    /// <summary>
    /// Invariant-culture interpolation helper. Always use this when building strings that leave the .NET process (LLM
    /// context, log lines, error envelopes) so numbers format identically regardless of the host locale.
    /// </summary>
    public static string Inv(FormattableString message) => message.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Reject NaN / ±Infinity in any (value, name) pair. Returns a JSON failure string when a non-finite
    /// value is found, or <c>null</c> when every parameter is finite.
    /// </summary>
    public static string? RequireAllFinite(string tool, params (double value, string name)[] parameters)
    {
        // Checks run in argument order and stop at the first non-finite value, so only that one
        // parameter is named in the error.
        foreach (var (value, name) in parameters)
            if (!double.IsFinite(value))
                return Fail(Inv($"{name} must be a finite number (got {value})."), tool);
        // Null means every value passed, and so does an empty parameter list. Callers proceed only
        // on null.
        return null;
    }

    /// <summary>
    /// Serialized with the camelCase policy, this record yields the "error" and "tool" keys of the
    /// failure envelope.
    /// </summary>
    private sealed record ToolError(string Error, string Tool);
}
