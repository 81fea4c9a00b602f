using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>A retained source artifact offered as review support, with the title of the evidence that captured it when there is one.</summary>
public sealed record SpecificationReviewSourceChoice(ArtifactRef Artifact, string? Title);

/// <summary>A captured BOM offered for comparison, by its evidence record hash and a label.</summary>
public sealed record SpecificationBomSourceChoice(string Hash, string Label);

/// <summary>Where a pin may connect: an existing board net, or a placeholder such as "decide later" with no net.</summary>
public sealed record SpecificationPinDestination(string Key, string Label, DesignNetId? NetId);

/// <summary>A part the grouping assistant declined to place, and why.</summary>
public sealed record SpecificationGroupingRefusal(string Reference, string Reason);

/// <summary>A library symbol pin: its number, name and electrical type.</summary>
public sealed record SpecificationConnectionPin(string Number, string Name, string ElectricalType);
