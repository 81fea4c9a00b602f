/*
 * Answers document lookups against the readable documents captured in a specification snapshot and
 * returns each answer as a JSON-serialized fact. A lookup is handled by its kind: a search over
 * titles, file names and locators, a text find across a window of pages, a section-heading scan,
 * or a read of one page. PDFs are opened with PdfPig and read page by page. Other formats are
 * decoded as strict UTF-8 and cut into 12,000-character segments that act as pages. Before any
 * content is read, its bytes are checked against their size limit and recorded hash. Static
 * helpers read earlier facts and propose a follow-up lookup, such as the page of the first match
 * or the next unscanned page.
 */
using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace TorlaVo.AI.Specification;

public sealed class SpecificationCircuitDocuments {
    /// <summary>
    /// Largest segment size and the cap on page text that is returned or searched; the extractor
    /// labels below state the same 12000 as a literal.
    /// </summary>
    const int SegmentLength = 12_000;
    /// <summary>
    /// Without a selected source this holds one entry per distinct document hash; with one, it
    /// holds only that required document.
    /// </summary>
    readonly SpecificationReadableDocument[] _sources;
    readonly IReadOnlyList<string> _problems;

    public SpecificationCircuitDocuments(SpecificationSnapshot snapshot,
        SpecificationDocumentSource? selectedSource = null,
        string? evidenceHash = null) {
        var all = new SpecificationReadableDocuments(snapshot);
        _sources = selectedSource is null
            ? all.Entries.DistinctBy(static source => source.Document.Hash).ToArray()
            : [SpecificationReadableDocuments.Require(snapshot, selectedSource, evidenceHash)];
        // Problems always come from the full readable set, even when a single source is selected,
        // so searches still report them.
        _problems = all.Problems;
    }
    public int Count => _sources.Length;
    public IReadOnlyList<string> Problems => _problems;
    internal bool HasSource(string hash) => _sources.Any(source => source.Document.Hash == hash);
    /// <summary>
    /// Checks cancellation and validates the lookup before dispatching on its kind; find and
    /// sections return early, and every other non-search kind reads one page.
    /// </summary>
    public SpecificationCircuitFact Read(SpecificationCircuitLookup lookup,
        CancellationToken token = default) {
        token.ThrowIfCancellationRequested();
        SpecificationDocumentExploration.ValidateLookup(lookup);
        if (lookup.Kind == "document-image")
            throw new InvalidOperationException(
                "Use the captured-page visual renderer to read image bytes.");
        object result;
        // A query of "*" matches every source; otherwise it is a case-insensitive substring test
        // on title, file name and locator joined by spaces, so a query can span two adjacent
        // fields.
        if (lookup.Kind == "document-search") {
            var matches = _sources.Where(
                source => lookup.Query == "*"
                          || $"{source.Document.Title} {source.Document.FileName} {source.Document.Locator}"
                              .Contains(lookup.Query!, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Lists at most 20 documents but reports the full match and source counts, plus up to
            // five problems or null when there are none.
            result = new SpecificationDocumentSearch(
                matches.Take(20).Select(static source => source.Document).ToArray(),
                matches.Length, _sources.Length,
                _problems.Count == 0 ? null : _problems.Take(5).ToArray());
        } else {
            // Because sources are distinct by hash, at most one entry can match; an unknown hash
            // is rejected here.
            var source = _sources.SingleOrDefault(item => item.Document.Hash == lookup.SourceHash)
                         ?? throw new InvalidDataException(
                             "The requested document is not captured in this specification.");
            var content = source.Content;
            // Integrity gate before any parsing: empty content, content over the per-file-name
            // byte limit, or a hash mismatch with the recorded identity all fail.
            if (content.Length < 1
                || content.Length > SpecificationEvidence.SourceByteLimit(source.Document.FileName)
                || ArtifactHash.Compute(content).ToString()
                != source.Document.Hash)
                throw new InvalidDataException(
                    "The captured document bytes do not match their recorded identity.");
            // Both kinds use Page as the first page of their window; the null-forgiving access
            // throws if Page is null.
            if (lookup.Kind == "document-find") return CreateFact(lookup, Find(source,
                lookup.Query!, lookup.Page!.Value, token), token);
            if (lookup.Kind == "document-sections") return CreateFact(lookup,
                Sections(source, lookup.Page!.Value, token), token);
            var requested = lookup.Page!.Value;
            string text;
            int found;
            string extractor;
            if (source.Document.Format == "pdf") {
                try {
                    using var document = PdfDocument.Open(content);
                    found = document.NumberOfPages;
                    // Rejects a page beyond the last one and documents with more than 10,000
                    // pages.
                    if (requested > found || found > 10_000)
                        throw new InvalidDataException(
                            "Choose an existing PDF page within the document budget.");
                    text = ReadPdfText(document.GetPage(requested));
                    extractor = PdfExtractor;
                }
                catch (PdfDocumentFormatException e) {
                    throw new InvalidDataException(
                        "This captured PDF could not be read. Inspect the original document or capture a readable text source.",
                        e);
                }
            } else {
                string value;
                try {
                    // The throwing decoder turns invalid bytes into an exception instead of
                    // replacement characters; a leading BOM is trimmed so it does not count toward
                    // segment 1.
                    value = new UTF8Encoding(false, true).GetString(content).TrimStart('\uFEFF');
                }
                catch (DecoderFallbackException e) {
                    throw new InvalidDataException(
                        "Capture a UTF-8 text source to read its text segments.", e);
                }
                (found, text) = ReadTextSegment(value, requested);
                extractor = "UTF-8 text segments v1 · up to 12000 characters per segment";
            }

            // Text segments never exceed SegmentLength, so only PDF pages can be cut here; the
            // flag records that text was dropped.
            var truncated = text.Length > SegmentLength;
            result = new SpecificationDocumentPage(source.Document, requested, found,
                text[..Math.Min(text.Length, SegmentLength)], truncated,
                extractor);
        }

        return CreateFact(lookup, result, token);
    }

    /// <summary>
    /// The label embeds the PdfPig assembly version, and ContinueSearch only reuses earlier scans
    /// whose extractor label matches exactly.
    /// </summary>
    static string PdfExtractor {
        get {
            var v = typeof(PdfDocument).Assembly.GetName().Version;
            return "PdfPig " + v + " · content-order text v2, inferred spacing, no OCR or table reconstruction";
        }
    }

    static string ReadPdfText(Page page) =>
        ContentOrderTextExtractor.GetText(page).ReplaceLineEndings("\n");

    /// <summary>
    /// Oversized JSON, over 40,000 characters, is rejected rather than truncated, so callers must
    /// narrow the request.
    /// </summary>
    static SpecificationCircuitFact CreateFact(SpecificationCircuitLookup lookup, object result,
        CancellationToken token) {
        token.ThrowIfCancellationRequested();
        var json = System.Text.Json.JsonSerializer.Serialize(result,
            SpecificationCircuitAssistant.JsonOptions);
        if (json.Length > 40_000)
            throw new InvalidDataException(
                "This document response exceeds the conversation budget. Narrow the source search.");
        return new SpecificationCircuitFact(lookup, json);
    }

    /// <summary>
    /// Walks the whole text every call and returns the total segment count together with the
    /// requested segment. A cut that would end on a high surrogate while more text follows is moved
    /// back one so the pair stays together. Example: 25,000 characters give segments of 12,000,
    /// 12,000 and 1,000, so the count is 3. Empty text yields no segments; asking for segment 1
    /// then returns (1, "") and anything else throws.
    /// </summary>
    static (int Count, string Text) ReadTextSegment(string text, int requested) {
        var found = 0;
        string? selected = null;
        for (var start = 0; start < text.Length;) {
            var length = Math.Min(SegmentLength, text.Length - start);
            if (start + length < text.Length && char.IsHighSurrogate(text[start + length - 1])) length--;
            found++;
            if (found == requested) selected = text.Substring(start, length);
            start += length;
        }

        return found == 0 && requested == 1 ? (1, "") :
            selected is null ? throw new InvalidDataException("Choose an existing text segment.")
            : (found, selected);
    }

    /// <summary>
    /// After a find, proposes reading the page of the first match; with no matches it proposes page
    /// 1 only when the document has exactly one page, otherwise null.
    /// </summary>
    internal static SpecificationCircuitLookup? ContextPage(SpecificationCircuitFact fact) {
        if (fact.Lookup.Kind != "document-find") return null;
        var search = new SpecificationDocumentExploration([fact], null, null, null)
            .TextSearches
            .SingleOrDefault();
        if (search is null) return null;
        if (search.Matches.Count > 0) return new SpecificationCircuitLookup(
            "document-page", null, null, null, search.Find.Source.Hash,
            search.Matches[0].Match.Page);
        return search.Find.PageCount != 1 ? null : new SpecificationCircuitLookup(
            "document-page", null, null, null, search.Find.Source.Hash, 1);
    }

    /// <summary>
    /// After a find with no matches, follows NextPage through earlier finds of the same source,
    /// query, page count and extractor. A covered window with a match yields a read of its first
    /// match page, an uncovered page yields a new find starting there, and reaching the end yields
    /// null. Example: pages 1–32 are empty and an earlier fact covers 33–64 with a match on 40, so
    /// the result is a page read of 40.
    /// </summary>
    internal static SpecificationCircuitLookup? ContinueSearch(SpecificationCircuitFact fact,
        IReadOnlyList<SpecificationCircuitFact> facts) {
        if (fact.Lookup.Kind != "document-find") return null;
        var current = new SpecificationDocumentExploration([fact], null, null, null).TextSearches
            .SingleOrDefault()?.Find;
        if (current is null || current.Matches.Count > 0) return null;
        var scanned = new SpecificationDocumentExploration(facts, null, null, null)
            .TextSearches.Select(search => search.Find)
            .Where(search => search.Source == current.Source
                             && search.Query == current.Query
                             && search.PageCount == current.PageCount
                             && search.Extractor == current.Extractor).ToArray();
        var next = current.NextPage;
        while (next is { } page) {
            var result = scanned.FirstOrDefault(search =>
                search.FirstPage <= page && search.LastPage >= page);
            if (result is null) return new SpecificationCircuitLookup(
                "document-find", current.Query, null, null, current.Source.Hash, page);
            if (result.Matches.Count > 0) return new SpecificationCircuitLookup(
                "document-page", null, null, null, result.Source.Hash,
                result.Matches[0].Page);
            next = result.NextPage;
        }

        return null;
    }

    static SpecificationDocumentFind Find(SpecificationReadableDocument source, string query,
        int first, CancellationToken token) {
        // The PDF stays open while the page delegate is used, and the inner Find consumes it fully
        // before this scope disposes the document.
        if (source.Document.Format == "pdf") {
            try {
                using var document = PdfDocument.Open(source.Content);
                return Find(source, query, first, document.NumberOfPages,
                    page => ReadPdfText(document.GetPage(page)), PdfExtractor, token);
            } catch (PdfDocumentFormatException e) {
                throw new InvalidDataException(
                    "This captured PDF could not be searched. Inspect the original document or capture readable text.",
                    e);
            }
        }

        string text;
        try {
            text = new UTF8Encoding(false, true).GetString(source.Content).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException e) {
            throw new InvalidDataException("Capture a UTF-8 text source to search its text segments.", e);
        }

        // Counting through ReadTextSegment(text, first) throws when first is not an existing
        // segment; each later page read splits the full text again.
        return Find(source, query, first, ReadTextSegment(text, first).Count,
            page => ReadTextSegment(text, page).Text,
            "UTF-8 text segments v1 · up to 12000 characters per segment", token);
    }

    /// <summary>
    /// After a PDF page read, proposes a section scan from page 1; other formats, or a fact without
    /// a page, give null.
    /// </summary>
    internal static SpecificationCircuitLookup? ContextSections(SpecificationCircuitFact fact) {
        if (fact.Lookup.Kind != "document-page") return null;
        var page = new SpecificationDocumentExploration([fact], null, null, null).Pages.SingleOrDefault();
        return page?.Page.Source.Format != "pdf" ? null :
            new SpecificationCircuitLookup("document-sections", null, null, null,
                page!.Page.Source.Hash, 1);
    }

    /// <summary>
    /// Scans a window of up to 32 pages starting at first, collecting heading candidates and the
    /// pages that carry any visible letter.
    /// </summary>
    static SpecificationDocumentSections Sections(SpecificationReadableDocument source, int first,
        CancellationToken token) {
        if (source.Document.Format != "pdf")
            return TextSections(source, first, token);
        try {
            using var document = PdfDocument.Open(source.Content);
            var last = SectionEnd(document.NumberOfPages, first);
            var headings = new List<Heading>();
            var textPages = new HashSet<int>();
            for (var number = first; number <= last; number++) {
                token.ThrowIfCancellationRequested();
                var page = document.GetPage(number);
                // Pages with more than 100,000 letters are refused to bound the work.
                if (page.Letters.Count > 100_000)
                    throw new InvalidDataException(
                        "This page exceeds the source-section text budget. Read the selected page directly or inspect the original document.");
                if (page.Letters.Any(static letter => !string.IsNullOrWhiteSpace(letter.Value)))
                    textPages.Add(number);
                headings.AddRange(PdfHeadings(page, number, token));
            }

            // Text that appears on more distinct pages than max(2, half the window) is treated as
            // a running header and dropped. For a 32-page window the threshold is 16, so text on
            // 17 pages goes; for a 3-page window the text must appear on all 3.
            var repeated = headings.GroupBy(static heading => heading.Text, StringComparer.Ordinal)
                .Where(group => group.Select(static heading => heading.Page).Distinct().Count()
                                > Math.Max(2, (last - first + 1) / 2))
                .Select(static group => group.Key).ToHashSet(StringComparer.Ordinal);
            // Each page keeps its three largest distinct candidates, taking the higher one first
            // on equal size, then reorders them by descending Y into top-to-bottom order.
            var pages = Enumerable.Range(first, last - first + 1).Select(number =>
                new SpecificationDocumentSectionPage(number,
                    headings.Where(heading => heading.Page == number
                                              && !repeated.Contains(heading.Text))
                        .OrderByDescending(static heading => heading.Size)
                        .ThenByDescending(static heading => heading.Y)
                        .DistinctBy(static heading => heading.Text, StringComparer.Ordinal).Take(3)
                        .OrderByDescending(static heading => heading.Y)
                        .Select(static heading => heading.Text)
                        .ToArray(), textPages.Contains(number))).ToArray();
            return SectionResult(source, first, last, document.NumberOfPages, pages,
                $"PdfPig {typeof(PdfDocument).Assembly.GetName().Version} · heading candidates v1 from point size/bold text; running-header filtering; no OCR; navigation only");
        } catch (PdfDocumentFormatException e) {
            throw new InvalidDataException(
                "This captured PDF could not be scanned for section headings. Inspect the original document or capture readable text.",
                e);
        }
    }

    sealed record Heading(int Page, double Y, double Size, string Text);

    /// <summary>
    /// The baseline is the most common point size among visible letters, rounded to one decimal.
    /// Words in the bottom 6% of the page height are skipped, and words are grouped into lines by
    /// the rounded baseline Y of their first letter. A line of 4 to 180 characters counts as a
    /// heading when more than half its letters use a font name containing "bold" or its largest
    /// size is at least 1.15 times the baseline; with a baseline of 10, 11.5 qualifies.
    /// </summary>
    static List<Heading> PdfHeadings(Page page, int number, CancellationToken token) {
        var headings = new List<Heading>();
        var letters = page.Letters.Where(static letter => !string.IsNullOrWhiteSpace(letter.Value)).ToArray();
        if (letters.Length == 0) return headings;
        var baseline = letters.GroupBy(static letter => Math.Round(letter.PointSize, 1))
            .OrderByDescending(group => group.Count()).First().Key;
        foreach (var line in page.GetWords().Where(word => word.Letters.Count > 0
                     && word.BoundingBox.Bottom > page.Height * 0.06)
                     .GroupBy(static word => Math.Round(word.Letters[0].StartBaseLine.Y))) {
            token.ThrowIfCancellationRequested();
            var words = line.OrderBy(static word => word.BoundingBox.Left).ToArray();
            var text = string.Join(' ', words.Select(static word => word.Text));
            if (text.Length is < 4 or > 180) continue;
            var line0 = words.SelectMany(static word => word.Letters).ToArray();
            var size = line0.Max(static letter => letter.PointSize);
            var bold = line0.Count(static letter =>
                letter.FontName?.Contains("bold", StringComparison.OrdinalIgnoreCase) == true);
            if (bold > line0.Length / 2 || size >= baseline * 1.15)
                headings.Add(new Heading(number, line.Key, size, text));
        }

        return headings;
    }

    /// <summary>
    /// Uses the same segments as page reads. Trimmed non-blank lines starting with '#' become
    /// headings with the hashes stripped; when a segment has none, its leading lines serve instead,
    /// shortened and limited to three distinct titles.
    /// </summary>
    static SpecificationDocumentSections TextSections(SpecificationReadableDocument source,
        int first, CancellationToken token) {
        string text;
        try {
            text = new UTF8Encoding(false, true).GetString(source.Content).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException e) {
            throw new InvalidDataException("Capture a UTF-8 source to explore its text sections.", e);
        }

        var count = ReadTextSegment(text, first).Count;
        var last = SectionEnd(count, first);
        var pages = new List<SpecificationDocumentSectionPage>();
        for (var number = first; number <= last; number++) {
            token.ThrowIfCancellationRequested();
            var segment = ReadTextSegment(text, number).Text;
            var lines = segment.ReplaceLineEndings("\n").Split('\n').Select(static line => line.Trim())
                .Where(static line => line.Length > 0).ToArray();
            var headings = lines.Where(static line => line.StartsWith('#')).Select(
                static line => line.TrimStart('#').Trim()).Where(static line => line.Length > 0)
                .ToArray();
            var titles = (headings.Length == 0 ? lines : headings)
                .Select(Shorten).Distinct(StringComparer.Ordinal).Take(3).ToArray();
            pages.Add(new SpecificationDocumentSectionPage(number, titles,
                !string.IsNullOrWhiteSpace(segment)));
        }

        return SectionResult(source, first, last, count, pages,
            "UTF-8 text sections v1 · Markdown headings or leading lines in bounded segments; navigation only");
    }

    /// <summary>
    /// Lines reaching here are non-empty; the cut steps back one when it would split a surrogate
    /// pair.
    /// </summary>
    static string Shorten(string text) {
        var length = Math.Min(text.Length, 180);
        if (char.IsHighSurrogate(text[length - 1])) length--;
        return text[..length];
    }

    /// <summary>
    /// Returns the last page of a window of at most 32 pages: first 5 with 20 pages ends at 20, and
    /// first 5 with 100 pages ends at 36.
    /// </summary>
    static int SectionEnd(int count, int first) {
        if (first < 1 || first > count || count > 10_000)
            throw new InvalidDataException(
                "Choose an existing source page within the section-navigation budget.");
        return Math.Min(count, first + 32 - 1);
    }

    static SpecificationDocumentSections SectionResult(SpecificationReadableDocument source,
        int first, int last, int count, IReadOnlyList<SpecificationDocumentSectionPage> pages,
        string extractor) {
        var result = new SpecificationDocumentSections(source.Document, first, last, count,
            last < count ? last + 1 : null, pages, extractor);
        result.Validate();
        return result;
    }

    /// <summary>
    /// Scans up to 32 pages from first and stops early at 12 matches, taking only the first
    /// case-insensitive occurrence on each page. Since scanned is the last page actually read,
    /// NextPage resumes right after an early stop.
    /// </summary>
    static SpecificationDocumentFind Find(SpecificationReadableDocument source, string query,
        int first, int count, Func<int, string> read, string extractor, CancellationToken token) {
        if (count > 10_000 || first > count) throw new InvalidDataException(
            "Choose an existing source page within the document budget.");
        var matches = new List<SpecificationDocumentMatch>();
        var truncated = new List<int>();
        var scanned = first;
        for (var page = first;
             page <= Math.Min(count, first + 32 - 1); page++) {
            token.ThrowIfCancellationRequested();
            var text = read(page);
            scanned = page;
            if (text.Length > SegmentLength) {
                truncated.Add(page);
                text = text[..SegmentLength];
            }

            var position = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            if (position < 0) continue;
            // The snippet starts 100 characters before the match and spans up to 400; a match at
            // 500 gives 400 to 800.
            var start = Math.Max(0, position - 100);
            var end = Math.Min(text.Length, start + 400);
            // Moving start back over a low surrogate can make the span 401, which the next line
            // trims, and the end is kept off a lone high surrogate.
            if (start > 0 && char.IsLowSurrogate(text[start])) start--;
            if (end - start > 400) end--;
            if (end < text.Length && char.IsHighSurrogate(text[end - 1])) end--;
            matches.Add(new SpecificationDocumentMatch(page, start, text[start..end]));
            if (matches.Count == 12) break;
        }

        var result = new SpecificationDocumentFind(source.Document, query, first, scanned, count,
            scanned < count ? scanned + 1 : null, truncated.AsReadOnly(), matches.AsReadOnly(),
            extractor);
        result.Validate();
        return result;
    }
}
