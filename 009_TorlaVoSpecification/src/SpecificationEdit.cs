/*
 * Builds proposed successors of a specification snapshot, each returned as a SpecificationEdit
 * pairing the before and after snapshots with a change set. Every public factory first checks its
 * arguments and the draft state, and most compare the caller's expected revision with the
 * snapshot's current revision hash. The board-setup and question edits build a typed operation
 * themselves: it carries the canonical hash of the prior object as both payload and precondition,
 * together with a rebuilt physical plan or contract. Materialize then turns that into the edit.
 * The CAD and component-position edits hand serialised bytes to SetPreparationArtifact, and
 * requirement edits route through ChangeStatements or SetMeasurement.
 */
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using System.Collections.Frozen;
using System.Text.Json;

namespace TorlaVo.Specification;

/// <summary>A compatible proposed specification successor ready to save or present for review.</summary>
public sealed partial class SpecificationEdit
{
    /// <summary>Serialises an authored mechanical definition into immutable artifacts and a typed intent.</summary>
    public static SpecificationEdit SetBoardSetup(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationBoardSetup definition,
        string editKey)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(definition);
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        RequireUnqualifiedDraft(snapshot);
        // The caller passes the revision hash it reviewed, so a save made in between changes
        // RevisionHash and the edit is refused rather than built on a draft the caller never saw.
        if (snapshot.RevisionHash != expectedRevision) throw new InvalidOperationException(
            "The specification changed. Review its current mechanical definition before saving.");
        definition.Validate();
        // The outline and physical stackup must point at source files retained in this snapshot;
        // the null-conditional skips the stackup check when no physical stackup is defined.
        SpecificationOutlineGeometry.RequireRetainedSource(
            definition.Outline,
            snapshot.ExportFiles(),
            snapshot.Root);
        definition.Stackup.Physical?.RequireRetainedSources(snapshot.ExportFiles(), snapshot.Root);

        // Comparing canonical serialisations rejects an edit that repeats the current definition;
        // when no definition can be read (null), any valid definition counts as a change.
        SpecificationBoardSetup? current = SpecificationBoardSetup.Read(snapshot);
        if (current is not null && CanonicalDesignJson.Serialize(current) == CanonicalDesignJson.Serialize(definition))
            throw new ArgumentException("The mechanical definition has not changed.", nameof(definition));
        PhysicalDesignPlan physical = snapshot.Root.PhysicalDesignPlan;
        BoardSetupIntent prior = physical.BoardSetup;
        // The files and inputs collections start empty or as copies and are filled by both Update
        // calls. The registry is passed by ref so each call can replace it, and its final value
        // goes to Materialize.
        Dictionary<string, byte[]> files = [];
        List<AuthoritativeDesignInput> inputs = [.. snapshot.Root.AuthoritativeInputs];
        IdentityRegistry registry = snapshot.Root.IdentityRegistry;
        // Outline is updated before stackup, so the stackup call sees any files, inputs and
        // registry changes the outline call made.
        ArtifactRef outlineRef = Update(prior.Outline, definition.Outline, "outline", files, inputs, ref registry);
        ArtifactRef stackupRef = Update(prior.Stackup, definition.Stackup, "stackup", files, inputs, ref registry);
        // Layers are derived from the new stackup, with the prior layers passed in as the starting
        // point for the projection.
        PhysicalLayer[] layers = SpecificationBoardSetup.ProjectLayers(definition.Stackup, prior.Layers);
        // Only the outline reference, stackup reference and layers change; the id, rule sets,
        // net-class constraint ids and extension data are carried over from the prior setup.
        BoardSetupIntent nextSetup = new(prior.Id, outlineRef, stackupRef, layers, prior.RuleSets,
            prior.NetClassConstraintIds, prior.ExtensionData);
        // The physical plan is rebuilt with the new board setup, and every other member is copied
        // from the current plan.
        PhysicalDesignPlan nextPhysical = new(physical.SchemaId, physical.SchemaVersion, nextSetup,
            physical.Regions, physical.Placements, physical.ApprovedPlacementPlan, physical.RoutingIntents,
            physical.ApprovedRoutingPlan, physical.Zones, physical.ExtensionData);
        OperationCatalogEntry entry = OperationCatalogV1.GetRequired("SetBoardSetup");
        // This canonical hash of the prior board setup is reused twice: as the payload's expected
        // revision hash and as the object-hash-equals precondition on the setup id.
        StateHash expectedHash = new(CanonicalDesignJson.ComputeHash(prior));
        // Targets cover the setup id, its net-class constraint ids, every region id and every
        // region constraint id. Distinct drops repeats, so an id listed both as a net-class
        // constraint and a region constraint appears once.
        StableDesignId[] targets = new[] { prior.Id.Value }
            .Concat(prior.NetClassConstraintIds.Select(value => value.Value))
            .Concat(physical.Regions.Select(value => value.Id.Value))
            .Concat(physical.Regions.SelectMany(region => region.ConstraintIds).Select(value => value.Value))
            .Distinct()
            .ToArray();
        // The operation id comes from the package id and a key prefixed with "board-setup-" plus
        // the edit key. The payload carries the regions unchanged beside the new setup.
        SetBoardSetupOperation operation = new(
            DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey("board-setup-" + editKey)),
            entry.OperationKind,
            entry.OperationVersion,
            targets,
            entry.PayloadSchemaId,
            entry.ExecutorId,
            new SetBoardSetupPayload(nextSetup, physical.Regions, ExpectedRevisionHash: expectedHash),
            [new DesignPrecondition("object-hash-equals", prior.Id.Value, expectedHash)]);
        // The design contract passes through unchanged; only the physical plan, new supporting
        // files and authoritative inputs differ from the snapshot.
        return Materialize(snapshot, snapshot.Root.DesignContract, [operation], targets, editKey,
            snapshot.GetPredecessorHistory(), registry, supportingFiles: files, authoritativeInputs: inputs, physicalPlan: nextPhysical);
    }

    /// <summary>Saves a reviewed mapping as an immutable current preparation artifact.</summary>
    public static SpecificationEdit SetCadReconciliation(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationCadReconciliation document,
        string editKey)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(document);
        RequireUnqualifiedDraft(snapshot);
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        if (snapshot.RevisionHash != expectedRevision) throw new InvalidOperationException(
            "The specification changed. Review the current CAD reconciliation before saving.");
        // The reviewed mapping is validated against this snapshot before its bytes are exported,
        // so an invalid document stops the edit before any artifact is built.
        document.ValidateEdit(snapshot);
        return SetPreparationArtifact(snapshot, "specification-cad-reconciliation",
            "torlavo.specification.cad-reconciliation", "v1", "reviews/cad-reconciliation",
            "specification-cad-reconciliation", "cad-reconciliation", document.ExportBytes(), editKey);
    }

    /// <summary>Builds an unqualified exact-byte observation document for explicit retention or supersession.</summary>
    public static SpecificationEdit ImportCad(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        IReadOnlyList<SpecificationCadFile> files,
        string editKey)
    {
        RequireUnqualifiedDraft(snapshot);
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        if (snapshot.RevisionHash != expectedRevision) throw new InvalidOperationException(
            "The specification changed. Review the CAD comparison against the current draft before importing.");
        // The uploaded files are captured into one observation document, whose canonical JSON
        // becomes the artifact bytes.
        SpecificationCadDocument document = SpecificationCadDocument.Capture(files);
        // Supporting files map each captured source's relative path to the content of the uploaded
        // file with the same name. Single throws when no file or more than one file has that name,
        // and ToDictionary throws if two sources share a relative path.
        return SetPreparationArtifact(
            snapshot,
            "specification-cad-observations",
            "torlavo.specification.cad-observations",
            "v1",
            "observations/cad",
            "specification-cad",
            "cad-import",
            CanonicalDesignJson.SerializeToUtf8Bytes(document),
            editKey,
            document.Sources.ToDictionary(
                source => source.Artifact.RelativePath,
                source => files.Single(file => file.Name == source.Name).Content),
            [.. document.Sources.Select(source => source.Artifact)]);
    }

    /// <summary>Saves declarative identities and accountability for mapped external CAD.</summary>
    public static SpecificationEdit SetCadTracking(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationCadTracking document,
        string editKey)
    {
        RequireUnqualifiedDraft(snapshot);
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        if (snapshot.RevisionHash != expectedRevision) throw new InvalidOperationException(
            "The specification changed. Review its source mappings before saving.");
        document.ValidateEdit(snapshot);
        // Unlike the other preparation artifacts, which pass a fixed "v1", the schema version here
        // is taken from the tracking document itself.
        return SetPreparationArtifact(snapshot, "specification-cad-tracking",
            "torlavo.specification.cad-tracking", document.SchemaVersion, "observations/cad-tracking",
            "specification-cad-tracking", "cad-tracking", document.ExportBytes(), editKey);
    }

    /// <summary>Saves reviewed component and fiducial anchors against fabricator-acceptable datums.</summary>
    public static SpecificationEdit SetComponentPositions(
        SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision,
        SpecificationComponentPositions positions,
        string editKey)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(positions);
        RequireUnqualifiedDraft(snapshot);
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        if (snapshot.RevisionHash != expectedRevision) throw new InvalidOperationException(
            "The specification changed. Reopen the component positioning review.");
        // Positions are validated against the current snapshot before export, so anchors that do
        // not fit this draft never reach an artifact.
        positions.ValidateEdit(snapshot);
        return SetPreparationArtifact(snapshot, "specification-component-positions",
            "torlavo.specification.component-positions", "v1", "reviews/component-positions",
            "component-positions", "component-positions", positions.ExportBytes(), editKey);
    }

    /// <summary>
    /// Being private, only code inside this class can create an edit, so every instance comes from
    /// one of the factories.
    /// </summary>
    private SpecificationEdit(
        SpecificationSnapshot before,
        SpecificationSnapshot after,
        DesignChangeSet changeSet)
    {
        Before = before;
        After = after;
        ChangeSet = changeSet;
    }

    /// <summary>The revision being improved.</summary>
    public SpecificationSnapshot Before { get; }
    /// <summary>The proposed revision.</summary>
    public SpecificationSnapshot After { get; }
    /// <summary>All semantic operations recorded by the edit.</summary>
    public DesignChangeSet ChangeSet { get; }

    /// <summary>Changes a selected requirement's verifiable statement and retains it for later conformance checks.</summary>
    public static SpecificationEdit ChangeRequirement(
        SpecificationSnapshot snapshot,
        SpecificationSelection selection,
        string statement,
        string editKey,
        IReadOnlyList<DesignRevisionRoot>? predecessorHistory = null,
        string? acceptanceMethod = null,
        SpecificationMeasurementChange? measurement = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(statement);
        ArgumentException.ThrowIfNullOrWhiteSpace(editKey);
        // With a measurement change, the whole edit is delegated to SetMeasurement along with the
        // statement and acceptance method; predecessorHistory is not passed on that path.
        if (measurement is not null)
            return SetMeasurement(snapshot, selection, measurement.Input, editKey,
                statement, acceptanceMethod, measurement.CadCheck);
        // Resolve is called only for its checks on the selection; its result is not used.
        new SpecificationNavigation(snapshot).Resolve(selection);
        if (acceptanceMethod?.Length > 4000)
            throw new ArgumentException("An acceptance method must contain at most 4000 characters.", nameof(acceptanceMethod));
        // A whitespace-only method becomes null, while a null argument is handled separately
        // below.
        string? normalizedMethod = String.IsNullOrWhiteSpace(acceptanceMethod) ? null : acceptanceMethod;
        // Passing null leaves acceptance methods out entirely, but passing "  " sends a dictionary
        // mapping the selected id to null. The two inputs therefore produce different requests.
        return ChangeStatements(
            snapshot,
            new Dictionary<StableDesignId, string> { [selection.ObjectId] = statement },
            editKey,
            predecessorHistory,
            acceptanceMethods: acceptanceMethod is null ? null
                : new Dictionary<StableDesignId, string> { [selection.ObjectId] = normalizedMethod! });
    }

    /// <summary>Prepares an edit that restores the statement selected in an exact historical snapshot.</summary>
    public static SpecificationEdit RestoreRequirementStatements(
        SpecificationSnapshot current,
        SpecificationSnapshot historical,
        string sourceCommit,
        string editKey)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(historical);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceCommit);
        ArgumentException.ThrowIfNullOrWhiteSpace(editKey);
        // The commit must be exactly 40 lowercase hexadecimal characters; for example, a string
        // containing "A" fails the IsUpper test even though it is a hex digit.
        if (sourceCommit.Length != 40 || !sourceCommit.All(
                character => Char.IsAsciiHexDigit(character) && !Char.IsUpper(character)))
        {
            throw new ArgumentException("Restoration must name an exact source commit.", nameof(sourceCommit));
        }
        // Called only for its checks on the historical snapshot; the returned history is
        // discarded.
        historical.GetPredecessorHistory();
        // Both snapshots must belong to the same package and hold the same set of requirement ids
        // in any order. For example, historical {R1, R2} against current {R1, R2, R3} throws.
        if (current.Root.PackageId != historical.Root.PackageId ||
            !current.Root.DesignContract.Requirements.Select(value => value.Id).ToHashSet()
                .SetEquals(historical.Root.DesignContract.Requirements.Select(value => value.Id)))
        {
            throw new InvalidOperationException(
                "Requirement identities differ. Reconcile additions and deletions before restoring statements.");
        }
        // Every historical requirement is restored, not only changed ones, and a null historical
        // statement aborts the whole restore.
        Dictionary<StableDesignId, string> statements = historical.Root.DesignContract.Requirements.ToDictionary(
            value => value.Id.Value,
            value => value.Statement ?? throw new InvalidOperationException("The historical statement is unspecified."));
        // The commit and historical revision hash are folded into the key, so reusing the same
        // edit key for restores from different sources gives different keys. History comes from
        // the current snapshot, not the historical one.
        return ChangeStatements(
            current,
            statements,
            $"restore-statements/{sourceCommit}/{historical.RevisionHash}/{editKey}",
            current.GetPredecessorHistory());
    }

    /// <summary>Records or resolves a principal question.</summary>
    public static SpecificationEdit AnswerQuestion(
        SpecificationSnapshot snapshot,
        SpecificationSelection selection,
        string answer,
        bool resolved,
        string editKey)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(answer);
        ArgumentException.ThrowIfNullOrWhiteSpace(editKey);
        // The selection must resolve to an object of kind "question" before the assumption is
        // looked up.
        if (new SpecificationNavigation(snapshot).Resolve(selection).Kind != "question")
            throw new ArgumentException("Select a principal question to record an answer.", nameof(selection));
        RequireUnqualifiedDraft(snapshot);
        DesignAssumption prior = snapshot.Root.DesignContract.Assumptions.Single(value => value.Id.Value == selection.ObjectId);
        // Only open-question assumptions whose status is open or resolved can be edited here; any
        // other status is refused.
        if (prior.Kind != "open-question" || prior.Status is not ("open" or "resolved"))
            throw new InvalidOperationException("This question uses a lifecycle not supported by the draft editor.");
        // Resolving needs a non-blank answer, while leaving a question open allows a blank answer,
        // which clears the resolution to null.
        if (resolved) ArgumentException.ThrowIfNullOrWhiteSpace(answer);
        string? resolution = String.IsNullOrWhiteSpace(answer) ? null : answer;
        string status = resolved ? "resolved" : "open";
        // Rejects no-op edits: a question already open with no resolution, saved with answer ""
        // and resolved false, throws here.
        if (prior.Resolution == resolution && prior.Status == status)
            throw new ArgumentException("The question's answer and status have not changed.", nameof(answer));

        // Only status and resolution change; statement, consequence, blocking flag, provenance and
        // extension data are copied.
        DesignAssumption next = new(prior.Id, prior.Kind, prior.Statement, prior.Consequence, prior.IsBlocking,
            status, resolution, prior.Provenance, prior.ExtensionData);
        OperationCatalogEntry entry = OperationCatalogV1.GetRequired("UpsertAssumption");
        StateHash expectedHash = new(CanonicalDesignJson.ComputeHash(prior));
        // The creation key combines the edit key with the assumption id.
        UpsertAssumptionOperation operation = new(
            DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey($"operation-{editKey}-{prior.Id.Value}")),
            entry.OperationKind,
            entry.OperationVersion,
            [prior.Id.Value],
            entry.PayloadSchemaId,
            entry.ExecutorId,
            new UpsertAssumptionPayload(next, ExpectedRevisionHash: expectedHash),
            [new DesignPrecondition("object-hash-equals", prior.Id.Value, expectedHash)]);
        DesignContract contract = snapshot.Root.DesignContract;
        // The contract is rebuilt with only the matching assumption replaced, keeping the list
        // order and every other contract member.
        DesignContract nextContract = new(contract.SchemaId, contract.SchemaVersion, contract.ProductId,
            contract.ProductName, contract.ProductRevision, contract.IntentSummary, contract.SupportProfile,
            contract.RiskClassification, contract.Requirements,
            [.. contract.Assumptions.Select(value => value.Id == prior.Id ? next : value)],
            contract.Decisions, contract.DomainArtifacts, contract.ExtensionData);
        // No physical plan or supporting files are passed, and the only target is the question's
        // id.
        return Materialize(snapshot, nextContract, [operation], [prior.Id.Value], editKey,
            snapshot.GetPredecessorHistory());
    }
}
