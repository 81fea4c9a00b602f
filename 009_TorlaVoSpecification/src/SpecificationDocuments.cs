namespace TorlaVo.Specification;

/// <summary>
/// A captured document that research can read: its content hash, title, file name, locator and
/// format ("pdf" or "text"), and, for a research report's source, where that source came from.
/// </summary>
public sealed record SpecificationDocumentSource(
    string Hash,
    string Title,
    string FileName,
    string Locator,
    string Format,
    SpecificationResearchDocumentOrigin? Origin);

/// <summary>The research report evidence and the source entry of it that a readable document was taken from.</summary>
public sealed record SpecificationResearchDocumentOrigin(
    string EvidenceHash,
    string SourceId,
    string? DocumentNumber,
    string? Revision,
    string? OriginalPdfHash);

/// <summary>A readable document together with the evidence that captured it and its exact bytes.</summary>
public sealed record SpecificationReadableDocument(SpecificationDocumentSource Document, string EvidenceHash, byte[] Content);

/// <summary>One page or text segment read from a document, at most one segment long, with the number of pages found and the extractor used.</summary>
public sealed record SpecificationDocumentPage(
    SpecificationDocumentSource Source,
    int Page,
    int PageCount,
    string Text,
    bool Truncated,
    string Extractor);

/// <summary>A text match within one page, by zero-based character offset.</summary>
public sealed record SpecificationDocumentMatch(int Page, int Start, string Text);

/// <summary>A page read during research, with the lookup that read it and the hash of the fact recording it.</summary>
public sealed record SpecificationDocumentPageView(SpecificationCircuitLookup Lookup, SpecificationDocumentPage Page, string FactHash);
