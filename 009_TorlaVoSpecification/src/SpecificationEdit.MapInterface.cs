/*
 * Builds one specification edit that maps interface ports to nets and pins to ports, recording
 * each change as a catalogued design operation. MapInterface checks the draft state, revision and
 * mapping. It then works on local copies of the graph's pins, nets and no-connect intents in three
 * ordered passes: release pins no longer wanted on a mapped port, attach each port to its net,
 * then clear no-connects on mapped pins, attach them and assign them. The local helpers NetOf,
 * AddConnection and Attach share those copies and the growing operation list, so each operation's
 * precondition and expected prior state reflect the changes recorded before it. The operations and
 * the rebuilt graph go to Materialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Schematic.Design;

namespace TorlaVo.Specification;

/// <summary>Typed logical SpecificationEdits compile into canonical DesignOperations.</summary>
public sealed partial class SpecificationEdit
{
    public static SpecificationEdit MapInterface(SpecificationSnapshot snapshot, DesignRevisionHash expectedRevision,
        SpecificationInterfaceMapping mapping, string editKey)
    {
        RequireUnqualifiedDraft(snapshot);
        // The edit is only built against the revision the caller opened; any other revision aborts
        // before the mapping is validated.
        if (snapshot.RevisionHash != expectedRevision)
        {
            throw new InvalidOperationException("The interface source changed. Reopen the mapping before saving.");
        }

        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        // Collects every part id the electrical reader reports across its receipts, for the
        // validator to check the mapping against.
        HashSet<DesignPartId> availableParts = SpecificationElectricalReader.Read(snapshot)
            .SelectMany(receipt => receipt.Parts).Select(part => part.PartId).ToHashSet();
        SpecificationInterfaceMappingValidation.Validate(snapshot, mapping, availableParts);
        LogicalDesignGraph before = snapshot.Root.LogicalDesignGraph;
        HashSet<DesignPortId> portIds = mapping.Ports.Select(port => port.PortId).ToHashSet();
        // ToDictionary throws ArgumentException if two ports list the same pin, so a pin can be
        // wanted on at most one port.
        Dictionary<DesignPinId, (SpecificationMappedTerminal Terminal, SpecificationPortMapping Port)> desired =
            mapping.Ports.SelectMany(port => port.Terminals.Select(pin => (Terminal: pin, Port: port)))
                .ToDictionary(value => value.Terminal.PinId, value => value);
        Dictionary<DesignPinId, LogicalPin> pins = before.Pins.ToDictionary(pin => pin.Id);
        List<LogicalNet> nets = before.Nets.ToList();
        List<LogicalNoConnectIntent> noConnects = before.NoConnects.ToList();
        IdentityRegistry registry = snapshot.Root.IdentityRegistry;
        List<DesignOperation> operations = [];
        // Count is read before the Add, so each id comes from the package id, the edit key and the
        // operation's own index. For edit key "k", the first three operations get keys
        // "interface-map/k/0", "interface-map/k/1" and "interface-map/k/2". The ordinal sorts
        // below keep this numbering the same for the same input.
        DesignOperationId OperationId() => DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey($"interface-map/{editKey}/{operations.Count}"));
        foreach (LogicalPin pin in before.Pins.Where(pin => pin.PortId is not null
                && portIds.Contains(pin.PortId.Value))
            .OrderBy(pin => pin.Id.ToString(), StringComparer.Ordinal))
        {
            // A pin is left alone only when the mapping wants it on the same port and it already
            // sits on that port's net. Otherwise it is taken off its port, keeping its function,
            // and the third pass assigns it again if it is still wanted.
            if (desired.TryGetValue(pin.Id, out (SpecificationMappedTerminal Terminal,
                    SpecificationPortMapping Port) value)
                && value.Port.PortId == pin.PortId && value.Port.NetId == NetOf(pin.Id.Value))
            {
                continue;
            }

            AddConnection(pin.Id, null, pin.Function);
        }

        foreach (SpecificationPortMapping port in mapping.Ports.OrderBy(port => port.PortId.ToString(),
            StringComparer.Ordinal))
        {
            // Ports with no net id are skipped inside Attach.
            Attach(port.PortId.Value, port.NetId);
        }

        foreach (KeyValuePair<DesignPinId, (SpecificationMappedTerminal Terminal, SpecificationPortMapping Port)>
            pair in desired.OrderBy(pair => pair.Key.ToString(), StringComparer.Ordinal))
        {
            (SpecificationMappedTerminal terminal, SpecificationPortMapping port) = pair.Value;
            // SingleOrDefault throws if more than one no-connect intent targets this pin.
            LogicalNoConnectIntent? open = noConnects.SingleOrDefault(open => open.EndpointId == pair.Key.Value);
            if (open is not null)
            {
                // A mapped pin cannot stay marked no-connect, so its intent is cleared with a
                // precondition that the pin is still marked with the same reason. The intent's id
                // is also removed from the identity registry.
                OperationCatalogEntry entry = OperationCatalogV1.GetRequired("SetNoConnect");
                operations.Add(new SetNoConnectOperation(OperationId(), entry.OperationKind, entry.OperationVersion,
                    [pair.Key.Value, open.Id.Value], entry.PayloadSchemaId, entry.ExecutorId,
                    new SetNoConnectPayload(pair.Key.Value, open.Id, false, null, new NoConnectExpectation(true, null,
                        open.Reason)), [new DesignPrecondition("no-connect-state-equals", pair.Key.Value,
                        null, null, null, null, null, true, open.Reason)], null));
                noConnects.Remove(open);
                registry = registry.Remove(open.Id.Value);
            }

            Attach(pair.Key.Value, port.NetId);
            AddConnection(pair.Key, port.PortId, terminal.Function);
        }

        // Detach and attach record an operation only for a real pin or net change; with no
        // operations nothing changed, so an unchanged mapping is rejected.
        if (operations.Count == 0)
        {
            throw new ArgumentException("The interface mapping has not changed.");
        }

        // Pins keep their original order but take the updated copies from the working dictionary;
        // every other graph section is carried over unchanged.
        LogicalDesignGraph after = new(before.SchemaId, before.SchemaVersion, before.Modules, before.Interfaces,
            before.Ports, before.Parts, before.Pins.Select(pin => pins[pin.Id]).ToArray(), nets, before.Rails,
            before.Buses, noConnects, before.DomainCrossings, before.RequirementTraits, before.ExtensionData);
        // The edit's targets are the distinct ids touched across all operations.
        return Materialize(snapshot, snapshot.Root.DesignContract, operations,
            operations.SelectMany(operation => operation.TargetIds).Distinct().ToArray(), editKey,
            snapshot.GetPredecessorHistory(), registry, logicalGraph: after);

        // Returns the first net whose endpoints include the id, or null when it is on none. It
        // reads the working net list, so its answer changes as Attach moves endpoints.
        DesignNetId? NetOf(StableDesignId endpointId)
        {
            LogicalNet? net = nets.FirstOrDefault(candidate => candidate.EndpointIds.Contains(endpointId));
            return net?.Id;
        }

        void AddConnection(DesignPinId pinId, DesignPortId? portId, string? function)
        {
            // The pin comes from the working dictionary, so a pin released in the first pass and
            // reassigned in the third is compared and hashed in its released state.
            LogicalPin pin = pins[pinId];
            // A pin already on this port with this function needs no operation.
            if (pin.PortId == portId && pin.Function == function)
            {
                return;
            }

            OperationCatalogEntry entry = OperationCatalogV1.GetRequired("AssignPin");
            // Targets are the part, the pin, the prior port if any and the new port if any. The
            // precondition ties the operation to the hash of the pin's current state, and the
            // expectation carries its prior port, function and electrical domain.
            operations.Add(new AssignPinOperation(OperationId(), entry.OperationKind, entry.OperationVersion,
                new[] { pin.PartId.Value, pin.Id.Value }
                    .Concat(pin.PortId is { } prior ? new[] { prior.Value } : Array.Empty<StableDesignId>())
                    .Concat(portId is { } target ? new[] { target.Value } : Array.Empty<StableDesignId>()).Distinct().ToArray(),
                entry.PayloadSchemaId, entry.ExecutorId,
                new AssignPinPayload(pin.PartId, pin.Id, portId, function, pin.Descriptor.ElectricalDomain,
                    new PinAssignmentExpectation(pin.PortId, pin.Function, pin.Descriptor.ElectricalDomain)),
                [new DesignPrecondition("object-hash-equals", pin.Id.Value, new StateHash(CanonicalDesignJson.ComputeHash(pin)))]));
            // Only the port and function change; every other field, including the descriptor, is
            // copied.
            pins[pinId] = new LogicalPin(pin.Id, pin.PartId, pin.SymbolPinKey, pin.FootprintPadKey, pin.Descriptor, portId, function, pin.ExtensionData);
        }

        void Attach(StableDesignId targetId, DesignNetId? netId)
        {
            if (netId is null)
            {
                return;
            }

            // Single throws if the net id is not in the working list or appears in it twice.
            LogicalNet net = nets.Single(net => net.Id == netId.Value);
            // An endpoint sits on one net only, so attaching it here takes it off any other net.
            if (!net.EndpointIds.Contains(targetId))
            {
                // Example: moving a pin from net A to net B gives targets pin, A, B with prior A.
                // An endpoint that is on no net gives targets pin, B and a null prior.
                DesignNetId? prior = NetOf(targetId);
                OperationCatalogEntry entry = OperationCatalogV1.GetRequired("SetEndpointConnection");
                operations.Add(new SetEndpointConnectionOperation(OperationId(), entry.OperationKind, entry.OperationVersion,
                    new[] { targetId }.Concat(prior is { } from ? new[] { from.Value } : Array.Empty<StableDesignId>())
                        .Append(netId.Value.Value).Distinct().ToArray(),
                    entry.PayloadSchemaId, entry.ExecutorId, new SetEndpointConnectionPayload(targetId, netId, prior),
                    [new DesignPrecondition("endpoint-connection-equals", targetId, ExpectedConnection: prior)]));
                // Rebuilding every net without the target takes it off its prior net. The
                // destination did not contain it, so the captured net still matches its rebuilt
                // copy.
                nets = nets.Select(other => other with { Endpoints = other.EndpointIds.Where(id => id != targetId).ToArray() }).ToList();
            }

            // Port ids and pin ids both go into the net's endpoint ids, which stay sorted (kind, then
            // id) so the output is stable.
            if (portIds.Any(portId => portId.Value == targetId))
            {
                if (!net.EndpointIds.Contains(targetId))
                {
                    // The net is replaced at its own index, so the other nets keep their
                    // positions.
                    nets[nets.FindIndex(candidate => candidate.Id == net.Id)] = net with
                    {
                        Endpoints = net.EndpointIds.Append(targetId).Order().ToArray()
                    };
                }

                return;
            }

            if (!net.EndpointIds.Contains(targetId))
            {
                nets[nets.FindIndex(candidate => candidate.Id == net.Id)] = net with
                {
                    Endpoints = net.EndpointIds.Append(targetId).Order().ToArray()
                };
            }
        }
    }
}
