using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// The retained record of a circuit conversation against one frozen plan: the last reply and its
/// questions, the saved setup and its connection review, every fact read and model call made, the
/// conversation, the research map, the drawings, where carried research came from and the chapter
/// it continues. SpecificationCircuitRecordJsonConverter is its only format.
/// </summary>
[JsonConverter(typeof(SpecificationCircuitRecordJsonConverter))]
public sealed record SpecificationCircuitRecord(
    string Schema,
    SpecificationRunPlanIdentity Plan,
    string Message,
    IReadOnlyList<string> Questions,
    JsonElement? Configuration,
    SpecificationConnectionReview? Review,
    IReadOnlyList<SpecificationCircuitFact> Facts,
    IReadOnlyList<SpecificationCircuitExchange> Exchanges,
    IReadOnlyList<SpecificationConversationMessage>? Conversation,
    SpecificationCircuitResearch? Research)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public IReadOnlyList<SpecificationCircuitVisual>? Visuals { get; init; }
    public SpecificationCircuitOrigin? Origin { get; init; }
    public SpecificationCircuitChapter? Chapter { get; init; }

    /// <summary>Reads a record through the converter, which checks size, duplicate keys and depth and validates the result.</summary>
    public static SpecificationCircuitRecord Read(byte[] bytes)
        => JsonSerializer.Deserialize<SpecificationCircuitRecord>(bytes, Options)
            ?? throw new InvalidDataException("The circuit record is empty.");

    /// <summary>The canonical bytes of this record; Read of them gives an equal record.</summary>
    public byte[] Export() => JsonSerializer.SerializeToUtf8Bytes(this, Options);

    public void Validate()
    {
        // More than 96 exchanges is rejected by the history archive, so no record may hold more.
        if (string.IsNullOrWhiteSpace(Schema) ||
            !Schema.StartsWith("torlavo.specification.circuit-exploration.v", StringComparison.Ordinal) ||
            Plan is null || Message is null || Questions is null || Questions.Any(question => question is null) ||
            Facts is null || Facts.Any(fact => fact is null) ||
            Exchanges is null || Exchanges.Count > 96 ||
            Exchanges.Any(exchange => exchange?.Request is null || exchange.Response is null) ||
            Conversation?.Any(message => message is null) == true)
            throw new InvalidDataException("The circuit record is invalid.");
        Research?.Validate();
        if (Visuals is not null) SpecificationCircuitVisual.Validate(Visuals, Facts, Research);
    }

    /// <summary>Rejects any object, at any depth, that names the same property twice.</summary>
    public static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException($"The circuit record repeats the property '{property.Name}'.");
                RejectDuplicates(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) RejectDuplicates(item);
        }
    }
}
