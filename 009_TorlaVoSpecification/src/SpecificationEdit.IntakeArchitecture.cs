/*
 * Turns reviewed intake suggestions into design change operations for the enclosing edit.
 * Architecture handles two kinds of suggestion. Adding an interface with ports to an existing
 * module yields one UpsertModule operation. Any other kind creates a net, emitting one UpsertNet
 * operation and then one SetEndpointConnection operation per endpoint. Component hands a part
 * change to ChangePart and merges the resulting parts, pins, bindings, inputs and files.
 * ApplyRejections writes rejected suggestions into a sorted decisions artifact. All three append
 * to the builder's shared lists, so a later choice in the same batch is checked against what
 * earlier choices added.
 */
using System.Linq;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    private sealed partial class IntakeEditBuilder
    {
        private void Architecture(
            SpecificationIntakeSuggestion suggestion,
            SpecificationReviewedSuggestion choice)
        {
            // An architectural choice may carry an interface or a connection but never a principal
            // decision.
            if (choice.Decision is not null)
            {
                throw new ArgumentException("An architectural suggestion cannot accept a principal decision.");
            }
            // Only the kind "add-interface" takes this branch, and every other kind is handled
            // below as a connection.
            if (suggestion.Kind == "add-interface")
            {
                // A choice that also carries a connection is treated as having no interface, so a
                // choice carrying both is rejected here.
                var interfaceProposal = (choice.Connection is null ? choice.Interface : null) ?? throw new ArgumentException(
                    "Review the interface and each port before accepting.");
                // Runs before the owner lookup and before any shared list changes, and its return
                // value is not used.
                SpecificationArchitectureProposal.Interface(choice.Text, interfaceProposal);
                // Single throws when no module, or more than one, has an id whose string equals
                // TargetId.
                var owner = _modules.Single(module => module.Id.ToString() == suggestion.TargetId);
                // Names are compared trimmed and case-insensitively within one module, including
                // interfaces added earlier in this batch, so " Power " clashes with "power".
                if (_interfaces.Any(item =>
                    item.ModuleId == owner.Id &&
                    string.Equals(item.Name.Trim(), choice.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException("Choose a distinct interface name within this block.");
                }
                // The interface id is derived from the package id, a scope parented on the owning
                // module, and a key built from the choice index.
                var interfaceScope = IdentityCreationScope.ForParent(owner.Id.Value);
                var interfaceKey = Key(choice.Index, "interface");
                var interfaceId = DesignInterfaceId.Derive(Snapshot.Root.PackageId, interfaceScope, interfaceKey);
                var createdInterface = new LogicalInterface(
                    interfaceId,
                    owner.Id,
                    choice.Text,
                    SpecificationArchitectureProposal.Descriptor(
                        interfaceProposal.Direction,
                        interfaceProposal.SignalType,
                        interfaceProposal.Domain));
                // The interface's binding comes first, and each port's binding is appended inside
                // the Select lambda. ToArray forces those appends before the list reaches the
                // payload.
                var creations = new List<CreationBinding> { Create(interfaceId.Value, interfaceKey, interfaceScope) };
                var ports = interfaceProposal.Ports.Select((port, index) =>
                {
                    var scope = IdentityCreationScope.ForParent(interfaceId.Value);
                    // Port keys follow list position, giving "port-0", "port-1" and so on.
                    var key = Key(choice.Index, "port-" + index);
                    var id = DesignPortId.Derive(Snapshot.Root.PackageId, scope, key);
                    creations.Add(Create(id.Value, key, scope));
                    return new LogicalPort(
                        id,
                        interfaceId,
                        port.Name,
                        SpecificationArchitectureProposal.Descriptor(port.Direction, port.SignalType, port.Domain));
                }).ToArray();
                var operation = OperationCatalogV1.GetRequired("UpsertModule");
                // The endpoint list holds the owner, the new interface, the owner's parent if
                // there is one, and then every port. A nested module with two ports therefore
                // gives five ids.
                var moduleEndpoints = new[] { owner.Id.Value, interfaceId.Value }
                    .Concat(owner.ParentModuleId is { } parent ? new[] { parent.Value } : Array.Empty<StableDesignId>())
                    .Concat(ports.Select(port => port.Id.Value)).ToArray();
                // The owner's canonical hash is taken before any change and is used both as the
                // payload's expected module hash and as the precondition.
                _operations.Add(new UpsertModuleOperation(
                    Operation(choice.Index, "interface"),
                    operation.OperationKind,
                    operation.OperationVersion,
                    moduleEndpoints,
                    operation.PayloadSchemaId,
                    operation.ExecutorId,
                               new UpsertModulePayload(
                        owner,
                        [createdInterface],
                        ports,
                        creations: creations,
                        expectedModuleHash: new StateHash(CanonicalDesignJson.ComputeHash(owner))),
                    Preconditions(owner.Id.Value, new StateHash(CanonicalDesignJson.ComputeHash(owner)))));
                // These are recorded only after the operation is queued, so the duplicate-name
                // check for later choices sees them.
                _interfaces.Add(createdInterface);
                _ports.AddRange(ports);
                return;
            }
            // Mirrors the check above: a choice that carries both an interface and a connection
            // fails here as well.
            var proposal = (choice.Interface is null ? choice.Connection : null) ?? throw new ArgumentException(
                "Review the signal and its ports before accepting.");
            SpecificationArchitectureProposal.Connection(Snapshot, suggestion.TargetId, choice.Text, proposal);
            // StableDesignId.Parse is applied to every port id string in the proposal.
            var endpoints = proposal.PortIds.Select(StableDesignId.Parse).ToArray();
            // Unlike the interface check, names are compared exactly here. Any port already used
            // by a net from this batch also causes rejection.
            if (_nets.Any(net => net.Name == choice.Text ||
                net.EndpointIds.Intersect(endpoints).Any()))
            {
                throw new ArgumentException("The accepted batch repeats a signal name or connects one port more than once.");
            }
            var netScope = IdentityCreationScope.ForPackage(Snapshot.Root.PackageId);
            var netKey = Key(choice.Index, "connection");
            var netId = DesignNetId.Derive(Snapshot.Root.PackageId, netScope, netKey);
            // The net is created with no endpoints, and the per-endpoint operations below attach
            // them.
            var createdNet = new LogicalNet(
                netId,
                choice.Text,
                Array.Empty<StableDesignId>(),
                proposal.Kind,
                proposal.Domain);
            var netOperation = OperationCatalogV1.GetRequired("UpsertNet");
            _operations.Add(new UpsertNetOperation(
                Operation(choice.Index, "connection"),
                netOperation.OperationKind,
                netOperation.OperationVersion,
                new[] { netId.Value },
                netOperation.PayloadSchemaId,
                netOperation.ExecutorId,
                new UpsertNetPayload(
                    createdNet,
                    proposal.Domain,
                    creations: new[] { Create(netId.Value, netKey, netScope) }),
                preconditions: Preconditions(netId.Value)));
            var connectionOperation = OperationCatalogV1.GetRequired("SetEndpointConnection");
            // Operation keys follow endpoint position ("connect-0", "connect-1"), and each step
            // requires the endpoint's current connection to match.
            for (var endpointIndex = 0; endpointIndex < endpoints.Length; endpointIndex++)
            {
                var endpoint = endpoints[endpointIndex];
                _operations.Add(new SetEndpointConnectionOperation(
                    Operation(choice.Index, "connect-" + endpointIndex),
                    connectionOperation.OperationKind,
                    connectionOperation.OperationVersion,
                    new[] { endpoint, netId.Value },
                    connectionOperation.PayloadSchemaId,
                    connectionOperation.ExecutorId,
                    new SetEndpointConnectionPayload(endpoint, netId),
                    new[] { new DesignPrecondition("endpoint-connection-equals", endpoint) }));
            }
            // The builder's own record carries the full endpoint list, so later choices fail the
            // port-overlap check for these ports.
            _nets.Add(new LogicalNet(
                netId,
                choice.Text,
                endpoints,
                proposal.Kind,
                proposal.Domain));
        }

        private void Component(
            SpecificationReviewedSuggestion choice)
        {
            var change = choice.Component;
            // The hash of the whole review, with its first seven characters dropped, joins the
            // choice index to name the mutation.
            var proposalKey = TorlaVo.Core.Design.Serialization.CanonicalDesignJson
                                                 .ComputeHash(Review).ToString()[7..];
            // ChangePart works from the original snapshot and its revision hash, not from state
            // accumulated in this builder, and only its operations are copied in.
            var mutation = SpecificationEdit.ChangePart(Snapshot, Snapshot.RevisionHash, change,
                                                        $"intake-component-{choice.Index}-{proposalKey}");
            _operations.AddRange(mutation.ChangeSet.Operations);
            var graph = mutation.After.Root.LogicalDesignGraph;
            // The part for the changed block is replaced in place. If no part matches, FindIndex
            // gives -1 and the indexer throws.
            var index = _parts.FindIndex(item => item.BlockId == change.BlockId);
            _parts[index] = graph.Parts.Single(part => part.BlockId == change.BlockId);
            foreach (var pin in graph.Pins.Where(pin => pin.PartId == _parts[index].Id))
            {
                // Each pin of the updated part replaces the existing pin with the same linked
                // endpoint.
                _pins[_pins.FindIndex(item => item.LinkedEndpointId == pin.LinkedEndpointId)] = pin;
            }
            // Only bindings whose logical key is absent from the intake's initial keys are
            // appended.
            _bindings.AddRange(mutation.After.Root.IdentityRegistry.ActiveBindings
                .Where(binding => !Enumerable.Contains(Enumerable.Select(_intakeInitialKeys, static key => key.Value), binding.Id.LogicalKey.Value)));
            // Inputs whose id is already known are skipped. For each new input, the file at its
            // path is copied from the mutated design's export.
            foreach (var input in mutation.After.Root.AuthoritativeInputs.Where(
                item => !_inputKeys.Contains(item.Id)))
            {
                _inputs.Add(input);
                _files[input.Artifact.RelativePath] =
                    mutation.After.ExportFiles()[input.Artifact.RelativePath];
            }
        }

        private void ApplyRejections()
        {
            // The method returns when Rejected is null or empty.
            if (Review.Rejected is not { Count: > 0 } rejected)
            {
                return;
            }
            // Existing decisions are read from the snapshot, or a fresh document is started when
            // none are saved.
            var document = SpecificationIntakeDecisions.Read(Snapshot) ??
                SpecificationIntakeDecisions.Create();
            var decisions = document.Decisions.ToList();
            // Rejected indices point into the suggestions of the parsed model response, which
            // supplies each proposal key.
            var response = JsonSerializer.Deserialize<SpecificationIntakeResponse>(
                Review.ModelResponse.Content, SpecificationIntake.JsonOptions)!;
            foreach (var index in rejected.Select(choice => choice.Index))
            {
                var key = SpecificationIntakeDecisions.Key(response.Suggestions[index]);
                // Any earlier decision for the same key is removed first, so each key appears once
                // in the saved list.
                decisions.RemoveAll(item => item.ProposalKey == key);
                decisions.Add(new SpecificationIntakeDecision(
                    key, Review.RelativePath, index, null));
            }
            // The limit applies after merging, so 128 saved decisions still pass but a 129th
            // throws.
            if (decisions.Count > 128)
            {
                throw new ArgumentException(
                    "The specification has reached its saved proposal-decision limit.");
            }
            // Sorting by key with ordinal comparison gives the exported bytes a stable order.
            document = document with
            {
                Decisions = decisions
                    .OrderBy(item => item.ProposalKey, StringComparer.Ordinal)
                    .ToArray()
            };
            var artifact = SpecificationEdit.PrepareArtifact(
                Snapshot,
                "specification-intake-decisions",
                "torlavo.specification.intake-decisions",
                "v1",
                "reviews/intake-decisions",
                "specification-intake-decisions",
                "intake-decisions",
                document.ExportBytes(),
                Review.ChangeKey);
            _operations.Add(artifact.Operation);
            // A binding is added only if no binding with the same id is already present.
            _bindings.AddRange(artifact.Registry.ActiveBindings.Where(binding =>
                _bindings.All(existing => existing.Id != binding.Id)));
            var domainArtifact = artifact.Contract.DomainArtifacts.Single(
                item => item.DomainId == "specification-intake-decisions");
            // The decisions domain artifact and its input replace any earlier entries that have
            // the same id.
            _domainArtifacts.RemoveAll(item => item.Id == domainArtifact.Id);
            _domainArtifacts.Add(domainArtifact);
            var input = artifact.Inputs.Single(
                item => SpecificationMeasurement.SameSource(item.Artifact, domainArtifact.Artifact));
            _inputs.RemoveAll(item => item.Id == input.Id);
            _inputs.Add(input);
            foreach (var entry in artifact.Files)
            {
                // Dictionary Add throws if a path is already present, unlike the indexer
                // assignment used in Component.
                _files.Add(entry.Key, entry.Value);
            }
        }
    }
}
