/*
 * Init-only records hold a suggested resolution for a checklist issue, its cited sources and the
 * request that carries the task, result, evidence and issue index; every reference property starts
 * non-null, so unset text reads as empty.
 */
namespace TorlaVo.KiCad.Core.Checklists;

public sealed record ChecklistIssueResolution
{
    public string Title { get; init; } = "";
    public string Explanation { get; init; } = "";
    /// <summary>
    /// List properties default to a shared empty array, not null, so readers can enumerate them
    /// without null checks.
    /// </summary>
    public IReadOnlyList<string> Steps { get; init; } = Array.Empty<string>();
    public string Verification { get; init; } = "";
    public bool IsAiSuggested { get; init; }
    public bool NeedsDesignContext { get; init; }
    public IReadOnlyList<string> MissingInformation { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Decision defaults to "review" rather than empty, so a resolution built without setting it
    /// still carries that value.
    /// </summary>
    public string Decision { get; init; } = "review";
    public string ExclusionComment { get; init; } = "";
    public IReadOnlyList<ChecklistResolutionCitation> Sources { get; init; } =
        Array.Empty<ChecklistResolutionCitation>();
}

public sealed record ChecklistResolutionCitation
{
    public string SourceId { get; init; } = "";
    public string Revision { get; init; } = "";
    public string Location { get; init; } = "";
    public string Quote { get; init; } = "";
    public string Title { get; init; } = "";
    public string Uri { get; init; } = "";
}

/// <summary>
/// Positional record: equality compares TaskId, Result, Evidence and IssueIndex, using each
/// component type's own Equals.
/// </summary>
public sealed record ChecklistIssueResolutionRequest(
    Guid TaskId,
    CheckResult Result,
    CheckEvidence Evidence,
    int IssueIndex);
