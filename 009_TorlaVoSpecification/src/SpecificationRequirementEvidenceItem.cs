using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>
/// One captured evidence record linked to a requirement, with its saved artifact evaluation (null
/// when the capture is not one) and that evaluation's requirement checks about the requirement.
/// </summary>
public sealed record SpecificationRequirementObservation(
    SpecificationEvidenceView Evidence,
    SpecificationSavedEvaluation? Evaluation,
    IReadOnlyList<SpecificationArtifactCheck> Checks);

/// <summary>
/// One requirement with what supports it: its node, acceptance method and provenance, the review
/// conclusions and other objects related to it, the captured observations, and the intake sources
/// it was accepted from.
/// </summary>
public sealed record SpecificationRequirementEvidenceItem(
    SpecificationNode Node,
    string AcceptanceMethod,
    IReadOnlyList<ArtifactRef> Provenance,
    IReadOnlyList<SpecificationReviewStatus> Reviews,
    IReadOnlyList<SpecificationNode> RelatedNodes,
    IReadOnlyList<SpecificationRequirementObservation> Observations)
{
    public IReadOnlyList<SpecificationCadIntakeLink> ReconstructionSources { get; init; } = [];
    public IReadOnlyList<SpecificationDocumentIntakeLink> DiscussionSources { get; init; } = [];
    public IReadOnlyList<SpecificationDocumentIntakeLink> ResearchSources { get; init; } = [];
    public IReadOnlyList<SpecificationSupportingInput> SupportingInputs { get; init; } = [];

    /// <summary>An observation is current when it was captured for this revision and its sources were not replaced since.</summary>
    public bool HasCurrentObservation => Observations.Any(observation => !observation.Evidence.NeedsReview);

    /// <summary>Observed before, but none of the observations is current any more.</summary>
    public bool NeedsRenewedReview => Observations.Count > 0 && !HasCurrentObservation;

    /// <summary>At least one observation was interpreted as contradicting the intent.</summary>
    public bool HasContradiction => Observations.Any(observation => observation.Evidence.Outcome == "Contradicts intent");
}
