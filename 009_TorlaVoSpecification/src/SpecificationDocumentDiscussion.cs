using System.Text.Json;

namespace TorlaVo.Specification;

/// <summary>A research finding attached to a discussed page: its quote, the text around it, and the earlier interpretation and conditions.</summary>
public sealed record SpecificationDocumentResearchFinding(
    string Quote,
    string Excerpt,
    string Relationship,
    string Interpretation,
    IReadOnlyList<string> Conditions);

/// <summary>
/// The source page a conversation discusses, as sent in the request's "documentPage" section: the
/// saved reading it came from, the captured source's title, file and hash, the page and its text
/// (at most 12,000 characters, with truncation noted), the circuit plan it belongs to (null during
/// specification discovery), the retained page visual when one was captured with the reading, and
/// the research finding attached to it.
/// </summary>
public sealed record SpecificationDocumentDiscussion(
    SpecificationDocumentFocus Focus,
    string Title,
    string FileName,
    string SourceHash,
    int Page,
    string? Text,
    bool Truncated,
    string Extractor,
    string? Plan,
    SpecificationCircuitVisualReference? Visual,
    SpecificationDocumentResearchFinding? ResearchFinding)
{
    private const int TextLimit = 12_000;

    /// <summary>The exact page image retained with the reading, when it carries one; saved text readings carry none.</summary>
    public SpecificationSourceImage? Image { get; init; }

    /// <summary>Two discussions are the same when their canonical JSON is, lists compared by content.</summary>
    public bool Equals(SpecificationDocumentDiscussion? other) =>
        other is not null && TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(this) == TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(other);

    public override int GetHashCode() => TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(this).GetHashCode(StringComparison.Ordinal);

    /// <summary>
    /// Builds the discussion of the saved reading the focus names. The reading's text and the
    /// focus's research finding are included when asked; the finding must quote the page exactly
    /// where it says it starts. Saved readings hold text only, so asking for the page image adds
    /// no visual to them.
    /// </summary>
    public static SpecificationDocumentDiscussion Create(SpecificationSnapshot snapshot, SpecificationDocumentFocus focus,
        bool includeText, bool includeImage, bool includeResearch)
    {
        ArgumentNullException.ThrowIfNull(focus);
        var files = snapshot.ExportFiles();
        var evidence = SpecificationEvidence.Read(snapshot).Where(view => view.FileName == "source-page-reading.json" &&
            view.Source.ContentHash.ToString() == focus.ReadingHash).ToArray();
        if (evidence.Length != 1 || !files.TryGetValue(evidence[0].Source.RelativePath, out var bytes))
            throw new InvalidDataException("Choose one saved source page reading of this specification.");
        var reading = SpecificationSourceReading.Read(snapshot, bytes);
        var source = SpecificationEvidence.Read(snapshot).First(view => SpecificationSourceReading.CanRead(view) &&
            view.Source.ContentHash.ToString() == reading.SourceHash && view.FileName == reading.FileName);
        SpecificationDocumentResearchFinding? finding = null;
        if (includeResearch && focus.Research is { } research)
        {
            if (research.Start < 0 || research.Start > reading.Text.Length || string.IsNullOrEmpty(research.Quote) ||
                !reading.Text.AsSpan(research.Start).StartsWith(research.Quote, StringComparison.Ordinal))
                throw new InvalidDataException("The research finding does not quote this source page.");
            var from = Math.Max(0, research.Start - 600);
            var to = Math.Min(reading.Text.Length, research.Start + research.Quote.Length + 600);
            finding = new(research.Quote, reading.Text[from..to], research.Relationship, research.Interpretation, research.Conditions);
        }
        return new(focus, source.Title, reading.FileName, reading.SourceHash, reading.Page,
            includeText ? reading.Text[..Math.Min(TextLimit, reading.Text.Length)] : null, reading.Text.Length > TextLimit,
            "saved source page reading", null, null, finding);
    }

    /// <summary>The discussion a request carried in its "documentPage" section, or null when it discussed no page.</summary>
    public static SpecificationDocumentDiscussion? Read(SpecificationIntakeRequest request)
    {
        using var document = JsonDocument.Parse(request.ContextJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("documentPage", out var page) || page.ValueKind == JsonValueKind.Null)
            return null;
        return page.Deserialize<SpecificationDocumentDiscussion>(SpecificationIntake.JsonOptions)
            ?? throw new InvalidDataException("Missing retained source page discussion.");
    }
}
