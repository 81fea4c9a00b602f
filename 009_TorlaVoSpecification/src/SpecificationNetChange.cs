using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// A reviewed change of one signal: the net to refine (null creates one), its name, kind and
/// electrical domain, the pins it should connect, or its removal.
/// </summary>
public sealed record SpecificationNetChange(
    DesignNetId? Id,
    string Name,
    string Kind,
    string Domain,
    IReadOnlyList<DesignPinId> Pins,
    bool Remove);
