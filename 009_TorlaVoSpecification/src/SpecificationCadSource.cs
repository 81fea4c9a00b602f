using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>One retained external CAD file: its name as imported and the artifact holding its
/// exact bytes in the specification.</summary>
public sealed record SpecificationCadSource(string Name, ArtifactRef Artifact);
