namespace TorlaVo.Specification;

/// <summary>The earlier research a new chapter continues from.</summary>
public sealed record SpecificationCircuitChapter(SpecificationResearchCheckpointIdentity Previous);
