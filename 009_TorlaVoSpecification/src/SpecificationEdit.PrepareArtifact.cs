/*
 * Builds the pieces of a specification edit that sets one domain's artifact in the design
 * contract: the new contract, an operation that records the change, an updated identity registry,
 * the files to write and the new list of authoritative inputs. PrepareArtifact either creates a
 * new artifact reference with fresh identity bindings, or keeps the existing id and moves its
 * authoritative input to the new content. When the old content is still cited or depended on, it
 * keeps that content as a separate provenance input. RedirectInputDependencies rewrites dependency
 * lists whenever an input id is replaced or removed. The public entry points check their inputs,
 * then hand the work to a builder or to another overload.
 */
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    private static PreparationArtifactUpdate PrepareArtifact(
        SpecificationSnapshot snapshot,
        string domainId,
        string schema,
        string version,
        string fileStem,
        string identityKey,
        string operationPrefix,
        byte[] bytes,
        string editKey,
        IReadOnlyDictionary<string, byte[]>? additionalFiles = null,
        IReadOnlyList<ArtifactRef>? additionalInputs = null)
    {
        // Input over one million bytes is rejected before any hashing or lookup is done.
        if (bytes.Length > 1_000_000) throw new ArgumentException("The preparation document exceeds the supported size.");
        var contract = snapshot.Root.DesignContract;
        // SingleOrDefault throws if two artifact references share this domain id, so at most one
        // per domain is assumed.
        var prior = contract.DomainArtifacts.SingleOrDefault(value => value.DomainId == domainId);
        // The hash text, minus its first seven characters, is embedded in the file name, so each
        // distinct content gets its own path.
        string hash = ArtifactHash.Compute(bytes).ToString()[7..];
        var artifact = SpecificationSnapshot.Artifact($"{fileStem}.sha256-{hash}.json", bytes);
        // Resubmitting identical content is an error rather than a no-op, so every successful call
        // produces a real change.
        if (prior?.Artifact.ContentHash == artifact.ContentHash)
            throw new ArgumentException("The preparation document has not changed.");
        var key = new CreationKey(identityKey);
        var identityScope = IdentityCreationScope.ForPackage(snapshot.Root.PackageId);
        // An existing artifact keeps its id across updates; only a first-time artifact derives a
        // new id from the package, scope and identityKey.
        var id = prior?.Id
            ?? DomainArtifactRefId.Derive(snapshot.Root.PackageId, identityScope, key);
        var replacement = new DomainArtifactRef(
            id,
            domainId,
            schema,
            version,
            artifact);
        var bindings = snapshot.Root.IdentityRegistry.ActiveBindings.ToList();
        var inputs = snapshot.Root.AuthoritativeInputs.ToList();
        var supersededInputIds = new List<StableDesignId>();
        // Extra sources already present as inputs are skipped; the others get ids derived from
        // their canonical hash, so the same source always maps to the same id.
        foreach (var source in additionalInputs ?? [])
        {
            if (inputs.Any(input => SpecificationMeasurement.SameSource(input.Artifact, source))) continue;
            string hashKey = "cad-source-" + CanonicalDesignJson.ComputeHash(source).ToString()[7..];
            var inputCreationKey = new CreationKey(hashKey);
            var inputId = DesignAuthoritativeInputId.Derive(
                snapshot.Root.PackageId, identityScope, inputCreationKey);
            bindings.Add(IdentityBinding.CreateDerived(inputId.Value, identityScope, inputCreationKey));
            inputs.Add(new AuthoritativeDesignInput(
                inputId, "imported-design", "independent-input", source));
        }
        // The creation binding goes into the payload only when the artifact is new; updates carry
        // null.
        CreationBinding? binding = prior is null
            ? new CreationBinding(
                id.Value.Kind, identityScope, key, id.Value)
            : null;
        if (prior is null)
        {
            bindings.Add(IdentityBinding.CreateDerived(id.Value, identityScope, key));
            // A new artifact also gets its own "domain-artifact" input, whose id comes from
            // identityKey with an "-input" suffix.
            var inputKey = new CreationKey($"{identityKey}-input");
            var inputId = DesignAuthoritativeInputId.Derive(
                snapshot.Root.PackageId, identityScope, inputKey);
            bindings.Add(IdentityBinding.CreateDerived(inputId.Value, identityScope, inputKey));
            inputs.Add(new AuthoritativeDesignInput(
                inputId, "domain-artifact", "independent-input", artifact));
        }
        else
        {
            // Single throws unless exactly one input matches the prior artifact's path and hash.
            var input = inputs.Single(value =>
                value.Artifact.RelativePath == prior.Artifact.RelativePath &&
                value.Artifact.ContentHash == prior.Artifact.ContentHash);
            // True when the prior content is referenced by any decision, requirement or assumption
            // provenance, any review plan item source, or any evidence source.
            bool cited = contract.Decisions.SelectMany(decision => decision.Provenance)
                .Concat(contract.Requirements.SelectMany(requirement => requirement.Provenance))
                .Concat(contract.Assumptions.SelectMany(assumption => assumption.Provenance))
                .Concat((SpecificationReviewPlan.Read(snapshot)?.Items.SelectMany(
                    item => item.Sources).Select(source => source.Artifact))
                    ?? [])
                .Concat(SpecificationEvidence.Read(snapshot).Select(
                    evidence => evidence.Source))
                .Any(source => SpecificationMeasurement.SameSource(
                    source, prior.Artifact));
            // Finds an input that already holds the new content, for example when an edit returns
            // to content that an earlier edit kept as provenance.
            var revisited = inputs.SingleOrDefault(value =>
                SpecificationMeasurement.SameSource(value.Artifact, artifact));
            // If anything still points at the old content, a copy of the input keeps it under a
            // new "provenance" id keyed by editKey. Dependents are moved to that copy before the
            // original input is switched to the new content.
            if (cited || inputs.Any(other => other.InputDependencies.Contains(input.Id)))
            {
                var replacementKey = new CreationKey(
                    $"{identityKey}-citation-{editKey}");
                var replacementId = DesignAuthoritativeInputId.Derive(
                    snapshot.Root.PackageId, identityScope, replacementKey);
                bindings.Add(IdentityBinding.CreateDerived(
                    replacementId.Value, identityScope, replacementKey));
                inputs.Add(input with { Id = replacementId, Kind = "provenance" });
                RedirectInputDependencies(inputs, input.Id, replacementId);
            }
            if (revisited is not null)
            {
                // Only a provenance copy may be folded back; an input with another role holding
                // the same content is an error.
                if (revisited.Kind != "provenance")
                    throw new InvalidOperationException(
                        "The revisited preparation source has a different authoritative role.");
                // The duplicate is dropped, its dependents are pointed at the original input, and
                // its id is queued for removal from the registry.
                inputs.RemoveAll(value => value.Id == revisited.Id);
                RedirectInputDependencies(inputs, revisited.Id, input.Id);
                supersededInputIds.Add(revisited.Id.Value);
            }
            int replacementIndex = inputs.FindIndex(value => value.Id == input.Id);
            var existing = inputs[replacementIndex];
            // The original input keeps its id, kind, dependencies and other fields, but its
            // artifact now points at the new content.
            inputs[replacementIndex] = new AuthoritativeDesignInput(
                existing.Id,
                existing.Kind,
                existing.DependencyKind,
                artifact,
                existing.SourceObjectKey,
                existing.IdentityMapping,
                existing.AncestorDesignRevisionHash,
                existing.ExtensionData,
                existing.InputDependencies);
        }
        var definition = OperationCatalogV1.GetRequired("SetDomainArtifactRef");
        // The operation id comes from operationPrefix and editKey, so the same edit key gives the
        // same operation id.
        var operation = new SetDomainArtifactRefOperation(
            DesignOperationId.Derive(
                snapshot.Root.PackageId,
                new CreationKey($"{operationPrefix}-{editKey}")),
            definition.OperationKind,
            definition.OperationVersion,
            [id.Value],
            definition.PayloadSchemaId,
            definition.ExecutorId,
            new SetDomainArtifactRefPayload(replacement, binding, prior?.Artifact.ContentHash),
            preconditions: [prior is null
                ? new DesignPrecondition("object-absent", ObjectId: id.Value)
                : new DesignPrecondition("artifact-hash-equals", TargetPath: prior.Artifact.RelativePath, ExpectedHash: prior.Artifact.ContentHash)]);
        // All contract fields are copied; the artifact with this id is removed and the replacement
        // appended at the end.
        var updatedContract = new DesignContract(
            contract.SchemaId,
            contract.SchemaVersion,
            contract.ProductId,
            contract.ProductName,
            contract.ProductRevision,
            contract.IntentSummary,
            contract.SupportProfile,
            contract.RiskClassification,
            contract.Requirements,
            contract.Assumptions,
            contract.Decisions,
            contract.DomainArtifacts
                .Where(value => value.Id != id).Append(replacement).ToArray(),
            contract.ExtensionData);
        var registry = snapshot.Root.IdentityRegistry;
        var updatedRegistry = new IdentityRegistry(
            registry.SchemaId,
            registry.SchemaVersion,
            registry.PackageId,
            bindings,
            registry.Tombstones,
            registry.SupersessionEdges,
            registry.ExtensionData);
        // Ids of removed provenance duplicates are taken out of the registry after the new
        // bindings are set.
        foreach (var superseded in supersededInputIds)
            updatedRegistry = updatedRegistry.Remove(superseded);
        // The caller's dictionary is copied; Add throws if it already contains the artifact's
        // path.
        var files = (additionalFiles ?? new Dictionary<string, byte[]>())
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        files.Add(artifact.RelativePath, bytes);
        return new PreparationArtifactUpdate(
            updatedContract, operation, updatedRegistry, files, inputs);
    }
    /// <summary>
    /// Replaces one input id with another in every dependency list. Distinct collapses duplicates:
    /// with previous A and current B, [A, B] becomes [B].
    /// </summary>
    private static void RedirectInputDependencies(
        List<AuthoritativeDesignInput> inputs,
        DesignAuthoritativeInputId previous,
        DesignAuthoritativeInputId current)
    {
        for (int index = 0; index < inputs.Count; index++)
        {
            var value = inputs[index];
            if (!value.InputDependencies.Contains(previous)) continue;
            inputs[index] = value with
            {
                InputDependencies = value.InputDependencies
                    .Select(dependency => dependency == previous ? current : dependency)
                    .Distinct().ToArray()
            };
        }
    }
    public static SpecificationEdit AcceptElectricalIntent(
        SpecificationSnapshot snapshot,
        SpecificationRunPlanView plan,
        SpecificationCircuitRecord circuit,
        SpecificationElectricalIntent intent,
        SpecificationCircuitAssets assets,
        string editKey)
    {
        RequireUnqualifiedDraft(snapshot);
        SpecificationIntake.RequireText(editKey, 100, "editKey");
        // Do not trust the caller's deserialized objects. Only records exported
        // and read through the canonical formats may reach an operation.
        circuit = SpecificationCircuitRecord.Read(circuit.Export());
        // The plan must belong to this circuit and be based on the current draft's exact package
        // and revision, so any other edit made after the plan was created invalidates it.
        if (plan.Identity != circuit.Plan ||
            snapshot.Root.PackageId != plan.Baseline.Snapshot.Root.PackageId ||
            snapshot.RevisionHash != plan.Baseline.Snapshot.RevisionHash)
            throw new InvalidOperationException(
                "The circuit must be reviewed against the current draft's exact frozen source. Create a new plan after other intent changes.");
        // Gaps are checked on the plan's frozen baseline, not on the live snapshot.
        if (SpecificationPreparation.Inspect(plan.Baseline.Snapshot).HasBlockingGaps)
            throw new InvalidOperationException(
                "Resolve the frozen source's blocking principal choices and requirement acceptance methods before accepting components.");
        var review = circuit.Review ??
            throw new ArgumentException("Prepare a circuit proposal before reviewing electrical intent.");
        // The intent is validated and the assets verified against the re-read review before the
        // builder runs.
        intent.Validate(snapshot, review);
        assets.Verify(review);
        var builder = new ElectricalEditBuilder(snapshot, circuit, intent, assets, editKey);
        return builder.Build();
    }

    /// <summary>
    /// Convenience overload that forwards to the full overload with an empty list of rejected
    /// suggestions.
    /// </summary>
    public static SpecificationEdit AcceptIntake(
        SpecificationSnapshot snapshot,
        SpecificationIntakeReply reply,
        IReadOnlyList<SpecificationReviewedSuggestion> accepted,
        string operationId)
    {
        return AcceptIntake(
            snapshot,
            reply,
            accepted,
            Array.Empty<SpecificationRejectedSuggestion>(),
            operationId);
    }
}
