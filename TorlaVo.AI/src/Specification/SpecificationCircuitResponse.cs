using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// One model reply of the circuit conversation, in the shape of SpecificationCircuitSchema: the
/// explanation, at most three questions, at most four lookups, a complete setup or null, the
/// research proposal or null, and the diagram observations when drawings were attached.
/// </summary>
public sealed record SpecificationCircuitResponse(
    string Message,
    IReadOnlyList<string> Questions,
    IReadOnlyList<SpecificationCircuitLookup> Lookups,
    SpecificationCircuitSetup? Setup,
    SpecificationCircuitResearchProposal? Research,
    IReadOnlyList<SpecificationDiagramObservation>? VisualObservations = null);

/// <summary>
/// The research the model proposes, by index: either a full map of roles, or (with roles: [])
/// one to four focused function updates applied by SpecificationCircuitFunctionUpdates.
/// </summary>
public sealed record SpecificationCircuitResearchProposal(
    IReadOnlyList<SpecificationResearchRoleProposal> Roles,
    IReadOnlyList<SpecificationResearchFunctionUpdate>? FunctionUpdates = null)
{
    /// <summary>
    /// Turns the indexes of a full roles map into a research map: requestIndex into the user
    /// requests, candidates into the inspected library items, and each evidence item's pageRef
    /// (or legacy pageIndex) and excerptIndex into the exact page passage and its source.
    /// </summary>
    public SpecificationCircuitResearch Bind(
        IReadOnlyList<string> requests,
        IReadOnlyList<SpecificationLibraryItem> inspections,
        IReadOnlyList<SpecificationDocumentPageView> pages,
        bool requirePageReference)
    {
        // A focused update is bound against the current map, never on its own.
        if (Roles is null || Roles.Count > 12 || FunctionUpdates is { Count: > 0 })
            throw new InvalidDataException("A research map needs at most twelve roles; never combine nonempty roles and functionUpdates.");
        var roles = new List<SpecificationResearchRole>();
        foreach (var role in Roles)
        {
            if (role is null || !Text(role.Id, 80) || !Text(role.Need, 300) ||
                role.Candidates is null || role.Candidates.Count > 4 || role.Candidates.Distinct().Count() != role.Candidates.Count ||
                role.OpenIssues is not { Count: >= 1 and <= 8 } || role.OpenIssues.Any(issue => !Text(issue, 1000)) ||
                role.NextSearches is not { Count: <= 4 } || role.NextSearches.Any(search => !Text(search, 160)) ||
                role.Evidence is { Count: > 8 } || role.Functions is { Count: > 6 })
                throw new InvalidDataException($"Research role {role?.Id}: the role does not follow the bounded research shape.");
            if (role.RequestIndex < 0 || role.RequestIndex >= requests.Count)
                throw new InvalidDataException($"Research role {role.Id}: requestIndex must select one of the supplied sourceRequests.");
            var candidates = role.Candidates.Select(index => index >= 0 && index < inspections.Count && inspections[index].Inspected
                    ? new SpecificationResearchCandidate(inspections[index].RecordHash, inspections[index].Library, inspections[index].Name)
                    : throw new InvalidDataException($"Research role {role.Id}: candidate {index} is not an index of inspectedSymbols."))
                .ToArray();
            roles.Add(new SpecificationResearchRole(
                role.Id, role.Need, requests[role.RequestIndex], candidates, [.. role.OpenIssues], [.. role.NextSearches],
                role.Evidence is null ? null : BindEvidence(role.Id, role.Evidence, role.Candidates, inspections, pages, requirePageReference),
                role.Functions is null ? null : [.. role.Functions.Select(function =>
                    BindFunction(role.Id, function, role.Candidates, inspections, pages, requirePageReference))]));
        }
        var research = new SpecificationCircuitResearch(roles);
        research.Validate();
        return research;
    }

    static SpecificationResearchFunction BindFunction(
        string role, SpecificationResearchFunctionProposal function, IReadOnlyList<int> candidates,
        IReadOnlyList<SpecificationLibraryItem> inspections, IReadOnlyList<SpecificationDocumentPageView> pages,
        bool requirePageReference)
    {
        if (function is null || !Text(function.Id, 80) || !Text(function.Need, 300) ||
            function.OpenIssues is not { Count: >= 1 and <= 6 } || function.OpenIssues.Any(issue => !Text(issue, 1000)) ||
            function.Evidence is not { Count: <= 16 } || function.NextReads is not { Count: <= 2 } ||
            function.NextReads.Any(read => read is null || !read.Kind.StartsWith("document-", StringComparison.Ordinal)) ||
            function.EvidenceRemovals is { } removals && (removals.Count > 16 || removals.Any(index => index is < 0 or > 15)))
            throw new InvalidDataException($"Research role {role}, function {function?.Id}: the function does not follow the bounded research shape.");
        return new SpecificationResearchFunction(
            function.Id, function.Need, [.. function.OpenIssues],
            BindEvidence(role, function.Evidence, candidates, inspections, pages, requirePageReference),
            [.. function.NextReads]);
    }

    static IReadOnlyList<SpecificationResearchEvidence> BindEvidence(
        string role, IReadOnlyList<SpecificationResearchEvidenceProposal> evidence, IReadOnlyList<int> candidates,
        IReadOnlyList<SpecificationLibraryItem> inspections, IReadOnlyList<SpecificationDocumentPageView> pages,
        bool requirePageReference)
    {
        var bound = new List<SpecificationResearchEvidence>();
        foreach (var item in evidence)
        {
            if (item is null || item.Relationship is not ("supports-role" or "conflicts-with-role" or "context-only") ||
                !Text(item.Interpretation, 2000) || item.Conditions is not { Count: >= 1 and <= 6 } ||
                item.Conditions.Any(condition => !Text(condition, 1000)))
                throw new InvalidDataException($"Research role {role}: an evidence item does not follow the bounded evidence shape.");
            // Evidence must name a candidate of the same role, by its inspectedSymbols index.
            if (!candidates.Contains(item.Candidate))
                throw new InvalidDataException($"Research role {role}: evidence must name a candidate of the same role.");
            // The page is found by its exact captured-page hash; the legacy position is accepted
            // only when the caller does not require a page reference.
            var page = item.PageRef is not null
                ? pages.FirstOrDefault(view => view.FactHash == item.PageRef)
                : !requirePageReference && item.PageIndex is { } position && position >= 0 && position < pages.Count
                    ? pages[position]
                    : null;
            if (page is null)
                throw new InvalidDataException($"Research role {role}: evidence must copy the exact pageRef of a page in inspectedPages.");
            var passages = SpecificationResearchPassage.Read(page.Page.Text);
            if (item.ExcerptIndex < 0 || item.ExcerptIndex >= passages.Count)
                throw new InvalidDataException($"Research role {role}: excerptIndex {item.ExcerptIndex} is not a passage of page {page.FactHash}.");
            var passage = passages[item.ExcerptIndex];
            bound.Add(new SpecificationResearchEvidence(
                inspections[item.Candidate].RecordHash, page.FactHash, page.Page.Page, passage.Start, passage.Text,
                page.Page.Source, item.Relationship, item.Interpretation, [.. item.Conditions]));
        }
        return bound;
    }

    static bool Text(string? value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum;
}

/// <summary>A proposed research role: the request it answers and its candidates, by index.</summary>
public sealed record SpecificationResearchRoleProposal(
    string Id,
    string Need,
    int RequestIndex,
    IReadOnlyList<int> Candidates,
    IReadOnlyList<string> OpenIssues,
    IReadOnlyList<string> NextSearches,
    IReadOnlyList<SpecificationResearchEvidenceProposal>? Evidence,
    IReadOnlyList<SpecificationResearchFunctionProposal>? Functions);

/// <summary>
/// A proposed function of a role; a replacement also names the removed evidence indexes and the
/// reason for removing them.
/// </summary>
public sealed record SpecificationResearchFunctionProposal(
    string Id,
    string Need,
    IReadOnlyList<string> OpenIssues,
    IReadOnlyList<SpecificationResearchEvidenceProposal> Evidence,
    IReadOnlyList<SpecificationCircuitLookup> NextReads,
    string? EvidenceChangeReason = null,
    IReadOnlyList<int>? EvidenceRemovals = null);

/// <summary>
/// A proposed citation: the candidate index, the captured page by pageRef (or the legacy
/// pageIndex), the passage by excerptIndex, and how it bears on the role.
/// </summary>
public sealed record SpecificationResearchEvidenceProposal(
    int Candidate,
    int ExcerptIndex,
    string Relationship,
    string Interpretation,
    IReadOnlyList<string> Conditions,
    string? PageRef = null,
    int? PageIndex = null);

/// <summary>A focused update of one function of an existing role, merged into or replacing its evidence.</summary>
public sealed record SpecificationResearchFunctionUpdate(
    string Role,
    SpecificationResearchFunctionProposal Function,
    string? EvidenceMode = null);

/// <summary>
/// One citable passage of a captured page: its zero-based index in the page's excerpts, its
/// character start in the page text and its exact text. Passages are the page's non-blank lines
/// without their surrounding whitespace, so Text always occurs in the page at Start.
/// </summary>
public sealed record SpecificationResearchPassage(int Index, int Start, string Text)
{
    public static IReadOnlyList<SpecificationResearchPassage> Read(string pageText)
    {
        var passages = new List<SpecificationResearchPassage>();
        var start = 0;
        while (start < pageText.Length)
        {
            var end = pageText.IndexOfAny(['\n', '\r'], start);
            if (end < 0) end = pageText.Length;
            var line = pageText.AsSpan(start, end - start);
            var trimmed = line.Trim();
            if (!trimmed.IsEmpty)
                passages.Add(new(passages.Count, start + line.Length - line.TrimStart().Length, trimmed.ToString()));
            start = end + 1;
        }
        return passages;
    }
}
