using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// One principal or recorded decision of a specification: its template topic (null for a decision
/// outside the principal topics), the recorded decision (null while none is recorded), its tracked
/// inputs compared with the design, and the market or environment review saved with it.
/// </summary>
public sealed record SpecificationDecisionCard(
    DesignDecisionId Id,
    SpecificationDecisionTopic? Template,
    DesignDecision? Decision,
    SpecificationDecisionContextView? Context)
{
    public SpecificationMarketReview? MarketReview { get; init; }
    public bool MarketBasisMatches { get; init; }
    public SpecificationEnvironmentReview? EnvironmentReview { get; init; }
    public bool EnvironmentBasisMatches { get; init; }
    public IReadOnlyList<SpecificationEnvironmentTargetStatus> EnvironmentTargets { get; init; } = [];

    public string Title => Template?.Title ?? Decision?.Topic ?? Id.ToString();
    public string Prompt => Template?.Question ?? "Review this recorded decision.";
    public string Status => Decision?.Status ?? "open";
    public bool IsDecided => Decision?.Status == "decided";
    public bool IsEnvironment => Template?.Key is "temperature" or "humidity";

    public string Selection => Decision?.Alternatives.FirstOrDefault(option => option.Key == Decision.SelectedAlternativeKey)?.Summary
        ?? "Your choice is still open";
}
