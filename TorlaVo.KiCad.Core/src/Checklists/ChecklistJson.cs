/*
 * Reads, writes and hashes checklist definitions as snake_case JSON with a 1 MiB limit. Parse
 * first checks the size. It then walks a JsonDocument to enforce required fields, the kind of the
 * checks value and unique property names. After that it deserializes with Options, which rejects
 * unknown members, and runs ChecklistValidator. Any JsonException along the way becomes a
 * ChecklistValidationException. SerializeBytes validates and applies the same size limit, and
 * Hash(definition) hashes exactly those bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core.Checklists;

public static class ChecklistJson
{
    /// <summary>
    /// The limit is 1,048,576 bytes and is measured on UTF-8 bytes, so Parse(string) checks the
    /// encoded length rather than the character count.
    /// </summary>
    public const int MaxFileBytes = 1 * 1024 * 1024;
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };

    public static ChecklistDefinition Parse(string json) =>
        Parse(Encoding.UTF8.GetBytes(json));

    public static ChecklistDefinition Parse(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.Length > MaxFileBytes)
            throw new ChecklistValidationException(["Checklist exceeds the 1 MiB limit."]);
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
            {
                MaxDepth = 32
            });
            // Required fields are checked before duplicate names, so a document with both faults
            // reports the missing field, for example "Invalid JSON: Missing required field: id.".
            RequireFields(document.RootElement, "schema_version", "id", "title", "version", "scope", "checks");
            // This walks every nested object and array. Names are compared ordinally, so "Id" and
            // "id" do not count as duplicates here.
            RejectDuplicateProperties(document.RootElement);
            if (document.RootElement.GetProperty("checks").ValueKind != JsonValueKind.Array)
                throw new JsonException("checks must be an array.");
            foreach (var check in document.RootElement.GetProperty("checks").EnumerateArray())
                RequireFields(check, "id", "title", "category", "enabled", "kind", "severity", "required_inputs", "execution");
            // This step runs after the structural checks, so unknown members surface only once
            // every required field is present. Options also sets MaxDepth to 32, matching the
            // document parse.
            var definition = JsonSerializer.Deserialize<ChecklistDefinition>(bytes.Span, Options)
                ?? throw new JsonException("Checklist cannot be null.");
            ChecklistValidator.ThrowIfInvalid(definition);
            return definition;
        }
        catch (JsonException e)
        {
            // Only JsonException is wrapped with the "Invalid JSON:" prefix; any other exception
            // type propagates unchanged.
            throw new ChecklistValidationException([$"Invalid JSON: {e.Message}"]);
        }
    }

    public static byte[] SerializeBytes(ChecklistDefinition definition)
    {
        ChecklistValidator.ThrowIfInvalid(definition);
        // The trailing newline is part of the serialized bytes, so it is also part of the hash.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(definition, Options) + "\n");
        if (bytes.Length > MaxFileBytes)
            throw new ChecklistValidationException(["Checklist exceeds the 1 MiB limit."]);
        return bytes;
    }

    public static string Hash(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Hashing a definition validates and serializes it first, so an invalid or oversized
    /// definition throws here instead of returning a hash.
    /// </summary>
    public static string Hash(ChecklistDefinition definition) => Hash(SerializeBytes(definition));

    private static void RequireFields(JsonElement value, params string[] required)
    {
        // A non-object root or check element is rejected here before any field lookup.
        if (value.ValueKind != JsonValueKind.Object)
            throw new JsonException("A checklist or check must be an object.");
        foreach (var name in required)
            if (!value.TryGetProperty(name, out _))
                throw new JsonException($"Missing required field: {name}.");
    }

    private static void RejectDuplicateProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new JsonException($"Duplicate JSON property: {property.Name}.");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var child in value.EnumerateArray())
                RejectDuplicateProperties(child);
    }
}
