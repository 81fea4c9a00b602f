using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>One entry of a specification run's activity: the stage, what happened and its kind.</summary>
public sealed record SpecificationRunActivity(string Stage, string Message, SpecificationRunActivityKind Kind);

/// <summary>What a design run is bound to: its sealed run input, the frozen baseline and the plan it came from, if any.</summary>
public sealed record SpecificationRunContext(
    SpecificationRunInput Input,
    SpecificationBaselineView Baseline,
    SpecificationRunPlanView? Plan);

/// <summary>
/// The committed-result receipt of one local run: the execution it committed, its isolated
/// workspace and branch, and its finished state ("Complete", "Stopped" or "Needs attention").
/// </summary>
public sealed record SpecificationLocalRunResult(
    SpecificationExecutionIdentity Identity,
    string WorkspaceDirectory,
    string Branch,
    string State);
