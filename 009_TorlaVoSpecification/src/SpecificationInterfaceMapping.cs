using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>A reviewed mapping of one interface's ports to named signals and physical terminals.</summary>
public sealed record SpecificationInterfaceMapping(
    DesignInterfaceId InterfaceId,
    IReadOnlyList<SpecificationPortMapping> Ports);

/// <summary>One logical port of the mapping: its signal and the terminals that implement it.</summary>
public sealed record SpecificationPortMapping(
    DesignPortId PortId,
    DesignNetId? NetId,
    IReadOnlyList<SpecificationMappedTerminal> Terminals);

/// <summary>A physical pin implementing a port, with the function it takes there.</summary>
public sealed record SpecificationMappedTerminal(DesignPinId PinId, string Function);
