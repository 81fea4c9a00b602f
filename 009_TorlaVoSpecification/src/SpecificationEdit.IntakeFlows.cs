/*
 * Two nested builders of SpecificationEdit fold reviewed intake choices into batch state.
 * ApplyFlows merges pending walkthrough, scenario, energy-budget and engineering choices into one
 * design-views basis, validates it and packages it as an artifact. It then merges that artifact's
 * operation, bindings, domain artifact, input and files into the builder's lists.
 * InterfaceRevision applies one reviewed interface change through ChangeInterface, rebases its
 * module upserts on the batch's own module copy, and refreshes interfaces, ports, bindings and
 * retired ports so later steps see the revision. PartReplacementBuilder's constructor seeds its
 * working state from a snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    private sealed partial class IntakeEditBuilder
    {
        private void ApplyFlows()
    {
        // With no pending change of any of the four kinds, nothing is prepared and no artifact,
        // input or file is added.
        if (_flowChanges.Count == 0 && _scenarioChanges.Count == 0 &&
            this._energyChange is null && _engineeringChanges.Count == 0)
            return;
        // A batch holding both an energy change and scenario changes is refused outright rather
        // than applied in some order.
        if (this._energyChange is not null && _scenarioChanges.Count > 0)
            throw new ArgumentException(
                "Accept source-budget changes first, then propose scenarios using their saved inputs.");
        // The flow proposal basis is used only when there is neither an energy change nor an
        // engineering change; either one switches to the energy proposal basis.
        var basis = this._energyChange is null && _engineeringChanges.Count == 0
            ? SpecificationFlowProposal.Basis(Snapshot)
            : SpecificationEnergyProposal.Basis(Snapshot);
        if (this._energyChange is { } energyChoice)
            basis = basis with
            {
                Energy = energyChoice.Energy.Materialize(
                    Snapshot, this.Review.ChangeKey + "/" + energyChoice.Index)
            };
        var flows = basis.Flows.ToList();
        foreach (var (suggestion, choice) in this._flowChanges)
        {
            var flow = choice.Flow;
            // Validate yields the existing flow being replaced, or null when the choice adds a new
            // flow.
            var prior = flow.Validate(this.Snapshot, suggestion.Kind, suggestion.TargetId, choice.Text);
            var replacement = flow.Materialize(
                prior, this.Review.ChangeKey + "/" + choice.Index);
            if (prior is null)
                flows.Add(replacement);
            else
                flows[flows.FindIndex(existing => existing.Id == prior.Id)] = replacement;
        }
        // Titles are compared trimmed and case-insensitively, so "Startup" and " startup " count
        // as a repeat.
        if (flows.Select(flow => flow.Title.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != flows.Count)
            throw new ArgumentException("Keep walkthrough titles distinct within the accepted batch.");
        basis = basis with { Flows = flows };
        if (_scenarioChanges.Count > 0)
        {
            // A basis with no scenarios is treated as an empty list.
            var scenarios = (
                basis.Scenarios ?? Array.Empty<SpecificationBehaviorScenario>()).ToList();
            foreach (var (suggestion, choice) in this._scenarioChanges)
            {
                var scenario = choice.Scenario.Materialize(
                    this.Snapshot, suggestion.Kind, suggestion.TargetId, choice.Text,
                    this.Review.ChangeKey + "/" + choice.Index);
                // Each scenario is checked against the basis that already holds this batch's flow
                // changes.
                if (!scenario.InputsMatch(basis))
                    throw new ArgumentException(
                        "Accept walkthrough changes first, then propose scenarios using their saved inputs.");
                // Matching uses the suggestion's TargetId: a hit replaces that scenario in place,
                // a miss appends.
                var found = scenarios.FindIndex(existing => existing.Id == suggestion.TargetId);
                if (found < 0)
                    scenarios.Add(scenario);
                else
                    scenarios[found] = scenario;
            }
            basis = basis with { Scenarios = scenarios };
        }
        // Engineering choices run in list order, each receiving the basis returned by the previous
        // one.
        foreach (var (suggestion, choice) in this._engineeringChanges)
            basis = choice.Engineering.Apply(
                this.Snapshot, basis, suggestion.Kind, suggestion.TargetId,
                choice.Text, this.Review.ChangeKey + "/" + choice.Index);
        // The basis is validated against the snapshot root before its bytes are exported.
        basis.Validate(Snapshot.Root);
        var prepared = PrepareArtifact(
            this.Snapshot, "specification-design-views", "torlavo.specification.design-views",
            "v1", "views/design-views", "specification-design-views",
            "intake-flows", basis.ExportBytes(), this.Review.ChangeKey);
        this._operations.Add(prepared.Operation);
        // Only bindings whose ids are not already in the batch are added, so repeated calls do not
        // duplicate them.
        this._bindings.AddRange(prepared.Registry.ActiveBindings.Where(binding =>
            this._bindings.All(existing => existing.Id != binding.Id)));
        var artifact = prepared.Contract.DomainArtifacts.Single(a =>
            a.DomainId == "specification-design-views");
        // Remove-then-add keeps a single domain artifact per id, replacing any earlier one.
        this._domainArtifacts.RemoveAll(existing => existing.Id == artifact.Id);
        this._domainArtifacts.Add(artifact);
        var input = prepared.Inputs.Single(candidate =>
            SpecificationMeasurement.SameSource(candidate.Artifact, artifact.Artifact));
        this._inputs.RemoveAll(existing => existing.Id == input.Id);
        this._inputs.Add(input);
        foreach (var file in prepared.Files)
            this._files.Add(file.Key, file.Value);
    }

        private void InterfaceRevision(
        SpecificationIntakeSuggestion suggestion, SpecificationReviewedSuggestion choice)
    {
        // The revision must target the suggested interface, carry the reviewed text as its name,
        // and come with no decision, interface or connection payload.
        if (choice.InterfaceRevision is not { } change ||
            change.Id.ToString() != suggestion.TargetId ||
            change.Name != choice.Text ||
            choice.Decision is not null || choice.Interface is not null ||
            choice.Connection is not null)
            throw new ArgumentException("Review the revised interface and keep its existing identity.");
        // The key combines the choice index with the review's hash text after its first seven
        // characters.
        var editKey = $"intake-interface-{choice.Index}-" +
                      CanonicalDesignJson.ComputeHash(this.Review).ToString()[7..];
        var edit = ChangeInterface(Snapshot, this.Snapshot.RevisionHash, change, editKey);
        var revised = edit.After.Root.LogicalDesignGraph.Interfaces.Single(item => item.Id == change.Id);
        // Names clash only within the same module, trimmed and case-insensitive, and the revised
        // interface is excluded from the check.
        if (this._interfaces.Any(item => item.Id != revised.Id &&
            item.ModuleId == revised.ModuleId &&
            string.Equals(item.Name.Trim(), revised.Name.Trim(),
                StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("The accepted batch repeats an interface name within this block.");
        var removed = change.Ports.Where(port => port.Remove)
            .Select(port => port.Id.Value.Value).ToArray();
        // Any batch net whose endpoints include a port this revision removes makes the whole
        // revision fail.
        if (this._nets.Any(net => net.EndpointIds.Intersect(removed).Any()))
            throw new ArgumentException("The accepted batch connects a port that it also removes.");
        foreach (var operation in edit.ChangeSet.Operations)
        {
            // Module upserts are rebuilt so their prior state and precondition hash come from the
            // batch's current module copy, letting several edits to one module chain.
            if (operation is UpsertModuleOperation module)
            {
                var prior = this._modules.Single(item => item.Id == revised.ModuleId);
                var priorHash = new StateHash(CanonicalDesignJson.ComputeHash(prior));
                this._operations.Add(new UpsertModuleOperation(
                    module.Id, module.OperationKind, module.OperationVersion, module.TargetIds,
                    module.PayloadSchemaId, module.ExecutorId, new UpsertModulePayload(
                        prior, module.Payload.Interfaces, module.Payload.Ports,
                        module.Payload.Traits, module.Payload.Creations, priorHash,
                        module.Payload.ExtensionData), Preconditions(prior.Id.Value, priorHash),
                    module.ExtensionData));
                continue;
            }
            this._operations.Add(operation);
        }
        this._interfaces.RemoveAll(item => item.Id == revised.Id);
        this._interfaces.Add(revised);
        // The interface's ports are replaced wholesale by those in the edited graph.
        this._ports.RemoveAll(port => port.InterfaceId == revised.Id);
        this._ports.AddRange(edit.After.Root.LogicalDesignGraph.Ports.Where(port =>
            port.InterfaceId == revised.Id));
        foreach (var id in removed)
        {
            this._bindings.RemoveAll(binding => binding.Id == id);
            this._retiredPorts.Add(id);
        }
        // Only bindings absent from the snapshot's registry are added, which picks up identities
        // created by this edit.
        this._bindings.AddRange(edit.After.Root.IdentityRegistry.ActiveBindings
            .Where(binding => Snapshot.Root.IdentityRegistry.ActiveBindings.All(prior =>
                prior.Id != binding.Id)));
    }
    }

    private sealed partial class PartReplacementBuilder
    {
        private SpecificationSnapshot _snapshot;
        private SpecificationPartReplacement _request;
        private SpecificationCircuitAssets _assets;
        private string _editKey;
        private readonly List<DesignOperation> _operations;
        private readonly List<AuthoritativeDesignInput> _inputs;
        private readonly Dictionary<string, byte[]> _files;
        private IdentityRegistry _registry;

        public PartReplacementBuilder(
            SpecificationSnapshot snapshot, SpecificationPartReplacement request,
            SpecificationCircuitAssets assets, string editKey)
        {
            this._snapshot = snapshot;
            this._request = request;
            this._assets = assets;
            this._editKey = editKey;
            this._operations = new List<DesignOperation>();
            // Inputs start as a copy of the snapshot's authoritative inputs, so the builder can
            // change them without touching the snapshot list.
            this._inputs = snapshot.Root.AuthoritativeInputs.ToList();
            this._files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // The registry starts as the snapshot's own identity registry.
            this._registry = snapshot.Root.IdentityRegistry;
        }
    }
}
