namespace TorlaVo.Specification;

/// <summary>One external CAD file by its project-relative name, with its exact bytes.</summary>
public sealed record SpecificationCadFile(string Name, byte[] Content);
