/*
 * Turns exact bytes into a typed board outline or routing stackup, but only when those bytes are
 * already in canonical form. Each public reader passes its schema ID and a typed deserializer to
 * the shared reader. The shared reader decodes strict UTF-8, parses a generic JSON tree, checks
 * the schemaId and schemaVersion envelope, then deserializes and re-serializes the model. Success
 * requires the re-serialized bytes to equal the input exactly. Handled failures yield an Invalid
 * result with an issue code and diagnostic instead of an exception.
 */
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Serialization;
using System.Text;
using System.Text.Json;
namespace TorlaVo.AI.Ir.Routing;
/// <summary>Reads the exact typed physical-definition bytes for epoch members.</summary>
internal static class QualifiedRoutingOutlineDefinitionReader
{
    /// <summary>Reads a board outline with exact canonical bytes.</summary>
    internal static QualifiedRoutingPhysicalDefinitionReadResult<QualifiedRoutingOutlineDefinition> Read(ReadOnlyMemory<byte> exactBytes) =>
        QualifiedRoutingPhysicalDefinitionReader.Read(
            exactBytes,
            "torlavo.design.board-outline",
            static json => CanonicalDesignJson.Deserialize<QualifiedRoutingOutlineDefinition>(json)!);
}
/// <summary>Reads the exact typed stackup bytes for epoch members.</summary>
internal static class QualifiedRoutingStackupDefinitionReader
{
    /// <summary>Reads a stackup with exact canonical bytes.</summary>
    internal static QualifiedRoutingPhysicalDefinitionReadResult<QualifiedRoutingStackupDefinition> Read(ReadOnlyMemory<byte> exactBytes) =>
        QualifiedRoutingPhysicalDefinitionReader.Read(
            exactBytes,
            "torlavo.design.routing-stackup",
            static json => CanonicalDesignJson.Deserialize<QualifiedRoutingStackupDefinition>(json)!);
}
internal static class QualifiedRoutingPhysicalDefinitionReader
{
    /// <summary>
    /// Throws on invalid byte sequences instead of substituting replacement characters, so
    /// malformed input reaches the catch below rather than being silently altered.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>Reads and validates one exact typed JSON physical definition.</summary>
    internal static QualifiedRoutingPhysicalDefinitionReadResult<TModel> Read<TModel>(
        ReadOnlyMemory<byte> exactBytes,
        string expectedSchemaId,
        Func<string, TModel> deserialize)
        where TModel : class
    {
        string json;
        JsonElement root;
        try
        {
            json = StrictUtf8.GetString(exactBytes.Span);
            // Parsing into a JsonElement first lets the envelope be checked before the model type
            // is involved.
            root = CanonicalDesignJson.Deserialize<JsonElement>(json);
        }
        catch (Exception exception) when (exception is DecoderFallbackException or JsonException)
        {
            return Invalid<TModel>($"The physical definition is malformed or is not strict UTF-8 ({exception.GetType().Name}).");
        }
        // A non-object root, such as an array, or a missing or non-string schemaId or
        // schemaVersion, is reported as invalid rather than unsupported.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("schemaId", out var schemaId) ||
            schemaId.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("schemaVersion", out var schemaVersion) ||
            schemaVersion.ValueKind != JsonValueKind.String)
        {
            return Invalid<TModel>("The physical definition does not contain a complete typed schema envelope.");
        }
        // The comparison is ordinal and case-sensitive, so "V1" or a differently cased schema ID
        // is unsupported.
        if (!string.Equals(schemaId.GetString(), expectedSchemaId, StringComparison.Ordinal) ||
            !string.Equals(schemaVersion.GetString(), "v1", StringComparison.Ordinal))
        {
            return QualifiedRoutingPhysicalDefinitionReadResult<TModel>.Invalid(
                QualifiedRoutingPhysicalDefinitionReadIssueCode.UnsupportedSchema,
                "The physical-definition schema ID or version is unsupported.");
        }
        try
        {
            // The delegate may throw; only the exception types listed below become an Invalid
            // result, and any other type propagates to the caller.
            var typed = deserialize(json);
            var canonicalBytes = CanonicalDesignJson.SerializeToUtf8Bytes(typed);
            // Equivalent data in any byte layout other than the canonical serializer's output is
            // rejected, so an accepted definition always round-trips to identical bytes.
            return canonicalBytes.AsSpan().SequenceEqual(exactBytes.Span)
                ? QualifiedRoutingPhysicalDefinitionReadResult<TModel>.Complete(typed)
                : Invalid<TModel>("The exact physical-definition bytes are not canonical.");
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException or JsonException or FormatException or NotSupportedException or OverflowException)
        {
            return Invalid<TModel>($"The physical definition does not satisfy its typed contract ({exception.GetType().Name}).");
        }
    }
    /// <summary>
    /// Shared shortcut for every failure except an unsupported schema, all mapped to
    /// InvalidOrNonCanonical.
    /// </summary>
    private static QualifiedRoutingPhysicalDefinitionReadResult<TModel> Invalid<TModel>(string diagnostic)
        where TModel : class =>
        QualifiedRoutingPhysicalDefinitionReadResult<TModel>.Invalid(
            QualifiedRoutingPhysicalDefinitionReadIssueCode.InvalidOrNonCanonical,
            diagnostic);
}
