using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

/// <summary>
/// A reviewed change of one pin: its function, the net it joins or why it is left open, and, only
/// where they changed, its descriptor and its interface port.
/// </summary>
public sealed record SpecificationPinChange(
    DesignPinId PinId,
    string Function,
    DesignNetId? NetId,
    string? NoConnectReason,
    SpecificationPinDescriptorChange? Descriptor = null,
    SpecificationPinPortChange? Port = null);

/// <summary>The interface port a pin is assigned to; a null port clears the assignment.</summary>
public sealed record SpecificationPinPortChange(DesignPortId? PortId);

/// <summary>
/// A reviewed endpoint descriptor: direction, signal type and domain, with an optional voltage range
/// change and held input level change.
/// </summary>
public sealed record SpecificationPinDescriptorChange(
    string Direction,
    string SignalType,
    string Domain,
    SpecificationPinVoltageChange? Voltage = null,
    SpecificationPinInputTieChange? InputTie = null)
{
    /// <summary>
    /// The descriptor with this change applied: the reviewed direction, type and domain; the
    /// recorded range, or none for a withdrawal, when the voltage changes; the new held level when
    /// it changes. Quantities and extension data are kept.
    /// </summary>
    public LogicalEndpointDescriptor Apply(LogicalEndpointDescriptor prior) => new(
        Direction,
        SignalType,
        Domain,
        Voltage is null ? prior.OperatingRange : Voltage.CreateRange(),
        prior.Quantities,
        prior.ExtensionData,
        InputTie is null ? prior.InputTie : InputTie.Tie);
}
