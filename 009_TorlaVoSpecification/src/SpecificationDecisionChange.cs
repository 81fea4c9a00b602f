using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// A reviewed principal decision: its alternatives and the selected one, status and rationale, the
/// retained sources and tracked design inputs it rests on, and the market or environment review
/// saved with it.
/// </summary>
public sealed record SpecificationDecisionChange(
    DesignDecisionId Id,
    string Topic,
    string Status,
    IReadOnlyList<DesignDecisionAlternative> Alternatives,
    string? SelectedAlternativeKey,
    string Rationale,
    IReadOnlyList<ArtifactRef> Sources,
    IReadOnlyList<StableDesignId> TrackedInputs,
    SpecificationMarketReview? MarketReview = null,
    SpecificationEnvironmentReview? EnvironmentReview = null)
{
    /// <summary>
    /// Checks the choice on its own: a known status, one to twelve distinctly keyed alternatives
    /// with bounded summaries, a decided status only with a selection among them, bounded rationale
    /// and at most 128 distinct tracked inputs.
    /// </summary>
    public void Validate()
    {
        SpecificationIntake.RequireText(Topic, 200, nameof(Topic));
        if (!SpecificationDecisionEditor.Statuses.Contains(Status, StringComparer.Ordinal))
            throw new ArgumentException("Choose open, decided or deferred.");
        if (Alternatives is not { Count: >= 1 and <= 12 })
            throw new ArgumentException("Keep one to twelve alternatives.");
        foreach (var alternative in Alternatives)
        {
            SpecificationIntake.RequireText(alternative.Key, 100, "Alternative key");
            SpecificationIntake.RequireText(alternative.Summary, 1000, "Alternative summary");
            if (alternative.Tradeoffs?.Length > 4000)
                throw new ArgumentException("Keep each alternative's tradeoffs within 4,000 characters.");
        }
        if (Alternatives.Select(item => item.Key).Distinct(StringComparer.Ordinal).Count() != Alternatives.Count ||
            Alternatives.Select(item => item.Summary!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Alternatives.Count)
            throw new ArgumentException("Describe distinct alternatives.");
        if (SelectedAlternativeKey is not null && Alternatives.All(item => item.Key != SelectedAlternativeKey))
            throw new ArgumentException("Select one of the listed alternatives.");
        if (Status == "decided" && SelectedAlternativeKey is null)
            throw new ArgumentException("Select the chosen alternative before recording the decision.");
        if (Status == "decided" || !string.IsNullOrEmpty(Rationale))
            SpecificationIntake.RequireText(Rationale, 4000, nameof(Rationale));
        if (Sources is null || TrackedInputs is null || TrackedInputs.Count > 128 || TrackedInputs.Distinct().Count() != TrackedInputs.Count)
            throw new ArgumentException("Track at most 128 distinct design inputs.");
    }

    /// <summary>The contract decision this choice records, keeping the earlier record's extension data.</summary>
    public DesignDecision ToContract(DesignDecision? original) => new(
        Id, Topic, Alternatives, SelectedAlternativeKey,
        string.IsNullOrWhiteSpace(Rationale) ? null : Rationale, Status, Sources, original?.ExtensionData);
}
