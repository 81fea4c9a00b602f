/*
 * Builds draft specification edits that change one component, replace one component, or
 * soft-replace the pin-capability profile or shared setup. Each entry point first requires an
 * unqualified draft and a revision or review that matches the snapshot, then checks the edit key.
 * It then either assembles design operations and a rewritten logical graph itself, or hands
 * prepared bytes to the shared Materialize or SetPreparationArtifact paths. The edit key is folded
 * into every derived creation key, so repeating an edit with the same key derives the same
 * operation and input identities.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>Applies one reviewed, semantic specification change against one draft revision.</summary>
public sealed partial class SpecificationEdit
{
    /// <summary>
    /// Updates the role, policies and part number of one existing part and can also move it to
    /// another module. The move first clears each mapped pin. The result carries a review artifact,
    /// up to one binding upsert, per-pin clears and a move operation.
    /// </summary>
    public static SpecificationEdit ChangePart(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationPartChange change,
        string editKey)
    {
        ArgumentNullException.ThrowIfNull(change);
        RequireUnqualifiedDraft(snapshot);
        // Optimistic concurrency: the caller must pass the revision hash it read, so a draft saved
        // elsewhere in between is rejected instead of overwritten.
        if (snapshot.RevisionHash != expectedRevision)
        {
            throw new InvalidOperationException(
                "The electrical source changed. Reopen the component before saving.");
        }

        // The edit key seeds every creation key built below, so it is checked before any identity
        // is derived.
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        change.Validate();
        LogicalDesignGraph graph = snapshot.Root.LogicalDesignGraph;
        LogicalPartBinding prior = graph.Parts.SingleOrDefault(r => r.Id.Value == change.Part)
            ?? throw new ArgumentException("Select an existing component.");
        // Being in the logical graph is not enough; the part must also appear among the parts read
        // back from the electrical definitions.
        if (!SpecificationElectricalReader.Read(snapshot).SelectMany(r => r.Parts)
            .Any(r => r.PartId.Value == change.Part))
        {
            throw new InvalidOperationException(
                "This component has no retained accepted physical definition.");
        }

        // The binding keeps its identity, module, symbol and footprint artifacts and extension
        // data, and takes only the four user-editable choices from the change. The module is
        // deliberately left as before here.
        LogicalPartBinding next = new(
            prior.Id,
            prior.ModuleId,
            change.Role,
            change.BindingPolicy,
            prior.SymbolArtifact,
            prior.FootprintArtifact,
            change.ManufacturerPartNumber,
            change.GenericPolicy,
            prior.ExtensionData);
        // Comparing canonical hashes rather than references detects a real content change. Because
        // next still carries the old module, a module move alone leaves this false.
        bool bindingChanged = CanonicalDesignJson.ComputeHash(prior)
            != CanonicalDesignJson.ComputeHash(next);
        change.Module?.Validate(snapshot, prior.Id);
        // A change must alter the binding, request a move, or both; otherwise nothing would be
        // recorded.
        if (!bindingChanged && change.Module is null)
        {
            throw new ArgumentException("The component choices have not changed.");
        }

        // Ordinal ordering by symbol pin key makes the serialized review bytes, and so the
        // artifact hash and path, independent of graph order.
        LogicalPin[] pins = graph.Pins.Where(r => r.PartId.Value == change.Part)
            .OrderBy(r => r.SymbolPinKey, StringComparer.Ordinal).ToArray();
        byte[] reviewBytes = CanonicalDesignJson.SerializeToUtf8Bytes(new
        {
            schema = "torlavo.specification.part-review.v1",
            change,
            pins
        });
        // The file name is the review content hash with its first seven characters dropped.
        // Identical review content therefore always maps to the same path.
        ArtifactRef artifact = SpecificationSnapshot.Artifact(
            $"inputs/electrical/part-review-{ArtifactHash.Compute(reviewBytes).ToString()[7..]}.json",
            reviewBytes);

        IdentityCreationScope scope = IdentityCreationScope.ForPackage(snapshot.Root.PackageId);
        // Deriving the input id from the edit key makes a retry with the same key find the
        // existing input. The registry and input list are then reused unchanged instead of gaining
        // a duplicate binding.
        CreationKey inputCreationKey = new($"part-edit/{editKey}/review");
        DesignAuthoritativeInputId inputId = DesignAuthoritativeInputId.Derive(
            snapshot.Root.PackageId,
            scope,
            inputCreationKey);
        IdentityRegistry priorRegistry = snapshot.Root.IdentityRegistry;
        bool inputExists = snapshot.Root.AuthoritativeInputs.Any(r => r.Id == inputId);
        IdentityRegistry nextRegistry = inputExists
            ? priorRegistry
            : new(
                priorRegistry.SchemaId,
                priorRegistry.SchemaVersion,
                priorRegistry.PackageId,
                [.. priorRegistry.ActiveBindings,
                    IdentityBinding.CreateDerived(inputId.Value, scope, inputCreationKey)],
                priorRegistry.Tombstones,
                priorRegistry.SupersessionEdges,
                priorRegistry.ExtensionData);
        // The affected set covers the part, its current module and every port a pin maps to.
        // Distinct collapses the repeated part id contributed by each pin.
        StableDesignId[] affected = [.. new[] { prior.Id.Value, prior.ModuleId.Value }
            .Concat(pins.Select(r => r.PartId.Value))
            .Concat(pins.Where(r => r.PortId is not null).Select(r => r.PortId!.Value.Value))
            .Distinct()];
        List<DesignOperation> operations = [];
        if (bindingChanged)
        {
            OperationCatalogEntry binding = OperationCatalogV1.GetRequired(
                "UpsertPartBinding");
            // The precondition pins the upsert to the exact binding state read here, so it fails
            // if the part changed before application.
            StateHash priorHash = new(CanonicalDesignJson.ComputeHash(prior));
            operations.Add(new UpsertPartBindingOperation(DesignOperationId.Derive(
                snapshot.Root.PackageId,
                new CreationKey($"part-edit/{editKey}")), binding.OperationKind,
                binding.OperationVersion, affected, binding.PayloadSchemaId,
                binding.ExecutorId, new UpsertPartBindingPayload(
                    next,
                    pins,
                    artifact,
                    PriorHash: priorHash),
                [new DesignPrecondition("object-hash-equals", prior.Id.Value, priorHash)]));
        }

        // Keeping every pin in a dictionary lets cleared pins replace their originals while the
        // graph is later rebuilt in its original pin order.
        Dictionary<DesignPinId, LogicalPin> nextPins =
            graph.Pins.ToDictionary(r => r.Id, r => r);
        if (change.Module is not null)
        {
            // Only pins mapped to a port are cleared before the move. Unmapped pins pass through
            // unchanged.
            foreach (LogicalPin pin in pins.Where(r => r.PortId is not null))
            {
                // The clear payload repeats the pin's function, so a mapped pin without one aborts
                // the whole edit rather than producing a partial move.
                string function = pin.Function
                    ?? throw new ArgumentException(
                        "Set a function for the mapped pin before moving its component.");
                OperationCatalogEntry pinOperation = OperationCatalogV1.GetRequired(
                    "AssignPin");
                var pinBefore = new StateHash(CanonicalDesignJson.ComputeHash(pin));
                // The payload assigns a null port and carries an expectation of the current port,
                // function and domain, so the clear applies only to the pin as read.
                operations.Add(new AssignPinOperation(DesignOperationId.Derive(
                    snapshot.Root.PackageId,
                    new CreationKey($"part-edit/{editKey}/clear/{pin.Id}")),
                    pinOperation.OperationKind,
                    pinOperation.OperationVersion,
                    [pin.PartId.Value, pin.Id.Value, pin.PortId!.Value.Value],
                    pinOperation.PayloadSchemaId,
                    pinOperation.ExecutorId,
                    new AssignPinPayload(
                        pin.PartId,
                        pin.Id,
                        null,
                        function,
                        pin.Descriptor.ElectricalDomain,
                        new PinAssignmentExpectation(
                            pin.PortId,
                            pin.Function,
                            pin.Descriptor.ElectricalDomain)),
                    [new DesignPrecondition("object-hash-equals", pin.Id.Value, pinBefore)]));
                // Mirrors the clear operation in the in-memory graph: same pin with its port set
                // to null and everything else kept.
                nextPins[pin.Id] = new LogicalPin(
                    pin.Id,
                    pin.PartId,
                    pin.SymbolPinKey,
                    pin.FootprintPadKey,
                    pin.Descriptor,
                    null,
                    pin.Function,
                    pin.ExtensionData);
            }

            OperationCatalogEntry move = OperationCatalogV5.GetRequired("MovePartToModule");
            // When a binding upsert was queued, it runs first and leaves the part hashing to next.
            // When no upsert was queued, next hashes the same as prior. Either way this hash is
            // the part state the move expects to find.
            var moveAfter = new StateHash(CanonicalDesignJson.ComputeHash(next));
            operations.Add(new MovePartToModuleOperation(DesignOperationId.Derive(
                snapshot.Root.PackageId,
                new CreationKey($"part-edit/{editKey}/move")),
                move.OperationKind,
                move.OperationVersion,
                [prior.Id.Value, prior.ModuleId.Value, change.Module.ModuleId.Value],
                move.PayloadSchemaId,
                move.ExecutorId,
                new MovePartToModulePayload(
                    prior.Id,
                    prior.ModuleId,
                    change.Module.ModuleId,
                    moveAfter),
                [new DesignPrecondition("object-hash-equals", prior.Id.Value, moveAfter)]));
            // Only after the move operation is built does next take the target module, so the
            // precondition above saw the pre-move binding.
            next = new LogicalPartBinding(
                prior.Id,
                change.Module.ModuleId,
                next.Role,
                next.BindingPolicy,
                next.SymbolArtifact,
                next.FootprintArtifact,
                next.ManufacturerPartNumber,
                next.GenericPolicy,
                next.ExtensionData);
        }
            // Folds in the ids named by each queued operation, such as pin ids and the target
            // module, which the initial set lacked.
            affected = [.. affected.Concat(operations.SelectMany(r => r.AffectedStableIds)).Distinct()];
        // Only the edited part and the cleared pins differ. All other graph collections are
        // carried over as they stand.
        LogicalDesignGraph nextGraph = new(
            graph.SchemaId, graph.SchemaVersion, graph.Modules, graph.Interfaces,
            graph.Ports,
            [.. graph.Parts.Select(r => r.Id == prior.Id ? next : r)],
            [.. graph.Pins.Select(r => nextPins[r.Id])], graph.Nets, graph.Rails, graph.Buses,
            graph.NoConnects, graph.DomainCrossings, graph.RequirementTraits, graph.ExtensionData);
        // The review bytes are written under the artifact path. The authoritative input is
        // appended only when the derived id is not already present.
        return Materialize(
            snapshot,
            snapshot.Root.DesignContract,
            operations,
            affected,
            editKey,
            snapshot.GetPredecessorHistory(),
            nextRegistry,
            null,
            new Dictionary<string, byte[]> { [artifact.RelativePath] = reviewBytes },
            inputExists
                ? snapshot.Root.AuthoritativeInputs
                : [.. snapshot.Root.AuthoritativeInputs,
                    new AuthoritativeDesignInput(
                        inputId,
                        "user-asset",
                        "independent-input",
                        artifact)],
            nextGraph,
            null);
    }

    /// <summary>
    /// Replaces a component from a review the caller obtained earlier, re-inspecting it against the
    /// current snapshot before building.
    /// </summary>
    public static SpecificationEdit ReplacePart(
        SpecificationSnapshot snapshot,
        SpecificationPartReplacementReview review,
        SpecificationCircuitAssets assets,
        string editKey)
    {
        ArgumentNullException.ThrowIfNull(review);
        RequireUnqualifiedDraft(snapshot);
        // The review records the revision it was made against, which must still be the snapshot's
        // current revision.
        if (review.Source != snapshot.RevisionHash)
        {
            throw new InvalidOperationException(
                "The specification changed. Reopen the component replacement review before saving.");
        }

        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        // Re-running the inspection on the saved request and comparing request hashes catches
        // choices that differ after the review, such as changed assets.
        SpecificationPartReplacementReview fresh = SpecificationPartReplacementReview.Inspect(
            snapshot,
            review.Request,
            assets);
        if (fresh.RequestHash != review.RequestHash)
        {
            throw new InvalidOperationException(
                "The replacement choices changed after review.");
        }

        SpecificationEdit edit = new PartReplacementBuilder(
            snapshot,
            fresh.Request,
            assets,
            editKey).Build();
        // Preflight uses an executor registry built from every OperationCatalogV4 entry, so the
        // change set must use only those kinds and versions.
        var executors = new DesignOperationExecutorRegistry(
            OperationCatalogV4.Entries.Select(entry =>
                new DesignOperationExecutorRegistration(
                    entry.OperationKind,
                    entry.OperationVersion,
                    entry.PayloadSchemaId,
                    entry.ExecutorId)));
        executors.ValidateCompletePreflight(edit.ChangeSet, snapshot.Root);
        // The return value is discarded; the call matters only for any exception it raises while
        // reading the resulting snapshot's part definitions.
        SpecificationPartDefinitions.Read(edit.After);
        return edit;
    }

    /// <summary>Soft-replaces the specification's retained physical-pin profile.</summary>
    public static SpecificationEdit ChangePinCapabilities(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationPinCapabilities profile,
        string editKey)
    {
        RequireUnqualifiedDraft(snapshot);
        ArgumentNullException.ThrowIfNull(profile);
        if (snapshot.RevisionHash != expectedRevision)
        {
            throw new InvalidOperationException(
                "The specification changed. Reopen the device capability review.");
        }

        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        // Validation runs against the snapshot before the source document bytes are looked up by
        // the profile's path.
        profile.ValidateEdit(snapshot);
        byte[] sourceBytes = snapshot.ExportFiles()[profile.Source.RelativePath];
        // Only listed extensions survive, compared in lower case: "Sheet.PDF" keeps ".pdf", while
        // "data.xlsx" becomes ".bin".
        string sourceExtension = Path.GetExtension(profile.Source.RelativePath).ToLowerInvariant();
        sourceExtension = sourceExtension is ".pdf" or ".txt" or ".csv" or ".png" or ".jpg"
            or ".jpeg" or ".md" or ".json" ? sourceExtension : ".bin";
        // The source document is re-homed under a content-hash file name, keeping its hash and
        // media type. The profile is then rewritten to point at that copy.
        ArtifactRef source = new(
            "inputs/device-documents/" + profile.Source.ContentHash.ToString()[7..] + sourceExtension,
            profile.Source.ContentHash,
            profile.Source.MediaType);
        profile = profile with { Source = source };
        // Colons in the part id become hyphens for the path segments, e.g. "a:b" becomes "a-b".
        string device = profile.PartId.ToString().Replace(':', '-');
        // The relocated source bytes are shipped with the artifact, so the new path resolves in
        // the edited specification.
        return SetPreparationArtifact(
            snapshot,
            SpecificationPinCapabilities.DomainId(profile.PartId),
            "torlavo.specification.pin-capabilities",
            profile.SchemaVersion,
            "devices/" + device + "/pin-capabilities",
            "pin-capabilities/" + device,
            "pin-capabilities",
            profile.ExportBytes(),
            editKey,
            new Dictionary<string, byte[]> { [source.RelativePath] = sourceBytes },
            [source]);
    }

    /// <summary>Soft-replaces the update-stable fabrication and assembly setup.</summary>
    public static SpecificationEdit ChangeSharedSetup(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationSharedSetup setup,
        string editKey)
    {
        RequireUnqualifiedDraft(snapshot);
        ArgumentNullException.ThrowIfNull(setup);
        if (snapshot.RevisionHash != expectedRevision)
        {
            throw new InvalidOperationException(
                "The specification changed. Reopen the shared setup review.");
        }

        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        setup.ValidateEdit(snapshot);
        // The domain id and schema version are fixed, so every edit replaces the same single
        // shared-setup artifact rather than adding one per edit.
        return SetPreparationArtifact(
            snapshot,
            "specification-shared-setup",
            "torlavo.specification.shared-setup",
            "v1",
            "reviews/shared-setup",
            "shared-setup",
            "shared-setup",
            setup.ExportBytes(),
            editKey);
    }
}
