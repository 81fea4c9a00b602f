using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// One part of the logical design as the editors show it: its board reference and title, functional
/// block, library symbol and footprint, component policy, and its retained pins.
/// </summary>
public sealed record SpecificationElectricalPartView(
    DesignPartId Id,
    string Reference,
    string Title,
    string Module,
    string Symbol,
    string Footprint,
    string Policy,
    IReadOnlyList<SpecificationElectricalPinView> Pins)
{
    /// <summary>
    /// Every part of the snapshot's graph in graph order. A part created from a reviewed circuit takes
    /// its board reference, value, symbol and footprint from its receipt; any other part is shown by
    /// its role and retained library files. Pins are ordered by pin key.
    /// </summary>
    public static IReadOnlyList<SpecificationElectricalPartView> Read(SpecificationSnapshot snapshot)
    {
        var graph = snapshot.Root.LogicalDesignGraph;
        // ToDictionary throws if two receipts list the same part id.
        var receipts = SpecificationElectricalReader.Read(snapshot).SelectMany(receipt => receipt.Parts)
            .ToDictionary(part => part.PartId);
        return graph.Parts.Select(part =>
        {
            receipts.TryGetValue(part.Id, out var receipt);
            var pins = graph.Pins.Where(pin => pin.PartId == part.Id).OrderBy(pin => pin.SymbolPinKey, StringComparer.Ordinal)
                .Select(pin =>
                {
                    // SingleOrDefault throws if a pin sits on two nets or carries two no-connect intents.
                    var net = graph.Nets.SingleOrDefault(value => value.EndpointIds.Contains(pin.Id.Value));
                    var open = graph.NoConnects.SingleOrDefault(value => value.EndpointId == pin.Id.Value);
                    return new SpecificationElectricalPinView(pin.Id, pin.SymbolPinKey, pin.Function ?? "Unspecified",
                        pin.Descriptor.Direction, pin.Descriptor.SignalType, pin.Descriptor.ElectricalDomain,
                        net?.Name ?? (open is null ? "Unassigned" : "Intentionally open"),
                        pin.PortId is not null, open is not null, open?.Reason);
                }).ToArray();
            string reference = receipt?.Reference ?? part.Role;
            return new SpecificationElectricalPartView(part.Id, reference,
                receipt is null ? part.Role : reference + " · " + receipt.Value,
                graph.Modules.Single(module => module.Id == part.ModuleId).Name,
                receipt?.Symbol ?? part.SymbolArtifact.RelativePath,
                receipt?.Footprint ?? part.FootprintArtifact.RelativePath,
                part.BindingPolicy == "exact" ? "Exact part: " + part.ManufacturerPartNumber : "Generic: " + part.GenericPolicy,
                pins);
        }).ToArray();
    }
}

/// <summary>
/// One retained pin of a part: its key, function, direction, signal type and domain, the net it is
/// on, whether an interface port is assigned, and whether it is intentionally left open and why.
/// </summary>
public sealed record SpecificationElectricalPinView(
    DesignPinId Id,
    string Number,
    string Function,
    string Direction,
    string SignalType,
    string Domain,
    string Net,
    bool HasPort,
    bool IsNoConnect,
    string? NoConnectReason);

/// <summary>A functional block a part can be placed in, labelled by its route from the top block.</summary>
public sealed record SpecificationPartBlockChoice(DesignModuleId Id, string Label);
