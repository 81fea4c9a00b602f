namespace TorlaVo.KiCad.AI;

public sealed record ChecklistIssueDocumentPage(int PageNumber, string Text);

/// <summary>
/// Equality compares Pages by reference, so identical page text in separate lists still makes
/// documents unequal. LocalPath is left out of JSON but still counts toward equality.
/// </summary>
public sealed record ChecklistIssueDocument(
    string SourceId,
    string Title,
    string Revision,
    string Uri,
    IReadOnlyList<ChecklistIssueDocumentPage> Pages)
{
    /// <summary>How the document was produced.</summary>
    public string Origin { get; init; }

    /// <summary>Explains the association between this document and the check result/component characteristic.</summary>
    public string Association { get; init; }

    /// <summary>How callers should cite page locations from this document.</summary>
    public string CitationFormat { get; init; } = "pages";

    /// <summary>
    /// Absolute local path of the datasheet file. This is omitted from JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? LocalPath { get; init; }
}

/// <summary>
/// LookupNotes is set only through an initializer and is empty otherwise.
/// </summary>
public sealed record ChecklistIssueDocuments(
    IReadOnlyList<ChecklistIssueDocument> Documents,
    IReadOnlyList<string> MissingInformation)
{
    /// <summary>Search and source-resolution notes from the last check (for display with <see cref="MissingInformation" />).</summary>
    public IReadOnlyList<string> LookupNotes { get; init; } = Array.Empty<string>();
}
