/*
 * Turns edited requirement statements into a new draft revision of a specification.
 * ChangeStatements checks that every edit targets an existing draft requirement, builds a
 * replacement requirement and one hash-guarded upsert operation for each one that changed, and
 * then passes the new contract to Materialize. Materialize builds the next revision root, computes
 * its successor hash, seals a versioned change set, and assembles the file set for the new draft
 * snapshot. The edit key feeds both the operation ids and the change-set id, so reusing a key
 * collides on the change-set path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Traceability;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    private static SpecificationEdit ChangeStatements(
        SpecificationSnapshot snapshot,
        IReadOnlyDictionary<StableDesignId, string> statements,
        string editKey,
        IReadOnlyList<DesignRevisionRoot> predecessorHistory,
        Dictionary<StableDesignId, string>? acceptanceMethods = null)
    {
        DesignRevisionRoot revision = snapshot.Root;
        // If any key does not match an existing requirement id, the whole edit is rejected before
        // anything is built.
        if (statements.Keys.Except(revision.DesignContract.Requirements.Select(value => value.Id.Value)).Any()) throw new ArgumentException("Only an existing requirement statement can be edited.", nameof(statements));
        Dictionary<DesignRequirementId, DesignRequirement> replacements = [];
        List<DesignOperation> operations = [];
        OperationCatalogEntry upsert = OperationCatalogV1.GetRequired("UpsertRequirement");
        // Because && binds tighter than ||, a listed requirement is selected when its statement
        // differs, or when an acceptance method is supplied for it and differs; an unchanged
        // statement with a new method is still selected.
        foreach (DesignRequirement predecessor in revision.DesignContract.Requirements.Where(value => statements.TryGetValue(value.Id.Value, out string? statement) && (value.Statement != statement || (acceptanceMethods?.TryGetValue(value.Id.Value, out string? method) ?? false) && value.AcceptanceMethod != method)))
        {
            RequireDraft(snapshot, predecessor);
            string statement = statements[predecessor.Id.Value];
            // The blank-statement check runs only for selected requirements, after the draft
            // check.
            ArgumentException.ThrowIfNullOrWhiteSpace(statement);
            // The id, kind, source reference, priority, payload and provenance are kept, the
            // lifecycle is reset to "draft", and the acceptance method is replaced only when one
            // is supplied for this id.
            DesignRequirement requirement = new(predecessor.Id, predecessor.Kind, statement, "user", predecessor.SourceReference, predecessor.Priority, acceptanceMethods?.TryGetValue(predecessor.Id.Value, out string? acceptanceMethod) == true ? acceptanceMethod : predecessor.AcceptanceMethod, "draft", predecessor.PayloadSchemaId, predecessor.Payload, predecessor.Provenance, predecessor.ExtensionData);
            replacements.Add(predecessor.Id, requirement);
            // The hash of the unedited requirement goes into both the payload and the
            // precondition, so the operation applies only while the object still matches it.
            StateHash predecessorHash = new(CanonicalDesignJson.ComputeHash(predecessor));
            // The id is derived from the package id, the edit key and the requirement id, so the
            // same key and requirement always give the same operation id.
            operations.Add(new UpsertRequirementOperation(DesignOperationId.Derive(revision.PackageId, new CreationKey($"operation-{editKey}-{predecessor.Id.Value}")), upsert.OperationKind, upsert.OperationVersion, [predecessor.Id.Value], upsert.PayloadSchemaId, upsert.ExecutorId,
                new UpsertRequirementPayload(requirement, StateHash: predecessorHash),
                [new DesignPrecondition("object-hash-equals", predecessor.Id.Value, predecessorHash)]));
        }
        // This also covers input whose statements all equal the current ones.
        if (replacements.Count == 0) throw new ArgumentException("The requirement statements have not changed.", nameof(statements));
        DesignContract contract = revision.DesignContract;
        // Requirement order is preserved; only replaced ids are swapped in.
        DesignContract nextContract = new(contract.SchemaId, contract.SchemaVersion, contract.ProductId, contract.ProductName, contract.ProductRevision, contract.IntentSummary, contract.SupportProfile, contract.RiskClassification, [.. contract.Requirements.Select(value => replacements.GetValueOrDefault(value.Id, value))], contract.Assumptions, contract.Decisions, contract.DomainArtifacts, contract.ExtensionData);
        return Materialize(snapshot, nextContract, operations, [.. replacements.Keys.Select(id => id.Value)], editKey, predecessorHistory);
    }

    /// <summary>
    /// Each optional part that is left null is carried over unchanged from the predecessor
    /// revision.
    /// </summary>
    private static SpecificationEdit Materialize(
        SpecificationSnapshot snapshot, DesignContract nextContract, IReadOnlyList<DesignOperation> operations,
        IReadOnlyList<StableDesignId> targets, string editKey, IReadOnlyList<DesignRevisionRoot> predecessorHistory,
        IdentityRegistry? identityRegistry = null, TraceGraph? traceGraph = null,
        IReadOnlyDictionary<string, byte[]>? supportingFiles = null,
        IReadOnlyList<AuthoritativeDesignInput>? authoritativeInputs = null,
        LogicalDesignGraph? logicalGraph = null,
        PhysicalDesignPlan? physicalPlan = null)
    {
        DesignRevisionRoot predecessor = snapshot.Root;
        // The schema version becomes "v2" only when a pin physical binding operation is present;
        // otherwise the predecessor's version is kept.
        string revisionSchemaVersion = operations.Any(operation => operation is SetPinPhysicalBindingOperation)
            ? "v2"
            : predecessor.SchemaVersion;
        // The revision number is the predecessor's plus one, and the predecessor's number and the
        // snapshot's revision hash are recorded as its parent; the constraint set, generation
        // policy inputs and extension data are always carried over.
        DesignRevisionRoot revision = new(predecessor.SchemaId, revisionSchemaVersion, predecessor.PackageId, predecessor.Revision + 1,
            predecessor.Revision, snapshot.RevisionHash, nextContract,
            identityRegistry ?? predecessor.IdentityRegistry,
            logicalGraph ?? predecessor.LogicalDesignGraph, predecessor.ConstraintSet,
            physicalPlan ?? predecessor.PhysicalDesignPlan, traceGraph ?? predecessor.TraceGraph,
            authoritativeInputs ?? predecessor.AuthoritativeInputs,
            predecessor.GenerationPolicyInputs, predecessor.ExtensionData);
        DesignRevisionHash successorHash = DesignRevisionHasher.ComputeSuccessor(predecessor, revision, predecessorHistory);
        // Picks the highest of v5 through v2 found among the operations, or v1 otherwise; for
        // example, one v3 and one v1 operation give "v3".
        string changeSetVersion = operations.Any(operation => operation.OperationVersion == "v5")
            ? "v5"
            : operations.Any(operation => operation.OperationVersion == "v4")
                ? "v4"
                : operations.Any(operation => operation.OperationVersion == "v3")
                    ? "v3"
                    : operations.Any(operation => operation.OperationVersion == "v2")
                        ? "v2"
                        : "v1";
        // The impact set lists every target and, separately, those whose kind is "domain-ref"; the
        // change set carries no preconditions of its own, only the per-operation ones.
        DesignChangeSet changeSet = new DesignChangeSet("torlavo.design.change-set",
            changeSetVersion,
            DesignChangeSetId.Derive(predecessor.PackageId, new CreationKey($"change-{editKey}")), snapshot.RevisionHash,
            operations, new DesignImpactSet(targets, DomainArtifactRefIds: [.. targets.Where(value => value.Kind == "domain-ref").Select(value => new DomainArtifactRefId(value))]),
            Array.Empty<DesignPrecondition>(), editKey).Seal();
        // Sealing must yield an executable change set, or no files are produced.
        if (!changeSet.IsExecutable) throw new InvalidOperationException("This object contains semantics unsupported by the draft editor.");
        Dictionary<string, byte[]> files = snapshot.ExportFiles().ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Current evidence is archived into the copied files before any new content is added.
        SpecificationEvidence.ArchiveCurrent(snapshot, files);
        if (supportingFiles is not null)
        {
            foreach ((string id, byte[] content) in supportingFiles)
            {
                // A supporting file may reuse an existing path only if its bytes are identical.
                if (files.TryGetValue(id, out byte[]? existing) && !existing.AsSpan().SequenceEqual(content)) throw new InvalidDataException("A retained artifact path cannot be reused with different content.");
                files[id] = content;
            }
        }
        // The predecessor is stored under history, keyed by its revision number.
        files[$"history/revision-{predecessor.Revision}.json"] = CanonicalDesignJson.SerializeToUtf8Bytes(predecessor);
        string changeSetPath = "changes/" + changeSet.Id.Value.ToString().Replace(':', '-') + ".json";
        // TryAdd fails when a change set with the same id, and so the same edit key, is already
        // stored.
        if (!files.TryAdd(changeSetPath, CanonicalDesignJson.SerializeToUtf8Bytes(changeSet))) throw new InvalidOperationException("This edit key already exists in the workflow history.");
        // The result pairs the original snapshot, the new draft snapshot and the sealed change
        // set.
        return new(snapshot, SpecificationSnapshot.MaterializeDraft(revision, successorHash, files), changeSet);
    }

    private static void RequireDraft(SpecificationSnapshot snapshot, DesignRequirement requirement)
    {
        // The requirement itself must be a draft, and then the snapshot must pass its own
        // unqualified-draft check.
        if (requirement.LifecycleStatus != "draft") throw new InvalidOperationException("This requirement needs downstream invalidation before it can be edited.");
        RequireUnqualifiedDraft(snapshot);
    }

    private static void RequireUnqualifiedDraft(SpecificationSnapshot snapshot) => snapshot.RequireUnqualifiedDraft();
}
