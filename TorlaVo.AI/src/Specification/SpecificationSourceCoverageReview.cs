using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// The source reviewer's verdict on a proposed answer or research update: covered, read-more,
/// revise or limited, with its message, questions, document lookups, the requested functions
/// missing from the research, and one check per bound research function.
/// </summary>
public sealed record SpecificationSourceCoverageReview(
    string Outcome,
    string Message,
    IReadOnlyList<string> Questions,
    IReadOnlyList<SpecificationCircuitLookup> Lookups)
{
    /// <summary>Empty when a reply of an older contract leaves the field out.</summary>
    public IReadOnlyList<FunctionGap> FunctionGaps { get; init; } = [];

    /// <summary>Empty when a reply of an older contract leaves the field out.</summary>
    public IReadOnlyList<FunctionCheck> FunctionChecks { get; init; } = [];

    /// <summary>Set from the request's reviewPurpose when the review answered a research update.</summary>
    public bool IsResearchUpdate { get; init; }

    /// <summary>A requested function absent from an existing role, with the user text asking for it.</summary>
    public sealed record FunctionGap(string Role, string Need, string RequestQuote);

    /// <summary>
    /// One bound function's classification: requested (with the quoted request) or outside the
    /// request (empty quote), the reviewer's reason and its own citation support.
    /// </summary>
    public sealed record FunctionCheck(
        string Role,
        string Function,
        string Scope,
        string RequestQuote,
        string Reason,
        SpecificationSourceFunctionSupport? Support = null);
}

/// <summary>How far a function's own evidence supports it, and the supporting evidence indexes.</summary>
public sealed record SpecificationSourceFunctionSupport(string Verdict, IReadOnlyList<int> EvidenceIndices);

/// <summary>The source work still owed after a review.</summary>
public static class SpecificationCircuitSourceWork
{
    /// <summary>An unresolved research function, by its role and function IDs, and what is still asked of it.</summary>
    public sealed record Question(string Role, string Function, string Text);
}

/// <summary>The retained source assessment offered to the narrative review as one evidence item.</summary>
public sealed record SpecificationCircuitSourceAssessment(string Hash, string Text);

/// <summary>The claim review of a narrative answer against its numbered evidence.</summary>
public static class SpecificationCircuitNarrativeReview
{
    /// <summary>
    /// One numbered evidence item: what kind it is (a read page, library fact, attached image,
    /// user request, frozen specification or source assessment), its hash and text, and for a
    /// page its source and physical page, for an image its hash.
    /// </summary>
    public sealed record EvidenceItem(
        int Index,
        string Kind,
        string Hash,
        string Text,
        string? ImageHash,
        SpecificationDocumentSource? Source,
        int? Page);
}
