namespace TorlaVo.Specification;

/// <summary>A product a new specification can start from: its identity and display name.</summary>
public sealed record SpecificationStarter(string Id, string Name);
