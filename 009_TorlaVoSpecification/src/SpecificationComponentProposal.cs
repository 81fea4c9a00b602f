/*
 * Builds and checks component revision proposals against a specification snapshot, limited to
 * parts that appear in the snapshot's electrical receipts. AcceptedIds supplies that set of part
 * ids. Context uses it to filter part views and joins each one with its logical graph part, pins,
 * ports and connected nets. Validate uses it to reject suggestions for parts outside that set,
 * throwing InvalidDataException at the first broken rule and returning nothing on success.
 */
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

internal static class SpecificationComponentProposal
{
    internal static IReadOnlySet<DesignPartId> AcceptedIds(SpecificationSnapshot snapshot)
    {
        // A part listed in several receipts collapses into one id, so the set only answers
        // membership.
        return SpecificationElectricalReader.Read(snapshot).SelectMany(receipt => receipt.Parts).Select(part => part.PartId).ToHashSet();
    }

    internal static object[] Context(SpecificationSnapshot snapshot)
    {
        // Computed once before the per-view projection, so the receipts are read a single time per
        // call.
        var accepted = AcceptedIds(snapshot);
        var graph = snapshot.Root.LogicalDesignGraph;
        return SpecificationElectricalPartView.Read(snapshot).Where(view => accepted.Contains(view.Id)).Select(view =>
        {
            // Single throws if the view's id matches no graph part or more than one, so every
            // accepted view must map to exactly one logical part.
            var part = graph.Parts.Single(a => a.Id == view.Id);
            // A pin joins a net when the net's endpoint ids contain the pin id's raw value, and a
            // pin with no matching port or net gets empty arrays.
            return new
            {
                id = part.Id,
                reference = view.Reference,
                moduleId = part.ModuleId,
                module = view.Module,
                role = part.Role,
                bindingPolicy = part.BindingPolicy,
                manufacturerPartNumber = part.ManufacturerPartNumber,
                genericPolicy = part.GenericPolicy,
                symbol = view.Symbol,
                footprint = view.Footprint,
                pins = graph.Pins.Where(pin => pin.PartId == part.Id).Select(pin => new
                {
                    id = pin.Id,
                    symbolPinKey = pin.SymbolPinKey,
                    portId = pin.PortId,
                    function = pin.Function,
                    descriptor = pin.Descriptor,
                    ports = graph.Ports.Where(port => port.Id == pin.PortId).ToArray(),
                    nets = graph.Nets.Where(net => net.EndpointIds.Contains(pin.Id.Value)).Select(net => new { id = net.Id, name = net.Name }).ToArray()
                }).ToArray()
            };
        }).ToArray();
    }

    internal static void Validate(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion suggestion)
    {
        var change = suggestion.Component;
        // The suggestion may carry only a component payload, with TargetId equal to the part id's
        // string and Text equal to the proposed role.
        if (change is null || change.PartId.ToString() != suggestion.TargetId || change.Role != suggestion.Text || suggestion.Decision is not null || suggestion.Interface is not null || suggestion.InterfaceRevision is not null || suggestion.Connection is not null || suggestion.Requirement is not null || suggestion.Flow is not null || suggestion.CadObservationKeys is { Count: > 0 })
            throw new InvalidDataException("Keep each component revision linked to its exact accepted part and role, without other change payloads or CAD source links.");
        change.Validate();
        // SingleOrDefault gives null when the graph lacks the part, and throws if the graph holds
        // duplicates.
        var accepted = snapshot.Root.LogicalDesignGraph.Parts.SingleOrDefault(part => part.Id == change.PartId);
        if (accepted is null || !AcceptedIds(snapshot).Contains(change.PartId)) throw new InvalidDataException("Choose a component with a retained accepted physical definition.");
        // A module move is refused if it names the current module, clears any interface pins, or
        // points at a module missing from the graph.
        if (change.Module is SpecificationPartModuleChange move && (move.ModuleId == accepted.ModuleId || move.ClearInterfacePins.Count != 0 || !snapshot.Root.LogicalDesignGraph.Modules.Any(module => module.Id == move.ModuleId))) throw new InvalidDataException("Propose a different existing block and leave interface removal for the user's explicit review.");
        // This check applies only when there is no module move, so any module move counts as a
        // change even if the other four fields match.
        if (change.Module is null && change.Role == accepted.Role && change.BindingPolicy == accepted.BindingPolicy && change.ManufacturerPartNumber == accepted.ManufacturerPartNumber && change.GenericPolicy == accepted.GenericPolicy) throw new InvalidDataException("The proposed component choices have not changed.");
    }
}
