/*
 * Turns a user's edit of a specification draft into a revised design contract plus design
 * operations, then hands both to Materialize. ApplyMarkdown parses an edited document into field
 * changes, groups them per object and rebuilds each requirement, question or decision.
 * SetMeasurement rewrites one selected requirement from a measurement input and can also carry
 * registry bindings, authoritative inputs and files into the result. Every operation carries the
 * canonical hash of the object as it stood before the edit, in its payload and as an
 * object-hash-equals precondition. Operation ids are derived from the package id and the edit key,
 * so reusing an edit key gives the same ids.
 */
using TorlaVo.Core.Design.Cad;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Csp;
using TorlaVo.Core.Design.Serialization;
namespace TorlaVo.Specification;
public sealed partial class SpecificationEdit
{
    public static SpecificationEdit ApplyMarkdown(SpecificationSnapshot snapshot, string text, string editKey)
    {
        RequireUnqualifiedDraft(snapshot); ArgumentException.ThrowIfNullOrWhiteSpace(editKey);
        // A document that parses to no field changes is rejected rather than producing an empty
        // edit.
        var changes = SpecificationMarkdownEditor.Parse(snapshot, text); if (changes.Count == 0) throw new InvalidOperationException("The document has no semantic field changes.");
        var contract = snapshot.Root.DesignContract;
        // These dictionaries are working copies keyed by id: revised objects replace entries as
        // groups are processed, and ToDictionary throws if the contract holds a duplicate id.
        var requirements = contract.Requirements.ToDictionary(i => i.Id.Value);
        var questions = contract.Assumptions.ToDictionary(i => i.Id.Value);
        var decisions = contract.Decisions.ToDictionary(i => i.Id.Value);
        var operations = new List<DesignOperation>();
        // Grouping by object means several changed fields of one object produce a single
        // operation.
        foreach (var group in changes.GroupBy(change => change.ObjectId))
        {
            // For edit key "k1" and object "R-3" the creation key is "operation-k1-R-3", so each
            // object gets a distinct, repeatable operation id.
            var operationId = DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey($"operation-{editKey}-{group.Key}"));
            // The kind of the first change decides the branch; any kind other than "requirement"
            // or "question" is handled as a decision.
            if (group.First().Kind == "requirement")
            {
                var old = requirements[group.Key]; RequireDraft(snapshot, old);
                string statement = Required(group,"Statement",old.Statement); ArgumentException.ThrowIfNullOrWhiteSpace(statement);
                // Identity, kind, source reference, priority and payload are kept, while the
                // literals "user" and "draft" are written in place of the matching prior fields.
                var revised = new DesignRequirement(old.Id, old.Kind, statement, "user", old.SourceReference, old.Priority, Optional(Required(group,"Acceptance method",old.AcceptanceMethod)), "draft", old.PayloadSchemaId, old.Payload, old.Provenance, old.ExtensionData);
                // The hash is taken from the unrevised object so the operation only matches the
                // state the edit was made against.
                var operation = OperationCatalogV1.GetRequired("UpsertRequirement"); var hash = new StateHash(CanonicalDesignJson.ComputeHash(old));
                operations.Add(new UpsertRequirementOperation(operationId, operation.OperationKind, operation.OperationVersion, [group.Key], operation.PayloadSchemaId, operation.ExecutorId, new(revised, null, hash, null), [new("object-hash-equals", group.Key, hash)]));
                requirements[group.Key] = revised;
            }
            else if (group.First().Kind == "question")
            {
                var old = questions[group.Key];
                string answer = Required(group, "Answer", old.Resolution);
                string status = Required(group, "Status (open or resolved)", old.Status);
                // Status is checked before the answer, so an unknown status fails even when an
                // answer is given.
                if (status is not ("open" or "resolved")) throw new ArgumentException("Question status must be open or resolved.");
                // Only a resolved question needs an answer; an open one may leave it blank.
                if (status == "resolved") ArgumentException.ThrowIfNullOrWhiteSpace(answer);
                var revised = new DesignAssumption(old.Id, old.Kind, old.Statement, old.Consequence, old.IsBlocking, status, Optional(answer), old.Provenance, old.ExtensionData);
                var operation = OperationCatalogV1.GetRequired("UpsertAssumption"); var hash = new StateHash(CanonicalDesignJson.ComputeHash(old));
                operations.Add(new UpsertAssumptionOperation(operationId, operation.OperationKind, operation.OperationVersion, [group.Key], operation.PayloadSchemaId, operation.ExecutorId, new(revised, null, hash, null), [new("object-hash-equals", group.Key, hash)]));
                questions[group.Key] = revised;
            }
            else
            {
                var old = decisions[group.Key]; string rationale = Required(group, "Rationale", old.Rationale);
                // A 4,001-character rationale fails whatever the status, and a blank one fails
                // only when the prior status is "decided".
                if (rationale.Length > 4000 || (old.Status == "decided" && string.IsNullOrWhiteSpace(rationale))) throw new ArgumentException("A decided choice needs a rationale; keep rationales within 4,000 characters.");
                var revised = new DesignDecision(old.Id, old.Topic, old.Alternatives, old.SelectedAlternativeKey, Optional(rationale), old.Status, old.Provenance, old.ExtensionData);
                var operation = OperationCatalogV1.GetRequired("RecordDecision"); var hash = new StateHash(CanonicalDesignJson.ComputeHash(old));
                operations.Add(new RecordDecisionOperation(operationId, operation.OperationKind, operation.OperationVersion, [group.Key], operation.PayloadSchemaId, operation.ExecutorId, new(revised, null, hash), [new("object-hash-equals", group.Key, hash)]));
                decisions[group.Key] = revised;
            }
        }
        // Each list is rebuilt in its original order by looking every item up again, so untouched
        // objects pass through unchanged.
        var revisedContract = new DesignContract(contract.SchemaId, contract.SchemaVersion, contract.ProductId, contract.ProductName, contract.ProductRevision, contract.IntentSummary, contract.SupportProfile, contract.RiskClassification, contract.Requirements.Select(item => requirements[item.Id.Value]).ToArray(), contract.Assumptions.Select(item => questions[item.Id.Value]).ToArray(), contract.Decisions.Select(item => decisions[item.Id.Value]).ToArray(), contract.DomainArtifacts, contract.ExtensionData);
        // Distinct object ids list each edited object once even when several of its fields
        // changed.
        return Materialize(snapshot, revisedContract, operations, [.. changes.Select(change => change.ObjectId).Distinct()], editKey, snapshot.GetPredecessorHistory());
    }
    public static SpecificationEdit SetMeasurement(SpecificationSnapshot snapshot, SpecificationSelection selection, SpecificationMeasurementInput input, string editKey, string? statement = null, string? acceptanceMethod = null, SpecificationCadMeasurementChange? cadCheck = null)
    {
        // The resolved value is discarded; only the call itself is kept.
        _ = new SpecificationNavigation(snapshot).Resolve(selection);
        // SingleOrDefault throws if two requirements share the selected id.
        var prior = snapshot.Root.DesignContract.Requirements.SingleOrDefault(requirement => requirement.Id.Value == selection.ObjectId) ?? throw new ArgumentException("Select an existing requirement.", nameof(selection));
        RequireDraft(snapshot, prior); SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        // These are mutable copies handed to ApplyMeasurement, whose contents then feed the
        // revised registry and Materialize.
        var files = new Dictionary<string, byte[]>(); var inputs = snapshot.Root.AuthoritativeInputs.ToList(); var registry = snapshot.Root.IdentityRegistry.ActiveBindings.ToList();
        var next = ApplyMeasurement(snapshot.Root.PackageId, prior, input, statement, acceptanceMethod, cadCheck, registry, inputs, files, true);
        var hash = new StateHash(CanonicalDesignJson.ComputeHash(prior)); var operation = OperationCatalogV1.GetRequired("UpsertRequirement");
        // The "numeric-" prefix keeps this id apart from ApplyMarkdown ids built from the same
        // edit key.
        var operationEntry = new UpsertRequirementOperation(DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey($"numeric-{editKey}")), operation.OperationKind, operation.OperationVersion, [prior.Id.Value], operation.PayloadSchemaId, operation.ExecutorId, new(next, null, hash, null), [new("object-hash-equals", prior.Id.Value, hash)]);
        // Only the requirement with the prior id is replaced; assumptions and decisions are reused
        // as they are.
        var contract = snapshot.Root.DesignContract; var revisedContract = new DesignContract(contract.SchemaId, contract.SchemaVersion, contract.ProductId, contract.ProductName, contract.ProductRevision, contract.IntentSummary, contract.SupportProfile, contract.RiskClassification, contract.Requirements.Select(value => value.Id == prior.Id ? next : value).ToArray(), contract.Assumptions, contract.Decisions, contract.DomainArtifacts, contract.ExtensionData);
        // The registry keeps its tombstones and supersession edges but takes its active bindings
        // from the list ApplyMeasurement may have changed.
        var registryValue = snapshot.Root.IdentityRegistry; var revisedRegistry = new IdentityRegistry(registryValue.SchemaId, registryValue.SchemaVersion, registryValue.PackageId, registry, registryValue.Tombstones, registryValue.SupersessionEdges, registryValue.ExtensionData);
        return Materialize(snapshot, revisedContract, [operationEntry], [prior.Id.Value], editKey, snapshot.GetPredecessorHistory(), revisedRegistry, null, files, inputs);
    }
}
