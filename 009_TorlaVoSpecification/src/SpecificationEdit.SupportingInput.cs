/*
 * Builds edited specification artifact sets from a loaded snapshot. SetSupportingInput checks the
 * snapshot against the expected revision, applies the change to the current supporting inputs, and
 * hands the serialized result plus every old and new source artifact to SetPreparationArtifact.
 * ReplaceMechanicalArtifact writes a content-addressed mechanics file into a shared builder passed
 * by ref. If the prior artifact is still referenced, it adds a new authoritative input with a
 * derived identity binding; otherwise it swaps the artifact in place. AddSignal reuses or creates
 * a net, queues one endpoint-connection operation per connected pin, and updates the builder's net
 * list.
 */
using System.Security.Cryptography;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Boards;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Geometry;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Manufacturing;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>A new immutable artifact set proposed from the one loaded specification.</summary>
public sealed partial class SpecificationEdit
{
    /// <summary>Replaces the user-supplied supporting-information section as one immutable decision record.</summary>
    public static SpecificationEdit SetSupportingInput(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationSupportingInputChange change,
        string editKey)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The edit key is checked before the snapshot state, so a bad key fails even on a stale
        // snapshot.
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        RequireUnqualifiedDraft(snapshot);
        // The revision hash comparison rejects the edit whenever the snapshot differs from the
        // revision the caller last saw.
        if (snapshot.RevisionHash != expectedRevision) throw new InvalidOperationException("The specification changed. Review its current supporting sources before saving.");

        SpecificationSupportingInputs current = SpecificationSupportingInputs.Read(snapshot);
        SpecificationSupportingInputs replacement = current.Apply(snapshot, change);
        // Each item contributes its previous sources followed by its current source, and only the
        // first occurrence of a path is kept. For example, item A with previous p1 and source s1,
        // then item B with source p1, yields p1, s1.
        ArtifactRef[] editedArtifacts = replacement.Items
            .SelectMany(static item => item.PreviousSources.Append(item.Source))
            .DistinctBy(static source => source.RelativePath).ToArray();
        IReadOnlyDictionary<string, byte[]> files = snapshot.ExportFiles();
        // Keys are the selected-artifact paths and values are the bytes of the original path. A
        // source path missing from the export makes the indexer throw, and two sources mapping to
        // the same selected path make ToDictionary throw.
        Dictionary<string, byte[]> selectedArtifacts = editedArtifacts
            .ToDictionary(static source => SpecificationSupportingInputs.SelectedArtifact(source).RelativePath,
                source => files[source.RelativePath], StringComparer.Ordinal);
        return SetPreparationArtifact(snapshot, "specification-supporting-inputs", "torlavo.specification.supporting-inputs",
            "v1", "sources/supporting-inputs", "specification-supporting-inputs",
            "supporting-inputs", replacement.ExportBytes(), editKey, selectedArtifacts, editedArtifacts.Select(
                static source => SpecificationSupportingInputs.SelectedArtifact(source)).ToArray());
    }

    /// <summary>
    /// Callers pass the builder by ref, so the input list, registry and files changed here are the
    /// ones the caller keeps using.
    /// </summary>
    private static ArtifactRef ReplaceMechanicalArtifact<T>(
        ArtifactRef priorArtifact,
        T value,
        string kind,
        ref MechanicalEditBuilder builder)
    {
        byte[] bytes = CanonicalDesignJson.SerializeToUtf8Bytes(value);
        // The file name embeds the lowercase hex SHA-256 of the canonical bytes, giving
        // "inputs/mechanics/{kind}-{64 hex chars}.json"; identical content always lands on the
        // same path.
        string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        ArtifactRef artifact = SpecificationSnapshot.Artifact($"inputs/mechanics/{kind}-{hash}.json", bytes);
        // The retained input must match both path and content hash. No match throws the message
        // below, and more than one match makes SingleOrDefault throw.
        AuthoritativeDesignInput input = builder.inputs.SingleOrDefault(
            item => item.Artifact.RelativePath == priorArtifact.RelativePath && item.Artifact.ContentHash == priorArtifact.ContentHash)
            ?? throw new InvalidOperationException("The current board definition is not a retained authoritative input.");
        // Only inputs of kind "physical-definition" may be replaced here.
        if (input.Kind != "physical-definition") throw new InvalidOperationException("The current mechanical input has another semantic role; reconcile that input before replacing it.");
        // When an input already carries the same source as the new artifact, the input list and
        // registry stay unchanged and only the bytes are written below.
        if (!builder.inputs.Any(existing => SpecificationMeasurement.SameSource(existing.Artifact, artifact)))
        {
            // Collects every artifact cited by decisions, requirements and assumptions, so the
            // prior artifact's other users can be detected.
            IEnumerable<ArtifactRef> decisionSources = [
                .. builder.snapshot.Root.DesignContract.Decisions.SelectMany(decision => decision.ProvenanceArtifactIds),
                .. builder.snapshot.Root.DesignContract.Requirements.SelectMany(requirement => requirement.EvidenceArtifactIds),
                .. builder.snapshot.Root.DesignContract.Assumptions.SelectMany(assumption => assumption.ProvenanceArtifactIds)];
            SpecificationReviewPlan? reviewPlan = SpecificationReviewPlan.Read(builder.snapshot);
            // A missing review plan contributes no sources rather than failing.
            IEnumerable<ArtifactRef> reviewSources = reviewPlan?.Items.SelectMany(item => item.Sources).Select(source => source.Artifact) ?? [];
            IEnumerable<ArtifactRef> otherSources = decisionSources
                .Concat(reviewSources)
                .Concat(SpecificationEvidence.Read(builder.snapshot).Select(evidence => evidence.Source));
            SpecificationComponentPositions? currentPositions = SpecificationComponentPositions.Read(builder.snapshot);
            IEnumerable<ArtifactRef> positionSources = currentPositions is null ? [] : [currentPositions.OutlineSource];
            // When the prior artifact is still cited elsewhere, or another input depends on this
            // input's id, the old input is kept and a new one is added beside it.
            if (otherSources.Concat(positionSources).Any(source => SpecificationMeasurement.SameSource(source, priorArtifact))
                || builder.inputs.Any(other => other.InputDependencies.Contains(input.Id)))
            {
                IdentityCreationScope createdBy = IdentityCreationScope.ForPackage(builder.snapshot.Root.PackageId);
                // The key combines edit key, kind and content hash, so the same edit of the same
                // content derives the same input id.
                CreationKey createdKey = new($"mechanics/{builder.editKey}/{kind}/{hash}");
                DesignAuthoritativeInputId id = DesignAuthoritativeInputId.Derive(builder.snapshot.Root.PackageId, createdBy, createdKey);
                builder.inputs.Add(new AuthoritativeDesignInput(id, input.Kind, input.DependencyKind, artifact, input.SourceObjectKey,
                    input.IdentityMapping, input.AncestorDesignRevisionHash, input.ExtensionData, input.InputDependencies));
                // The registry is rebuilt with every field copied and one derived binding
                // appended, recording how the new input id was created.
                builder.registry = new IdentityRegistry(builder.registry.SchemaId, builder.registry.SchemaVersion, builder.registry.PackageId,
                    builder.registry.ActiveBindings.Append(IdentityBinding.CreateDerived(id.Value, createdBy, createdKey)).ToArray(),
                    builder.registry.Tombstones, builder.registry.SupersessionEdges, builder.registry.ExtensionData);
            }
            else builder.inputs[builder.inputs.IndexOf(input)] = new AuthoritativeDesignInput(input.Id, input.Kind, input.DependencyKind, artifact,
                input.SourceObjectKey, input.IdentityMapping, input.AncestorDesignRevisionHash, input.ExtensionData, input.InputDependencies);
        }
        // The indexer overwrites any earlier bytes stored at the same content-addressed path.
        builder.files[artifact.RelativePath] = bytes;
        return artifact;
    }

    private static string RequiredMarkdownField(string field, string? prior, ref MarkdownEditBuilder builder)
    {
        // The first change for the field wins. A change whose After is null falls through to the
        // prior value, and then to an empty string.
        string? fieldValue = builder.group.FirstOrDefault(change => change.Field == field)?.After;
        return fieldValue ?? prior ?? "";
    }

    /// <summary>
    /// Null, empty or whitespace-only text becomes null; other text is returned untouched, not
    /// trimmed.
    /// </summary>
    internal static string? OptionalText(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private sealed partial class ElectricalEditBuilder
    {
        private readonly SpecificationSnapshot snapshot;
        private readonly SpecificationCircuitRecord record;
        private readonly SpecificationElectricalIntent intent;
        private readonly SpecificationCircuitAssets assets;
        private readonly string changeKey;
        private readonly List<IdentityBinding> _bindings;
        private readonly List<AuthoritativeDesignInput> _inputs;
        private readonly Dictionary<string, byte[]> _files;
        private readonly List<DesignOperation> _operations;
        private readonly List<LogicalPartBinding> _parts;
        private readonly List<LogicalPin> _pins;
        private readonly List<LogicalNet> _nets;
        private readonly List<LogicalNoConnectIntent> _noConnects;
        /// <summary>
        /// Keyed by component reference and pin number, as read from the review connections in
        /// AddSignal.
        /// </summary>
        private readonly Dictionary<(string Reference, string Number), DesignPinId> _pinIds;
        /// <summary>
        /// Keyed by choice name; Add throws on a repeated name, so each signal may be added only
        /// once.
        /// </summary>
        private readonly Dictionary<string, DesignNetId> _netIds;
        private readonly List<SpecificationElectricalPartIdentity> _partIdentities;
        private int _operationIndex;

        void AddSignal(SpecificationElectricalNetChoice choice)
        {
            // A destination naming an existing net reuses it; Single throws unless that id appears
            // exactly once in _nets.
            DesignNetId? selected = choice.Destination?.ExistingNetId;
            LogicalNet? existing = selected is { } id ? _nets.Single(net => net.Id == id) : null;
            IdentityCreationScope createdBy = IdentityCreationScope.ForPackage(snapshot.Root.PackageId);
            CreationKey createdKey = Key("net/" + choice.Name);
            DesignNetId netId = existing?.Id ?? DesignNetId.Derive(snapshot.Root.PackageId, createdBy, createdKey);
            _netIds.Add(choice.Name, netId);
            // A destination name overrides the choice name, even when a new net is created.
            string netName = choice.Destination?.Name ?? choice.Name;
            // Only a new net gets an UpsertNet operation, guarded by an object-absent precondition
            // and carrying its creation binding.
            if (existing is null)
            {
                LogicalNet net = new(netId, netName, null, choice.Kind, choice.ElectricalDomain, null);
                OperationCatalogEntry entry = OperationCatalogV1.GetRequired("UpsertNet");
                _operations.Add(new UpsertNetOperation(Operation(), entry.OperationKind, entry.OperationVersion, [netId.Value],
                    entry.PayloadSchemaId, entry.ExecutorId, new UpsertNetPayload(net, choice.ElectricalDomain, null, null,
                    [Create(netId.Value, createdBy, createdKey)]), [new DesignPrecondition("object-absent", netId.Value)]));
            }
            // The lookup throws if a connection names a pin not already registered in _pinIds;
            // Distinct drops repeated connections of one pin.
            DesignPinId[] pinIds = record.Review.Connections
                .Where(pin => pin.Net == choice.Name)
                .Select(pin => _pinIds[(pin.Reference, pin.Number)])
                .Distinct()
                .ToArray();
            // The existing-net hash precondition goes on the first connection operation only. It
            // hashes the net before this method's changes, and with no pins it is never added.
            bool addPrecondition = true;
            foreach (StableDesignId pin in pinIds.Select(static value => value.Value))
            {
                List<DesignPrecondition> pinPreconditions = [new DesignPrecondition("endpoint-connection-equals", pin)];
                if (addPrecondition && existing is not null)
                    pinPreconditions.Add(new DesignPrecondition("object-hash-equals", netId.Value,
                        new StateHash(CanonicalDesignJson.ComputeHash(existing))));
                OperationCatalogEntry entry = OperationCatalogV1.GetRequired("SetEndpointConnection");
                _operations.Add(new SetEndpointConnectionOperation(Operation(), entry.OperationKind, entry.OperationVersion,
                    [pin, netId.Value], entry.PayloadSchemaId, entry.ExecutorId, new SetEndpointConnectionPayload(pin, netId), pinPreconditions));
                addPrecondition = false;
            }
            // New pin ids are appended after the existing net's endpoints. Extension data is kept
            // for a reused net and is null for a new one.
            LogicalNet net2 = new(netId, netName, [.. existing?.EndpointIds ?? [], .. pinIds.Select(pin => pin.Value)],
                choice.Kind, choice.ElectricalDomain, existing?.ExtensionData);
            // Replacing at the same index keeps the net's position in the list.
            if (existing is null) _nets.Add(net2); else _nets[_nets.IndexOf(existing)] = net2;
        }
    }
}
