/*
 * Converts SpecificationCircuitRecord to and from JSON through the private mirror record
 * RecordData. Reading parses one value, caps its UTF-8 size, calls RejectDuplicates on the root,
 * and reparses it as a mutable object. For schemas v11 to v13, Restore rewrites that object before
 * it is bound and validated. Writing validates first, runs Archive on the node for the same
 * schemas, and applies the same size cap before emitting raw JSON. Name maps C# property names
 * through the naming policy so that key lookups match the serialized form.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace TorlaVo.Specification;
internal sealed class SpecificationCircuitRecordJsonConverter :
    JsonConverter<SpecificationCircuitRecord>
{
    public override SpecificationCircuitRecord Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes exactly one complete value and leaves the reader past it, as a
        // converter's Read must.
        using var document = JsonDocument.ParseValue(ref reader);
        var original = document.RootElement.GetRawText();
        // The cap is 8,388,608 bytes (8 × 1024 × 1024), measured in UTF-8, so a character such as
        // "é" counts as 2 bytes.
        if (System.Text.Encoding.UTF8.GetByteCount(original) > 8_388_608)
            throw new InvalidDataException(
                "The retained circuit conversation is too large.");
        SpecificationCircuitRecord.RejectDuplicates(document.RootElement);
        // Parsing into a JsonNode gives Restore a tree it can edit, and nesting deeper than 24
        // levels throws. A root that is an array or a scalar fails the pattern and is rejected.
        if (JsonNode.Parse(original, null,
                new JsonDocumentOptions { MaxDepth = 24 })
                as JsonObject is not { } object_)
            throw new InvalidDataException("The circuit record is not an object.");
        // The key goes through Name so that it still matches when a policy such as camelCase
        // writes "schema". A missing or non-string value skips Restore.
        if ((object_[Name("Schema", options)] as JsonValue)?
            .TryGetValue<string>(out var schema) == true &&
            schema is "torlavo.specification.circuit-exploration.v13" or
                "torlavo.specification.circuit-exploration.v12" or
                "torlavo.specification.circuit-exploration.v11")
            SpecificationCircuitHistoryText.Restore(object_, options);
        // A literal JSON null deserializes to null and is turned into an exception.
        var value = JsonSerializer.Deserialize<RecordData>(object_, options)
            ?? throw new InvalidDataException("The circuit record is empty.");
        var record = value.ToRecord();
        record.Validate();
        return record;
    }
    public override void Write(
        Utf8JsonWriter writer,
        SpecificationCircuitRecord value,
        JsonSerializerOptions options)
    {
        value.Validate();
        byte[] bytes;
        if (value.Schema is
                "torlavo.specification.circuit-exploration.v13" or
                "torlavo.specification.circuit-exploration.v12" or
                "torlavo.specification.circuit-exploration.v11")
        {
            // Building a node first gives Archive an object to rewrite before any bytes exist.
            // Other schemas serialize straight to bytes.
            var object_ = JsonSerializer.SerializeToNode(
                RecordData.From(value), options)!.AsObject();
            SpecificationCircuitHistoryText.Archive(object_, options);
            bytes = JsonSerializer.SerializeToUtf8Bytes(
                object_, options);
        }
        else
        {
            bytes = JsonSerializer.SerializeToUtf8Bytes(
                RecordData.From(value), options);
        }
        // The limit is checked on the final bytes, so it includes whatever Archive produced.
        if (bytes.Length > 8_388_608)
            throw new InvalidDataException(
                "The circuit conversation exceeds the 8 MiB retention limit.");
        // The bytes are written as they are, without being serialized a second time.
        writer.WriteRawValue(bytes);
    }
    internal static string Name(string name, JsonSerializerOptions options)
        => options.PropertyNamingPolicy?.ConvertName(name) ?? name;
    /// <summary>
    /// Any JSON property that does not match a member makes deserialization throw.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record RecordData(
        string Schema,
        SpecificationRunPlanIdentity Plan,
        string Message,
        IReadOnlyList<string> Questions,
        JsonElement? Configuration,
        SpecificationConnectionReview Review,
        IReadOnlyList<SpecificationCircuitFact> Facts,
        IReadOnlyList<SpecificationCircuitExchange> Exchanges,
        IReadOnlyList<SpecificationConversationMessage>? Conversation = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            SpecificationCircuitResearch? Research = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            IReadOnlyList<SpecificationCircuitVisual>? Visuals = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            SpecificationCircuitOrigin? Origin = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            SpecificationCircuitChapter? Chapter = null)
    {
        public static RecordData From(SpecificationCircuitRecord value)
            => new(
                value.Schema,
                value.Plan,
                value.Message,
                value.Questions,
                value.Configuration,
                value.Review,
                value.Facts,
                value.Exchanges,
                value.Conversation,
                value.Research)
            {
                Visuals = value.Visuals,
                Origin = value.Origin,
                Chapter = value.Chapter
            };
        /// <summary>
        /// ToRecord mirrors From member for member, so a member added to the record must be added
        /// to both.
        /// </summary>
        public SpecificationCircuitRecord ToRecord() =>
            new(Schema, Plan, Message, Questions,
                Configuration, Review, Facts,
                Exchanges, Conversation, Research)
            {
                Visuals = Visuals,
                Origin = Origin,
                Chapter = Chapter
            };
    }
}
