namespace TorlaVo.Specification;

/// <summary>A search of the captured sources by name: the first sources found, how many matched out of all, and capture problems.</summary>
public sealed record SpecificationDocumentSearch(
    IReadOnlyList<SpecificationDocumentSource> Sources,
    int MatchCount,
    int SourceCount,
    IReadOnlyList<string>? Problems);

/// <summary>
/// A literal text search inside one source over a window of at most 32 pages: the pages searched,
/// the page to continue at, the pages whose text was cut, and at most twelve matching snippets.
/// </summary>
public sealed record SpecificationDocumentFind(
    SpecificationDocumentSource Source,
    string Query,
    int FirstPage,
    int LastPage,
    int PageCount,
    int? NextPage,
    IReadOnlyList<int> TruncatedPages,
    IReadOnlyList<SpecificationDocumentMatch> Matches,
    string Extractor)
{
    public void Validate()
    {
        if (Source is null || string.IsNullOrWhiteSpace(Query) || Query.Length > 200 || FirstPage < 1 || LastPage < FirstPage ||
            LastPage > PageCount || PageCount > 10_000 || LastPage - FirstPage >= 32 || NextPage != (LastPage < PageCount ? LastPage + 1 : null) ||
            TruncatedPages is null || TruncatedPages.Any(page => page < FirstPage || page > LastPage) ||
            Matches is not { Count: <= 12 } || Matches.Any(match => match is null || match.Page < FirstPage || match.Page > LastPage || match.Text is null || match.Text.Length > 400) ||
            string.IsNullOrWhiteSpace(Extractor))
            throw new InvalidDataException("The document search result is invalid.");
    }
}

/// <summary>The heading candidates of one page of a section scan, and whether the page has extracted text.</summary>
public sealed record SpecificationDocumentSectionPage(int Page, IReadOnlyList<string> Titles, bool HasText);

/// <summary>A navigation scan of at most 32 pages of one source: up to three heading candidates a page.</summary>
public sealed record SpecificationDocumentSections(
    SpecificationDocumentSource Source,
    int FirstPage,
    int LastPage,
    int PageCount,
    int? NextPage,
    IReadOnlyList<SpecificationDocumentSectionPage> Pages,
    string Extractor)
{
    public void Validate()
    {
        if (Source is null || FirstPage < 1 || LastPage < FirstPage || LastPage > PageCount || PageCount > 10_000 ||
            LastPage - FirstPage >= 32 || NextPage != (LastPage < PageCount ? LastPage + 1 : null) ||
            Pages is null || !Pages.Select(page => page?.Page ?? 0).SequenceEqual(Enumerable.Range(FirstPage, LastPage - FirstPage + 1)) ||
            Pages.Any(page => page.Titles is not { Count: <= 3 } || page.Titles.Any(title => string.IsNullOrWhiteSpace(title) || title.Length > 180)) ||
            string.IsNullOrWhiteSpace(Extractor))
            throw new InvalidDataException("The document section scan is invalid.");
    }
}

/// <summary>A section scan as read in a conversation: its lookup, the scan and the hash of the fact that holds it.</summary>
public sealed record SpecificationDocumentSectionsView(SpecificationCircuitLookup Lookup, SpecificationDocumentSections Scan, string FactHash);

/// <summary>
/// A text search as read in a conversation: its lookup, the result, the hash of the fact that holds
/// it, and its snippets, each linked to the page read here that holds it, if any.
/// </summary>
public sealed record SpecificationDocumentTextSearch(
    SpecificationCircuitLookup Lookup,
    SpecificationDocumentFind Find,
    string FactHash,
    IReadOnlyList<SpecificationDocumentMatchView> Matches);

/// <summary>A range of pages searched, first to last inclusive.</summary>
public sealed record SpecificationDocumentPageRange(int First, int Last);

/// <summary>
/// What the searches for one query in one source (with one page count and extractor) have covered:
/// the merged page ranges searched, the pages that matched or were cut, and the first page not yet
/// searched (null once the whole source is covered).
/// </summary>
public sealed record SpecificationDocumentSearchCoverage(
    SpecificationDocumentSource Source,
    string Query,
    int PageCount,
    string Extractor,
    IReadOnlyList<SpecificationDocumentPageRange> SearchedRanges,
    IReadOnlyList<int> MatchedPages,
    IReadOnlyList<int> TruncatedPages,
    int? NextUnsearchedPage);
