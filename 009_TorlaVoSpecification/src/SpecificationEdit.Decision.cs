/*
 * Builds edits to a specification draft: it records a decision, or it replaces the design-views or
 * review-plan preparation artifact. Each public entry runs RequireUnqualifiedDraft, rejects a
 * snapshot whose revision hash differs from the caller's expected revision, and validates its
 * input. It then passes a new design contract, operations, identity registry and supporting files
 * to Materialize. ChangeDecision can emit a RecordDecision operation, a decision-context artifact
 * operation, or both. The context artifact is prepared first, so its registry and design contract
 * become the base the decision is applied to.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Compatibility;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Revisions;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    /// <summary>
    /// Records a new or edited decision, along with any tracked inputs and market or environment
    /// reviews that PrepareArtifact stores as a separate decision-context artifact.
    /// </summary>
    public static SpecificationEdit ChangeDecision(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationDecisionChange change,
        string editKey)
    {
        RequireUnqualifiedDraft(snapshot);
        ArgumentNullException.ThrowIfNull(change);
        // Optimistic concurrency: an edit computed from a stale snapshot is refused rather than
        // overwriting newer work.
        if (snapshot.RevisionHash != expectedRevision)
            throw new InvalidOperationException("The specification changed. Reopen this decision before saving.");
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        change.Validate();
        // The card must come from SpecificationDecisions.Read, so only listed principal or
        // existing decisions can be changed; SingleOrDefault also throws if two cards share the
        // id.
        var current = SpecificationDecisions.Read(snapshot).SingleOrDefault(card => card.Id == change.Id)
            ?? throw new ArgumentException("Choose a principal decision or an existing decision in this specification.");
        // Template-backed decisions keep the template title as their topic; custom choices go into
        // alternatives.
        if (current.Template is not null && change.Topic != current.Template.Title)
            throw new ArgumentException("Keep the principal topic and record your specific choices in its alternatives.");
        var market = change.MarketReview;
        // A market review is accepted only on the decision whose template key maps to that
        // review's market; without a template the key passed is null.
        if (market is not null && market.Market != SpecificationMarketReview.MarketForTopic(current.Template?.Key))
            throw new ArgumentException("Save the applicability review in its own market decision.");
        var environment = change.EnvironmentReview;
        if (environment is not null)
        {
            // An environment review must carry this decision's template key as its topic, so
            // targets cannot be saved under another decision.
            if (environment.Topic != current.Template?.Key)
                throw new ArgumentException("Save environmental targets in their own decision.");
            environment.ValidateSelection(snapshot);
        }
        (change.MarketReview ?? current.MarketReview)?.ValidateSources(change.Sources);
        // A decided status on a template that requires a source needs at least one selected
        // source.
        if (change.Status == "decided" &&
            (current.Template?.RequiresSource ?? false) && change.Sources.Count == 0)
            throw new ArgumentException("Retain and select the source used to review this market's applicability before recording the choice.");
        var available = SpecificationReviewPlan.AvailableSources(snapshot);
        // Sources are compared by canonical JSON, so duplicates shrink the distinct count below
        // the list count, and each source must serialize identically to one retained in the
        // snapshot.
        if (change.Sources.Select(CanonicalDesignJson.Serialize).Distinct(StringComparer.Ordinal).Count() != change.Sources.Count ||
            change.Sources.Any(source => !available.Any(item => CanonicalDesignJson.Serialize(item) == CanonicalDesignJson.Serialize(source))))
            throw new ArgumentException("Select distinct exact sources retained in this specification.");
        var originalContract = current.Decision;
        var contract = change.ToContract(originalContract);
        var requestedHash = new StateHash(CanonicalDesignJson.ComputeHash(contract));
        var context = SpecificationDecisionContext.Capture(
            snapshot, change.Id, change.TrackedInputs, change.MarketReview, requestedHash, change.EnvironmentReview);
        // A decision with no stored contract always counts as changed; otherwise the canonical
        // hashes of old and new contracts are compared.
        var decisionContractChanged = originalContract is null ||
            CanonicalDesignJson.ComputeHash(originalContract) != CanonicalDesignJson.ComputeHash(contract);
        // Nothing to save when the contract hash is unchanged and Capture returned no context.
        if (!decisionContractChanged && context is null)
            throw new ArgumentException("The decision has not changed.");
        var registry = snapshot.Root.IdentityRegistry;
        // The context artifact's file path uses the decision id's string form with colons turned
        // into hyphens, keeping the id usable as a path segment.
        var edit = context is null ? null : PrepareArtifact(
            snapshot, SpecificationDecisionContext.DomainId(change.Id), "torlavo.specification.decision-context",
            context.SchemaVersion, "decisions/" + change.Id.ToString().Replace(':', '-') + "/context",
            "decision-context/" + change.Id, "decision-context", context.ExportBytes(), editKey);
        // The artifact edit's registry is carried forward so the derived binding added below
        // builds on it instead of discarding it.
        registry = edit?.Registry ?? registry;
        var scope = IdentityCreationScope.ForPackage(snapshot.Root.PackageId);
        var creationKey = current.Template is null
            ? (CreationKey?)null : SpecificationDecisions.Key(current.Template);
        var creation = originalContract is null
            ? new CreationBinding(change.Id.Value.Kind, scope, creationKey!.Value, change.Id.Value)
            : null;
        var previousHash = originalContract is null
            ? (StateHash?)null : new StateHash(CanonicalDesignJson.ComputeHash(originalContract));
        // A first-time decision gets a derived identity binding from the package scope and
        // template creation key; all other registry parts are copied unchanged.
        if (originalContract is null)
            registry = new IdentityRegistry(registry.SchemaId, registry.SchemaVersion, registry.PackageId,
                [.. registry.ActiveBindings, IdentityBinding.CreateDerived(change.Id.Value, scope, creationKey!.Value)],
                registry.Tombstones, registry.SupersessionEdges, registry.ExtensionData);
        var operationDefinition = OperationCatalogV1.GetRequired("RecordDecision");
        // The operation id is derived from the package id and the edit key, so repeating the same
        // editKey yields the same id.
        var operation = new RecordDecisionOperation(
            DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey("decision/" + editKey)),
            operationDefinition.OperationKind, operationDefinition.OperationVersion,
            [change.Id.Value], operationDefinition.PayloadSchemaId, operationDefinition.ExecutorId,
            new RecordDecisionPayload(contract, creation, previousHash), [
                previousHash is null
                    ? new DesignPrecondition("object-absent", change.Id.Value)
                    : new DesignPrecondition("object-hash-equals", change.Id.Value, previousHash)
            ]);
        // The decision operation is added before the context artifact operation, and only when the
        // contract actually changed.
        var operations = new List<DesignOperation>();
        if (decisionContractChanged) operations.Add(operation);
        if (edit is not null) operations.Add(edit.Operation);
        // Starting from the artifact edit's contract keeps the domain artifact change it made.
        var originalDesign = edit?.Contract ?? snapshot.Root.DesignContract;
        var design = new DesignContract(originalDesign.SchemaId, originalDesign.SchemaVersion,
            originalDesign.ProductId, originalDesign.ProductName, originalDesign.ProductRevision,
            originalDesign.IntentSummary, originalDesign.SupportProfile,
            originalDesign.RiskClassification, originalDesign.Requirements, originalDesign.Assumptions,
            [.. originalDesign.Decisions.Where(decision => decision.Id != change.Id), contract],
            originalDesign.DomainArtifacts, originalDesign.ExtensionData);
        // Target ids combine every operation's targets with the decision id, deduplicated.
        return Materialize(snapshot, design, operations,
            [.. operations.SelectMany(operation => operation.TargetIds).Append(change.Id.Value).Distinct()],
            editKey, snapshot.GetPredecessorHistory(), registry, supportingFiles: edit?.Files, authoritativeInputs: edit?.Inputs);
    }

    /// <summary>
    /// Replaces the design-views artifact after validating the views against the snapshot root.
    /// </summary>
    public static SpecificationEdit SetDesignViews(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationDesignViews views,
        string editKey)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(views);
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        RequireUnqualifiedDraft(snapshot);
        if (snapshot.RevisionHash != expectedRevision)
            throw new InvalidOperationException("The specification changed. Review the current design views before saving.");
        views.Validate(snapshot.Root);
        return SetPreparationArtifact(
            snapshot, "specification-design-views", "torlavo.specification.design-views",
            "v1", "views/design-views",
            "specification-design-views", "design-views", views.ExportBytes(), editKey);
    }

    /// <summary>
    /// Replaces the review-plan artifact after validating the plan against the whole snapshot.
    /// </summary>
    public static SpecificationEdit SetReviewPlan(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationReviewPlan plan,
        string editKey)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(plan);
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        RequireUnqualifiedDraft(snapshot);
        if (snapshot.RevisionHash != expectedRevision)
            throw new InvalidOperationException("The specification changed. Review its current preparation plan before saving.");
        plan.ValidateEdit(snapshot);
        return SetPreparationArtifact(
            snapshot, "specification-review-plan", "torlavo.specification.review-plan",
            "v1", "reviews/preparation",
            "specification-review-plan", "review-plan", plan.ExportBytes(), editKey);
    }

    /// <summary>
    /// Shared by the two preparation setters: PrepareArtifact builds the artifact, its contract,
    /// registry and single operation, and the result is materialized as a one-operation edit.
    /// </summary>
    private static SpecificationEdit SetPreparationArtifact(
        SpecificationSnapshot snapshot, string domainId, string schema, string version,
        string fileStem, string identityKey, string operationPrefix, byte[] bytes, string editKey,
        IReadOnlyDictionary<string, byte[]>? additionalFiles = null,
        IReadOnlyList<ArtifactRef>? additionalInputs = null)
    {
        var edit = PrepareArtifact(
            snapshot, domainId, schema, version, fileStem, identityKey, operationPrefix,
            bytes, editKey, additionalFiles, additionalInputs);
        // The operation's own target ids are the edit's targets, with no decision id added as in
        // ChangeDecision.
        return Materialize(
            snapshot, edit.Contract, [edit.Operation], edit.Operation.TargetIds, editKey,
            snapshot.GetPredecessorHistory(), edit.Registry, supportingFiles: edit.Files, authoritativeInputs: edit.Inputs);
    }
}
