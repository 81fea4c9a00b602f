using System.Text.Json;
using TorlaVo.Core.DesignQuality.Motifs.Calibration;

namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

public static partial class RepairReport
{
    /// <summary>The six inputs of one render; the elements live only as long as their documents.</summary>
    private sealed record Inputs(
        JsonElement Repairs,
        JsonElement Calibration,
        ExamplesDocument Examples,
        CropsDocument Crops,
        VerdictsDocument Verdicts,
        JsonElement RepairVerdicts,
        IReadOnlyDictionary<string, IReadOnlyList<OwnerTheme>> ThemeOverrides);

    /// <summary>A box on the sheet in mm: left, top, width and height.</summary>
    private readonly record struct MmBox(double X, double Y, double W, double H);

    /// <summary>One finding or repair record of a sheet entry and the boxes it occupies.</summary>
    private sealed record Located(JsonElement Element, IReadOnlyList<MmBox> Boxes);

    /// <summary>One sheet entry of repairs.json with its located before, after and repair lists.</summary>
    private sealed record SheetView(JsonElement Entry, IReadOnlyList<Located> Before, IReadOnlyList<Located> After,
        IReadOnlyList<Located> Repairs);

    /// <summary>A library example joined with its label, crop, crop sheet, sheet view and skip reason.</summary>
    private sealed record ExampleCard(ExampleRecord Example, OwnerLabel Label, ExampleCrop? Crop, CropSheet? Sheet,
        SheetView? View, string? SkipReason);

    /// <summary>A sheet's before and after picture paths (null when none) and the renderer that drew them.</summary>
    private sealed record SheetPictures(string? Before, string? After, string? Renderer);

    /// <summary>The motif's display name: "ic-supply" reads "IC Supply".</summary>
    private static string MotifTitle(string motif)
        // Chosen rule: hyphen-separated words; one of two letters or fewer is an initialism in capitals, any other gets a capital first letter.
        => string.Join(' ', motif.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(word => word.Length <= 2
            ? word.ToUpperInvariant()
            : char.ToUpperInvariant(word[0]) + word[1..]));

    /// <summary>The named property when the element is an object and the property an object; otherwise null.</summary>
    private static JsonElement? ObjectProperty(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.Object ? value : null;

    /// <summary>The named property when the element is an object and the property a string; otherwise null.</summary>
    private static string? OptionalString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>The named integer property, 0 when it is missing or not an integer.</summary>
    private static long OptionalNumber(JsonElement? element, string name)
        => element is { ValueKind: JsonValueKind.Object } e
            && e.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out long number) ? number : 0;

    /// <summary>Cards sort rejects first, then blemishes, unjudged and clean accepts (the page's label order); any other status last.</summary>
    private static int StatusRank(string status) => status switch
    {
        "reject" => 0,
        "blemish" => 1,
        "unjudged" => 2,
        "accept" => 3,
        _ => 4
    };

    /// <summary>
    /// A sheet's pictures. Chosen rule: they sit beside the report as <c>sheets/&lt;key&gt;.before.svg</c> and
    /// <c>sheets/&lt;key&gt;.after.svg</c>, named from the key alone (the allow-list: no path is copied from
    /// repairs.json); an entry naming no renderer had none exported, and a sheet the crop manifest lacks has no
    /// size to place them by.
    /// </summary>
    private static SheetPictures PicturesOf(JsonElement entry, string key, CropSheet? payload)
    {
        string? renderer = OptionalString(entry, "renderer");
        return renderer is null || payload is null
            ? new SheetPictures(null, null, renderer)
            : new SheetPictures($"sheets/{key}.before.svg", $"sheets/{key}.after.svg", renderer);
    }

    /// <summary>
    /// The AI arm: the mode, routes, token budgets and call counts repairs.json's <c>ai</c> object reports
    /// (0 when absent), and per route the findings, calls and tokens of the records it answered, with the
    /// ladder counts: an applied record is a solo success unless escalated, then an escalation success.
    /// </summary>
    private static void WriteAiSummary(Utf8JsonWriter writer, JsonElement repairs, List<JsonElement> records)
    {
        JsonElement? ai = ObjectProperty(repairs, "ai");
        var answered = records.Select(r => (Record: r, Ai: ObjectProperty(r, "ai"))).Where(r => r.Ai is not null)
            .Select(r => (r.Record, Ai: r.Ai!.Value)).ToList();
        writer.WriteStartObject("ai");
        string? AiString(string name) => ai is { } value ? OptionalString(value, name) : null;
        writer.WriteString("mode", AiString("mode") ?? "none");
        writer.WriteString("primaryRoute", AiString("primaryRoute"));
        writer.WriteString("escalationRoute", AiString("escalationRoute"));
        foreach (string field in AiTokenFields.Concat(AiCallFields))
            writer.WriteNumber(field, OptionalNumber(ai, field));
        writer.WriteStartArray("routes");
        foreach (var route in answered
            .GroupBy(r => OptionalString(r.Ai, "route") ?? "?", StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            writer.WriteStartObject();
            writer.WriteString("route", route.Key);
            writer.WriteNumber("findings", route.Count());
            writer.WriteNumber("calls", route.Sum(r => OptionalNumber(r.Ai, "attempts")));
            writer.WriteNumber("inputTokens", route.Sum(r => OptionalNumber(r.Ai, "inputTokens")));
            writer.WriteNumber("outputTokens", route.Sum(r => OptionalNumber(r.Ai, "outputTokens")));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        static bool Escalated(JsonElement ai) => ai.TryGetProperty("escalated", out JsonElement x) && x.ValueKind == JsonValueKind.True;
        static bool Applied(JsonElement record) => OptionalString(record, "outcome") == "applied";
        writer.WriteNumber("soloSuccesses", answered.Count(r => !Escalated(r.Ai) && Applied(r.Record)));
        writer.WriteNumber("escalations", answered.Count(r => Escalated(r.Ai)));
        writer.WriteNumber("escalationSuccesses", answered.Count(r => Escalated(r.Ai) && Applied(r.Record)));
        writer.WriteEndObject();
    }

    /// <summary>
    /// One example card as the page reads it: identity, owner label, the sheet's state and pictures, the crop
    /// window, and the findings and repair records (as parsed) with a box overlapping the window.
    /// </summary>
    private static void WriteCard(Utf8JsonWriter writer, ExampleCard card)
    {
        ExampleRecord example = card.Example;
        writer.WriteStartObject();
        writer.WriteString("id", example.Id);
        writer.WriteString("fingerprint", example.Fingerprint);
        writer.WriteString("design", example.Design);
        writer.WriteString("path", example.Path);
        writer.WriteString("anchor", example.Anchor);
        writer.WriteString("qualifier", example.Qualifier);
        writer.WriteString("status", card.Label.Status);
        writer.WriteString("note", card.Label.Note);
        writer.WriteStartArray("themes");
        foreach (OwnerTheme theme in card.Label.Themes)
            writer.WriteStringValue(theme.ToString());
        writer.WriteEndArray();
        writer.WriteString("sheet", card.Crop?.SheetKey16);
        writer.WriteString("sheetState", card.SkipReason is not null ? "skipped"
            : card.View is null ? "missing"
            : card.View.Entry.TryGetProperty("roundTripDirty", out JsonElement dirty) && dirty.ValueKind == JsonValueKind.True
                ? "roundTripDirty" : "ok");
        writer.WriteString("skipReason", card.SkipReason);
        SheetPictures pictures = card.View is null
            ? new SheetPictures(null, null, null)
            : PicturesOf(card.View.Entry, card.Crop!.SheetKey16, card.Sheet);
        writer.WriteString("renderer", pictures.Renderer);
        writer.WriteString("before", pictures.Before);
        writer.WriteString("after", pictures.After);
        if (card.Sheet is null)
        {
            writer.WriteNull("widthMm");
            writer.WriteNull("heightMm");
        }
        else
        {
            writer.WriteNumber("widthMm", card.Sheet.WidthMm);
            writer.WriteNumber("heightMm", card.Sheet.HeightMm);
        }
        writer.WritePropertyName("viewBox");
        if (card.Crop is null)
            writer.WriteNullValue();
        else
        {
            writer.WriteStartArray();
            foreach (double value in card.Crop.ViewBox)
                writer.WriteNumberValue(value);
            writer.WriteEndArray();
        }
        writer.WriteBoolean("clamped", card.Crop?.Clamped ?? false);
        WriteInWindow(writer, "findingsBefore", card.View?.Before, card.Crop);
        WriteInWindow(writer, "findingsAfter", card.View?.After, card.Crop);
        WriteInWindow(writer, "repairs", card.View?.Repairs, card.Crop);
        writer.WriteEndObject();
    }

    /// <summary>The items with a box touching the crop's view box (x, y, width, height); an item with no box is in no window.</summary>
    private static void WriteInWindow(Utf8JsonWriter writer, string name, IReadOnlyList<Located>? items, ExampleCrop? crop)
    {
        writer.WriteStartArray(name);
        if (items is not null && crop is not null)
        {
            var v = crop.ViewBox;
            foreach (Located item in items)
                if (item.Boxes.Any(b => b.X <= v[0] + v[2] && b.X + b.W >= v[0] && b.Y <= v[1] + v[3] && b.Y + b.H >= v[1]))
                    item.Element.WriteTo(writer);
        }
        writer.WriteEndArray();
    }
}
