using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>
/// The JSON form of the survey's files: camel-case names, two-space indentation, absent values left
/// out, one line feed at the end, UTF-8 without a byte-order mark.
/// </summary>
public static class PatternJson
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new FeatureListJsonConverter() },
    };

    /// <summary>The text <paramref name="write"/> writes, indented, with one line feed at the end.</summary>
    public static string Write(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = Options.Encoder }))
        {
            write(writer);
        }
        return Utf8NoBom.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>Writes <paramref name="text"/> to <paramref name="path"/> as UTF-8 without a byte-order mark.</summary>
    public static void WriteFile(string path, string text) => File.WriteAllText(path, text, Utf8NoBom);

    /// <summary>The lower-case hex SHA-256 of <paramref name="text"/>'s UTF-8 bytes.</summary>
    public static string Sha256Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(Utf8NoBom.GetBytes(text)));

    internal static string Serialize<T>(T document) => JsonSerializer.Serialize(document, Options) + "\n";

    internal static T Parse<T>(string text) =>
        JsonSerializer.Deserialize<T>(text, Options) ?? throw new JsonException($"The {typeof(T).Name} text is null.");
}

/// <summary>examples.json: <see cref="ExamplesDocument"/>.</summary>
public static class ExamplesJson
{
    public static ExamplesDocument Parse(string text) => PatternJson.Parse<ExamplesDocument>(text);

    public static string Serialize(ExamplesDocument document) => PatternJson.Serialize(document);
}

/// <summary>verdicts.json: <see cref="VerdictsDocument"/>.</summary>
public static class VerdictsJson
{
    public static VerdictsDocument Parse(string text) => PatternJson.Parse<VerdictsDocument>(text);

    public static string Serialize(VerdictsDocument document) => PatternJson.Serialize(document);
}

/// <summary>conventions.json: <see cref="ConventionSet"/>.</summary>
public static class ConventionsJson
{
    public static string Serialize(ConventionSet conventions) => PatternJson.Serialize(conventions);
}

/// <summary>crops.json: <see cref="CropsDocument"/>.</summary>
public static class CropsJson
{
    public static CropsDocument Parse(string text) => PatternJson.Parse<CropsDocument>(text);

    public static string Serialize(CropsDocument document) => PatternJson.Serialize(document);
}

/// <summary>nets.json, read for its value-parse coverage: <see cref="NetsDocument"/>.</summary>
public static class NetsJson
{
    public static NetsDocument Parse(string text) => PatternJson.Parse<NetsDocument>(text);
}

/// <summary>Feature values by name, written as one JSON object in list order (<c>{"legIn_X": 2.54, ...}</c>).</summary>
internal sealed class FeatureListJsonConverter : JsonConverter<IReadOnlyList<KeyValuePair<string, FeatureValue>>>
{
    public override IReadOnlyList<KeyValuePair<string, FeatureValue>> Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Feature values are a JSON object.");
        var values = new List<KeyValuePair<string, FeatureValue>>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            string name = reader.GetString()!;
            reader.Read();
            values.Add(new(name, JsonSerializer.Deserialize<FeatureValue>(ref reader, options)!));
        }
        return values;
    }

    public override void Write(
        Utf8JsonWriter writer, IReadOnlyList<KeyValuePair<string, FeatureValue>> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (name, feature) in value)
        {
            writer.WritePropertyName(name);
            JsonSerializer.Serialize(writer, feature, options);
        }
        writer.WriteEndObject();
    }
}
