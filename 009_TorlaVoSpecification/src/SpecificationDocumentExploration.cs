/*
 * Rebuilds what a conversation has read from captured documents, working from stored facts. The
 * constructor keeps only document lookups and validates each one. It deserializes each fact's JSON
 * according to its kind and checks that the result answers its own lookup. Sources, problems,
 * pages, text searches and section scans are collected along the way, each identified by the hash
 * of its fact content. Retained visuals must point at a page read here. Selected and
 * SearchCoverage are worked out on each access from the finished lists.
 */
using System.Text;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>
/// The captured-source reading of a circuit conversation, rebuilt from its document facts: the
/// sources found and capture problems, the pages read, the text searches and section scans with
/// what they covered, and the retained page visuals. Every fact must agree with the lookup that
/// produced it.
/// </summary>
public sealed class SpecificationDocumentExploration
{
    /// <summary>
    /// Web defaults match camelCase property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Read only by Selected; null means the most recently read page is chosen.
    /// </summary>
    private readonly SpecificationCircuitLookup? _selected;

    public SpecificationDocumentExploration(
        IReadOnlyList<SpecificationCircuitFact> facts,
        SpecificationCircuitLookup? selected = null,
        IReadOnlyList<SpecificationCircuitVisual>? visuals = null,
        IReadOnlyList<string>? problems = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        _selected = selected;
        var sources = new List<SpecificationDocumentSource>();
        var found = new List<string>(problems ?? []);
        var pages = new List<SpecificationDocumentPageView>();
        // Text searches wait here as tuples because each match view needs the full page list,
        // which is only complete after the loop.
        var finds = new List<(SpecificationCircuitLookup Lookup, SpecificationDocumentFind Find, string Hash)>();
        var sections = new List<SpecificationDocumentSectionsView>();
        // Image lookups pass this filter and are validated, but no case handles them, so they add
        // nothing.
        foreach (var fact in facts.Where(fact => IsDocumentLookup(fact.Lookup)))
        {
            var lookup = fact.Lookup;
            ValidateLookup(lookup);
            // Two facts with identical content get the same hash, so repeated reads of a page,
            // search or scan are stored once.
            var hash = ArtifactHash.Compute(Encoding.UTF8.GetBytes(fact.Content)).ToString();
            switch (lookup.Kind)
            {
                case "document-search":
                    var search = Read<SpecificationDocumentSearch>(fact);
                    // Each listed source counts as a match, and the matches cannot outnumber all
                    // sources. For example, 3 listed sources with MatchCount 5 and SourceCount 40
                    // passes, while MatchCount 2 with 3 listed sources fails.
                    if (search.Sources is null || search.MatchCount < search.Sources.Count || search.SourceCount < search.MatchCount)
                        throw new InvalidDataException("A captured-source search result is inconsistent.");
                    sources.AddRange(search.Sources);
                    found.AddRange(search.Problems ?? []);
                    break;
                case "document-page":
                    var page = Read<SpecificationDocumentPage>(fact);
                    // The page must be the one requested and must lie within the source's page
                    // count.
                    if (page.Source?.Hash != lookup.SourceHash || page.Page != lookup.Page || page.Page > page.PageCount || page.Text is null)
                        throw new InvalidDataException("A source page does not answer its lookup.");
                    sources.Add(page.Source);
                    if (pages.All(item => item.FactHash != hash)) pages.Add(new(lookup, page, hash));
                    break;
                case "document-find":
                    var find = Read<SpecificationDocumentFind>(fact);
                    // Validate runs first, so Source is known to be non-null before its hash is
                    // compared.
                    find.Validate();
                    // For a text search, the lookup's page is the first page of the searched
                    // window.
                    if (find.Source.Hash != lookup.SourceHash || find.Query != lookup.Query || find.FirstPage != lookup.Page)
                        throw new InvalidDataException("A source search does not answer its lookup.");
                    sources.Add(find.Source);
                    if (finds.All(item => item.Hash != hash)) finds.Add((lookup, find, hash));
                    break;
                case "document-sections":
                    var scan = Read<SpecificationDocumentSections>(fact);
                    scan.Validate();
                    if (scan.Source.Hash != lookup.SourceHash || scan.FirstPage != lookup.Page)
                        throw new InvalidDataException("A section scan does not answer its lookup.");
                    sources.Add(scan.Source);
                    if (sections.All(item => item.FactHash != hash)) sections.Add(new(lookup, scan, hash));
                    break;
            }
        }
        // Each visual shows one page read in this conversation.
        if (visuals?.Any(visual => pages.All(page => page.FactHash != visual.PageHash)) == true)
            throw new InvalidDataException("A retained circuit visual does not show a page read here.");
        Visuals = visuals ?? [];
        Sources = sources.DistinctBy(source => source.Hash).ToArray();
        Problems = found.Distinct(StringComparer.Ordinal).ToArray();
        Pages = pages;
        TextSearches = finds.Select(item => new SpecificationDocumentTextSearch(item.Lookup, item.Find, item.Hash,
            item.Find.Matches.Select(match => new SpecificationDocumentMatchView(item.Find.Source, match, pages)).ToArray())).ToArray();
        SectionScans = sections;
    }

    public IReadOnlyList<SpecificationDocumentSource> Sources { get; }
    public IReadOnlyList<string> Problems { get; }
    public IReadOnlyList<SpecificationDocumentPageView> Pages { get; }
    public IReadOnlyList<SpecificationDocumentTextSearch> TextSearches { get; }
    public IReadOnlyList<SpecificationDocumentSectionsView> SectionScans { get; }
    public IReadOnlyList<SpecificationCircuitVisual> Visuals { get; }

    /// <summary>The page of the selected lookup, or the page read last when none was selected.</summary>
    public SpecificationDocumentPageView Selected =>
        (_selected is null ? Pages.LastOrDefault() : Pages.LastOrDefault(page => page.Lookup == _selected))
        ?? throw new InvalidOperationException("No captured source page has been read.");

    /// <summary>
    /// The coverage of each query in each source: searches with the same source, query, page count
    /// and extractor are merged into ranges, in the order the queries were first searched.
    /// </summary>
    public IReadOnlyList<SpecificationDocumentSearchCoverage> SearchCoverage => TextSearches
        .GroupBy(search => (search.Find.Source.Hash, search.Find.Query, search.Find.PageCount, search.Find.Extractor))
        .Select(group =>
        {
            var ranges = new List<SpecificationDocumentPageRange>();
            foreach (var find in group.Select(search => search.Find).OrderBy(find => find.FirstPage))
            {
                // Sorted windows merge when they overlap or touch. For example, 1–32 and 33–64
                // become 1–64, while 1–32 and 40–50 stay as two ranges.
                if (ranges.Count > 0 && find.FirstPage <= ranges[^1].Last + 1)
                    ranges[^1] = ranges[^1] with { Last = Math.Max(ranges[^1].Last, find.LastPage) };
                else
                    ranges.Add(new(find.FirstPage, find.LastPage));
            }
            // Only the first range is checked. Ranges [5–10] give 1. Ranges [1–32] and [40–50]
            // with PageCount 100 give 33. A single range [1–100] gives null.
            int? next = ranges[0].First > 1 ? 1 : ranges[0].Last < group.Key.PageCount ? ranges[0].Last + 1 : null;
            // Grouping keeps the order of first appearance, so the reported source and query come
            // from the earliest search in the group.
            var first = group.First().Find;
            return new SpecificationDocumentSearchCoverage(first.Source, first.Query, first.PageCount, first.Extractor, ranges,
                group.SelectMany(search => search.Find.Matches.Select(match => match.Page)).Distinct().Order().ToArray(),
                group.SelectMany(search => search.Find.TruncatedPages).Distinct().Order().ToArray(), next);
        }).ToArray();

    /// <summary>
    /// Image lookups count as document lookups even though the constructor reads nothing from them.
    /// </summary>
    public static bool IsDocumentLookup(SpecificationCircuitLookup lookup) =>
        lookup.Kind is "document-search" or "document-find" or "document-page" or "document-sections" or "document-image";

    /// <summary>
    /// A document lookup names only what its kind uses: a name search has a query of at most 200
    /// characters and no source; a text search has a query, a source hash and a first page; a page,
    /// section scan or image read has a source hash and a page.
    /// </summary>
    public static void ValidateLookup(SpecificationCircuitLookup lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        // A query must be non-blank, at most 200 characters long and free of control characters.
        static bool Query(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 200 && !value.Any(char.IsControl);
        static bool Source(string? value) => ArtifactHash.TryParse(value, out _);
        // Every document lookup must leave Library and Name empty; an unrecognised kind fails.
        var valid = lookup.Library is null && lookup.Name is null && lookup.Kind switch
        {
            "document-search" => Query(lookup.Query) && lookup.SourceHash is null && lookup.Page is null,
            "document-find" => Query(lookup.Query) && Source(lookup.SourceHash) && lookup.Page is >= 1 and <= 10_000,
            "document-page" or "document-sections" or "document-image" => lookup.Query is null && Source(lookup.SourceHash) && lookup.Page is >= 1 and <= 10_000,
            _ => false
        };
        if (!valid)
            throw new InvalidDataException("Request a captured document by name, or search, read, scan or view one page of a captured source.");
    }

    /// <summary>
    /// JSON that is literally null becomes an InvalidDataException, and parse errors are wrapped,
    /// so callers handle a single exception type for unreadable facts.
    /// </summary>
    private static T Read<T>(SpecificationCircuitFact fact)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(fact.Content, ReadOptions) ?? throw new InvalidDataException("A captured-source result is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("A captured-source result cannot be read.", exception);
        }
    }
}
