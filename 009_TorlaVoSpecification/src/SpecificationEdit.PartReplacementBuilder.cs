/*
 * Replaces one part's binding in the snapshot's logical design graph according to a plan. The part
 * keeps its id, but it gets new symbol and footprint references and has its pins rewritten:
 * retained pins take new keys, added pins get derived ids, and retired pins are dropped along with
 * their net endpoints and no-connect intents. It also writes a provenance record as a JSON
 * artifact. It then queues operations in a fixed order: the part upsert first, then pin
 * retirements, physical rebinding of retained pins whose keys changed, assignment and optional net
 * connection of added pins, and finally new no-connects. The identity registry is updated as ids
 * are derived or retired. Everything goes to Materialize together with the rebuilt graph.
 */
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.History;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    private sealed partial class PartReplacementBuilder
    {
        public SpecificationEdit Build()
        {
            LogicalDesignGraph graph = Snapshot.Root.LogicalDesignGraph;
            // Single throws if the chosen part id is missing from the graph or appears more than
            // once, and the definition lookup below behaves the same way.
            var before = graph.Parts.Single(item => item.Id == Plan.Choice.PartId);
            SpecificationPartDefinition definition = SpecificationPartDefinitions.Read(Snapshot)
                .Single(item => item.PartId == Plan.Choice.PartId);
            SpecificationPartChange choice = Plan.Choice;

            var symbol = Assets.Read(Plan.Selection.SymbolFileHash);
            var footprint = Assets.Read(Plan.Selection.FootprintFileHash);
            // The new binding keeps the old part's id, module and extension data, so references to
            // the part stay valid. Role, policies and manufacturer part number come from the
            // plan's choice, and symbol and footprint come from the selected asset files.
            var after = new LogicalPartBinding(
                before.Id,
                before.ModuleId,
                choice.Role,
                choice.BindingPolicy,
                Input(symbol, "symbol", ".kicad_sym", "library-asset"),
                Input(footprint, "footprint", ".kicad_mod", "library-asset"),
                choice.ManufacturerPartNumber,
                choice.GenericPolicy,
                before.ExtensionData);

            // These are the part's pins before replacement. Later lookups by plan pin id throw if
            // a retained or retired pin does not belong to this part.
            Dictionary<DesignPinId, LogicalPin> original = graph.Pins
                .Where(pin => pin.PartId == before.Id).ToDictionary(pin => pin.Id);
            var created = new List<(LogicalPin Pin, SpecificationAddedPartPin Plan, CreationBinding Binding)>();
            foreach (SpecificationAddedPartPin addedPin in Plan.AddedPins)
            {
                // Each added pin's id is derived from the package id, a scope under the part id,
                // and a key built from its symbol pin key. For example, symbol pin key 3 gives the
                // key "pin/3". The derivation is registered so the identity registry knows the new
                // id.
                var scope = IdentityCreationScope.ForParent(before.Id.Value);
                CreationKey key = Key("pin/" + addedPin.SymbolPinKey);
                var id = DesignPinId.Derive(Snapshot.Root.PackageId, scope, key);
                var binding = new CreationBinding("pin", scope, key, id.Value, null);
                _registry = _registry.Register(IdentityBinding.CreateDerived(id.Value, scope, key));
                // The three nulls are port, function and extension data. The function is supplied
                // later by the AssignPin operation queued for each added pin.
                created.Add((new LogicalPin(
                    id, before.Id, addedPin.SymbolPinKey, addedPin.FootprintPadKey,
                    addedPin.Descriptor, null, null, null), addedPin, binding));
            }

            // Retired pin ids are collected as stable ids so they can be matched against net
            // endpoints and no-connect endpoints.
            IReadOnlySet<StableDesignId> retired = Plan.RetiredPins.Select(pin => pin.PinId.Value).ToHashSet();
            // The new pin list keeps every other part's pins unchanged, then this part's retained
            // pins with the plan's symbol and pad keys, then the added pins. A pin of this part
            // that is listed neither as retained nor as added is absent from the new graph.
            var pins = graph.Pins.Where(pin => pin.PartId != before.Id)
                .Concat(Plan.RetainedPins.Select(mapping =>
                {
                    LogicalPin pin = original[mapping.PinId];
                    return new LogicalPin(pin.Id, pin.PartId, mapping.SymbolPinKey, mapping.FootprintPadKey,
                        pin.Descriptor, pin.PortId, pin.Function, pin.ExtensionData);
                }))
                .Concat(created.Select(item => item.Pin)).ToArray();
            // Nets lose any retired endpoint but are otherwise copied. A net whose only endpoints
            // were retired stays with an empty endpoint list.
            LogicalNet[] nets = graph.Nets.Select(net => net with
            {
                Endpoints = net.Endpoints.Where(endpoint => !retired.Contains(endpoint)).ToArray()
            }).ToArray();
            // No-connect intents on retired pins are dropped. An intent is then created for each
            // added pin whose plan gives a no-connect reason, with its id derived under the pin's
            // id using "open/" plus the symbol pin key.
            var noConnects = graph.NoConnects.Where(item => !retired.Contains(item.EndpointId)).ToList();
            var createdNoConnects = new List<(LogicalNoConnectIntent Intent, CreationBinding Binding)>();
            foreach ((LogicalPin pin, SpecificationAddedPartPin addedPin, _) in created
                .Where(item => item.Plan.NoConnectReason is not null))
            {
                var scope = IdentityCreationScope.ForParent(pin.Id.Value);
                CreationKey key = Key("open/" + pin.SymbolPinKey);
                var id = DesignNoConnectId.Derive(Snapshot.Root.PackageId, scope, key);
                _registry = _registry.Register(IdentityBinding.CreateDerived(id.Value, scope, key));
                var intent = new LogicalNoConnectIntent(id, pin.Id.Value, addedPin.NoConnectReason!, null);
                noConnects.Add(intent);
                createdNoConnects.Add((intent, new CreationBinding("no-connect", scope, key, id.Value, null)));
            }
            // For each retired pin, the registry drops the no-connect intent on that pin, if there
            // is one, and then the pin id itself. SingleOrDefault throws if two intents target the
            // same endpoint.
            foreach (StableDesignId id in retired)
            {
                LogicalNoConnectIntent? intent = graph.NoConnects.SingleOrDefault(item => item.EndpointId == id);
                if (intent is not null) _registry = _registry.Remove(intent.Id.Value);
                _registry = _registry.Remove(id);
            }

            // Only parts, pins, nets and no-connects differ from the original graph, and the
            // replaced part keeps its position in the parts list.
            var graphAfter = new LogicalDesignGraph(
                graph.SchemaId, graph.SchemaVersion, graph.Modules, graph.Interfaces,
                graph.Ports, graph.Parts.Select(part => part.Id == before.Id ? after : part).ToArray(),
                pins, nets, graph.Rails, graph.Buses, noConnects,
                graph.DomainCrossings, graph.RequirementTraits, graph.ExtensionData);
            // The provenance record carries the next revision number (current revision plus one),
            // the current revision hash, the definition hash, the before and after bindings, the
            // plan, and the pin map computed from the new graph.
            var provenance = new SpecificationPartDefinitionRecord(
                "torlavo.specification.part-definition.v1",
                Snapshot.Root.Revision + 1, Snapshot.RevisionHash, definition.DefinitionHash,
                before, after, Plan,
                SpecificationPartDefinitions.PinMap(graphAfter, before.Id));
            ArtifactRef provenanceRef = Input(
                CanonicalDesignJson.SerializeToUtf8Bytes(provenance),
                "definition", ".json", "provenance");

            var catalog = OperationCatalogV1.GetRequired("UpsertPartBinding");
            // Expected pins are the part's original pins, including retired ones with their old
            // keys, plus the added pins. The affected ids are the part, its module, those pins and
            // their ports, with duplicates removed.
            LogicalPin[] expectedPins = original.Values.Concat(created.Select(item => item.Pin)).ToArray();
            var affected = new[] { before.Id.Value, before.ModuleId.Value }
                .Concat(expectedPins.Select(pin => pin.Id.Value))
                .Concat(expectedPins.Where(pin => pin.PortId is not null)
                    .Select(pin => pin.PortId!.Value.Value))
                .Distinct().ToArray();
            // The upsert only applies if the stored part still hashes to the canonical hash of the
            // binding being replaced.
            var previousPartHash = new StateHash(CanonicalDesignJson.ComputeHash(before));
            _operations.Add(new UpsertPartBindingOperation(
                Operation(), catalog.OperationKind, catalog.OperationVersion,
                affected, catalog.PayloadSchemaId, catalog.ExecutorId,
                new UpsertPartBindingPayload(after, expectedPins, provenanceRef,
                    created.Select(item => item.Binding).ToArray(), previousPartHash),
                [new DesignPrecondition(
                    "object-hash-equals", before.Id.Value, previousPartHash)]));

            // Each retired pin gets its own RetirePin operation. The payload carries the pin's
            // hash, the net that contains it if any, and its no-connect intent if any. Affected
            // ids add the payload's retired ids, the pin's port and that net.
            foreach (SpecificationRetiredPartPin retiredPin in Plan.RetiredPins)
            {
                LogicalPin pin = original[retiredPin.PinId];
                LogicalNet? net = graph.Nets.SingleOrDefault(item => item.Endpoints.Contains(pin.Id.Value));
                LogicalNoConnectIntent? intent = graph.NoConnects.SingleOrDefault(item => item.EndpointId == pin.Id.Value);
                OperationCatalogEntry retire = OperationCatalogV4.GetRequired("RetirePin");
                var pinHash = new StateHash(CanonicalDesignJson.ComputeHash(pin));
                var retirePayload = new RetirePinPayload(
                    pin, pinHash, net?.Id,
                    intent,
                    retiredPin.Reason);
                var retireAffected = new[] { before.Id.Value }
                    .Concat(retirePayload.RetiredIds)
                    .Concat(pin.PortId is null ? Array.Empty<StableDesignId>() : [pin.PortId.Value.Value])
                    .Concat(net is null ? Array.Empty<StableDesignId>() : [net.Id.Value]).ToArray();
                _operations.Add(new RetirePinOperation(
                    Operation(), retire.OperationKind, retire.OperationVersion,
                    retireAffected, retire.PayloadSchemaId, retire.ExecutorId,
                    retirePayload,
                    [new DesignPrecondition(
                        "object-hash-equals", pin.Id.Value, pinHash)]));
            }
            foreach (SpecificationRetainedPinMapping mapping in Plan.RetainedPins)
            {
                LogicalPin pin = original[mapping.PinId];
                // A retained pin whose symbol and pad keys are unchanged needs no operation.
                // Otherwise a SetPinPhysicalBinding is queued, guarded by the hash of the pin
                // before the change.
                if (pin.SymbolPinKey == mapping.SymbolPinKey &&
                    pin.FootprintPadKey == mapping.FootprintPadKey) continue;
                OperationCatalogEntry move = OperationCatalogV3.GetRequired("SetPinPhysicalBinding");
                var hash = new StateHash(CanonicalDesignJson.ComputeHash(pin));
                var moveAffected = new[] { before.Id.Value, pin.Id.Value };
                _operations.Add(new SetPinPhysicalBindingOperation(
                    Operation(), move.OperationKind, move.OperationVersion,
                    moveAffected, move.PayloadSchemaId, move.ExecutorId,
                    new SetPinPhysicalBindingPayload(before.Id, pin.Id, mapping.SymbolPinKey,
                        mapping.FootprintPadKey, hash),
                    [new DesignPrecondition(
                        "object-hash-equals", pin.Id.Value, hash)]));
            }
            // Each added pin is assigned the plan's function and its descriptor's electrical
            // domain. The precondition hash is computed from the newly built pin.
            foreach ((LogicalPin pin, SpecificationAddedPartPin addedPin, _) in created)
            {
                OperationCatalogEntry assign = OperationCatalogV1.GetRequired("AssignPin");
                var assignAffected = new[] { before.Id.Value, pin.Id.Value };
                _operations.Add(new AssignPinOperation(
                    Operation(), assign.OperationKind, assign.OperationVersion,
                    assignAffected, assign.PayloadSchemaId, assign.ExecutorId,
                    new AssignPinPayload(before.Id, pin.Id, null, addedPin.Function,
                        pin.Descriptor.ElectricalDomain,
                        new PinAssignmentExpectation(null, null, pin.Descriptor.ElectricalDomain)),
                    [new DesignPrecondition(
                        "object-hash-equals", pin.Id.Value,
                        new StateHash(CanonicalDesignJson.ComputeHash(pin)))]));
                // When the plan names a net for an added pin, a connection is queued whose
                // precondition expects no current connection, shown by the null expected value.
                if (addedPin.NetId is { } netId)
                {
                    OperationCatalogEntry connect = OperationCatalogV1.GetRequired("SetEndpointConnection");
                    _operations.Add(new SetEndpointConnectionOperation(
                        Operation(), connect.OperationKind, connect.OperationVersion,
                        new[] { pin.Id.Value, netId.Value }, connect.PayloadSchemaId,
                        connect.ExecutorId,
                        new SetEndpointConnectionPayload(pin.Id.Value, netId), [
                            new DesignPrecondition(
                                "endpoint-connection-equals", pin.Id.Value, null)
                        ]));
                }
            }
            // Each new no-connect intent is set with an expectation that the endpoint is not
            // already marked no-connect. It carries the creation binding recorded when its id was
            // derived.
            foreach ((LogicalNoConnectIntent intent, CreationBinding binding) in createdNoConnects)
            {
                OperationCatalogEntry open = OperationCatalogV1.GetRequired("SetNoConnect");
                _operations.Add(new SetNoConnectOperation(
                    Operation(), open.OperationKind, open.OperationVersion,
                    new[] { intent.EndpointId, intent.Id.Value }, open.PayloadSchemaId,
                    open.ExecutorId,
                    new SetNoConnectPayload(intent.EndpointId, intent.Id, true, intent.Reason,
                        new NoConnectExpectation(false, null), binding),
                    [new DesignPrecondition(
                        "no-connect-state-equals", intent.EndpointId, null, null, null, null, null, false)]));
            }
            // The edit's affected ids are the distinct union of every queued operation's affected
            // ids. Operations stay in the order they were added above.
            return Materialize(
                Snapshot, Snapshot.Root.DesignContract, _operations,
                _operations.SelectMany(operation => operation.AffectedIds).Distinct().ToArray(),
                EditKey, Snapshot.GetPredecessorHistory(), _registry, null, _files,
                _inputs, graphAfter);
        }
    }
}
