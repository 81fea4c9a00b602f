namespace TorlaVo.Specification;

/// <summary>One alternative the model offers for a principal choice: its key, a short summary and its tradeoffs.</summary>
public sealed record SpecificationDecisionOption(string Key, string Summary, string Tradeoffs);

/// <summary>
/// A comparison the model proposes for an existing principal choice. It offers alternatives only;
/// the selection, status and sources stay the user's to review.
/// </summary>
public sealed record SpecificationDecisionProposal(IReadOnlyList<SpecificationDecisionOption> Alternatives)
{
    /// <summary>
    /// Checks an explore-decision suggestion against the snapshot and returns the decision card it
    /// targets: the suggestion carries only its comparison, the target is an exact decision, the
    /// rationale stays within 4,000 characters, and two to six distinct alternatives keep their
    /// summaries within 1,000 and tradeoffs within 4,000 characters.
    /// </summary>
    internal static SpecificationDecisionCard Validate(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion suggestion)
    {
        var proposal = suggestion.Decision;
        if (suggestion.Kind != "explore-decision" || proposal is null || suggestion.Interface is not null ||
            suggestion.Connection is not null || suggestion.InterfaceRevision is not null || suggestion.Requirement is not null ||
            suggestion.Flow is not null || suggestion.Component is not null || suggestion.Scenario is not null ||
            suggestion.Energy is not null || suggestion.Engineering is not null)
            throw new InvalidDataException("Keep each compared choice linked to its decision without other change payloads.");
        var card = SpecificationDecisions.Read(snapshot).SingleOrDefault(item => item.Id.ToString() == suggestion.TargetId)
            ?? throw new InvalidDataException("Compare alternatives only for an existing principal choice.");
        if (string.IsNullOrWhiteSpace(suggestion.Text) || suggestion.Text.Length > 4000)
            throw new InvalidDataException("Explain the comparison within 4,000 characters.");
        if (proposal.Alternatives is not { Count: >= 2 and <= 6 } ||
            proposal.Alternatives.Any(option => option is null || string.IsNullOrWhiteSpace(option.Key) || option.Key.Length > 100 ||
                string.IsNullOrWhiteSpace(option.Summary) || option.Summary.Length > 1000 ||
                option.Tradeoffs is null || option.Tradeoffs.Length > 4000) ||
            proposal.Alternatives.Select(option => option.Key).Distinct(StringComparer.Ordinal).Count() != proposal.Alternatives.Count ||
            proposal.Alternatives.Select(option => option.Summary.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != proposal.Alternatives.Count)
            throw new InvalidDataException("Compare two to six distinct alternatives.");
        return card;
    }
}
