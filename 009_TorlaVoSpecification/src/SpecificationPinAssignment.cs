/*
 * Checks whether a pin may be tied to a logical port and net in the snapshot's logical design
 * graph, throwing an ArgumentException with a user-facing message at the first rule it breaks.
 */
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

public static class SpecificationPinAssignment
{
    public static void Validate(SpecificationSnapshot snapshot,
        TorlaVo.Core.Design.Contracts.DesignPinId pinId,
        TorlaVo.Core.Design.Contracts.DesignPortId? portId,
        TorlaVo.Core.Design.Contracts.DesignNetId? netId,
        string? noConnectReason)
    {
        // With no port, nothing is checked and the pin may stay open or take any net.
        if (portId is null)
            return;
        var graph = snapshot.Root.LogicalDesignGraph;
        // Single throws if the pin, part or interface is missing or duplicated; only a missing
        // port gets a readable message.
        var pin = graph.Pins.Single(value => value.Id == pinId);
        var part = graph.Parts.Single(value => value.Id == pin.PartId);
        var port = graph.Ports.SingleOrDefault(value => value.Id == portId)
            ?? throw new ArgumentException("Choose an existing logical port from this specification.");
        var portInterface = graph.Interfaces.Single(value => value.Id == port.InterfaceId);
        if (portInterface.ModuleId != part.ModuleId)
            throw new ArgumentException("The pin and its logical port must belong to the same functional block.");
        // An assigned port needs a net and must not also carry a no-connect reason.
        if (netId is null || noConnectReason is not null)
        {
            throw new ArgumentException(
                "Choose a named signal for the assigned pin and port, or remove the port assignment before leaving this pin open.");
        }
        if (graph.NoConnects.Any(value => value.EndpointId == port.Id.Value))
        {
            throw new ArgumentException(
                "This logical port is intentionally open. Review that intent before assigning a physical pin.");
        }
        // If the port already sits on a net, only that net is accepted; a port on no net accepts
        // any net.
        var net = graph.Nets.SingleOrDefault(value => value.EndpointIds.Contains(port.Id.Value));
        if (net is not null && netId != net.Id)
        {
            throw new ArgumentException(
                $"The assigned port is on {net.Name}. Choose that signal, or remove the assignment before changing this pin's connection.");
        }
    }
}
