using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>
/// One scalar measurement of an <see cref="ExampleRecord"/>, paired with a feature by name: a number
/// (<see cref="double"/>), a <see cref="bool"/> or a category <see cref="string"/>, written as that
/// JSON value.
/// </summary>
[JsonConverter(typeof(FeatureValueJsonConverter))]
public sealed record FeatureValue(object Value)
{
    /// <summary>The value as the page prints a category: numbers invariant, booleans lower case.</summary>
    public override string ToString() => Value switch
    {
        bool b => b ? "true" : "false",
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        _ => Value.ToString() ?? string.Empty,
    };
}

/// <summary>Reads and writes a <see cref="FeatureValue"/> as a bare JSON number, boolean or string.</summary>
internal sealed class FeatureValueJsonConverter : JsonConverter<FeatureValue>
{
    public override FeatureValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Number => new FeatureValue(reader.GetDouble()),
            JsonTokenType.True or JsonTokenType.False => new FeatureValue(reader.GetBoolean()),
            JsonTokenType.String => new FeatureValue(reader.GetString()!),
            _ => throw new JsonException($"A feature value is a number, a boolean or a string, not {reader.TokenType}."),
        };

    public override void Write(Utf8JsonWriter writer, FeatureValue value, JsonSerializerOptions options)
    {
        switch (value.Value)
        {
            case double d: writer.WriteNumberValue(d); break;
            case bool b: writer.WriteBooleanValue(b); break;
            default: writer.WriteStringValue(value.ToString()); break;
        }
    }
}

/// <summary>
/// A feature an example declares partly present (conjunction tuples only), with the reason the
/// page shows for it.
/// </summary>
public sealed record PartialFeature(string Feature, string Reason);

/// <summary>
/// The <c>builtFrom</c> provenance of an <see cref="ExamplesDocument"/>: how many distinct sheets the
/// examples come from, how many sheet files were read and the roots they were found under.
/// </summary>
public sealed record BuiltFrom(int Sources, int Sheets, IReadOnlyList<string> Roots);

/// <summary>
/// One feature of an <see cref="ExamplesDocument"/>'s feature tuple: its <c>kind</c>
/// (<c>categorical</c>, <c>boolean</c> or numeric), its unit, its <c>scoring</c> (<c>byShare</c>,
/// <c>presenceByShare</c>, <c>lowerIsBetter</c>, <c>higherIsBetter</c> or <c>informational</c>) and
/// the condition it applies when (a <c>representative…</c> condition applies to rail-scoped examples).
/// </summary>
public sealed record FeatureDefinition(string Name, string Kind, string? Unit, string Scoring, string AppliesWhen);
