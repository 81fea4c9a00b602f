using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Traceability;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
#if false // Repeat of PreparationArtifactUpdate: the copy in SpecificationEdit.ElectricalEditBuilder.cs is built.
    private sealed partial record PreparationArtifactUpdate(
        DesignContract Contract,
        SetDomainArtifactRefOperation Operation,
        IdentityRegistry Registry,
        IReadOnlyDictionary<string, byte[]> Files,
        IReadOnlyList<AuthoritativeDesignInput> Inputs);
#endif

    private sealed partial class IntakeEditBuilder
    {
        private readonly SpecificationSnapshot _snapshot;
        private readonly SpecificationIntakeReview _review;
        private readonly List<DesignRequirement> _requirements;
        private readonly List<DesignAssumption> _questions;
        private readonly List<DesignDecision> _decisions;
        private readonly List<LogicalModule> _modules;
        private readonly List<LogicalInterface> _interfaces;
        private readonly List<LogicalPort> _ports;
        private readonly List<LogicalNet> _nets;
        private readonly List<LogicalPartBinding> _parts;
        private readonly List<LogicalPin> _pins;
        private readonly List<IdentityBinding> _bindings;
        private readonly HashSet<StableDesignId> _retiredPorts;
        private readonly List<DesignTraceEdge> _edges;
        private readonly List<DesignOperation> _operations;
        private readonly List<DomainArtifactRef> _domainArtifacts;
        private readonly List<AuthoritativeDesignInput> _inputs;
        private readonly Dictionary<string, byte[]> _files;
        private readonly List<(SpecificationIntakeSuggestion Suggestion, SpecificationReviewedSuggestion Choice)> _flowChanges;
        private readonly List<(SpecificationIntakeSuggestion Suggestion, SpecificationReviewedSuggestion Choice)> _scenarioChanges;
        private SpecificationReviewedSuggestion? _energyChange;
        private readonly List<(SpecificationIntakeSuggestion Suggestion,
            SpecificationReviewedSuggestion Choice)> _engineeringChanges;

        public IntakeEditBuilder(SpecificationSnapshot snapshot, SpecificationIntakeReview review)
        {
            _snapshot = snapshot;
            _review = review;
            _requirements = [.. snapshot.Root.DesignContract.Requirements];
            _questions = [.. snapshot.Root.DesignContract.Assumptions];
            _decisions = [.. snapshot.Root.DesignContract.Decisions];
            _modules = [.. snapshot.Root.LogicalDesignGraph.Modules];
            _interfaces = [.. snapshot.Root.LogicalDesignGraph.Interfaces];
            _ports = [.. snapshot.Root.LogicalDesignGraph.Ports];
            _nets = [.. snapshot.Root.LogicalDesignGraph.Nets];
            _parts = [.. snapshot.Root.LogicalDesignGraph.Parts];
            _pins = [.. snapshot.Root.LogicalDesignGraph.Pins];
            _bindings = [.. snapshot.Root.IdentityRegistry.ActiveBindings];
            _retiredPorts = [];
            _edges = [.. snapshot.Root.TraceGraph.Edges];
            _operations = [];
            _domainArtifacts = [.. snapshot.Root.DesignContract.DomainArtifacts];
            _inputs = [.. snapshot.Root.AuthoritativeInputs];
            // File paths are compared by exact ordinal match, so paths that differ only in case
            // are kept as separate entries.
            _files = new(StringComparer.Ordinal);
            _flowChanges = [];
            _scenarioChanges = [];
            _engineeringChanges = [];
        }

        internal void Apply(SpecificationIntakeSuggestion suggestion,
            SpecificationReviewedSuggestion choice)
        {
            // Engineering proposals are only collected here. They are handled after every
            // suggestion has been applied, like flows, scenarios and the energy budget.
            if (SpecificationEngineeringProposal.Supports(suggestion.Kind))
            {
                _engineeringChanges.Add((suggestion, choice));
                return;
            }

            switch (suggestion.Kind)
            {
                case "revise-energy-budget":
                    // Only the last energy budget revision is kept; an earlier one in the same
                    // review is replaced.
                    _energyChange = choice;
                    return;
                case "revise-component":
                    Component(choice);
                    return;
                case "add-flow":
                case "revise-flow":
                    _flowChanges.Add((suggestion, choice));
                    return;
                case "add-scenario":
                case "revise-scenario":
                    _scenarioChanges.Add((suggestion, choice));
                    return;
                case "revise-interface":
                    InterfaceRevision(suggestion, choice);
                    return;
            }

            // The checks below go in order. Each kind of reviewed payload is rejected once the
            // suggestion kinds that accept it have been ruled out, so a payload never reaches a
            // handler that would ignore it.
            if (choice.InterfaceRevision is not null)
                throw new ArgumentException("Only an interface revision accepts revised port identities.");
            if (suggestion.Kind is "add-interface" or "connect-ports")
            {
                Architecture(suggestion, choice);
                return;
            }
            if (choice.Interface is not null || choice.Connection is not null)
                throw new ArgumentException("Architecture choices require an architecture suggestion.");
            if (suggestion.Kind == "explore-decision")
            {
                Decision(suggestion, choice);
                return;
            }
            if (choice.Decision is not null)
                throw new ArgumentException("Only a decision suggestion accepts a reviewed comparison.");

            var (text, index) = (choice.Text, choice.Index);
            if (suggestion.Kind is "add-block" or "rename-block")
            {
                Block(suggestion, text, index);
                return;
            }
            if (suggestion.Kind is "revise-requirement" or "add-requirement")
            {
                Requirement(suggestion, choice);
                return;
            }
            // Any kind not matched above is treated as a question.
            Question(suggestion, text, index, choice.ResolveQuestion);
        }

        private void Decision(SpecificationIntakeSuggestion suggestion,
            SpecificationReviewedSuggestion choice)
        {
            var change = choice.Decision;
            // The reviewed comparison must target the suggested decision, and the chosen text must
            // equal its rationale.
            if (change is null || change.Id.ToString() != suggestion.TargetId ||
                choice.Text != change.Rationale)
            {
                throw new ArgumentException(
                    "Review the proposed alternatives and keep the comparison linked to its original decision.");
            }

            // The key combines the choice index with the review export's hash (first seven
            // characters dropped), so the same decision reviewed under a different review export
            // gets a different key.
            var key = "intake-decision-" + choice.Index + "-" +
                ArtifactHash.Compute(_review.ExportBytes()).ToString()[7..];
            // The decision change is computed against the original snapshot and revision hash, not
            // against operations already collected in this builder.
            var changed = ChangeDecision(_snapshot, _snapshot.RevisionHash, change, key);
            _operations.AddRange(changed.ChangeSet.Operations);
            // Only bindings that are new relative to the snapshot are appended, so identities the
            // snapshot already registered are not added twice.
            _bindings.AddRange(changed.After.Root.IdentityRegistry.ActiveBindings
                .Where(binding => _snapshot.Root.IdentityRegistry.ActiveBindings
                    .All(prior => prior.Id != binding.Id)));
            // The revised decision replaces the old entry with the same id rather than sitting
            // beside it. Single throws unless exactly one decision with that id comes back.
            _decisions.RemoveAll(decision => decision.Id == change.Id);
            _decisions.Add(changed.After.Root.DesignContract.Decisions.Single(decision => decision.Id == change.Id));
            // Each artifact reference the decision change sets also brings its updated artifact,
            // its authoritative input and the file bytes. All three must be carried together so
            // the edit stays consistent.
            foreach (var operation in changed.ChangeSet.Operations.OfType<SetDomainArtifactRefOperation>())
            {
                var artifact = changed.After.Root.DesignContract.DomainArtifacts.Single(a =>
                    operation.TargetIds.Contains(a.Id.Value));
                _domainArtifacts.RemoveAll(prior => prior.Id == artifact.Id);
                _domainArtifacts.Add(artifact);
                var input = changed.After.Root.AuthoritativeInputs.Single(by =>
                    SpecificationMeasurement.SameSource(by.Artifact, artifact.Artifact));
                _inputs.RemoveAll(prior => prior.Id == input.Id);
                _inputs.Add(input);
                // Dictionary.Add throws on a duplicate path, so two artifact updates in one edit
                // that write the same relative path fail here instead of one silently overwriting
                // the other.
                _files.Add(artifact.Artifact.RelativePath,
                    changed.After.ExportFiles()[artifact.Artifact.RelativePath]);
            }
        }

        private void Block(SpecificationIntakeSuggestion suggestion, string name, int index)
        {
            SpecificationIntake.RequireText(name, 200, "name");
            var block = _modules.Single(module => module.Id.ToString() == suggestion.TargetId);
            // For a new block the target module becomes the parent. For a rename the module keeps
            // its existing parent, which may be null at the top level.
            var existing = suggestion.Kind == "rename-block" ? block : null;
            var parent = existing is null ? block.Id : existing.ParentModuleId;
            // Names are compared trimmed and case-insensitively among siblings under the same
            // parent. A renamed module is excluded so it does not clash with itself.
            if (_modules.Any(module => module.Id != existing?.Id &&
                    module.ParentModuleId == parent &&
                    string.Equals(module.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Choose a distinct block name within this parent.", nameof(name));
            // This comparison is exact, so a rename that only changes case or surrounding spaces
            // passes here if no sibling clashes.
            if (existing?.Name == name)
                throw new ArgumentException("The block name has not changed.", nameof(name));
            var key = Key(index, "module");
            // New ids are derived in the parent's scope, or in the package scope when there is no
            // parent, so the same key under different parents yields different ids.
            var scope = parent is { } requiredParent ?
                IdentityCreationScope.ForParent(requiredParent.Value) :
                IdentityCreationScope.ForPackage(_snapshot.Root.PackageId);
            var id = existing?.Id ??
                DesignModuleId.Derive(_snapshot.Root.PackageId, scope, key);
            var replacement = new LogicalModule(id, name, existing?.Kind ?? "functional", parent,
                existing?.ExtensionData);
            // The prior state hash is recorded only for renames and goes into the operation's
            // preconditions. A new module has no prior state and instead carries a creation
            // binding.
            StateHash? prior = existing is null ?
                null : new(CanonicalDesignJson.ComputeHash(existing));
            IReadOnlyList<CreationBinding> creations = existing is null ?
                [Create(id.Value, key, scope)] : Array.Empty<CreationBinding>();
            var upsert = OperationCatalogV1.GetRequired("UpsertModule");
            _operations.Add(new UpsertModuleOperation(
                Operation(index, "module"), upsert.OperationKind, upsert.OperationVersion,
                parent is { } parentId ? [id.Value, parentId.Value] :
                [id.Value], upsert.PayloadSchemaId, upsert.ExecutorId,
                new UpsertModulePayload(replacement, null, null, null, creations, prior, null),
                Preconditions(id.Value, prior), null));
            // A new module is appended. A renamed one replaces its entry in place so later
            // suggestions in the same edit see the new name.
            if (existing is null) _modules.Add(replacement);
            else _modules[_modules.IndexOf(existing)] = replacement;
        }
    }
}
