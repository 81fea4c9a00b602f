using System.Text.Json;

namespace TorlaVo.KiCad;

/// <summary>One document named in a saved issue reference manifest.</summary>
public sealed record CompanionIssueReferenceDocument(string Title, string CitationFormat);

/// <summary>
/// The readable form of a saved "issue_reference_manifest" event: a JSON object whose
/// "documents" array lists the documents supplied for a fix (title and citation format; property
/// names in any case, with or without underscores). A manifest that does not parse stays
/// unreadable and only its raw text is kept.
/// </summary>
public sealed record CompanionIssueReferencePresentation(bool IsReadable, string Summary, IReadOnlyList<CompanionIssueReferenceDocument> Documents)
{
    public static CompanionIssueReferencePresentation Create(string manifest)
    {
        try
        {
            using var document = JsonDocument.Parse(manifest);
            if (Property(document.RootElement, "documents") is not { ValueKind: JsonValueKind.Array } list)
                return Unreadable();
            var documents = list.EnumerateArray().Select(item => new CompanionIssueReferenceDocument(
                Property(item, "title")?.GetString() ?? "Untitled document",
                Property(item, "citationformat")?.GetString() ?? "pages")).ToArray();
            return new(true, documents.Length switch
            {
                0 => "No reference documents were supplied for this fix.",
                1 => "1 reference document was supplied for this fix.",
                var count => $"{count} reference documents were supplied for this fix."
            }, documents);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            return Unreadable();
        }
    }

    private static CompanionIssueReferencePresentation Unreadable() => new(false, "Saved reference sources could not be read.", []);

    private static JsonElement? Property(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in element.EnumerateObject())
            if (string.Equals(property.Name.Replace("_", ""), name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return null;
    }
}
