using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.Design.Serialization;

/// <summary>A value written in JSON as one string; its default value is unknown and written as null.</summary>
public interface IDesignToken<TSelf> where TSelf : struct, IDesignToken<TSelf>
{
    bool IsKnown { get; }

    /// <exception cref="FormatException">Thrown for text that is not a valid value.</exception>
    static abstract TSelf ParseToken(string text);
}

/// <summary>Reads and writes a design token as its text, also as a dictionary key.</summary>
public sealed class DesignTokenJsonConverter<T> : JsonConverter<T> where T : struct, IDesignToken<T>
{
    public override bool HandleNull => true;

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null ? default : Parse(reader.GetString());

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        if (value.IsKnown) writer.WriteStringValue(value.ToString());
        else writer.WriteNullValue();
    }

    public override T ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Parse(reader.GetString());

    public override void WriteAsPropertyName(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WritePropertyName(value.ToString()!);

    private static T Parse(string? text)
    {
        try
        {
            return T.ParseToken(text ?? throw new FormatException("A value is required."));
        }
        catch (FormatException exception)
        {
            throw new JsonException(exception.Message, exception);
        }
    }
}
