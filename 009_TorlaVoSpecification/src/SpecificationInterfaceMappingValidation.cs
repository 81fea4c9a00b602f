/*
 * Checks a proposed mapping of one interface's logical ports onto physical terminals against a
 * specification snapshot, throwing ArgumentException at the first broken rule and returning
 * nothing on success. It resolves the interface and its ports, checks the mapping's overall shape
 * and size limits, then terminal uniqueness across ports, and finally each port's net, open state
 * and each terminal's component, block and existing assignment.
 */
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

internal static class SpecificationInterfaceMappingValidation
{
    internal static void Validate(
        SpecificationSnapshot source, SpecificationInterfaceMapping mapping,
        IReadOnlySet<DesignPartId> accepted)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        var graph = source.Root.LogicalDesignGraph;
        var item = graph.Interfaces.SingleOrDefault(candidate => candidate.Id == mapping.InterfaceId)
            ?? throw new ArgumentException("Choose an existing interface.");
        var ports = graph.Ports.Where(port => port.InterfaceId == item.Id)
            .ToDictionary(port => port.Id);
        // The mapping must cover the interface's ports exactly, with equal count and equal
        // distinct ids, so for two ports a mapping naming one port twice fails. Terminal lists may
        // be empty but not null, with at most 256 ports and 512 terminals in total.
        if (mapping.Ports is null || mapping.Ports.Count == 0 || mapping.Ports.Count > 256
            || mapping.Ports.Any(port => port is null)
            || mapping.Ports.Count != ports.Count
            || mapping.Ports.Select(port => port.PortId).Distinct().Count() != ports.Count
            || mapping.Ports.Any(port => !ports.ContainsKey(port.PortId)
                || port.Terminals is null || port.Terminals.Count > 512
                || port.Terminals.Any(pin => pin is null))
            || mapping.Ports.Sum(port => port.Terminals.Count) > 512)
        {
            throw new ArgumentException(
                "Review every signal port exactly once, with at most 512 physical terminals in total.");
        }
        var terminals = mapping.Ports.SelectMany(port => port.Terminals).ToArray();
        // Comparing distinct pin ids with the flattened count rejects a pin listed under two ports
        // or twice under one port.
        if (terminals.Select(pin => pin.PinId).Distinct().Count() != terminals.Length)
        {
            throw new ArgumentException("A physical terminal can implement only one port in this review.");
        }
        foreach (var port in mapping.Ports)
        {
            if (port.NetId is { } net && !graph.Nets.Any(value => value.Id == net))
            {
                throw new ArgumentException("Choose an existing named signal.");
            }
            // A port may carry a net without terminals, but terminals require a net.
            if (port.Terminals.Count > 0 && port.NetId is null)
            {
                throw new ArgumentException(
                    "Choose a named signal for every port with physical terminals.");
            }
            if ((port.Terminals.Count > 0 || port.NetId is not null)
                && graph.NoConnects.Any(open => open.EndpointId == port.PortId.Value))
            {
                throw new ArgumentException(
                    "This logical port is intentionally open. Review that intent before assigning a connection.");
            }
            foreach (var terminal in port.Terminals)
            {
                SpecificationIntake.RequireText(terminal.Function, 300, "Terminal function");
                var pin = graph.Pins.SingleOrDefault(p => p.Id == terminal.PinId)
                    ?? throw new ArgumentException("Choose an existing physical terminal.");
                // Single throws InvalidOperationException if the pin's part is missing from Parts
                // or listed twice; it runs only for accepted parts.
                if (!accepted.Contains(pin.PartId) || graph.Parts.Single(
                        part => part.Id == pin.PartId).ModuleId != item.ModuleId)
                {
                    throw new ArgumentException(
                        "Choose terminals from accepted components in this interface's functional block.");
                }
                // Pins already bound to a port of this same interface may be remapped here.
                if (pin.PortId is { } id && !ports.ContainsKey(id))
                {
                    throw new ArgumentException(
                        "This terminal implements another interface. Review that assignment before moving it here.");
                }
            }
        }
    }
}
