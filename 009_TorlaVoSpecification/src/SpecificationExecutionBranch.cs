namespace TorlaVo.Specification;

/// <summary>A project branch an execution may run on, by name and tip commit.</summary>
public sealed record SpecificationExecutionBranch(string Name, string CommitId);
