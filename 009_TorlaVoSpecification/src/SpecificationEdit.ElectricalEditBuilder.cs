/*
 * Turns a reviewed electrical intent for one circuit into a single specification edit. Part
 * bindings, pin assignments, signals and no-connect markers become ordered design operations, and
 * the same changes are applied to working copies of the snapshot's parts, pins, nets, no-connects,
 * identity bindings and authoritative inputs. Every new identifier is derived from the package id,
 * a parent scope and a creation key prefixed with the edit key, so the same snapshot, intent and
 * key give the same ids. Build relies on fresh state: the working collections and the operation
 * counter are never reset, and a second call would fail when re-adding pin keys.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Foundations;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    private sealed partial class ElectricalEditBuilder
    {
        /// <summary>
        /// Copies the snapshot's bindings, inputs, parts, pins, nets and no-connects into new
        /// collections, so additions made during Build leave the snapshot untouched while the
        /// rebuilt graph and registry still start from its full content.
        /// </summary>
        public ElectricalEditBuilder(
            SpecificationSnapshot snapshot,
            SpecificationCircuitRecord circuit,
            SpecificationElectricalIntent intent,
            SpecificationCircuitAssets assets,
            string editKey)
        {
            Snapshot = snapshot;
            Record = circuit;
            Intent = intent;
            Assets = assets;
            ChangeKey = editKey;
            _bindings = [.. snapshot.Root.IdentityRegistry.ActiveBindings];
            _inputs = [.. snapshot.Root.AuthoritativeInputs];
            // Holds the bytes to write, keyed by the artifact's relative path.
            _files = new(StringComparer.Ordinal);
            _operations = [];
            _parts = [.. snapshot.Root.LogicalDesignGraph.Parts];
            _pins = [.. snapshot.Root.LogicalDesignGraph.Pins];
            _nets = [.. snapshot.Root.LogicalDesignGraph.Nets];
            _noConnects = [.. snapshot.Root.LogicalDesignGraph.NoConnects];
            // Maps a (part reference, pin number) pair to its derived pin id; filled while parts
            // are built and read later by the no-connect pass.
            _pinIds = new();
            _netIds = new(StringComparer.Ordinal);
            _partIdentities = [];
        }

        /// <summary>
        /// Parts and their pins are processed first, then signals, then no-connects, so every later
        /// step can look up pin ids already recorded in _pinIds.
        /// </summary>
        public SpecificationEdit Build()
        {
            // The serialized intent is stored first as a user asset, and its artifact reference
            // becomes the decision carried by every part upsert.
            var decision = Input(
                CanonicalDesignJson.SerializeToUtf8Bytes(Intent),
                "pin-review",
                ".json",
                "user-asset");
            foreach (var choice in Intent.Parts)
            {
                // Single throws when the review holds no part or several parts with this
                // reference, so each intent part must match exactly one reviewed part.
                var part = Record.Review.Parts.Single(candidate => candidate.Reference == choice.Reference);
                var scope = IdentityCreationScope.ForParent(choice.ModuleId.Value);
                // With edit key "k1" and reference "U1" the key is "electrical/k1/part/U1", scoped
                // under the module id.
                var key = Key("part/" + choice.Reference);
                var partId = DesignPartId.Derive(Snapshot.Root.PackageId, scope, key);
                // Symbol and footprint bytes are looked up by their file hashes and stored through
                // Input, so parts sharing a file reuse one artifact.
                var descriptor = new LogicalPartBinding(
                    partId,
                    choice.ModuleId,
                    choice.Role,
                    choice.BindingPolicy,
                    Input(Assets.Read(part.SymbolFileHash), "symbol", ".kicad_sym", "library-asset"),
                    Input(Assets.Read(part.FootprintFileHash), "footprint", ".kicad_mod", "library-asset"),
                    choice.ManufacturerPartNumber,
                    choice.GenericPolicy);
                // Create also records the binding in _bindings, so the part's identity lands both
                // in the payload and in the rebuilt registry.
                var creation = new List<CreationBinding> { Create(partId.Value, scope, key) };
                var pins = new List<LogicalPin>();
                foreach (var pinChoice in choice.Pins)
                {
                    // Pins are scoped under the part id, but their keys are built from the part
                    // reference and pin number.
                    var pinScope = IdentityCreationScope.ForParent(partId.Value);
                    var pinKey = Key(choice.Reference + "/pin/" + pinChoice.Number);
                    var pinId = DesignPinId.Derive(Snapshot.Root.PackageId, pinScope, pinKey);
                    creation.Add(Create(pinId.Value, pinScope, pinKey));
                    // Add throws on a repeated pair, so pin numbers must be unique within each
                    // reference across the whole intent.
                    _pinIds.Add((choice.Reference, pinChoice.Number), pinId);
                    var descriptorValue = new LogicalEndpointDescriptor(
                        pinChoice.Direction,
                        pinChoice.SignalType,
                        pinChoice.ElectricalDomain,
                        null,
                        null,
                        null,
                        pinChoice.InputTie);
                    var voltage = pinChoice.Voltage;
                    if (voltage is not null)
                    {
                        // Retain receives the part binding, a provisional pin that already carries
                        // the function, and Input as a callback for storing artifacts; its
                        // returned descriptor replaces the plain one.
                        descriptorValue = SpecificationPinVoltage.Retain(
                            Snapshot,
                            descriptor,
                            new LogicalPin(
                                pinId,
                                partId,
                                pinChoice.Number,
                                pinChoice.Number,
                                descriptorValue,
                                null,
                                pinChoice.Function),
                            voltage,
                            Input);
                    }
                    // The upserted pin has no function yet, and its symbol pin key and footprint
                    // pad key are both the pin number.
                    pins.Add(new LogicalPin(
                        pinId,
                        partId,
                        pinChoice.Number,
                        pinChoice.Number,
                        descriptorValue));
                }
                var definition = OperationCatalogV1.GetRequired("UpsertPartBinding");
                // Targets the part, its module and every pin, and requires that the part does not
                // exist yet.
                _operations.Add(new UpsertPartBindingOperation(
                    Operation(),
                    definition.OperationKind,
                    definition.OperationVersion,
                    [partId.Value, choice.ModuleId.Value, .. pins.Select(pin => pin.Id.Value)],
                    definition.PayloadSchemaId,
                    definition.ExecutorId,
                    new UpsertPartBindingPayload(
                        descriptor,
                        pins,
                        decision,
                        creation,
                        null),
                    [new DesignPrecondition("object-absent", partId.Value)]));
                _parts.Add(descriptor);
                // SourceReference is kept only when the board reference differs from the intent
                // reference; when both are equal it stays null.
                _partIdentities.Add(new SpecificationElectricalPartIdentity(
                    choice.BoardReference,
                    part.Value,
                    part.Symbol,
                    part.Footprint,
                    partId)
                {
                    SourceReference = choice.BoardReference == choice.Reference
                        ? null
                        : choice.Reference,
                });
                foreach (var pin in pins)
                {
                    // Matches the pin choice by number, which equals the pin's symbol key set
                    // above.
                    var pinChoice = choice.Pins.Single(value => value.Number == pin.SymbolPinKey);
                    var definition2 = OperationCatalogV1.GetRequired("AssignPin");
                    // The precondition hashes the pin exactly as sent in the upsert, without a
                    // function, so the assignment expects the state that upsert leaves and must
                    // come after it.
                    _operations.Add(new AssignPinOperation(
                        Operation(),
                        definition2.OperationKind,
                        definition2.OperationVersion,
                        [partId.Value, pin.Id.Value],
                        definition2.PayloadSchemaId,
                        definition2.ExecutorId,
                        new AssignPinPayload(
                            partId,
                            pin.Id,
                            null,
                            pinChoice.Function,
                            pinChoice.ElectricalDomain,
                            new PinAssignmentExpectation(null, null, pinChoice.ElectricalDomain)),
                        [new DesignPrecondition(
                            "object-hash-equals",
                            pin.Id.Value,
                            new StateHash(CanonicalDesignJson.ComputeHash(pin)))]));
                    // The working pin list gets the pin with its function applied, matching the
                    // state after the assignment.
                    _pins.Add(new LogicalPin(
                        pin.Id,
                        partId,
                        pin.SymbolPinKey,
                        pin.FootprintPadKey,
                        pin.Descriptor,
                        null,
                        pinChoice.Function));
                }
            }
            // Signals are added after all pins exist and before the receipt reads _netIds.
            foreach (var net in Intent.Nets)
                AddSignal(net);
            foreach (var part in Intent.Parts)
            {
                foreach (var pin in part.Pins.Where(pin => pin.NoConnectReason is not null))
                {
                    // The indexer would throw for an unknown pair, but every pin of these same
                    // parts was recorded in the first pass.
                    var pinId = _pinIds[(part.Reference, pin.Number)].Value;
                    var scope = IdentityCreationScope.ForParent(pinId);
                    var key = Key(part.Reference + "/no-connect/" + pin.Number);
                    var noConnectId = DesignNoConnectId.Derive(Snapshot.Root.PackageId, scope, key);
                    var definition = OperationCatalogV1.GetRequired("SetNoConnect");
                    // Expects no marker on the pin beforehand and carries the creation binding for
                    // the new no-connect id inside the payload.
                    _operations.Add(new SetNoConnectOperation(
                        Operation(),
                        definition.OperationKind,
                        definition.OperationVersion,
                        [pinId, noConnectId.Value],
                        definition.PayloadSchemaId,
                        definition.ExecutorId,
                        new SetNoConnectPayload(
                            pinId,
                            noConnectId,
                            true,
                            pin.NoConnectReason,
                            new NoConnectExpectation(false),
                            Create(noConnectId.Value, scope, key)),
                        [new DesignPrecondition("no-connect-state-equals", pinId, null, null, null, null, null, false)]));
                    _noConnects.Add(new LogicalNoConnectIntent(noConnectId, pinId, pin.NoConnectReason));
                }
            }
            // Built after every net is added, so the net identities in _netIds are complete when
            // read.
            var receipt = new SpecificationElectricalReceipt(
                "torlavo.specification.electrical-receipt.v1",
                Record.Plan,
                _partIdentities,
                [.. _netIds.Select(pair => new SpecificationElectricalNetIdentity(pair.Key, pair.Value))]);
            // The returned reference is not needed; the call matters because it adds the receipt
            // to _inputs and _files before they reach Materialize.
            Input(
                CanonicalDesignJson.SerializeToUtf8Bytes(receipt),
                "receipt",
                ".json",
                "provenance");
            // The circuit record's exported bytes are stored as preparation provenance.
            Input(Record.Export(), "preparation", ".json", "provenance");
            var baseGraph = Snapshot.Root.LogicalDesignGraph;
            // Parts, pins, nets and no-connects come from the working lists; every other section
            // of the base graph is reused unchanged.
            var graph = new LogicalDesignGraph(
                baseGraph.SchemaId,
                baseGraph.SchemaVersion,
                baseGraph.Modules,
                baseGraph.Interfaces,
                baseGraph.Ports,
                _parts,
                _pins,
                _nets,
                baseGraph.Rails,
                baseGraph.Buses,
                _noConnects,
                baseGraph.DomainCrossings,
                baseGraph.RequirementTraits,
                baseGraph.ExtensionData);
            var baseRegistry = Snapshot.Root.IdentityRegistry;
            // Only the active bindings are replaced; tombstones and supersession edges stay as in
            // the base registry.
            var registry = new IdentityRegistry(
                baseRegistry.SchemaId,
                baseRegistry.SchemaVersion,
                baseRegistry.PackageId,
                _bindings,
                baseRegistry.Tombstones,
                baseRegistry.SupersessionEdges,
                baseRegistry.ExtensionData);
            // The edit's target ids are the union of every operation's targets with duplicates
            // removed.
            return Materialize(
                Snapshot,
                Snapshot.Root.DesignContract,
                _operations,
                _operations.SelectMany(operation => operation.TargetIds).Distinct().ToArray(),
                ChangeKey,
                Snapshot.GetPredecessorHistory(),
                registry,
                null,
                _files,
                _inputs,
                graph,
                null);
        }

        /// <summary>
        /// Stores bytes as an authoritative input under a content-addressed path and returns its
        /// artifact reference.
        /// </summary>
        private ArtifactRef Input(byte[] bytes, string kind, string suffix, string role)
        {
            // With kind "symbol" and suffix ".kicad_sym" the path is "inputs/electrical/symbol-"
            // plus the hex hash plus ".kicad_sym", with media type text/plain; only ".json" gets
            // application/json.
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            var artifact = new ArtifactRef(
                $"inputs/electrical/{kind}-{hash}{suffix}",
                ArtifactHash.Compute(bytes),
                suffix == ".json" ? "application/json" : "text/plain",
                "specification-workbench",
                "v1");
            // An input with the same path and content hash is already registered, so the reference
            // is returned without a second binding, input or file.
            if (_inputs.Any(input =>
                input.Artifact.RelativePath == artifact.RelativePath &&
                input.Artifact.ContentHash == artifact.ContentHash))
            {
                return artifact;
            }
            var scope = IdentityCreationScope.ForPackage(Snapshot.Root.PackageId);
            var key = Key("input/" + kind + "/" + hash);
            var inputId = DesignAuthoritativeInputId.Derive(Snapshot.Root.PackageId, scope, key);
            _bindings.Add(IdentityBinding.CreateDerived(inputId.Value, scope, key));
            _inputs.Add(new AuthoritativeDesignInput(
                inputId,
                role,
                "independent-input",
                artifact));
            // Add throws on a duplicate path; the check above keeps identical content from
            // reaching this line twice.
            _files.Add(artifact.RelativePath, bytes);
            return artifact;
        }

        /// <summary>
        /// Prefixes every key with "electrical/" and the edit key, so "part/U1" under edit key "k1"
        /// becomes "electrical/k1/part/U1".
        /// </summary>
        private CreationKey Key(string value) => new("electrical/" + ChangeKey + "/" + value);

        /// <summary>
        /// The counter is post-incremented, so the first operation uses "operation/0", the next
        /// "operation/1"; operation ids therefore depend on the order of calls in Build.
        /// </summary>
        private DesignOperationId Operation()
        {
            return DesignOperationId.Derive(
                Snapshot.Root.PackageId,
                Key("operation/" + _operationIndex++.ToString()));
        }

        /// <summary>
        /// Records the derived binding in the working registry and returns the matching creation
        /// binding for an operation payload.
        /// </summary>
        private CreationBinding Create(StableDesignId id, IdentityCreationScope scope, CreationKey key)
        {
            _bindings.Add(IdentityBinding.CreateDerived(id, scope, key));
            return new CreationBinding(id.Kind, scope, key, id);
        }
    }

    private sealed partial record PreparationArtifactUpdate(
        DesignContract Contract,
        SetDomainArtifactRefOperation Operation,
        IdentityRegistry Registry,
        IReadOnlyDictionary<string, byte[]> Files,
        IReadOnlyList<AuthoritativeDesignInput> Inputs);
}
