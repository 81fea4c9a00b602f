/*
 * Turns a SHA-256 digest into its canonical text so it can be compared, ordered, used as a key and
 * serialized as a plain value. A known value is only created by hashing bytes with Compute or by
 * validating text with Parse or TryParse, and both go through the private constructor. The default
 * struct holds null text, which means unknown, and the JSON converter writes that as JSON null and
 * reads it back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.Design.Artifacts;

/// <summary>
/// Content hash of exact bytes, written "sha256:" followed by 64 lowercase hex digits.
/// The default value is the unknown hash.
/// </summary>
[JsonConverter(typeof(ArtifactHashJsonConverter))]
public readonly struct ArtifactHash : IEquatable<ArtifactHash>, IComparable<ArtifactHash>
{
    /// <summary>
    /// Seven characters plus 64 hex digits makes every valid hash exactly 71 characters long.
    /// </summary>
    private const string Prefix = "sha256:";
    /// <summary>
    /// Null only in the default value; every constructed value holds text that has already been
    /// validated.
    /// </summary>
    private readonly string? _text;

    private ArtifactHash(string text) => _text = text;

    /// <summary>False only for the default (unknown) hash.</summary>
    public bool IsKnown => _text is not null;

    /// <summary>
    /// Lowercase hex matches the only form TryParse accepts, so a computed hash survives a Parse
    /// round trip.
    /// </summary>
    public static ArtifactHash Compute(ReadOnlySpan<byte> bytes) =>
        new(Prefix + Convert.ToHexStringLower(SHA256.HashData(bytes)));

    public static ArtifactHash Compute(ReadOnlyMemory<byte> bytes) => Compute(bytes.Span);

    /// <exception cref="FormatException">Thrown unless the text is "sha256:" and 64 lowercase hex digits.</exception>
    public static ArtifactHash Parse(string text) =>
        TryParse(text, out var hash) ? hash : throw new FormatException($"'{text}' is not a sha256 artifact hash.");

    public static bool TryParse([NotNullWhen(true)] string? text, out ArtifactHash hash)
    {
        hash = default;
        // The length check comes first, so text of the wrong length is rejected before any digit
        // is scanned.
        if (text is null || text.Length != Prefix.Length + 64 || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        foreach (var c in text.AsSpan(Prefix.Length))
        {
            // Uppercase digits fail, which gives each hash a single spelling and lets ordinal
            // equality decide identity.
            if (!char.IsAsciiDigit(c) && c is not (>= 'a' and <= 'f')) return false;
        }
        hash = new ArtifactHash(text);
        return true;
    }

    /// <summary>
    /// Two unknown hashes are equal, since both texts are null.
    /// </summary>
    public bool Equals(ArtifactHash other) => string.Equals(_text, other._text, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is ArtifactHash other && Equals(other);

    public override int GetHashCode() => _text is null ? 0 : StringComparer.Ordinal.GetHashCode(_text);

    /// <summary>
    /// CompareOrdinal places null before any string, so the unknown hash sorts first.
    /// </summary>
    public int CompareTo(ArtifactHash other) => string.CompareOrdinal(_text, other._text);

    /// <summary>
    /// An unknown hash prints as empty text; use IsKnown to tell it apart.
    /// </summary>
    public override string ToString() => _text ?? string.Empty;

    public static bool operator ==(ArtifactHash left, ArtifactHash right) => left.Equals(right);

    public static bool operator !=(ArtifactHash left, ArtifactHash right) => !left.Equals(right);
}

/// <summary>Reads and writes an <see cref="ArtifactHash"/> as its text; null is the unknown hash.</summary>
internal sealed class ArtifactHashJsonConverter : JsonConverter<ArtifactHash>
{
    /// <summary>
    /// With this set, JSON null tokens reach Read and become the unknown hash.
    /// </summary>
    public override bool HandleNull => true;

    public override ArtifactHash Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null
            ? default
            : ArtifactHash.TryParse(reader.GetString(), out var hash)
                ? hash
                : throw new JsonException("Malformed artifact hash.");

    public override void Write(Utf8JsonWriter writer, ArtifactHash value, JsonSerializerOptions options)
    {
        // Writing null for the unknown hash keeps the round trip through Read symmetric.
        if (value.IsKnown) writer.WriteStringValue(value.ToString());
        else writer.WriteNullValue();
    }
}
