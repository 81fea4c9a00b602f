/*
 * Turns reviewed intake suggestions into queued design operations and updated in-memory
 * collections, then assembles the specification edit from them. Requirement and Question either
 * revise the entry whose id equals the suggestion's target id or create one whose id is derived
 * from the review's change key and the suggestion index. Each appends an upsert operation whose
 * precondition is object-absent for a new entry or a hash match for a revised one, and updates the
 * shared lists. New requirements also get a trace edge to the suggestion's target. Build runs
 * last: it rebuilds the contract, registry, trace graph and logical graph from those lists and
 * materializes the edit.
 */
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Traceability;
using System.Linq;
namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    private sealed partial class IntakeEditBuilder
    {
        private void Requirement(SpecificationIntakeSuggestion suggestion, SpecificationReviewedSuggestion choice)
        {
            // When the choice names a requirement destination, its Validate result replaces the
            // suggestion; otherwise the original suggestion is used.
            suggestion = choice.RequirementDestination?.Validate(Snapshot, suggestion) ?? suggestion;
            var text = choice.Text;
            var index = choice.Index;
            // Single throws unless exactly one existing requirement has the target id, so a
            // revision cannot silently fall through to creating a new requirement.
            var old = suggestion.Kind == "revise-requirement"
                ? _requirements.Single(value => value.Id.ToString() == suggestion.TargetId)
                : null;
            if (old != null) RequireDraft(Snapshot, old);
            var creation = Key(index, "requirement");
            // A revision keeps its id; a new id is derived from the package id and a key such as
            // "{ChangeKey}/3/requirement", so the same change key and index always give the same
            // id.
            var id = old?.Id ?? DesignRequirementId.Derive(Snapshot.Root.PackageId, IdentityScope.ForPackage(Snapshot.Root.PackageId), creation);
            var acceptance = choice.Requirement?.AcceptanceMethod ?? old?.AcceptanceMethod;
            // Blank text is normalised to null, so an empty acceptance method compares equal to a
            // missing one in the no-change check below.
            if (string.IsNullOrWhiteSpace(acceptance)) acceptance = null;
            var measurement = choice.Requirement?.Measurement;
            // Every result is stored as a user-sourced draft pointing at the review file; a new
            // requirement defaults to the functional kind, while a revision carries over kind,
            // priority, payload, provenance and extension data.
            var requirement = new DesignRequirement(
                id,
                old?.Kind ?? "functional",
                text,
                "user",
                Review.RelativePath,
                old?.Priority,
                acceptance,
                "draft",
                old?.PayloadSchemaId,
                old?.Payload,
                old?.Provenance,
                old?.ExtensionData);
            // Measurement may rewrite the requirement through ApplyMeasurement, which is given the
            // shared bindings, inputs and files.
            if (measurement != null)
                requirement = ApplyMeasurement(
                    Snapshot.Root.PackageId, requirement, measurement.Input, text,
                    requirement.AcceptanceMethod, null, _bindings, _inputs, _files, false);
            // Payloads are compared by their canonical JSON, not by reference, so a revision that
            // rebuilds an identical payload still counts as unchanged and is rejected.
            if (old != null && old.Statement == requirement.Statement
                               && old.AcceptanceMethod == requirement.AcceptanceMethod
                               && old.PayloadSchemaId == requirement.PayloadSchemaId
                               && CanonicalDesignJson.Serialize(old.Payload)
                               == CanonicalDesignJson.Serialize(requirement.Payload))
                throw new ArgumentException("A reviewed requirement must change its wording, acceptance method or numeric intent.", nameof(choice));
            var descriptor = OperationCatalogV1.GetRequired("UpsertRequirement");
            // A new requirement records a creation binding, and Create also adds it to _bindings;
            // a revision instead carries the hash of the old state, which its precondition must
            // match.
            _operations.Add(new UpsertRequirementOperation(
                Operation(index, "requirement"), descriptor.OperationKind, descriptor.OperationVersion,
                [id.Value], descriptor.PayloadSchemaId, descriptor.ExecutorId,
                new UpsertRequirementPayload(
                    requirement,
                    old == null ? Create(id.Value, creation) : null,
                    old == null ? null : new StateHash(CanonicalDesignJson.ComputeHash(old)),
                    null, null),
                Preconditions(id.Value, old == null ? null : new StateHash(CanonicalDesignJson.ComputeHash(old)))));
            // Only new requirements get a trace edge; a revision replaces the old entry in place,
            // so list order is kept.
            if (old == null) { _requirements.Add(requirement); AddTrace(id, StableDesignId.Parse(suggestion.TargetId), index); }
            else _requirements[_requirements.IndexOf(old)] = requirement;
        }

        /// <summary>
        /// A null or true resolveQuestion marks the question resolved; only false keeps it open.
        /// </summary>
        private void Question(SpecificationIntakeSuggestion suggestion, string text, int index, bool? resolveQuestion)
        {
            var old = suggestion.Kind == "answer-question"
                ? _questions.Single(value => value.Id.ToString() == suggestion.TargetId)
                : null;
            // Answers are accepted only for open-question entries whose status is open or
            // resolved.
            if (old != null && (old.Kind != "open-question"
                                || old.Status is not ("open" or "resolved")))
                throw new InvalidOperationException("The selected question has an unsupported lifecycle.");
            var status = resolveQuestion == false ? "open" : "resolved";
            // Rejects an answer whose resolution text and status are both the same as before.
            if (old?.Resolution == text && old.Status == status)
                throw new ArgumentException("The reviewed answer has not changed.", nameof(text));
            var creation = Key(index, "question");
            var id = old?.Id ?? DesignAssumptionId.Derive(Snapshot.Root.PackageId, IdentityScope.ForPackage(Snapshot.Root.PackageId), creation);
            // A new question takes the text as its statement and always starts open and blocking,
            // whatever resolveQuestion says; an answer keeps the statement and stores the text as
            // its resolution.
            var assumption = old == null
                ? new DesignAssumption(id, "open-question", text,
                    "Resolve with the user before component selection.",
                    true, "open", null, null, null)
                : new DesignAssumption(id, old.Kind, old.Statement, old.Consequence,
                    old.IsBlocking, status, text, old.Provenance, old.ExtensionData);
            var descriptor = OperationCatalogV1.GetRequired("UpsertAssumption");
            _operations.Add(new UpsertAssumptionOperation(
                Operation(index, "question"), descriptor.OperationKind, descriptor.OperationVersion,
                [id.Value], descriptor.PayloadSchemaId, descriptor.ExecutorId,
                new UpsertAssumptionPayload(assumption, old == null ? Create(id.Value, creation) : null,
                    old == null ? null : new StateHash(CanonicalDesignJson.ComputeHash(old)), null, null),
                Preconditions(id.Value, old == null ? null : new StateHash(CanonicalDesignJson.ComputeHash(old)))));
            if (old == null) _questions.Add(assumption);
            else _questions[_questions.IndexOf(old)] = assumption;
        }

        private void AddTrace(DesignRequirementId requirementId, StableDesignId moduleId, int index)
        {
            var creation = Key(index, "trace");
            // The edge id uses the "trace" kind in its key, so it cannot coincide with the
            // requirement id derived for the same index.
            var edgeId = DesignTraceEdgeId.Derive(Snapshot.Root.PackageId, IdentityCreationScope.ForPackage(Snapshot.Root.PackageId), creation);
            var edge = new DesignTraceEdge(edgeId, "requirement-to-design", requirementId.Value, moduleId, null);
            var descriptor = OperationCatalogV1.GetRequired("UpsertTraceEdge");
            // The operation targets the edge, the requirement and the module, and requires that
            // the edge does not exist yet.
            _operations.Add(new UpsertTraceEdgeOperation(
                Operation(index, "trace"), descriptor.OperationKind, descriptor.OperationVersion,
                [edgeId.Value, requirementId.Value, moduleId], descriptor.PayloadSchemaId,
                descriptor.ExecutorId,
                new UpsertTraceEdgePayload(edge, null, null, [Create(edgeId.Value, creation)], null),
                Preconditions(edgeId.Value, null)));
            _edges.Add(edge);
        }

        internal SpecificationEdit Build()
        {
            // Flows and rejections are applied before the collections are read, so their changes
            // appear in the built graphs.
            ApplyFlows();
            ApplyRejections();
            var root = Snapshot.Root.DesignContract;
            var contract = new DesignContract(
                root.SchemaId, root.SchemaVersion, root.ProductId, root.ProductName, root.ProductRevision,
                root.IntentSummary, root.SupportProfile, root.RiskClassification, _requirements, _questions,
                _decisions, _domainArtifacts, root.ExtensionData);
            var registry = Snapshot.Root.IdentityRegistry;
            // Retired ports are removed first; the rebuilt registry then takes its bindings from
            // _bindings and keeps the tombstones and supersession edges from that result.
            foreach (var id in _retiredPorts) registry = registry.Remove(id);
            registry = new IdentityRegistry(registry.SchemaId, registry.SchemaVersion,
                registry.PackageId, _bindings, registry.Tombstones, registry.SupersessionEdges,
                registry.ExtensionData);
            var trace = new TraceGraph(Snapshot.Root.TraceGraph.SchemaId, Snapshot.Root.TraceGraph.SchemaVersion,
                Snapshot.Root.TraceGraph.VerifierObligations, Snapshot.Root.TraceGraph.AcceptanceObligations,
                _edges, Snapshot.Root.TraceGraph.ExtensionData);
            var logical = Snapshot.Root.LogicalDesignGraph;
            var logicalGraph = new LogicalDesignGraph(
                logical.SchemaId, logical.SchemaVersion, _modules, _interfaces, _ports,
                _parts, _pins, _nets,
                logical.Rails, logical.Buses, logical.NoConnects, logical.DomainCrossings,
                logical.RequirementTraits, logical.ExtensionData);
            // The review's exported bytes are stored at its relative path, the same path written
            // as the source of the requirements.
            _files.Add(Review.RelativePath, Review.ExportBytes());
            return Materialize(
                Snapshot, contract, _operations,
                _operations.SelectMany(value => value.TargetIds).Distinct().ToArray(), Review.ChangeKey,
                Snapshot.GetPredecessorHistory(), registry, trace, _files, _inputs, logicalGraph);
        }

        private CreationBinding Create(StableDesignId id, CreationKey key, IdentityCreationScope? creationScope = null)
        {
            var scope = creationScope ?? IdentityCreationScope.ForPackage(Snapshot.Root.PackageId);
            _bindings.Add(IdentityBinding.CreateDerived(id, scope, key));
            return new CreationBinding(id.Kind, scope, key, id);
        }

        /// <summary>
        /// With change key "k", index 2 and kind "question" the key is "k/2/question".
        /// </summary>
        private CreationKey Key(int index, string kind) => new(
            $"{Review.ChangeKey}/{index}/{kind}");

        /// <summary>
        /// The "-operation" suffix keeps operation keys apart from the object keys built for the
        /// same index and kind.
        /// </summary>
        private DesignOperationId Operation(int index, string kind) => DesignOperationId.Derive(
            Snapshot.Root.PackageId, Key(index, kind + "-operation"));

        /// <summary>
        /// With a prior hash, the stored object must still hash to that value; without one, the
        /// object must not exist yet.
        /// </summary>
        private static DesignPrecondition[] Preconditions(StableDesignId id, StateHash? prior = null) =>
        [
            prior is { } hash
                ? new DesignPrecondition("object-hash-equals", id, hash)
                : new DesignPrecondition("object-absent", id)
        ];
    }
}
