using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>An interface port a pin may be assigned to (none for the "no assignment" choice), the net already joined to that port, and its descriptor text.</summary>
public sealed record SpecificationPinPortOption(string Key, string Label, DesignPortId? PortId, DesignNetId? NetId, string Details);

/// <summary>Where a replacement part's terminal comes from: an existing pin of the replaced part, or a new terminal.</summary>
public sealed record SpecificationReplacementPinSource(string Key, string Label, LogicalPin? Pin, string Details);

/// <summary>
/// A requirement offered as an environmental target: its id and state hash (null for the
/// placeholder offered before a choice), its statement, the
/// range it describes, any gap against the topic, and the entered minimum, maximum and unit.
/// </summary>
public sealed record SpecificationEnvironmentRequirement(
    DesignRequirementId? Id,
    StateHash? Hash,
    string Title,
    string Description,
    string Gap,
    string Minimum,
    string Maximum,
    string Unit);
