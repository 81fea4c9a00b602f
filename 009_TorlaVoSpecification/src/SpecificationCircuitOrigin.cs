namespace TorlaVo.Specification;

/// <summary>
/// Where carried research came from: the plan it was captured under, its evidence record hash,
/// the captured source hash and the source baseline's revision hash.
/// </summary>
public sealed record SpecificationCircuitOrigin(
    SpecificationRunPlanIdentity Plan,
    string EvidenceHash,
    string SourceHash,
    string RevisionHash);
