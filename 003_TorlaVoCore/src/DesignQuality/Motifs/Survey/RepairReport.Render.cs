using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using TorlaVo.Core.DesignQuality.Motifs.Calibration;

namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>The bounded, offline repair report: one self-contained HTML page built from
/// repairs.json, the calibration corpus, the example library, the crop manifest and the
/// verdict stores. Every sheet entry is summarised, every ranked example gets a card,
/// and the embedded payload escapes the markup-significant characters so it cannot
/// terminate its own script element. No network, no CDN, no fonts; the verdict storage
/// key is this report's own.</summary>
public static partial class RepairReport
{
    /// <summary>Renders the bounded report from the six inputs. No parameter defaults, no
    /// hidden state: the repairs.json text, the calibration corpus's serialized bytes, the
    /// examples.json library, the crops.json image manifest, the verdicts.json store, and
    /// the archived proposal's serialized repair-verdicts bytes.</summary>
    public static string Render(
        string repairsJson,
        string calibrationJson,
        ExamplesDocument examples,
        CropsDocument crops,
        VerdictsDocument verdicts,
        string repairVerdictsJson)
        => Render(repairsJson, calibrationJson, examples, crops, verdicts,
            repairVerdictsJson, new Dictionary<string, IReadOnlyList<OwnerTheme>>(StringComparer.Ordinal));

    /// <summary>The owner-override spelling: the emitting command passes the live
    /// calibration's theme overrides, which the example labels are computed with.</summary>
    public static string Render(
        string repairsJson,
        string calibrationJson,
        ExamplesDocument examples,
        CropsDocument crops,
        VerdictsDocument verdicts,
        string repairVerdictsJson,
        IReadOnlyDictionary<string, IReadOnlyList<OwnerTheme>> themeOverrides)
    {
        ArgumentNullException.ThrowIfNull(repairsJson);
        ArgumentNullException.ThrowIfNull(calibrationJson);
        ArgumentNullException.ThrowIfNull(examples);
        ArgumentNullException.ThrowIfNull(crops);
        ArgumentNullException.ThrowIfNull(verdicts);
        ArgumentNullException.ThrowIfNull(repairVerdictsJson);
        ArgumentNullException.ThrowIfNull(themeOverrides);

        // The JsonElements handed to Inputs are only valid while these documents are alive.
        // Rendering finishes into a string before they are disposed, so no element may be kept
        // past this method.
        using var repairsDocument = JsonDocument.Parse(repairsJson);
        using var calibrationDocument = JsonDocument.Parse(calibrationJson);
        using var verdictsDocument = JsonDocument.Parse(repairVerdictsJson);
        string data = EmbeddedData(new Inputs(
            repairsDocument.RootElement, calibrationDocument.RootElement,
            examples, crops, verdicts, verdictsDocument.RootElement, themeOverrides));

        // The capacity is only a hint: the three large parts plus 8 KiB for the fixed markup.
        var html = new StringBuilder(data.Length + Styles.Length + PageScript.Length + 8 * 1024);
        html.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1,viewport-fit=cover\">\n")
            .Append("<title>").Append(WebUtility.HtmlEncode(MotifTitle(examples.Motif) + " Repairs")).Append("</title>\n")
            .Append("<style>\n").Append(Styles).Append("\n</style>\n</head>\n<body>\n")
            .Append(PageMarkup).Append('\n')
            .Append("<script type=\"application/json\" id=\"repair-data\">").Append(data).Append("</script>\n")
            .Append("<script id=\"repair-report-script\">\n").Append(PageScript).Append("\n</script>\n")
            .Append("</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>The embedded payload: the example cards, the per-sheet summary, and the
    /// abstention disclosure — all already bounded. The serialization escapes '&lt;' so the
    /// payload cannot terminate its own script element; the file alone is the whole surface.</summary>
    private static string EmbeddedData(Inputs inputs)
    {
        // One view per sheet entry: its before, after and repair lists, each located.
        var sheets = SheetViews(inputs.Repairs);

        var cards = Cards(inputs, sheets);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, CompactOptions))
        {
            writer.WriteStartObject();
            writer.WriteString("storageKey", StorageKey);
            writer.WriteString("motifTitle", MotifTitle(inputs.Examples.Motif));
            writer.WriteNumber("pageSize", PageSize);
            writer.WriteString("motif", inputs.Examples.Motif);
            writer.WriteStartObject("themeNames");
            foreach ((string slug, string name) in ThemeNames)
                writer.WriteString(slug, name);
            writer.WriteEndObject();
            WriteSummary(writer, inputs.Repairs, sheets);
            WriteSheets(writer, inputs, sheets);
            // The owner vocabulary: the calibration's themes array, or null when the
            // calibration carries none.
            writer.WritePropertyName("calibration");
            // A calibration that is not an object, or whose themes is not an array, is written as
            // null.
            if (inputs.Calibration.ValueKind == JsonValueKind.Object
                && inputs.Calibration.TryGetProperty("themes", out var themes)
                && themes.ValueKind == JsonValueKind.Array)
                themes.WriteTo(writer);
            else
                writer.WriteNullValue();
            // The archived proposal's own repair-verdicts bytes — the
            // page builds the upload's records from these, never from copied text.
            writer.WritePropertyName("repairVerdicts");
            // Copied as parsed, whatever its JSON kind.
            inputs.RepairVerdicts.WriteTo(writer);
            writer.WriteStartArray("examples");
            foreach (ExampleCard card in cards)
                WriteCard(writer, card);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray()).Replace("<", @"\u003c", StringComparison.Ordinal);
    }

    /// <summary>The sheet entries of repairs.json by key, each with its located before,
    /// after and repair lists; no <c>sheets</c> object means no views.</summary>
    private static Dictionary<string, SheetView> SheetViews(JsonElement repairs)
    {
        var views = new Dictionary<string, SheetView>(StringComparer.Ordinal);
        if (ObjectProperty(repairs, "sheets") is not JsonElement sheetEntries)
            return views;
        // Assigning through the indexer means a repeated sheet name keeps its last entry.
        foreach (JsonProperty sheet in sheetEntries.EnumerateObject())
            views[sheet.Name] = new SheetView(
                sheet.Value,
                LocatedItems(sheet.Value, "before", false),
                LocatedItems(sheet.Value, "after", false),
                LocatedItems(sheet.Value, "repairs", true));
        return views;
    }

    /// <summary>Every element of the named array with its mm boxes: the <c>atMm</c> point,
    /// the <c>regionMm</c> box, the <c>itemsMm</c> boxes and, for repairs, the
    /// <c>changedMm</c> boxes.</summary>
    private static List<Located> LocatedItems(JsonElement sheet, string name, bool includeChanged)
    {
        var located = new List<Located>();
        // A missing or non-array property gives an empty list, not an error.
        if (!sheet.TryGetProperty(name, out JsonElement items) || items.ValueKind != JsonValueKind.Array)
            return located;
        foreach (JsonElement item in items.EnumerateArray())
        {
            var boxes = new List<MmBox>();
            // A point becomes a zero-size box at (x, y); for example, atMm {x: 12.5, y: 40}
            // becomes (12.5, 40, 0, 0). A missing x or y throws KeyNotFoundException, and a
            // non-number throws InvalidOperationException.
            if (item.TryGetProperty("atMm", out JsonElement at) && at.ValueKind == JsonValueKind.Object)
                boxes.Add(new MmBox(at.GetProperty("x").GetDouble(), at.GetProperty("y").GetDouble(), 0d, 0d));
            if (item.TryGetProperty("regionMm", out JsonElement region) && region.ValueKind == JsonValueKind.Object)
                boxes.Add(Box(region));
            AddBoxes(item, "itemsMm", boxes);
            if (includeChanged)
                AddBoxes(item, "changedMm", boxes);
            // An item is kept even with no boxes, so the list length always matches the JSON array
            // length.
            located.Add(new Located(item, boxes));
        }
        return located;
    }

    private static void AddBoxes(JsonElement element, string name, List<MmBox> boxes)
    {
        if (element.TryGetProperty(name, out JsonElement array) && array.ValueKind == JsonValueKind.Array)
            boxes.AddRange(array.EnumerateArray().Select(Box));
    }

    /// <summary>
    /// All four of x, y, w and h are required numbers. This throws the same way as the point case.
    /// </summary>
    private static MmBox Box(JsonElement box)
        => new(box.GetProperty("x").GetDouble(), box.GetProperty("y").GetDouble(),
            box.GetProperty("w").GetDouble(), box.GetProperty("h").GetDouble());

    /// <summary>One card per library example, joined with its label, its crop, the crop's
    /// sheet, the sheet's view and the sheet's skip reason. Status rank first, then design,
    /// path, anchor, qualifier and id — a total order, so a tie never leaves two cards in
    /// hash order.</summary>
    private static List<ExampleCard> Cards(Inputs inputs, Dictionary<string, SheetView> sheets)
    {
        // ToDictionary throws on a repeated ExampleId.
        var labels = CorpusCalibration.Labels(inputs.Examples, inputs.Verdicts, inputs.ThemeOverrides)
            .ToDictionary(l => l.ExampleId, StringComparer.Ordinal);
        var cropByExample = new Dictionary<string, ExampleCrop>(StringComparer.Ordinal);
        // When a crop example id repeats, the first crop is kept and later ones are ignored.
        foreach (ExampleCrop crop in inputs.Crops.Crops)
            cropByExample.TryAdd(crop.ExampleId, crop);
        // A repeated sheet Key16 throws here. Cards runs before WriteSheets, so the first-wins
        // TryAdd there is never reached with duplicates.
        var sheetByKey = inputs.Crops.Sheets
            .ToDictionary(s => s.Key16, StringComparer.Ordinal);
        // Every per-sheet skip reason, by sheet key.
        var skipReasonBySheet = new Dictionary<string, string>(StringComparer.Ordinal);
        if (inputs.Repairs.ValueKind == JsonValueKind.Object
            && inputs.Repairs.TryGetProperty("skipped", out JsonElement skippedEntries)
            && skippedEntries.ValueKind == JsonValueKind.Array)
            foreach (JsonElement skipped in skippedEntries.EnumerateArray())
                skipReasonBySheet.TryAdd(
                    OptionalString(skipped, "key16") ?? string.Empty,
                    OptionalString(skipped, "reason") ?? string.Empty);

        var cards = new List<ExampleCard>(inputs.Examples.Examples.Count);
        foreach (ExampleRecord example in inputs.Examples.Examples)
        {
            cropByExample.TryGetValue(example.Id, out ExampleCrop? crop);
            // With no crop, the card gets no sheet, view or skip reason, even when repairs.json
            // has that sheet.
            CropSheet? sheet = crop is not null && sheetByKey.TryGetValue(crop.SheetKey16, out CropSheet? found) ? found : null;
            SheetView? view = crop is not null && sheets.TryGetValue(crop.SheetKey16, out SheetView? foundView) ? foundView : null;
            string? skipReason = crop is not null && skipReasonBySheet.TryGetValue(crop.SheetKey16, out string? foundReason) ? foundReason : null;
            // Throws KeyNotFoundException if Labels yields no label for a library example, so
            // every example needs a label.
            cards.Add(new ExampleCard(example, labels[example.Id], crop, sheet, view, skipReason));
        }
        return cards
            .OrderBy(c => StatusRank(c.Label.Status))
            .ThenBy(c => c.Example.Design, StringComparer.Ordinal)
            .ThenBy(c => c.Example.Path, StringComparer.Ordinal)
            .ThenBy(c => c.Example.Anchor, StringComparer.Ordinal)
            .ThenBy(c => c.Example.Qualifier, StringComparer.Ordinal)
            .ThenBy(c => c.Example.Id, StringComparer.Ordinal)
            .ToList();
    }

    private static void WriteSummary(
        Utf8JsonWriter writer, JsonElement repairs, Dictionary<string, SheetView> sheets)
    {
        // Ordering by key fixes the record order before grouping, so the summary does not depend
        // on dictionary order.
        var views = sheets.OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => s.Value).ToList();
        var records = views.SelectMany(v => v.Repairs).Select(r => r.Element).ToList();
        writer.WriteStartObject("summary");
        writer.WriteNumber("sheets", views.Count);
        // Counts every skipped entry, including ones without a key16 that no card can match.
        writer.WriteNumber("skipped",
            repairs.ValueKind == JsonValueKind.Object
            && repairs.TryGetProperty("skipped", out JsonElement skipped)
            && skipped.ValueKind == JsonValueKind.Array
                ? skipped.GetArrayLength() : 0);
        // Only a JSON true counts. A string "true" or a 1 does not.
        writer.WriteNumber("written",
            views.Count(v => v.Entry.TryGetProperty("written", out JsonElement w) && w.ValueKind == JsonValueKind.True));
        writer.WriteNumber("roundTripDirty",
            views.Count(v => v.Entry.TryGetProperty("roundTripDirty", out JsonElement d) && d.ValueKind == JsonValueKind.True));
        writer.WriteNumber("findingsBefore", views.Sum(v => v.Before.Count));
        writer.WriteNumber("findingsAfter", views.Sum(v => v.After.Count));
        writer.WriteNumber("records", records.Count);
        writer.WriteStartObject("renderers");
        foreach (IGrouping<string, SheetView> group in views
            .GroupBy(v => OptionalString(v.Entry, "renderer") ?? "none", StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal))
            writer.WriteNumber(group.Key, group.Count());
        writer.WriteEndObject();
        writer.WriteStartArray("kinds");
        foreach (IGrouping<string, JsonElement> group in records
            .GroupBy(r => OptionalString(r, "kind") ?? "?", StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            writer.WriteStartObject();
            writer.WriteString("kind", group.Key);
            // Counts only the listed outcomes. A record with any other outcome, or none, still
            // counts toward total, so total can exceed the sum of the outcome counts.
            foreach (string outcome in Outcomes)
                writer.WriteNumber(outcome, group.Count(r =>
                    string.Equals(OptionalString(r, "outcome"), outcome, StringComparison.Ordinal)));
            writer.WriteNumber("total", group.Count());
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // The abstention disclosure: the top-ten reasons (count descending, then the
        // reason text), and nothing per file.
        writer.WriteStartArray("reasons");
        foreach (IGrouping<string, JsonElement> group in records
            .Where(r => string.Equals(OptionalString(r, "outcome"), "abstained", StringComparison.Ordinal))
            .GroupBy(r => OptionalString(r, "summary") ?? string.Empty, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Take(TopReasons))
        {
            writer.WriteStartObject();
            writer.WriteNumber("count", group.Count());
            writer.WriteString("summary", group.Key);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        WriteAiSummary(writer, repairs, records);
        writer.WriteEndObject();
    }

    private static void WriteSheets(
        Utf8JsonWriter writer, Inputs inputs, Dictionary<string, SheetView> sheets)
    {
        var payloadByKey = new Dictionary<string, CropSheet>(StringComparer.Ordinal);
        foreach (CropSheet payload in inputs.Crops.Sheets)
            payloadByKey.TryAdd(payload.Key16, payload);

        writer.WriteStartArray("sheets");
        // Sheets are ordered by path, then key, so the order is stable. Entries without a path
        // sort first as the empty string.
        foreach ((string key, SheetView view) in sheets
            .Select(s => (Key: s.Key, View: s.Value))
            .OrderBy(s => OptionalString(s.View.Entry, "path") ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(s => s.Key, StringComparer.Ordinal))
        {
            payloadByKey.TryGetValue(key, out CropSheet? payload);
            SheetPictures pictures = PicturesOf(view.Entry, key, payload);
            writer.WriteStartObject();
            writer.WriteString("key", key);
            // A missing path is written as JSON null.
            writer.WriteString("path", OptionalString(view.Entry, "path"));
            writer.WriteString("before", pictures.Before);
            writer.WriteString("after", pictures.After);
            writer.WriteString("renderer", pictures.Renderer);
            // With no crop payload for the sheet, the size is written as 0 by 0 mm.
            writer.WriteNumber("widthMm", payload?.WidthMm ?? 0);
            writer.WriteNumber("heightMm", payload?.HeightMm ?? 0);
            writer.WriteNumber("findingsBefore", view.Before.Count);
            writer.WriteNumber("findingsAfter", view.After.Count);
            foreach (string outcome in Outcomes)
                writer.WriteNumber(outcome, view.Repairs.Count(r =>
                    string.Equals(OptionalString(r.Element, "outcome"), outcome, StringComparison.Ordinal)));
            // This counts the sheet entry's own examples array, not the cards built from the
            // library.
            writer.WriteNumber("examples",
                view.Entry.TryGetProperty("examples", out JsonElement examples) && examples.ValueKind == JsonValueKind.Array
                    ? examples.GetArrayLength() : 0);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}
