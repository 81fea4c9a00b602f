using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>An existing board signal as shown when a proposed net may join it.</summary>
public sealed record SpecificationNetView(
    DesignNetId Id,
    string Name,
    string Kind,
    string Domain,
    IReadOnlyList<string> Endpoints)
{
    /// <summary>For example "power signal in 3V3 with 4 endpoints".</summary>
    public string Summary => $"{Kind} signal in {Domain} with {Endpoints.Count} endpoint{(Endpoints.Count == 1 ? "" : "s")}";

    /// <summary>
    /// Every net of the snapshot, ordered by name. Pins are listed as "Reference.Pin", for example
    /// "U1.4"; ports as "interface / port".
    /// </summary>
    public static IReadOnlyList<SpecificationNetView> Read(SpecificationSnapshot snapshot)
    {
        var graph = snapshot.Root.LogicalDesignGraph;
        var references = SpecificationElectricalReader.Read(snapshot).SelectMany(receipt => receipt.Parts)
            .ToDictionary(part => part.PartId, part => part.Reference);
        var pins = graph.Pins.ToDictionary(pin => pin.Id.Value);
        var ports = graph.Ports.ToDictionary(port => port.Id.Value);
        string Describe(StableDesignId endpoint)
        {
            if (pins.TryGetValue(endpoint, out var pin))
                return (references.GetValueOrDefault(pin.PartId) ?? graph.Parts.Single(part => part.Id == pin.PartId).Role)
                    + "." + pin.SymbolPinKey;
            if (ports.TryGetValue(endpoint, out var port))
                return graph.Interfaces.Single(value => value.Id == port.InterfaceId).Name + " / " + port.Name;
            return endpoint.ToString();
        }
        return graph.Nets.OrderBy(net => net.Name, StringComparer.Ordinal)
            .Select(net => new SpecificationNetView(net.Id, net.Name, net.Kind, net.ElectricalDomain,
                net.EndpointIds.Select(Describe).ToArray()))
            .ToArray();
    }
}

/// <summary>A destination offered for a proposed net: a new signal (no net) or an existing one.</summary>
public sealed record SpecificationCircuitSignalOption(string Key, string Label, SpecificationNetView? Net);

/// <summary>Where a proposed net goes on the board: its board name, the existing net it joins, and why.</summary>
public sealed record SpecificationCircuitNetDestination(string Name, DesignNetId? ExistingNetId, string Rationale);

/// <summary>The reviewed kind and domain of one proposed net, with its destination when it departs from a plain new signal.</summary>
public sealed record SpecificationElectricalNetChoice(string Name, string Kind, string ElectricalDomain)
{
    public SpecificationCircuitNetDestination? Destination { get; init; }
}
