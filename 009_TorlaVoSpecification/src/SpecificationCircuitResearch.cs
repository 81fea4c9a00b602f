namespace TorlaVo.Specification;

/// <summary>A library part considered for a research role, by the hash of the fact that inspected it.</summary>
public sealed record SpecificationResearchCandidate(string FactHash, string Library, string Name);

/// <summary>
/// A source passage cited for a role or function: the candidate it concerns, if any, the page
/// fact and physical page, the quote at its character start, and how it bears on the role.
/// </summary>
public sealed record SpecificationResearchEvidence(
    string? CandidateHash,
    string PageHash,
    int Page,
    int Start,
    string Quote,
    SpecificationDocumentSource Source,
    string Relationship,
    string Interpretation,
    IReadOnlyList<string> Conditions)
{
    /// <summary>True when a page read under PageHash still holds Quote at Start.</summary>
    public bool Matches(IReadOnlyList<SpecificationDocumentPageView> pages) =>
        pages.Any(view => view.FactHash == PageHash && Start >= 0 && Start <= view.Page.Text.Length &&
            view.Page.Text.AsSpan(Start).StartsWith(Quote, StringComparison.Ordinal));
}

/// <summary>One function a role must fulfil, its open issues, cited passages and the reads still pending.</summary>
public sealed record SpecificationResearchFunction(
    string Id,
    string Need,
    IReadOnlyList<string> OpenIssues,
    IReadOnlyList<SpecificationResearchEvidence> Evidence,
    IReadOnlyList<SpecificationCircuitLookup> NextReads);

/// <summary>
/// One role of the circuit, with the user request it answers, the parts considered, open issues,
/// the searches still to run, and the passages cited for the role and for its functions.
/// </summary>
public sealed record SpecificationResearchRole(
    string Id,
    string Need,
    string RequestQuote,
    IReadOnlyList<SpecificationResearchCandidate> Candidates,
    IReadOnlyList<string> OpenIssues,
    IReadOnlyList<string> NextSearches,
    IReadOnlyList<SpecificationResearchEvidence>? Evidence,
    IReadOnlyList<SpecificationResearchFunction>? Functions)
{
    /// <summary>The role's own passages followed by those of its functions.</summary>
    public IEnumerable<SpecificationResearchEvidence> GetEvidence() =>
        (Evidence ?? []).Concat((Functions ?? []).SelectMany(function => function.Evidence));
}

/// <summary>The research map of a circuit conversation: its roles and what was found for them.</summary>
public sealed record SpecificationCircuitResearch(IReadOnlyList<SpecificationResearchRole> Roles)
{
    /// <summary>Checks that roles and, within each role, functions are present and named once.</summary>
    public void Validate()
    {
        if (Roles is null || Roles.Any(role => role is null || string.IsNullOrWhiteSpace(role.Id) ||
                role.Candidates is null || role.OpenIssues is null || role.NextSearches is null ||
                (role.Functions ?? []).Any(function => function is null || string.IsNullOrWhiteSpace(function.Id) ||
                    function.Evidence is null || function.OpenIssues is null || function.NextReads is null) ||
                (role.Functions ?? []).DistinctBy(function => function.Id).Count() != (role.Functions?.Count ?? 0)) ||
            Roles.DistinctBy(role => role.Id).Count() != Roles.Count)
            throw new InvalidDataException("The circuit research map is invalid.");
    }
}
