using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// A model's answer to a pin draft input, as returned by its provider. The suggestions stay outside
/// the user's review until chosen; a use names the pins taken from them.
/// </summary>
public sealed record SpecificationPinCapabilityDraft(
    string Schema,
    SpecificationPinDraftInput Input,
    SpecificationModelResponse Response)
{
    private const string SystemInstruction =
        "You read device documentation for an electronics specification. From the supplied source pages only, " +
        "list the documented functions of each listed pin of the device: function name, direction, signal type and, " +
        "where the device multiplexes the pin, the peripheral resource, mode and signal. Cite the page, table or " +
        "section each pin's functions come from. Set mayLeaveOpen only where the documentation explicitly permits " +
        "leaving the pin unconnected. Leave out pins the pages do not document; never guess.";

    private const string ResponseSchema =
        "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"suggestions\"],\"properties\":{\"suggestions\":{\"type\":\"array\",\"items\":{" +
        "\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"pinId\",\"locator\",\"functions\",\"mayLeaveOpen\"],\"properties\":{" +
        "\"pinId\":{\"type\":\"string\"},\"locator\":{\"type\":\"string\"},\"mayLeaveOpen\":{\"type\":\"boolean\"},\"functions\":{\"type\":\"array\",\"items\":{" +
        "\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"function\",\"direction\",\"signalType\",\"resource\",\"mode\",\"signal\"],\"properties\":{" +
        "\"function\":{\"type\":\"string\"},\"direction\":{\"type\":\"string\"},\"signalType\":{\"type\":\"string\"}," +
        "\"resource\":{\"type\":[\"string\",\"null\"]},\"mode\":{\"type\":[\"string\",\"null\"]},\"signal\":{\"type\":[\"string\",\"null\"]}}}}}}}}}";

    private static readonly JsonSerializerOptions ReplyOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16
    };

    /// <summary>The model call for an input: the device, question, target pins and the text of the pages read.</summary>
    public static SpecificationIntakeRequest CreateRequest(SpecificationPinDraftInput input, string schema)
    {
        ArgumentNullException.ThrowIfNull(input);
        string context = JsonSerializer.Serialize(new
        {
            schema,
            device = input.Device,
            question = input.Question,
            bindingPolicy = input.BindingPolicy,
            manufacturerPartNumber = input.ManufacturerPartNumber,
            genericPolicy = input.GenericPolicy,
            document = new { input.Document.Title, input.Document.FileName, input.Document.Locator },
            pins = input.Pins.Select(pin => new { pinId = pin.PinId.ToString(), number = pin.Number }),
            pages = input.Pages.Select(page => new { page = page.Lookup.Page, content = page.Content })
        });
        return new SpecificationIntakeRequest(input.PackageId, input.RevisionHash, SystemInstruction, context,
            new SpecificationStructuredResponseFormat("pin_capability_draft", ResponseSchema));
    }

    /// <summary>The suggestions read from the model's reply.</summary>
    [JsonIgnore]
    public SpecificationPinDraftSuggestions Suggestions =>
        JsonSerializer.Deserialize<SpecificationPinDraftSuggestions>(Response.Content, ReplyOptions)
        ?? throw new InvalidDataException("The pin draft reply is empty.");

    /// <summary>The document pages the draft read, as a reading of its captured sources.</summary>
    [JsonIgnore]
    public SpecificationDocumentExploration Documents => new(Input.Pages);

    /// <summary>
    /// Checks the draft against a snapshot: made for this package, from a document still readable with
    /// its evidence and a source still retained, with at most one suggestion per asked pin, each
    /// citing where it was read and naming one to 64 functions.
    /// </summary>
    public void ValidateSource(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (Schema is null || !Schema.StartsWith("torlavo.specification.pin-capability-draft.v", StringComparison.Ordinal) ||
            Input is null || Response is null || Input.PackageId != snapshot.Root.PackageId)
            throw new InvalidDataException("The pin draft does not belong to this specification.");
        if (!SpecificationPinCapabilities.AvailableSources(snapshot).Any(source => SpecificationMeasurement.SameSource(source, Input.Source)))
            throw new InvalidDataException("The pin draft's source is no longer retained.");
        SpecificationReadableDocuments.Require(snapshot, Input.Document, Input.EvidenceHash);
        var asked = Input.Pins.Select(pin => pin.PinId).ToHashSet();
        var suggestions = Suggestions.Suggestions;
        if (suggestions is null || suggestions.Any(suggestion => suggestion is null || !asked.Contains(suggestion.PinId) ||
                string.IsNullOrWhiteSpace(suggestion.Locator) || suggestion.Functions is not { Count: >= 1 and <= 64 } ||
                suggestion.Functions.Any(function => function is null || string.IsNullOrWhiteSpace(function.Function) ||
                    string.IsNullOrWhiteSpace(function.Direction) || string.IsNullOrWhiteSpace(function.SignalType))) ||
            suggestions.Select(suggestion => suggestion.PinId).Distinct().Count() != suggestions.Count)
            throw new InvalidDataException("The pin draft reply names unknown pins or incomplete functions.");
    }

    /// <summary>A use names one or more distinct pins the draft made a suggestion for.</summary>
    public static void ValidateUse(SpecificationPinDraftUse use)
    {
        ArgumentNullException.ThrowIfNull(use);
        var suggested = use.Draft.Suggestions.Suggestions.Select(suggestion => suggestion.PinId).ToHashSet();
        if (use.Pins is not { Count: > 0 } || use.Pins.Distinct().Count() != use.Pins.Count || use.Pins.Any(pin => !suggested.Contains(pin)))
            throw new ArgumentException("Choose suggestions of this draft, each pin once.");
    }
}

/// <summary>The model's reply to a pin draft: one suggestion per documented pin.</summary>
public sealed record SpecificationPinDraftSuggestions(IReadOnlyList<SpecificationPinDraftSuggestion> Suggestions);
