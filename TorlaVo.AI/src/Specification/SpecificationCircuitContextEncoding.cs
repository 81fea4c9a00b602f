using System.Text.Encodings.Web;
using System.Text.Json;

namespace TorlaVo.AI.Specification;

/// <summary>Preserves evidence-source references in the JSON turn context.</summary>
internal static class SpecificationCircuitContextEncoding
{
    /// <summary>
    /// Copies the assistant's JSON options and changes only the encoder.
    /// </summary>
    private static readonly JsonSerializerOptions TextEncoding = new(SpecificationCircuitAssistant.JsonOptions)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    internal static string ForFields(string context, params string[] fields)
    {
        using var document = JsonDocument.Parse(context);
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(stream);
        writer.WriteStartObject();
        // `EnumerateObject` throws unless the root element is a JSON object.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            writer.WritePropertyName(property.Name);
            // Field names must match exactly, including case.
            if (fields.Contains(property.Name, StringComparer.Ordinal))
                writer.WriteRawValue(JsonSerializer.Serialize(property.Value, TextEncoding), false);
            else
                property.Value.WriteTo(writer);
        }

        writer.WriteEndObject();
        // The writer must be flushed before `stream.ToArray`, otherwise buffered bytes are missing
        // from the result.
        writer.Flush();
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
