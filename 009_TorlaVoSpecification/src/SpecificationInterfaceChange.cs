using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// A reviewed revision of one existing interface: its name and descriptor, and every port kept,
/// changed, added (no id) or explicitly removed.
/// </summary>
public sealed record SpecificationInterfaceChange(
    DesignInterfaceId Id,
    string Name,
    string Direction,
    string SignalType,
    string Domain,
    IReadOnlyList<SpecificationInterfacePortChange> Ports);

/// <summary>
/// One port of an interface revision. Ports carry no voltage or input tie; those belong to pins, and
/// an interface revision naming them is refused.
/// </summary>
public sealed record SpecificationInterfacePortChange(
    DesignPortId? Id,
    string Name,
    string Direction,
    string SignalType,
    string Domain,
    bool Remove = false,
    decimal? VoltageValue = null,
    string? VoltageValueText = null,
    SpecificationPinInputTieChange? Tie = null);
