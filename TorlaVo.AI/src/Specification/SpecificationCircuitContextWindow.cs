/*
 * Builds a size-bounded view of gathered facts, document pages and quoted research passages for
 * one request. The constructor ranks and trims facts, keeps the page views whose document-page
 * facts survived, then retains research evidence passages from pages that were not kept. Fit
 * assembles the context through a caller callback and rebuilds the window with about a quarter
 * fewer facts each pass until the text fits. The set of visible passages built in the constructor
 * is what ValidateEvidence checks proposed citations against. RecentReads turns recent exchanges
 * into the lookups that the selection methods rank first.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>Keeps a selected subset of gathered facts, source pages and quoted passages within fixed request size limits.</summary>
internal sealed class SpecificationCircuitContextWindow
{
    /// <summary>
    /// Default and upper bound for the fact count. Passing more facts than this turns on windowing,
    /// and SelectInspections trims to it.
    /// </summary>
    internal const int MaximumFacts = 64;
    /// <summary>
    /// Budget on the summed Content length that SelectFacts admits. It only applies when the window
    /// is windowed.
    /// </summary>
    internal const int MaximumFactCharacters = 120000;
    /// <summary>
    /// Limit on the assembled context length, used by Fit and by RequestView.Fits.
    /// </summary>
    internal const int MaximumContextCharacters = 240000;
    /// <summary>
    /// Holds (page hash, excerpt index) pairs for every passage of the kept Pages plus each
    /// retained passage; ValidateEvidence rejects any citation not in this set.
    /// </summary>
    private readonly HashSet<(string PageReference, int ExcerptIndex)> _visiblePassages;

    public SpecificationCircuitContextWindow(
        IReadOnlyList<SpecificationCircuitFact> facts,
        IReadOnlyList<SpecificationDocumentPageView> pages,
        SpecificationCircuitResearch? research,
        IReadOnlyList<SpecificationCircuitLookup> recentReads,
        int maximumPages = int.MaxValue, int? maximumFacts = null)
    {
        // A null maximumFacts means MaximumFacts. Any explicit value outside 0 through 64 throws.
        ArgumentOutOfRangeException.ThrowIfNegative(maximumFacts ?? MaximumFacts);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumFacts ?? MaximumFacts, MaximumFacts);

        LibraryInspections = SpecificationCircuitLibraryContext.Create(facts, research);
        // An explicit limit always forces windowing, even for a short fact list. Without
        // windowing, Facts is the caller's list unchanged and no character budget applies.
        IsRequestSizeLimited = maximumFacts.HasValue;
        IsWindowed = facts.Count > MaximumFacts || IsRequestSizeLimited;
        Facts = IsWindowed
            ? SelectFacts(facts, research, recentReads, maximumFacts ?? MaximumFacts)
            : facts;
        // Page views are linked to facts by comparing FactHash with the UTF-8 content hash of
        // document-page facts, so a page is a candidate only when its fact was selected.
        var selectedHashes = Facts
            .Where(fact => fact.Lookup.Kind == "document-page")
            .Select(Hash)
            .ToHashSet(StringComparer.Ordinal);
        Pages = SelectPages(
            [.. pages.Where(page => selectedHashes.Contains(page.FactHash))],
            facts, recentReads, maximumPages);
        // This is recomputed from the trimmed Pages, so evidence on pages dropped by maximumPages
        // can still come back as retained passages.
        selectedHashes = Pages.Select(page => page.FactHash).ToHashSet(StringComparer.Ordinal);
        var retained = new List<RetainedPassage>();
        // Each distinct piece of research evidence is kept only when its page is not already
        // shown, exactly one page view has that hash (Single throws on duplicates), and a parsed
        // passage starts at the same offset with the identical quote.
        foreach (var evidence in research?.Roles.SelectMany(role => role.GetEvidence()).Distinct()
                                     ?? [])
        {
            if (selectedHashes.Contains(evidence.PageHash) is false
                && evidence.Matches(pages) is true
                && pages.Single(item => item.FactHash == evidence.PageHash) is { } inspected
                && SpecificationResearchPassage.Read(inspected.Page.Text)
                       .FirstOrDefault(item => item.Start == evidence.Start
                                                && item.Text == evidence.Quote) is { } passage)
            {
                retained.Add(new(inspected.FactHash, passage.Index, passage.Start, passage.Text));
            }
        }

        // Record equality compares by value, so the same passage reached through several roles is
        // kept once.
        RetainedPassages = [.. retained.Distinct()];
        var citationHashes = selectedHashes.Concat(RetainedPassages.Select(passage => passage.PageRef))
            .ToHashSet(StringComparer.Ordinal);
        // Drawn from the full page list, so a page that supplies only a retained passage is still
        // citable.
        CitationPages = [.. pages.Where(page => citationHashes.Contains(page.FactHash))];
        _visiblePassages = Pages.SelectMany(page => SpecificationResearchPassage.Read(page.Page.Text)
                                   .Select(passage => (page.FactHash, passage.Index)))
                               .Concat(RetainedPassages.Select(passage => (passage.PageRef, passage.ExcerptIndex)))
                               .ToHashSet();
    }

    public IReadOnlyList<SpecificationCircuitFact> Facts { get; }
    public IReadOnlyList<SpecificationDocumentPageView> Pages { get; }
    public IReadOnlyList<SpecificationDocumentPageView> CitationPages { get; }
    public IReadOnlyList<RetainedPassage> RetainedPassages { get; }
    public SpecificationCircuitLibraryContext LibraryInspections { get; }
    public bool IsWindowed { get; }
    public bool IsRequestSizeLimited { get; }

    /// <summary>
    /// If the context is still too long once no facts remain, the oversized view is returned
    /// anyway; callers can detect this through Fits.
    /// </summary>
    public static RequestView Fit(IReadOnlyList<SpecificationCircuitFact> facts,
        IReadOnlyList<SpecificationDocumentPageView> pages,
        SpecificationCircuitResearch? research, IReadOnlyList<SpecificationCircuitLookup> recentReads,
        Func<SpecificationCircuitContextWindow, string> assemble,
        int maximumPages = int.MaxValue, int? maximumFacts = null, int reserveCharacters = 0)
    {
        // The reserve is room for text the caller adds later. It must stay below the limit so the
        // loop threshold stays positive.
        ArgumentOutOfRangeException.ThrowIfNegative(reserveCharacters);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(reserveCharacters, MaximumContextCharacters);

        var window = new SpecificationCircuitContextWindow(
            facts, pages, research, recentReads, maximumPages, maximumFacts);
        var view = new RequestView(window, assemble(window));
        while (view.Context.Length > MaximumContextCharacters - reserveCharacters
               && window.Facts.Count > 0)
        {
            // Removes a quarter of the current count, rounded up and at least one. For 64 facts,
            // (64+3)/4 = 16 gives 48; for 3, 6/4 = 1 gives 2; for 1, 1 is removed, giving 0 and
            // ending the loop.
            var reduced = window.Facts.Count - Math.Max(1, (window.Facts.Count + 3) / 4);
            window = new SpecificationCircuitContextWindow(
                facts, pages, research, recentReads, maximumPages,
                Math.Min(reduced, MaximumFacts));
            view = new RequestView(window, assemble(window));
        }
        return view;
    }

    /// <summary>
    /// Maps each retained passage to a path inside the research, such as
    /// /research/roles/0/evidence/2/quote or /research/roles/0/functions/1/evidence/0/quote.
    /// Passages are matched by page hash, start offset and quote text.
    /// </summary>
    public IReadOnlyList<RetainedPassageReference> ReferenceRetainedPassages(
        SpecificationCircuitResearch? research)
    {
        var paths = new Dictionary<(string PageReference, int Start, string Text), string>();
        for (var roleIndex = 0; roleIndex < (research?.Roles.Count ?? 0); roleIndex++)
        {
            var role = research!.Roles[roleIndex];
            // The invariant culture keeps the index digits independent of the current locale.
            var rolePath = string.Create(CultureInfo.InvariantCulture, $"/research/roles/{roleIndex}");
            // Role-level evidence is registered before that role's function evidence. TryAdd keeps
            // the first path for each key, so earlier roles and role-level entries win.
            Register(role.Evidence ?? [], rolePath);
            for (var functionIndex = 0;
                 functionIndex < (role.Functions?.Count ?? 0);
                 functionIndex++)
            {
                Register(role.Functions![functionIndex].Evidence,
                         rolePath + string.Create(CultureInfo.InvariantCulture,
                                                  $"/functions/{functionIndex}"));
            }
        }
        // Throws when the research given here has no evidence equal to a retained passage, for
        // example when it is not the research the window was built from.
        return [.. RetainedPassages.Select(passage =>
            new RetainedPassageReference(passage.PageRef, passage.ExcerptIndex, passage.Start,
                paths.TryGetValue((passage.PageRef, passage.Start, passage.Text), out var path)
                    ? path
                    : throw new InvalidDataException("A retained quotation is absent from the research context.")))];

        void Register(IReadOnlyList<SpecificationResearchEvidence> evidence, string path)
        {
            for (var evidenceIndex = 0; evidenceIndex < evidence.Count; evidenceIndex++)
            {
                var item = evidence[evidenceIndex];
                paths.TryAdd((item.PageHash, item.Start, item.Quote),
                             path + string.Create(CultureInfo.InvariantCulture,
                                                  $"/evidence/{evidenceIndex}/quote"));
            }
        }
    }

    /// <summary>
    /// An unwindowed window returns without checking anything.
    /// </summary>
    public void ValidateEvidence(SpecificationCircuitResearchProposal proposal)
    {
        if (IsWindowed is false)
        {
            return;
        }

        // Collects evidence from roles, from functions inside roles, and from function updates. An
        // item is invalid when it has no page reference or its (page, excerpt) pair is not
        // visible.
        var invalid = proposal.Roles.SelectMany(role => (role.Evidence ?? [])
                .Select(item => (Role: role.Id, Function: (string?)null, Evidence: item)))
            .Concat(proposal.Roles.SelectMany(role => (role.Functions ?? []).SelectMany(
                function => function.Evidence.Select(
                    item => (Role: role.Id, Function: (string?)function.Id, Evidence: item)))))
            .Concat((proposal.FunctionUpdates ?? []).SelectMany(update => update.Function.Evidence.Select(
                item => (update.Role, Function: (string?)update.Function.Id, Evidence: item))))
            .Where(item => item.Evidence.PageRef is null
                           || _visiblePassages.Contains((item.Evidence.PageRef, item.Evidence.ExcerptIndex)) is false)
            .ToArray();
        if (invalid.Length > 0)
        {
            // The message details at most three citations, lists the visible excerpt indices for
            // each cited page, and counts the rest.
            throw new InvalidDataException(
                "A proposed passage is outside this request's source view: "
                + string.Join("; ", invalid.Take(3).Select(item =>
                    $"role {item.Role}" + (item.Function is null ? "" : $", function {item.Function}")
                    + $", pageRef {item.Evidence.PageRef ?? "<missing>"}, excerptIndex {item.Evidence.ExcerptIndex}"
                    + (_visiblePassages.Where(passage => passage.PageReference == item.Evidence.PageRef)
                           .Select(passage => passage.ExcerptIndex).Order().ToArray() is { Length: > 0 } excerpts
                           ? ": this request contains only excerptIndex " + string.Join(", ", excerpts)
                           : ": no excerpts from this page are in this request")))
                + "." + (invalid.Length > 3
                    ? " There are " + (invalid.Length - 3) + " further out-of-view citations."
                    : "")
                + " Read the exact inspectedPages or retainedPassages text before citing it; another excerpt is not automatically equivalent. To cite hidden text, request document-page using this page's sourceHash and page from readPageIndex. The existing research is unchanged.");
        }
    }

    /// <summary>
    /// Reads at most four lookups from each of the last three responses, so at most 12. That
    /// matches the TakeLast(12) in RequestedLookups.
    /// </summary>
    public static IReadOnlyList<SpecificationCircuitLookup> RecentReads(
        IReadOnlyList<SpecificationCircuitExchange> exchanges)
    {
        var reads = new List<SpecificationCircuitLookup>();
        foreach (var exchange in exchanges.TakeLast(3))
        {
            try
            {
                // TryGetProperty throws InvalidOperationException when the root is not an object.
                // Such responses, like malformed JSON, are skipped, but lookups already added
                // before the failure stay in the list.
                using var document = JsonDocument.Parse(exchange.Response.Content);
                if (document.RootElement.TryGetProperty("lookups", out var lookups)
                    && lookups.ValueKind is JsonValueKind.Array)
                {
                    foreach (var lookup in lookups.EnumerateArray().Take(4))
                    {
                        // A JSON null deserializes to null and is ignored.
                        if (lookup.Deserialize<SpecificationCircuitLookup>(
                                SpecificationCircuitAssistant.JsonOptions)
                            is { } read)
                        {
                            reads.Add(read);
                        }
                    }
                }
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException)
            {
            }
        }
        return reads;
    }

    /// <summary>
    /// When trimming is needed, inspections whose RecordHash is cited as a role candidate come
    /// first, then the newest by array position, up to 64. The result keeps the original order.
    /// </summary>
    public static SpecificationLibraryItem[] SelectInspections(
        SpecificationLibraryItem[] inspections,
        SpecificationCircuitResearch? research)
    {
        if (inspections.Length <= MaximumFacts)
        {
            return inspections;
        }
        var cited = research?.Roles.SelectMany(role => role.Candidates)
                        .Select(candidate => candidate.FactHash)
                        .ToHashSet(StringComparer.Ordinal)
                    ?? [];
        var selected = inspections.Where(item => cited.Contains(item.RecordHash))
            .Concat(inspections.Reverse())
            .DistinctBy(item => item.RecordHash)
            .Take(MaximumFacts)
            .Select(item => item.RecordHash)
            .ToHashSet(StringComparer.Ordinal);
        return [.. inspections.Where(item => selected.Contains(item.RecordHash))];
    }

    /// <summary>
    /// Pages answering a requested lookup come first, newest first within each lookup, then the
    /// remaining newest pages. The output keeps the input order.
    /// </summary>
    private static SpecificationDocumentPageView[] SelectPages(SpecificationDocumentPageView[] pages,
        IReadOnlyList<SpecificationCircuitFact> facts,
        IReadOnlyList<SpecificationCircuitLookup> recentReads, int maximumPages)
    {
        if (pages.Length <= maximumPages)
        {
            return pages;
        }
        var requested = RequestedLookups(facts, recentReads);
        var selected = requested
            .SelectMany(lookup => pages.Reverse().Where(page => lookup == new SpecificationCircuitLookup(
                "document-page", null, null, null, page.Page.Source.Hash, page.Page.Page)))
            .Concat(pages.Reverse())
            .DistinctBy(page => page.FactHash)
            .Take(maximumPages)
            .Select(page => page.FactHash)
            .ToHashSet(StringComparer.Ordinal);
        return [.. pages.Where(page => selected.Contains(page.FactHash))];
    }

    private static SpecificationCircuitFact[] SelectFacts(
        IReadOnlyList<SpecificationCircuitFact> facts,
        SpecificationCircuitResearch? research,
        IReadOnlyList<SpecificationCircuitLookup> recentReads,
        int maximumFacts)
    {
        var requested = RequestedLookups(facts, recentReads);
        var candidates = research?.Roles.SelectMany(role => role.Candidates)
                             .Select(candidate => candidate.FactHash)
                             .ToHashSet(StringComparer.Ordinal)
                         ?? [];
        // Priority order: facts answering requested lookups, symbol facts whose content hash is a
        // research candidate, newest document-sections facts, then all facts from newest to
        // oldest. Distinct drops the repeats this concatenation produces.
        var ordered = requested.SelectMany(lookup =>
                facts.Reverse().Where(fact => fact.Lookup == lookup))
            .Concat(facts.Where(fact => fact.Lookup.Kind == "symbol"
                && candidates.Contains(Hash(fact))))
            .Concat(facts.Reverse().Where(fact => fact.Lookup.Kind == "document-sections"))
            .Concat(facts.Reverse())
            .Distinct();
        var selected = new HashSet<SpecificationCircuitFact>();
        var characters = 0;
        // Greedy fill. A fact that would exceed the budget is skipped, but later smaller ones can
        // still fit. With sizes 100000, 30000 and 15000, the first is taken, the second is skipped
        // at 130000, and the third is taken for a total of 115000.
        foreach (var fact in ordered)
        {
            if (selected.Count == maximumFacts)
            {
                break;
            }
            if (characters + fact.Content.Length <= MaximumFactCharacters)
            {
                selected.Add(fact);
                characters += fact.Content.Length;
            }
        }
        // Restores the original order. Distinct collapses equal facts that appear more than once
        // in the input.
        return [.. facts.Where(selected.Contains).Distinct()];
    }

    private static List<SpecificationCircuitLookup> RequestedLookups(
        IReadOnlyList<SpecificationCircuitFact> facts,
        IReadOnlyList<SpecificationCircuitLookup> recentReads)
    {
        var requested = new List<SpecificationCircuitLookup>();
        // Takes the newest twelve reads, newest first. After each read it adds the page lookups
        // derived from facts that answered it, so those pages rank right behind their read.
        foreach (var lookup in recentReads.TakeLast(12).Reverse().Distinct())
        {
            if (requested.Contains(lookup) is false)
            {
                requested.Add(lookup);
            }
            foreach (var fact in facts.Reverse().Where(fact => fact.Lookup == lookup))
            {
                try
                {
                    if (SpecificationCircuitDocuments.ContextPage(fact) is { } page
                        && requested.Contains(page) is false)
                    {
                        requested.Add(page);
                    }
                }
                catch (Exception exception) when (exception is InvalidDataException
                    or JsonException or InvalidOperationException)
                {
                }
            }
        }
        return requested;
    }

    /// <summary>
    /// Content hash of the UTF-8 bytes. It links facts to page views' FactHash and to research
    /// candidate hashes.
    /// </summary>
    private static string Hash(SpecificationCircuitFact fact) => ArtifactHash
        .Compute(Encoding.UTF8.GetBytes(fact.Content)).ToString();

    internal sealed record RetainedPassage(string PageRef, int ExcerptIndex, int Start, string Text);
    internal sealed record RetainedPassageReference(string PageRef, int ExcerptIndex, int Start,
        string TextPath);
    internal sealed record RequestView(SpecificationCircuitContextWindow Window, string Context)
    {
        /// <summary>
        /// Compares against the full limit and ignores any reserve that Fit used.
        /// </summary>
        public bool Fits => Context.Length <= MaximumContextCharacters;
    }
}
