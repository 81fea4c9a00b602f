namespace TorlaVo.Specification;

/// <summary>
/// A reviewed hosted run: the activation that becomes the job id, the frozen plan, the project
/// commit the workspace starts from, the execution it resumes (if any) and the reviewed layout
/// model profile (if any).
/// </summary>
public sealed record SpecificationHostedRunRequest(
    Guid ActivationId,
    SpecificationRunPlanIdentity Plan,
    string ProjectCommit,
    SpecificationExecutionIdentity? ResumeFrom,
    SpecificationHostedLayoutProfile? LayoutProfile);
