using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>The exact downstream run request saved for one run: the stage it asks for and the
/// frozen source it was reviewed against, pinned by revision and by the baseline record's
/// canonical hash.</summary>
public sealed record SpecificationRunPlan(
    string Schema,
    Guid RunId,
    string WorkflowId,
    string Name,
    string RequestedThrough,
    string Notes,
    SpecificationBaselineIdentity Source,
    DesignRevisionHash SourceRevisionHash,
    ArtifactHash SourceRecordHash);

/// <summary>A saved run plan as read back: where it is saved, what it asks for and the baseline
/// it runs from.</summary>
public sealed record SpecificationRunPlanView(
    SpecificationRunPlanIdentity Identity,
    SpecificationRunPlan Plan,
    SpecificationBaselineView Baseline);

/// <summary>One step of the path a run plan shows: its number, title, what it covers and where it stands.</summary>
public sealed record SpecificationRunPlanStage(string Number, string Title, string Detail, string Status);
