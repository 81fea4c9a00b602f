/*
 * Projects specification document pages, search coverage and facts into compact structures for
 * model context, deduplicating each distinct source into a list so pages and searches refer to it
 * by position. Page and section views are matched to facts by comparing each view's FactHash with
 * an ArtifactHash computed over the fact's UTF-8 content, both to drop facts already shown as
 * pages or sections and to pick the shown sections.
 */
using System.Text;

using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

internal static class SpecificationCircuitSourceContext
{
    public static SourcePageIndex CoveragePageIndex(
        IReadOnlyList<SpecificationDocumentPageView> pages)
    {
        // Distinct uses record value equality on Hash and FileName, and first appearance fixes
        // each index: pages from sources A, B, A give sources [A, B] and page entries with source
        // indices 0, 1, 0.
        var sources = pages.Select(Page).Distinct().ToArray();
        var indices = sources.Select((source, index) => (source, index)).ToDictionary(item => item.source, item => item.index);
        return new(
            sources,
            [.. pages.Select(page => new IndexedPage(indices[Page(page)], page.Page.Page))]);
    }

    /// <summary>
    /// extractedText is false for whitespace-only text; contextShown is true when any selected view
    /// shares the page's FactHash.
    /// </summary>
    public static object PageIndex(
        IReadOnlyList<SpecificationDocumentPageView> pages,
        IReadOnlyList<SpecificationDocumentPageView> selected)
        => pages.Select(page => new
        {
            itemHash = page.FactHash,
            sourceHash = page.Page.Source.Hash,
            page = page.Page.Page,
            truncated = page.Page.Truncated,
            extractedText = !string.IsNullOrWhiteSpace(page.Page.Text),
            contextShown = selected.Any(shown => shown.FactHash == page.FactHash)
        });

    public static object SearchCoverage(SpecificationDocumentExploration documents)
    {
        // SearchSource equality also covers PageCount and Extractor, so one hash seen with two
        // extractors yields two source entries.
        var sources = documents.SearchCoverage.Select(Source).Distinct().ToArray();
        var indices = sources.Select((source, index) => (source, index)).ToDictionary(item => item.source, item => item.index);
        return new
        {
            schema = "source-search-index-v1",
            instruction = "Navigation only: each query's sourceIndex selects its sourceHash, pageCount and extractor from sources. Use that literal sourceHash for tool requests. Queries match one case-insensitive literal substring, not a keyword list or alternatives; request separate searches for alternatives. Searched ranges describe bounded extracted text, not reviewed evidence. Use matching pages or continue at nextUnsearchedPage. Repeating a range does not advance coverage. Truncated pages remain incomplete even at source end.",
            sources,
            searches = documents.SearchCoverage.Select(search => new
            {
                sourceIndex = indices[Source(search)],
                query = search.Query,
                search.SearchedRanges,
                search.MatchedPages,
                search.TruncatedPages,
                search.NextUnsearchedPage
            })
        };
    }

    public static IReadOnlyList<SpecificationCircuitFact> NonPageFacts(
        IReadOnlyList<SpecificationCircuitFact> facts,
        IReadOnlyList<SpecificationDocumentPageView> pages,
        IReadOnlyList<SpecificationDocumentSectionsView>? sections = null)
    {
        // Ordinal comparison means hashes must match exactly, including case.
        var indexedPages = pages.Select(page => page.FactHash)
            .Concat((sections ?? []).Select(scan => scan.FactHash)).ToHashSet(StringComparer.Ordinal);
        // Facts of any other kind are always kept; page and section facts are dropped only when
        // their content hash matches a supplied view.
        return [.. facts.Where(fact => fact.Lookup.Kind is not ("document-page" or "document-sections") ||
            !indexedPages.Contains(ArtifactHash.Compute(Encoding.UTF8.GetBytes(fact.Content)).ToString()))];
    }

    public static IReadOnlyList<SpecificationDocumentSections> SelectedSections(
        IReadOnlyList<SpecificationCircuitFact> facts,
        IReadOnlyList<SpecificationDocumentSectionsView> sections)
    {
        // Only document-sections facts count here, and the result follows the order of sections,
        // not of facts.
        var hashes = facts.Where(fact => fact.Lookup.Kind == "document-sections")
            .Select(fact => ArtifactHash.Compute(Encoding.UTF8.GetBytes(fact.Content)).ToString()).ToHashSet(StringComparer.Ordinal);
        return [.. sections.Where(scan => hashes.Contains(scan.FactHash)).Select(scan => scan.Scan)];
    }

    internal sealed record PageSource(string Hash, string FileName);
    internal sealed record IndexedPage(int SourceIndex, int Page);
    internal sealed record SourcePageIndex(
        IReadOnlyList<PageSource> Sources,
        IReadOnlyList<IndexedPage> Pages);

    private sealed record SearchSource(string SourceHash, int PageCount, string Extractor);

    /// <summary>
    /// CoveragePageIndex builds both the source list and its lookup keys through this method, so
    /// they stay equal.
    /// </summary>
    internal static PageSource Page(
        SpecificationDocumentPageView page)
        => new(page.Page.Source.Hash, page.Page.Source.FileName);

    private static SearchSource Source(SpecificationDocumentSearchCoverage search)
        => new(search.Source.Hash, search.PageCount, search.Extractor);
}
