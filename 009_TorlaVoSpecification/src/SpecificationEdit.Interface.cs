/*
 * Turns a requested interface change into design operations and a materialized edit against one
 * snapshot. ChangeInterface first checks the draft state, the expected revision and the shape of
 * the port list. It then emits one RemoveObject operation per removed port, followed by a single
 * UpsertModule operation for the owning module. A working port list and identity registry are
 * updated along the way and handed, with the rebuilt logical graph, to Materialize. Operation and
 * new port identities are derived from the package id and keys built from editKey.
 */
namespace TorlaVo.Specification;

using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

/// <summary>
/// Captures revision-bound architectural rewrites as provenance-bearing operations.
/// </summary>
public sealed partial class SpecificationEdit
{
    /// <summary>
    /// Changes the name and descriptor of an existing interface while explicitly keeping, changing or adding ports
    /// and removing unused ports.
    /// </summary>
    public static SpecificationEdit ChangeInterface(SpecificationSnapshot snapshot, DesignRevisionHash expectedRevision, SpecificationInterfaceChange change, string editKey)
    {
        ArgumentNullException.ThrowIfNull(change);
        RequireUnqualifiedDraft(snapshot);
        // The caller's revision must match the snapshot's exactly, so an edit prepared against an
        // older architecture is rejected rather than applied over newer changes.
        if (snapshot.RevisionHash != expectedRevision)
        {
            throw new InvalidOperationException("The architecture changed. Reopen this interface before saving.");
        }
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        SpecificationIntake.RequireText(change.Name, 200, "Interface name");
        var graph = snapshot.Root.LogicalDesignGraph;
        var prior = graph.Interfaces.SingleOrDefault(item => item.Id == change.Id) ?? throw new ArgumentException("Choose an existing interface.");
        var owner = graph.Modules.Single(module => module.Id == prior.ModuleId);
        // Only the ports of this interface, keyed by id; these are the entries the request must
        // account for.
        var originalPorts = graph.Ports.Where(port => port.InterfaceId == change.Id).ToDictionary(port => port.Id);
        // Each existing port must appear exactly once: the distinct ids and the id-bearing entries
        // must both number the same as the original ports, and every id must belong to this
        // interface. With original ports A and B, [A, A, new] fails on the distinct count, while
        // [A, B, C] from another interface fails on both counts. Voltage and tie fields must be
        // unset, and there can be at most 256 entries.
        if (change.Ports == null || change.Ports.Count > 256 || change.Ports.Any(port => port.VoltageValue != null || port.VoltageValueText != null || port.Tie != null)
            || change.Ports.Where(port => port.Id != null).Select(port => port.Id!.Value).Distinct().Count() != originalPorts.Count
            || change.Ports.Count(port => port.Id != null) != originalPorts.Count || change.Ports.Any(port => port.Id != null && !originalPorts.ContainsKey(port.Id.Value))
            || change.Ports.Any(port => port.Remove && port.Id == null))
        {
            throw new ArgumentException("Review every existing port exactly once. Mark removal explicitly; new ports must not declare existing identities.");
        }
        // The interface's own current name is excluded, so keeping the name passes; only other
        // interfaces of the same module are compared, ignoring case.
        if (graph.Interfaces.Any(item => item.Id != change.Id && item.ModuleId == prior.ModuleId
            && string.Equals(item.Name, change.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Choose a distinct interface name within this block.");
        }
        var targetPorts = change.Ports.Where(port => !port.Remove).ToArray();
        foreach (var target in targetPorts)
        {
            SpecificationIntake.RequireText(target.Name, 100, "Port name");
        }
        // Removed entries are filtered out first, so a new port may reuse a removed port's name.
        if (targetPorts.Select(port => port.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != targetPorts.Length)
        {
            throw new ArgumentException("Use distinct signal names within this interface.");
        }
        // Keeps the id, owning module and extension data; only the name and descriptor change.
        var item = new LogicalInterface(prior.Id, prior.ModuleId, change.Name, new SpecificationPinDescriptorChange(
            change.Direction, change.SignalType, change.Domain).Apply(prior.Descriptor), prior.ExtensionData);
        var operations = new List<DesignOperation>();
        var registry = snapshot.Root.IdentityRegistry;
        var nextPorts = graph.Ports.ToList();
        var createdPorts = new List<CreationBinding>();
        var affected = new List<LogicalPort>();
        foreach (var change2 in change.Ports.Where(port => port.Remove))
        {
            var id = change2.Id!.Value;
            var old = originalPorts[id];
            // A port that is still in use cannot be removed.
            if (SpecificationInterfaceEditing.IsInUse(snapshot, old.Id))
            {
                throw new InvalidOperationException($"Port {old.Name} is still connected, assigned or intentionally open. Review its uses before removing it.");
            }
            var entry = OperationCatalogV1.GetRequired("RemoveObject");
            // The port's hash is recorded in the payload and as a precondition, so the removal
            // only applies if the port is unchanged.
            var predecessor = new StateHash(CanonicalDesignJson.ComputeHash(old));
            operations.Add(new RemoveObjectOperation(Op(), entry.OperationKind, entry.OperationVersion,
                [old.Id.Value], entry.PayloadSchemaId, entry.ExecutorId,
                new RemoveObjectPayload(old.Id.Value, "port", predecessor, null, null), [new(
                    "object-hash-equals", old.Id.Value, predecessor)]));
            nextPorts.Remove(old);
            registry = registry.Remove(old.Id.Value);
        }
        for (var index = 0; index < targetPorts.Length; index++)
        {
            var change2 = targetPorts[index];
            SpecificationIntake.RequireText(change2.Name, 100, "Port name");
            var previous = change2.Id == null ? null : originalPorts[change2.Id.Value];
            var scope = IdentityCreationScope.ForParent(prior.Id.Value);
            // The index is the position among non-removed entries. With entries [A removed, new
            // X], X gets port-0.
            var key = new CreationKey($"interface-edit/{editKey}/port-{index}");
            // Kept ports retain their identity; new ports derive one scoped under this interface.
            var identity = previous?.Id ?? DesignPortId.Derive(snapshot.Root.PackageId, scope, key);
            var descriptor = previous == null ? SpecificationArchitectureProposal.Descriptor(change2.Direction,
                change2.SignalType, change2.Domain) : new SpecificationPinDescriptorChange(change2.Direction, change2.SignalType, change2.Domain).Apply(previous.Descriptor);
            var port = new LogicalPort(identity, prior.Id, change2.Name, descriptor, previous?.ExtensionData);
            // The old record is dropped before the replacement is added, so the list holds one
            // entry per id.
            if (previous != null)
            {
                nextPorts.Remove(previous);
            }
            else
            {
                // The creation binding travels in the UpsertModule payload, and the registry gains
                // a matching derived binding.
                createdPorts.Add(new(identity.Value.Kind, scope, key, identity.Value));
                // Extend, do not replace any prior revision truth while deriving the replayable identity binding.
                registry = new(registry.SchemaId, registry.SchemaVersion, registry.PackageId,
                    registry.ActiveBindings.Append(IdentityBinding.CreateDerived(identity.Value, scope, key)).ToArray(), registry.Tombstones,
                    registry.SupersessionEdges, registry.ExtensionData);
            }
            nextPorts.Add(port);
            affected.Add(port);
        }
        var nextDesign = new LogicalDesignGraph(graph.SchemaId, graph.SchemaVersion, graph.Modules,
            graph.Interfaces.Select(old => old.Id == item.Id ? item : old).ToArray(), nextPorts, graph.Parts, graph.Pins,
            graph.Nets, graph.Rails, graph.Buses, graph.NoConnects, graph.DomainCrossings,
            graph.RequirementTraits, graph.ExtensionData);
        // Hashes are compared across the whole graph, so a request that reproduces the current
        // state is refused.
        if (CanonicalDesignJson.ComputeHash(nextDesign) == CanonicalDesignJson.ComputeHash(graph))
        {
            throw new ArgumentException("The interface choices have not changed.");
        }
        var upsert = OperationCatalogV1.GetRequired("UpsertModule");
        var ownerHash = new StateHash(CanonicalDesignJson.ComputeHash(owner));
        // Covers the owner, the interface, the parent module when present, and each kept or new
        // port. Removed ports are already listed by their own operations.
        var affectedIds = new[] { owner.Id.Value, prior.Id.Value }.Concat(owner.ParentModuleId.HasValue
            ? [owner.ParentModuleId.Value.Value] : Array.Empty<StableDesignId>()).Concat(affected.Select(port => port.Id.Value)).ToArray();
        operations.Add(new UpsertModuleOperation(Op(), upsert.OperationKind, upsert.OperationVersion,
            affectedIds, upsert.PayloadSchemaId, upsert.ExecutorId, new UpsertModulePayload(owner,
            [item], affected, null, createdPorts, ownerHash), [new("object-hash-equals", owner.Id.Value,
            ownerHash)]));
        // The affected ids of all operations are merged without duplicates and passed with the
        // updated registry and graph.
        return Materialize(snapshot, snapshot.Root.DesignContract, operations, operations.SelectMany(
            operation => operation.AffectedObjectIds).Distinct().ToArray(), editKey,
            snapshot.GetPredecessorHistory(), registry, logicalGraph: nextDesign);

        // operations.Count is read when Op() runs, before the Add. With two removals, their ids
        // use keys ending /0 and /1, and the upsert uses /2.
        DesignOperationId Op() => DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey($"interface-edit/{editKey}/{operations.Count}"));
    }
}
