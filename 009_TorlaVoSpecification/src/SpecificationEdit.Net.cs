/*
 * Builds one signal edit against a draft specification snapshot: it checks the request, then
 * records design operations (remove, upsert, clear no-connect, endpoint connection). Each
 * operation is mirrored on working copies of the nets, no-connect intents and identity registry.
 * Those copies become the replacement logical graph that Materialize receives with the operations.
 * Operation ids come from the edit key and the running operation count, so the order in which
 * operations are appended decides their ids.
 */
namespace TorlaVo.Specification;

using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

public sealed partial class SpecificationEdit
{
    /// <summary>
    /// Returns the materialized edit. Throws ArgumentException for invalid input or an unchanged
    /// signal, and InvalidOperationException for a stale revision, a removal with attached
    /// endpoints, or a pin tied to an interface.
    /// </summary>
    public static SpecificationEdit ChangeNet(SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision, SpecificationNetChange change, string editKey)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Comparing against expectedRevision rejects a snapshot that moved on since the caller
        // read it, before any operation is built.
        RequireUnqualifiedDraft(snapshot); if (snapshot.RevisionHash != expectedRevision) throw new InvalidOperationException(
            "The electrical source changed. Reopen this signal before saving.");
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        var graph = snapshot.Root.LogicalDesignGraph;
        // A null Id asks for a new signal. A non-null Id must match exactly one existing net;
        // SingleOrDefault throws if several match.
        DesignNetId? selected = change.Id;
        var prior = selected is { } selectedId
            ? graph.Nets.SingleOrDefault(net => net.Id == selectedId)
            : null;
        if (selected is not null && prior is null) throw new ArgumentException(
            "Select an existing signal.");
        var operations = new List<TorlaVo.Core.Design.Contracts.DesignOperation>();
        var registry = snapshot.Root.IdentityRegistry;
        // Working copies are edited step by step alongside the operations so the final graph
        // matches what the operations describe.
        var nets = graph.Nets.ToList();
        var noConnects = graph.NoConnects.ToList();
        if (change.Remove)
        {
            // A signal can be removed only when no endpoint is attached to it.
            if (prior is null || prior.EndpointIds.Count != 0) throw new InvalidOperationException(
                "Disconnect all endpoints before removing a signal.");
            var entry = OperationCatalogV1.GetRequired("RemoveObject");
            // The canonical hash of the old net backs both the payload and the object-hash-equals
            // precondition, so removal applies only to the net as seen here.
            var priorHash = new StateHash(CanonicalDesignJson.ComputeHash(prior));
            operations.Add(new RemoveObjectOperation(NextOperationId(), entry.OperationKind,
                entry.OperationVersion, new[] { prior.Id.Value },
                entry.PayloadSchemaId, entry.ExecutorId, new RemoveObjectPayload(prior.Id.Value,
                    "net", priorHash, null, null, null, null),
                new[] { new DesignPrecondition("object-hash-equals",
                    prior.Id.Value, priorHash, null, null, null, null,
                    null, null, null) }));
            nets.Remove(prior);
            // The registry result is reassigned, so later steps see the registry without the
            // removed id.
            registry = registry.Remove(prior.Id.Value);
        }
        else
        {
            SpecificationIntake.RequireText(change.Name, 100, "Signal name");
            SpecificationIntake.RequireText(change.Domain, 100, "Electrical domain");
            if (change.Name.Any(char.IsWhiteSpace) || change.Name.Any(char.IsControl) ||
                change.Name == "NC") throw new ArgumentException(
                "Use a signal name without spaces or control characters. " +
                "NC is reserved for intentionally open pins.");
            if (!SpecificationElectricalNetEditor.Kinds.Contains(change.Kind, StringComparer.Ordinal))
                throw new ArgumentException("Select the signal's electrical kind.");
            // The edited net is excluded so it may keep its own name; for a new signal prior?.Id
            // is null and every existing net is compared.
            if (nets.Any(net => net.Id != prior?.Id && net.Name == change.Name)) throw
                new ArgumentException("A signal with that name already exists.");
            // Pins must be non-null, number at most 10,000, have no duplicates, and each must
            // match exactly one entry in SymbolPins.
            if (change.Pins is null || change.Pins.Count > 10_000 ||
                change.Pins.Distinct().Count() != change.Pins.Count || change.Pins.Any(pin =>
                    snapshot.Root.SymbolPins.Count(existing => existing.Pin == pin) != 1))
                throw new ArgumentException("Choose each physical pin at most once from this specification.");
            var scope = IdentityCreationScope.ForPackage(snapshot.Root.PackageId);
            var key = new CreationKey($"net-edit/{editKey}/signal");
            // An existing signal keeps its id. A new one is derived from the package, a package
            // scope and the edit key, so repeating an edit key yields the same id.
            var id = prior?.Id ?? DesignNetId.Derive(snapshot.Root.PackageId, scope, key);
            // Prior endpoints are carried over unchanged here; the pin loop below reconciles them.
            var replacement = new LogicalNet(id, change.Name, prior?.EndpointIds,
                change.Kind, change.Domain, prior?.ExtensionData);
            // An upsert is emitted only for a new net or when the canonical hash differs. A change
            // that only moves pins adds no upsert.
            if (prior is null || CanonicalDesignJson.ComputeHash(prior) !=
                CanonicalDesignJson.ComputeHash(replacement))
            {
                var entry = OperationCatalogV1.GetRequired("UpsertNet");
                // A null prior hash selects the object-absent precondition below, otherwise
                // object-hash-equals against the old net.
                var priorHash = prior is null ? (StateHash?)null : new StateHash(
                    CanonicalDesignJson.ComputeHash(prior));
                operations.Add(new UpsertNetOperation(NextOperationId(), entry.OperationKind,
                    entry.OperationVersion, new[] { id.Value },
                    entry.PayloadSchemaId, entry.ExecutorId, new UpsertNetPayload(replacement,
                        change.Domain, null, null, prior is null
                            ? new[] { new CreationBinding(id.Value.Kind, scope, key, id.Value) }
                            : Array.Empty<CreationBinding>(), priorHash),
                [
                    priorHash is null
                        ? new DesignPrecondition("object-absent", id.Value,
                            null, null, null, null, null, null, null)
                        : new DesignPrecondition("object-hash-equals",
                            id.Value, priorHash, null, null, null, null,
                            null, null)
                ]));
                // A new net also needs its derived creation binding appended to the registry's
                // active bindings.
                if (prior is not null) nets.Remove(prior);
                else registry = new IdentityRegistry(registry.SchemaId, registry.SchemaVersion,
                    registry.PackageId, registry.ActiveBindings.Append(
                        IdentityBinding.CreateDerived(id.Value, scope, key)).ToArray(),
                    registry.Tombstones, registry.SupersessionEdges,
                    registry.ExtensionData);
                nets.Add(replacement);
            }
            // Ordinal ordering by id string fixes the order of operations, and with it the derived
            // operation ids.
            foreach (var pin in graph.Pins.OrderBy(pin => pin.Id.ToString(),
                StringComparer.Ordinal))
            {
                // The current net is read from the original graph, not the working list, so
                // earlier iterations do not affect it.
                var current = graph.Nets.SingleOrDefault(net => net.EndpointIds.Contains(pin.Id));
                // Example: a pin on another net A stays on A unless listed, and then it moves to
                // the edited net. A pin already on the edited net becomes detached (null) unless
                // it is listed again.
                var desired = current?.Id == id ? null : current?.Id;
                if (change.Pins.Contains(pin.Id)) desired = id;
                // Pins whose connection would not change produce no operation.
                if ((current is null && desired is null) || (current is not null && desired.HasValue &&
                    current.Id == desired.Value)) continue;
                // A pin with a PortId blocks any change to its connection.
                if (pin.PortId is not null) throw new InvalidOperationException(
                    $"Pin {pin.SymbolPinKey} has a paired interface assignment. Review that " +
                    "assignment before changing its signal.");
                // Changing the signal of an intentionally open pin clears its no-connect
                // intent in the same edit as the endpoint connection operation.
                var noConnect = noConnects.SingleOrDefault(intent => intent.PinId == pin.Id);
                if (noConnect is not null)
                {
                    var entry = OperationCatalogV1.GetRequired("SetNoConnect");
                    operations.Add(new SetNoConnectOperation(NextOperationId(),
                        entry.OperationKind, entry.OperationVersion,
                        new StableDesignId[] { pin.Id.Value, noConnect.Id.Value },
                        entry.PayloadSchemaId, entry.ExecutorId,
                        new SetNoConnectPayload(pin.Id.Value, noConnect.Id, false, null,
                            new NoConnectExpectation(true, null, noConnect.Reason), null,
                            null), new[] { new DesignPrecondition("no-connect-state-equals",
                                pin.Id.Value, null, null, null, null, null,
                                true, noConnect.Reason) }));
                    noConnects.Remove(noConnect);
                    // The cleared intent's id also leaves the registry.
                    registry = registry.Remove(noConnect.Id.Value);
                }
                var entries = OperationCatalogV1.GetRequired("SetEndpointConnection");
                // Targets are the pin plus its old and new nets, without repeats; an unconnected
                // side adds nothing.
                var targets = new[] { pin.Id.Value }
                    .Concat(current is null ? Array.Empty<StableDesignId>()
                        : new[] { current.Id.Value })
                    .Concat(desired is null ? Array.Empty<StableDesignId>()
                        : new[] { desired.Value.Value }).Distinct().ToArray();
                operations.Add(new SetEndpointConnectionOperation(NextOperationId(),
                    entries.OperationKind, entries.OperationVersion,
                    targets, entries.PayloadSchemaId, entries.ExecutorId,
                    new SetEndpointConnectionPayload(pin.Id.Value, desired, current?.Id,
                        null), [new DesignPrecondition("endpoint-connection-equals",
                            pin.Id.Value,
                            null, null, null, null, current?.Id, null, null)]));
                // Strips this pin from every signal in the working list and adds it to its desired
                // signal.
                nets = nets.Select(net => net.WithoutEndpoint(pin.Id)).Select(net =>
                    desired is { } target && net.Id == target
                        ? net with { Endpoints = net.EndpointIds.Append(pin.Id.Value).ToArray() }
                        : net).ToList();
            }
        }
        // Removal always adds an operation, so this can fire only for an edit whose net and pins
        // are all unchanged.
        if (operations.Count == 0)
            throw new ArgumentException("The signal choices have not changed.");
        // Only nets and no-connect intents come from the working copies; every other part of the
        // graph is passed through as is.
        var replacementGraph = new LogicalDesignGraph(graph.SchemaId, graph.SchemaVersion,
            graph.Modules, graph.Interfaces, graph.Ports, graph.Parts, graph.Pins, nets,
            graph.Rails, graph.Buses, noConnects, graph.DomainCrossings,
            graph.RequirementTraits, graph.ExtensionData);
        // The affected ids are the distinct union of every operation's targets.
        return Materialize(snapshot, snapshot.Root.DesignContract, operations,
            operations.SelectMany(operation => operation.TargetIds).Distinct().ToArray(),
            editKey, snapshot.GetPredecessorHistory(), registry, logicalGraph: replacementGraph);

        // It is called as the first constructor argument, before Add, so the first operation gets
        // key suffix 0, the second 1, and so on.
        DesignOperationId NextOperationId() => DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey($"net-edit/{editKey}/{operations.Count}"));
    }
}
