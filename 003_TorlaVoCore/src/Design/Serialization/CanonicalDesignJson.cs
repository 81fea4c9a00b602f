using System.Buffers;
using System.Collections;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Core.Design.Serialization;

/// <summary>
/// Deterministic JSON for design documents: camelCase members (fields included), nulls omitted,
/// enums as camelCase strings, numbers without trailing fractional zeros, object members sorted
/// ordinally, no whitespace, no byte order mark and no trailing line feed. Collections marked as sets by <see cref="CanonicalCollectionAttribute"/> are sorted,
/// so equal content gives equal bytes and an equal SHA-256 hash whatever order it was built in.
/// </summary>
public static class CanonicalDesignJson
{
    private static readonly JsonSerializerOptions Options = CreateOptions();

    public static string Serialize<T>(T value) => new UTF8Encoding(false).GetString(SerializeToUtf8Bytes(value));

    public static byte[] SerializeToUtf8Bytes<T>(T value)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            WriteCanonical(writer, ToNode(value));
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>SHA-256 of the canonical UTF-8 bytes.</summary>
    public static ArtifactHash ComputeHash<T>(T value) => ArtifactHash.Compute(SerializeToUtf8Bytes(value));

    public static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options)
        ?? throw new JsonException($"The JSON document does not hold a {typeof(T).Name}.");

    private static JsonNode? ToNode<T>(T value)
    {
        // The runtime type is serialized, so a value passed as object or as a base type keeps
        // every member it has.
        return value is null ? null : JsonSerializer.SerializeToNode(value, value.GetType(), Options);
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case null:
                writer.WriteNullValue();
                break;
            case JsonObject obj:
                writer.WriteStartObject();
                foreach (var member in obj.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(member.Key);
                    WriteCanonical(writer, member.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonArray array:
                writer.WriteStartArray();
                foreach (var item in array) WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValue value when value.GetValueKind() == JsonValueKind.Number:
                writer.WriteRawValue(CanonicalNumber(value.ToJsonString()), skipInputValidation: true);
                break;
            default:
                node.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// One spelling per number: trailing fractional zeros are dropped, so 1.50 and 1.5 (and 2.0
    /// and 2) are written alike. Exponent forms are kept as System.Text.Json writes them.
    /// </summary>
    private static string CanonicalNumber(string text)
    {
        if (!text.Contains('.') || text.Contains('e') || text.Contains('E')) return text;
        var trimmed = text.TrimEnd('0').TrimEnd('.');
        return trimmed is "-0" or "" ? "0" : trimmed;
    }

    private static JsonSerializerOptions CreateOptions()
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(ApplyCanonicalCollections);
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            // Fields are included so tuples and field-bearing values hash by their content.
            IncludeFields = true,
            TypeInfoResolver = resolver
        };
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        options.MakeReadOnly();
        return options;
    }

    /// <summary>Wraps the getter of every order-free collection member so it yields sorted elements.</summary>
    private static void ApplyCanonicalCollections(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object) return;
        foreach (var property in info.Properties)
        {
            var attribute = property.AttributeProvider?
                .GetCustomAttributes(typeof(CanonicalCollectionAttribute), true)
                .OfType<CanonicalCollectionAttribute>()
                .FirstOrDefault();
            if (attribute is not { IsOrderFree: true } || property.Get is not { } get) continue;
            var elementType = ElementType(property.PropertyType);
            if (elementType is null || !property.PropertyType.IsAssignableFrom(elementType.MakeArrayType())) continue;
            property.Get = owner => Sort(get(owner), elementType, attribute.Key);
        }
    }

    private static Type? ElementType(Type type)
    {
        if (type == typeof(string)) return null;
        if (type.IsArray) return type.GetElementType();
        var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable?.GetGenericArguments()[0];
    }

    private static object? Sort(object? collection, Type elementType, string? key)
    {
        if (collection is not IEnumerable items) return collection;
        var keyed = items.Cast<object?>()
            .Select(item => (Item: item, Text: Serialize(item)))
            .Select(entry => (entry.Item, entry.Text, Key: key is null ? entry.Text : MemberText(entry.Text, key)))
            .OrderBy(entry => entry.Key, StringComparer.Ordinal)
            .ThenBy(entry => entry.Text, StringComparer.Ordinal)
            .ToArray();
        var sorted = Array.CreateInstance(elementType, keyed.Length);
        for (var i = 0; i < keyed.Length; i++) sorted.SetValue(keyed[i].Item, i);
        return sorted;
    }

    private static string MemberText(string canonicalElement, string key)
    {
        using var document = JsonDocument.Parse(canonicalElement);
        return document.RootElement.ValueKind == JsonValueKind.Object &&
               document.RootElement.TryGetProperty(key, out var member)
            ? member.GetRawText()
            : string.Empty;
    }
}
