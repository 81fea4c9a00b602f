namespace TorlaVo.Specification;

/// <summary>
/// One reviewable edit proposed by the model: its kind, the exact target it changes (null where the
/// kind creates a new object), the editable text and the model's rationale, with the cited guidance
/// records and CAD observations and at most one typed payload for its kind.
/// </summary>
public sealed record SpecificationIntakeSuggestion(
    string Kind,
    string? TargetId,
    string Text,
    string Rationale,
    IReadOnlyList<string>? KnowledgeIds,
    SpecificationDecisionProposal? Decision = null,
    SpecificationInterfaceProposal? Interface = null,
    SpecificationConnectionProposal? Connection = null,
    SpecificationInterfaceChange? InterfaceRevision = null,
    IReadOnlyList<string>? CadObservationKeys = null,
    SpecificationRequirementCriteria? Requirement = null,
    SpecificationFlowProposal? Flow = null,
    SpecificationPartChange? Component = null,
    SpecificationScenarioProposal? Scenario = null,
    SpecificationEnergyProposal? Energy = null,
    SpecificationEngineeringProposal? Engineering = null);

/// <summary>
/// The user's reviewed version of one suggestion, by its index in the verified reply: the reviewed
/// text and the reviewed payload of its kind, the CAD observation keys kept (null when the
/// suggestion had none), a question answer's completion, the numeric target assistance used and a
/// changed requirement destination.
/// </summary>
public sealed record SpecificationReviewedSuggestion(
    int Index,
    string Text,
    SpecificationDecisionChange? Decision = null,
    SpecificationInterfaceProposal? Interface = null,
    SpecificationConnectionProposal? Connection = null,
    SpecificationInterfaceChange? InterfaceRevision = null,
    IReadOnlyList<string>? CadObservationKeys = null,
    SpecificationRequirementCriteria? Requirement = null,
    SpecificationFlowProposal? Flow = null,
    SpecificationPartChange? Component = null,
    SpecificationScenarioProposal? Scenario = null,
    SpecificationEnergyProposal? Energy = null,
    bool? ResolveQuestion = null,
    SpecificationEngineeringProposal? Engineering = null,
    SpecificationCriteriaDraftUse? CriteriaAssistance = null,
    SpecificationRequirementDestination? RequirementDestination = null);
