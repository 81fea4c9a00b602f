/*
 * Validates proposed architecture edits before they are applied: interface definitions with their
 * ports, and new signal connections between existing ports in a specification snapshot. Each
 * method returns normally only when every check passes; otherwise it throws ArgumentException with
 * a user-facing message at the first failing rule. Interface checks its own descriptor, then each
 * port's descriptor through Descriptor, then port-name uniqueness. Connection reads the snapshot's
 * logical design graph and refuses ports that are already netted, marked no-connect or pinned.
 */
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using System.Text.Json;

namespace TorlaVo.Specification;

internal static class SpecificationArchitectureProposal
{
    internal static void Interface(string name, SpecificationInterfaceProposal value)
    {
        SpecificationIntake.RequireText(name, 200, "Interface name");
        Descriptor(value.Direction, value.SignalType, value.Domain);
        // Null entries are rejected here so the loop below can read each port's fields; an empty
        // list and a seventeen-port list both fail.
        if (value.Ports is null || value.Ports.Count is < 1 or > 16 || value.Ports.Any(port => port is null))
        {
            throw new ArgumentException("Describe one to sixteen signal ports for this interface.");
        }
        foreach (SpecificationPortProposal port in value.Ports)
        {
            SpecificationIntake.RequireText(port.Name, 100, "Port name");
            Descriptor(port.Direction, port.SignalType, port.Domain);
        }
        // Names are trimmed and compared ignoring case, so ports named "CLK" and " clk " count as
        // duplicates.
        if (value.Ports.Select(port => port.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.Ports.Count)
        {
            throw new ArgumentException("Use distinct signal names within an interface.");
        }
    }
    internal static LogicalEndpointDescriptor Descriptor(string direction, string signalType, string domain)
    {
        // Ordinal matching means the direction and type must equal an editor entry exactly,
        // including case.
        if (!SpecificationElectricalPinEditor.Directions.Contains(direction, StringComparer.Ordinal) ||
            !SpecificationElectricalPinEditor.SignalTypes.Contains(signalType, StringComparer.Ordinal))
        {
            throw new ArgumentException("Choose an explicit signal direction and type.");
        }
        SpecificationIntake.RequireText(domain, 100, "Electrical domain");
        // Interface discards this result and calls Descriptor only for its checks.
        return new LogicalEndpointDescriptor(direction, signalType, domain, null, null, null, null);
    }
    internal static void Connection(SpecificationSnapshot snapshot, string targetInterface, string name, SpecificationConnectionProposal value)
    {
        SpecificationIntake.RequireText(name, 100, "Signal name");
        SpecificationIntake.RequireText(value.Domain, 100, "Electrical domain");
        // The reserved-name test is exact, so "nc" is accepted while "NC" is not.
        if (name.Any(char.IsWhiteSpace) || name.Any(char.IsControl) || name == "NC")
        {
            throw new ArgumentException("Use a signal name without whitespace. NC is reserved for intentionally open terminals.");
        }
        if (!SpecificationElectricalNetEditor.Kinds.Contains(value.Kind, StringComparer.Ordinal))
        {
            throw new ArgumentException("Choose the connection's electrical kind.");
        }

        LogicalDesignGraph graph = snapshot.Root.LogicalDesignGraph;
        // Ids arrive as strings and are matched against each graph port's Id.ToString().
        if (value.PortIds is null || value.PortIds.Count is < 2 or > 64 ||
            value.PortIds.Distinct(StringComparer.Ordinal).Count() != value.PortIds.Count ||
            value.PortIds.Any(id => !graph.Ports.Any(port => port.Id.ToString() == id)))
        {
            throw new ArgumentException("Select two to sixty-four distinct existing ports.");
        }

        LogicalPort[] selected = graph.Ports.Where(port => value.PortIds.Contains(port.Id.ToString(), StringComparer.Ordinal)).ToArray();
        // Example: two ports, both on targetInterface, give one distinct interface and are
        // rejected.
        if (!selected.Any(port => port.InterfaceId.ToString() == targetInterface) ||
            selected.Select(port => port.InterfaceId).Distinct().Count() < 2)
        {
            throw new ArgumentException("Connect the selected interface to at least one other interface.");
        }
        // Unlike port names, net names are compared exactly and case-sensitively.
        if (graph.Nets.Any(net => net.Name == name))
        {
            throw new ArgumentException("A signal with that name already exists.");
        }
        // A single already-used port rejects the whole proposal rather than being skipped.
        if (selected.Any(port => graph.Nets.Any(net => net.EndpointIds.Contains(port.Id.Value)) ||
            graph.NoConnects.Any(open => open.EndpointId == port.Id.Value) ||
            graph.Pins.Any(pin => pin.PortId == port.Id)))
        {
            throw new ArgumentException("These ports already have a connection or pin assignment. Review that existing assignment instead of replacing it.");
        }
    }
}
