/*
 * Reads and retains downstream run plans, lists and continues remote-tracking drafts, and exports
 * and imports specification history as a Git bundle with a manifest. A run plan is read from a
 * single-parent commit that may only add its own plan file, and is cross-checked against its
 * source baseline and the run's retained source tag. Draft continuation and transfer import are
 * keyed by an operation ID whose hashed request is stored in a receipt commit, so a repeated call
 * returns the earlier result. Incoming archives pass CopyTransfer and StageTransfer before use,
 * and an exported archive is staged before it is returned. Each method that changes refs passes
 * all of its changes to a single Publish call.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;
using LibGit2Sharp;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace TorlaVo.Git.Specification;
public sealed partial class SpecificationGitRepository
{
    /// <summary>Reads the identified immutable plan.</summary>
    public SpecificationRunPlanView ReadRunPlan(SpecificationRunPlanIdentity identity)
    {
        using var repository = OpenRepository();
        return ReadRunPlan(repository, identity);
    }

    /// <summary>Retains the selected plan before any executor is allowed to read it.</summary>
    public void RetainRunPlanForExecution(Guid executionId, SpecificationRunPlanIdentity identity)
    {
        if (executionId == Guid.Empty) throw new ArgumentException("An execution identity is required.", nameof(executionId));
        using var repository = OpenRepository();
        var plan = ReadRunPlan(repository, identity);
        // Both refs are keyed by the execution ID in its 32-digit "N" form, the hex digits with no
        // hyphens.
        var planRef = $"refs/torlavo/specification-run-plans/{executionId:N}";
        var sourceRef = $"refs/torlavo/specification-runs/{executionId:N}";
        var existingPlan = DirectTarget(repository, planRef);
        var existingSource = DirectTarget(repository, sourceRef);
        // A repeated call for the same execution and plan finds both refs already at the expected
        // targets and returns without publishing, so retention is idempotent.
        if (existingPlan == identity.CommitId && existingSource == plan.Plan.Source.TagObjectId)
            return;
        // One ref present without the other, or either one pointing elsewhere, is treated as a
        // conflict rather than overwritten.
        if (existingPlan is not null || existingSource is not null)
            throw new InvalidOperationException("This execution already retains different plan inputs. Its records were preserved.");
        // The verify line makes the batch depend on the run's source tag ref still naming the
        // plan's tag object, and in the update-ref command format each create line requires its
        // ref to be absent.
        Publish(
            $"verify {RunSourcePrefix}{identity.RunId:N} {plan.Plan.Source.TagObjectId}\n" +
            $"create {planRef} {identity.CommitId}\n" +
            $"create {sourceRef} {plan.Plan.Source.TagObjectId}\n");
    }

    /// <summary>
    /// Validates a plan commit end to end: the stored plan must match the requested run and this
    /// workflow, its only parent must be the source metadata commit, the commit must add nothing
    /// but its own plan file, and the source baseline, its hashes and the run's source tag ref must
    /// still agree.
    /// </summary>
    private SpecificationRunPlanView ReadRunPlan(Repository repository, SpecificationRunPlanIdentity identity)
    {
        if (identity.RunId == Guid.Empty) throw new ArgumentException("A run identity is required.", nameof(identity));
        var commit = RequireCommit(repository, identity.CommitId);
        var blob = commit.Tree[RunPlanPath(identity.RunId)]?.Target as Blob;
        // The 32,000-byte cap is checked on the blob size before its content is read or
        // deserialized.
        if (blob is null || blob.Size > 32_000L) throw new InvalidDataException("The exact run request is missing or exceeds its allowed size.");
        var stored = CanonicalDesignJson.Deserialize<SpecificationRunPlan>(blob.GetContentText(Encoding.UTF8));
        if (stored.RunId != identity.RunId || stored.WorkflowId != _workflowId ||
            commit.Parents.Count() != 1 || commit.Parents.Single().Sha != stored.Source.MetadataCommit)
            throw new InvalidDataException("The run request disagrees with its selected identity or source lineage.");
        // Comparing against the single parent's tree proves the plan commit carries no other
        // edits; backslashes are normalized so the change path compares equal to RunPlanPath.
        using var diff = repository.Diff.Compare<TreeChanges>(commit.Parents.Single().Tree, commit.Tree);
        if (diff.Count != 1 || diff.Single().Status != ChangeKind.Added ||
            diff.Single().Path.Replace('\\', '/') != RunPlanPath(stored.RunId))
            throw new InvalidDataException("A run-plan commit may only add its own downstream request.");
        // The baseline is read without requiring its current tag; the run's own source tag ref is
        // checked after the hash comparison instead.
        var source = ReadBaseline(repository, stored.Source, requireCurrentTag: false);
        RequireRunSource(stored, source);
        if (DirectTarget(repository, RunSourcePrefix + stored.RunId.ToString("N")) != stored.Source.TagObjectId)
            throw new InvalidDataException("The run's retained source annotation was removed or changed.");
        return new(identity, stored, source);
    }

    /// <summary>
    /// Both the snapshot revision hash and the canonical hash of the baseline record must match, so
    /// a source whose content or record changed after the plan was reviewed is rejected.
    /// </summary>
    private static void RequireRunSource(SpecificationRunPlan plan, SpecificationBaselineView source)
    {
        if (plan.SourceRevisionHash != source.Snapshot.RevisionHash ||
            plan.SourceRecordHash != CanonicalDesignJson.ComputeHash(source.Record))
            throw new InvalidOperationException("The selected source differs from the reviewed run request. Refresh the source before preparing another run.");
    }

    private string RunPlanPrefix => "refs/heads/spec-runs/" + _workflowId + "/";
    private string RunSourcePrefix => "refs/tags/spec-run-sources/" + _workflowId + "/";
    /// <summary>
    /// With a _prefix of "spec/", for example, this gives spec/runs/ followed by the run ID's 32
    /// hex digits and .json; the same path is used for the tree lookup and the diff check.
    /// </summary>
    private string RunPlanPath(Guid runId) => _prefix + $"runs/{runId:N}.json";

    /// <summary>
    /// Returns the text after the last "/spec-drafts/" of a remote-tracking ref, or null. For
    /// refs/remotes/origin/spec-drafts/abc the match starts at index 19, past the 13-character
    /// refs/remotes/ prefix, so abc is returned; refs/remotes//spec-drafts/abc matches at 13 and
    /// yields null.
    /// </summary>
    private static string? TrackedWorkflow(string reference)
    {
        if (!reference.StartsWith("refs/remotes/", StringComparison.Ordinal)) return null;
        var start = reference.LastIndexOf("/spec-drafts/", StringComparison.Ordinal);
        return start > "refs/remotes/".Length
            ? reference[(start + "/spec-drafts/".Length)..]
            : null;
    }

    /// <summary>Lists replicated remote-tracking drafts from their source of truth, independently of local discovery caches.</summary>
    public IReadOnlyList<SpecificationTrackedDraft> TrackedDrafts(CancellationToken token = default)
    {
        using var repository = OpenRepository();
        // Refs are matched by name alone, at most 17 are passed on, and a symbolic ref is recorded
        // with the literal target "symbolic" instead of an object ID.
        var refs = repository.Refs.Where(reference => TrackedWorkflow(reference.CanonicalName) == _workflowId)
            .Take(17).Select(reference => new CatalogRef(
                reference.CanonicalName,
                reference is DirectReference direct ? direct.TargetIdentifier : "symbolic")).ToArray();
        return ReadTrackedDrafts(repository, refs, token);
    }

    /// <summary>Opens one exact fetched draft only while its advertised ref still names that exact tip.</summary>
    public SpecificationSnapshot ReadTrackedDraft(SpecificationTrackedDraftIdentity source)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.Validate(_workflowId);
        using var repository = OpenRepository();
        // The ref must still name the caller's commit when read, so a refetch that moved it makes
        // the call fail instead of returning a different draft.
        RequireTrackedDraft(repository, source);
        return Read(RequireCommit(repository, source.CommitId));
    }

    /// <summary>Reads the exact fetched draft's immutable lineage while its advertised ref still names it.</summary>
    public IReadOnlyList<SpecificationCheckpoint> TrackedDraftHistory(
        SpecificationTrackedDraftIdentity source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.Validate(_workflowId);
        using var repository = OpenRepository();
        RequireTrackedDraft(repository, source);
        // History is walked from the verified commit ID rather than from the ref, so the lineage
        // is the one the caller identified.
        return History(source.CommitId, cancellationToken);
    }

    private static void RequireTrackedDraft(Repository repository, SpecificationTrackedDraftIdentity source)
    {
        // A malformed name is rejected before lookup, and a missing ref gives no target and fails
        // the comparison.
        if (!Reference.IsValidName(source.Reference) || DirectTarget(repository, source.Reference) != source.CommitId)
            throw new InvalidOperationException("The fetched draft changed or was removed. Refresh its saved versions before continuing.");
    }

    /// <summary>Creates this installation's successor of a fetched draft without selecting or activating it.</summary>
    public SpecificationCheckpoint ContinueTrackedDraft(SpecificationTrackedDraftIdentity source, Guid operationId)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.Validate(_workflowId);
        ValidateOperation(operationId);
        using var repository = OpenRepository();
        var operationHash = TrackedContinuationHash(source);
        // The receipt is checked before the draft-ref guard, so a retry after a successful
        // continuation returns the stored checkpoint even though the draft ref it created now
        // exists.
        var existing = ReadTrackedContinuationReceipt(repository, source, operationId, operationHash);
        if (existing is not null) return existing;
        if (DirectTarget(repository, DraftRef) is not null)
            throw new InvalidOperationException("A current draft already exists. Open it before continuing this design.");
        RequireTrackedDraft(repository, source);
        var parent = RequireCommit(repository, source.CommitId);
        var snapshot = Read(parent);
        RequireUnselectedBranch();
        // The checkpoint names the fetched commit itself, with that commit's first parent as
        // parent; no specification commit is created, only a local draft ref pointing at it.
        var checkpoint = new SpecificationCheckpoint(
            parent.Sha,
            parent.Parents.FirstOrDefault()?.Sha,
            snapshot.Root.Revision,
            snapshot.RevisionHash,
            false);
        var receipt = CreateReceipt(
            repository,
            new OperationReceipt(operationHash, checkpoint, null),
            parent);
        // The verify line stops the batch if the remote-tracking ref moved after
        // RequireTrackedDraft, and the create lines require that no draft ref and no receipt for
        // this operation have appeared meanwhile.
        Publish(
            $"verify {source.Reference} {source.CommitId}\n" +
            $"create {DraftRef} {parent.Sha}\n" +
            $"create {OperationRef(operationId)} {receipt.Sha}\n");
        return checkpoint;
    }

    /// <summary>Reads a retained continuation only after its commit and revision agree with the source.</summary>
    public SpecificationCheckpoint? ReadTrackedContinuationReceipt(SpecificationTrackedDraftIdentity source, Guid operationId)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.Validate(_workflowId);
        ValidateOperation(operationId);
        using var repository = OpenRepository();
        return ReadTrackedContinuationReceipt(repository, source, operationId, TrackedContinuationHash(source));
    }

    /// <summary>
    /// The hash binds the operation ID's request to this workflow and the full source identity, and
    /// it is what ReadReceipt is given to compare against the stored receipt.
    /// </summary>
    private ArtifactHash TrackedContinuationHash(SpecificationTrackedDraftIdentity source) =>
        CanonicalDesignJson.ComputeHash(new
        {
            Operation = "continue-tracked-draft",
            WorkflowId = _workflowId,
            Source = source
        });

    private SpecificationCheckpoint? ReadTrackedContinuationReceipt(
        Repository repository,
        SpecificationTrackedDraftIdentity source,
        Guid operationId,
        ArtifactHash operationHash)
    {
        var receipt = ReadReceipt(repository, OperationRef(operationId), operationHash);
        if (receipt is null) return null;
        var checkpoint = receipt.Checkpoint ?? throw new InvalidDataException("The continuation receipt has no checkpoint.");
        // A stored receipt is only returned after re-reading its commit: the checkpoint must name
        // the source's commit, and its revision and revision hash must match the snapshot read
        // now.
        var snapshot = Read(RequireCommit(repository, checkpoint.CommitId));
        if (checkpoint.CommitId != source.CommitId || checkpoint.Revision != snapshot.Root.Revision ||
            checkpoint.RevisionHash != snapshot.RevisionHash)
            throw new InvalidDataException("The continuation receipt disagrees with its source.");
        return checkpoint;
    }

    /// <summary>Exports the selected draft and its retained baselines as one connected Git bundle.</summary>
    public SpecificationGitTransferArchive ExportTransfer(CancellationToken cancellationToken = default)
    {
        using var repository = OpenRepository();
        // A shallow repository lacks commits below its shallow boundary, so the bundle could not
        // carry the full connected history.
        if (repository.Info.IsShallow)
            throw new InvalidOperationException("Complete the shallow Git history before exporting an exact specification transfer.");
        var selected = DirectTarget(repository, DraftRef)
            ?? throw new InvalidOperationException("Save a draft version before transferring it.");
        string[] refNames = [DraftRef, .. TransferPrefixes];
        // Names come from the draft ref and the transfer prefixes, filtered by IsTransferRef and
        // sorted ordinally, so the ref list, bundle header and manifest come out in the same order
        // for the same repository state.
        var references = ReferenceNames(repository, refNames)
            .Where(IsTransferRef)
            .OrderBy(name => name, StringComparer.Ordinal)
            .Select(name =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return new SpecificationGitTransferRef(name, DirectTarget(repository, name));
            }).ToArray();
        ValidateTransferRefs(references, selected);
        var graph = CollectTransferGraph(repository, references, cancellationToken);
        var header = BundleHeader(references);
        // Object IDs are written one per line in ordinal order with a trailing newline, the form
        // pack-objects reads from standard input.
        var request = string.Join('\n', graph.Objects.Order(StringComparer.Ordinal)) + "\n";
        // --window=0 and --no-reuse-delta mean no deltas are searched for or reused, and one
        // thread is used; the byte budget is the 67,108,864-byte (64 MiB) bundle cap minus the
        // header, the same cap CopyTransfer enforces.
        var pack = SpecificationGitTransferCommand.Run(
            _projectDirectory,
            ["pack-objects", "--stdout", "--window=0", "--no-reuse-delta", "--threads=1"],
            Encoding.ASCII.GetBytes(request),
            67_108_864 - header.Length,
            cancellationToken);
        // The bundle is the ref header followed directly by the raw pack; CopyTransfer and
        // ImportTransfer later split it at BundleHeader's length.
        var bundle = header.Concat(pack).ToArray();
        var manifest = TransferManifest(selected, references, graph, bundle);
        var archive = new SpecificationGitTransferArchive(manifest, bundle);
        // The new archive is staged and discarded before it is returned, so one that would fail
        // staging throws here instead of reaching the caller.
        using var inspected = StageTransfer(archive, cancellationToken);
        return archive;
    }

    /// <summary>
    /// Runs the same copy checks and staging as an import without changing the project's refs; the
    /// returned manifest is the validated copy, whose canonical hash is what ImportTransfer expects
    /// as reviewedManifestHash.
    /// </summary>
    public SpecificationGitTransferManifest InspectTransfer(SpecificationGitTransferArchive archive, CancellationToken cancellationToken = default)
    {
        var copied = CopyTransfer(archive);
        using var staged = StageTransfer(copied, cancellationToken);
        return copied.Manifest;
    }

    public SpecificationGitTransferResult ImportTransfer(
        SpecificationGitTransferArchive archive,
        ArtifactHash reviewedManifestHash,
        string? expectedTip,
        Guid operationId,
        long? maximumRepositoryBytes = null,
        CancellationToken cancellationToken = default)
    {
        ValidateOperation(operationId);
        if (expectedTip is not null) ValidateOid(expectedTip);
        var copied = CopyTransfer(archive);
        var manifestHash = CanonicalDesignJson.ComputeHash(copied.Manifest);
        if (manifestHash != reviewedManifestHash)
            throw new InvalidOperationException("The transfer differs from the reviewed manifest. Review the new archive before publishing.");
        // The operation hash covers the expected tip and the manifest hash, so reusing an
        // operation ID with another archive or expected tip is refused by ReadTransferReceipt.
        var operation = CanonicalDesignJson.ComputeHash(new
        {
            Operation = "git-transfer",
            WorkflowId = _workflowId,
            ExpectedTip = expectedTip,
            ManifestHash = manifestHash
        });
        using var repository = OpenRepository();
        var existing = ReadTransferReceipt(repository, operationId, operation);
        // The receipt is checked before the draft-ref comparison because after a successful import
        // the draft ref names the incoming tip rather than expectedTip; a null expectedTip
        // requires that no draft exists.
        if (existing is not null) return existing;
        if (DirectTarget(repository, DraftRef) != expectedTip)
            throw new InvalidOperationException("The destination draft changed. Refresh and review before transferring again.");
        RequireUnselectedBranch();
        if (maximumRepositoryBytes is { } maximum)
        {
            // Usage is the total size of every file under the repository's Git directory. The
            // growth allowance is bundle size plus 32 bytes per object plus 1 MiB: a
            // 10,000,000-byte bundle of 500 objects needs 10,000,000 + 16,000 + 1,048,576 =
            // 11,064,576 bytes, compared as used against maximum minus growth.
            var used = Directory.EnumerateFiles(repository.Info.Path, "*", SearchOption.AllDirectories).Sum(path => new FileInfo(path).Length);
            var requiredGrowth = copied.Bundle.Length + copied.Manifest.ObjectCount * 32L + 1024L * 1024L;
            if (used > maximum - requiredGrowth)
                throw new SpecificationTransferQuotaExceededException();
        }
        using var staged = StageTransfer(copied, cancellationToken);
        using var staging = new Repository(staged.Path);
        var incoming = RequireCommit(staging, copied.Manifest.DraftCommit);
        // With an existing draft, the incoming commit must descend from it inside the staged
        // graph, and RequireDescendant also compares the two specification snapshots, so an import
        // only moves the draft forward.
        if (expectedTip is not null)
        {
            if (!staged.Graph.Commits.Contains(expectedTip, StringComparer.Ordinal) ||
                !IsCommitAncestor(expectedTip, incoming))
                throw new InvalidOperationException("The incoming draft diverges or is older. Reconcile it into a successor; transfer cannot force-replace history.");
            RequireDescendant(Read(RequireCommit(repository, expectedTip)), Read(incoming));
        }
        // ZeroOid as the old value makes the update require that no draft ref exists, matching the
        // null expectedTip case.
        var updates = new StringBuilder($"update {DraftRef} {incoming.Sha} {expectedTip ?? ZeroOid}\n");
        // Each other manifest ref is handled once per destination name; DistinctBy keeps the first
        // ref mapped to any destination.
        foreach (var reference in copied.Manifest.References.Where(reference => reference.Name != DraftRef).DistinctBy(TransferDestinationRef))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destinationRef = TransferDestinationRef(reference);
            var existingTip = DirectTarget(repository, destinationRef);
            // A differing existing ref is accepted only under the research and intake prefixes and
            // only as a fast-forward inside the staged graph; any other mismatch aborts before any
            // objects are indexed.
            if (existingTip is not null && existingTip != reference.ObjectId)
            {
                if ((destinationRef.StartsWith(ResearchPrefix, StringComparison.Ordinal) ||
                     destinationRef.StartsWith(IntakePrefix, StringComparison.Ordinal)) &&
                    staged.Graph.Commits.Contains(existingTip, StringComparer.Ordinal) &&
                    IsCommitAncestor(existingTip, RequireCommit(staging, reference.ObjectId)))
                {
                    updates.Append(CultureInfo.InvariantCulture, $"update {destinationRef} {reference.ObjectId} {existingTip}\n");
                    continue;
                }
                throw new InvalidOperationException("A retained baseline or imported receipt conflicts with the incoming archive.");
            }
            // Refs that already match get a verify line, so the batch also fails if they change
            // before Publish.
            updates.Append(existingTip is null
                ? $"create {destinationRef} {reference.ObjectId}\n"
                : $"verify {destinationRef} {existingTip}\n");
        }
        // Only the pack after the header goes to index-pack, which writes the objects into the
        // project repository with strict checks before any ref names them; the header length is
        // recomputed from the manifest refs that CopyTransfer matched against the bytes.
        SpecificationGitTransferCommand.Run(_projectDirectory, [
            "index-pack", "--stdin", "--strict", "--threads=1", $"--max-input-size={67_108_864}"],
            copied.Bundle.AsMemory(BundleHeader(copied.Manifest.References).Length),
            4096,
            cancellationToken);
        var snapshot = Read(incoming);
        var result = new SpecificationGitTransferResult(
            operationId,
            manifestHash,
            new(
                incoming.Sha,
                incoming.Parents.FirstOrDefault()?.Sha,
                snapshot.Root.Revision,
                snapshot.RevisionHash,
                expectedTip == incoming.Sha),
            staged.Baselines);
        using var receiptStream = new MemoryStream(CanonicalDesignJson.SerializeToUtf8Bytes(
            new TransferReceipt("torlavo.specification.git-transfer-receipt.v1", operation, result)), writable: false);
        var receiptTree = new TreeDefinition();
        receiptTree.Add("transfer.json", repository.ObjectDatabase.CreateBlob(receiptStream), Mode.NonExecutableFile);
        var signature = Signature(repository);
        // The parent is looked up in the project repository, which only has the incoming commit
        // once index-pack has run; ReadTransferReceiptObject later requires this to be the single
        // parent.
        var receiptParent = RequireCommit(repository, incoming.Sha);
        var receipt = repository.ObjectDatabase.CreateCommit(
            signature, signature, "Specification Git transfer receipt",
            repository.ObjectDatabase.CreateTree(receiptTree), [receiptParent], prettifyMessage: false);
        updates.Append(CultureInfo.InvariantCulture, $"create {TransferReceiptRef(operationId)} {receipt.Sha}\n");
        // This is the last cancellation point; after it, the draft, baseline and receipt ref
        // changes go to Publish in one batch.
        cancellationToken.ThrowIfCancellationRequested();
        Publish(updates.ToString());
        return result;
    }

    private SpecificationGitTransferResult? ReadTransferReceipt(Repository repository, Guid operationId, ArtifactHash requestHash)
    {
        // A receipt ref for the operation ID means the import already ran; its request hash must
        // match, and its result is re-validated against the current repository before it is
        // returned.
        var tip = DirectTarget(repository, TransferReceiptRef(operationId));
        if (tip is null) return null;
        var envelope = ReadTransferReceiptObject(repository, tip);
        if (envelope.RequestHash != requestHash || envelope.Result.OperationId != operationId)
            throw new InvalidOperationException("This transfer operation ID was already used with different content or options.");
        ValidateTransferResult(repository, envelope.Result);
        return envelope.Result;
    }

    private static TransferReceipt ReadTransferReceiptObject(Repository repository, string oid)
    {
        var commit = RequireCommit(repository, oid);
        var blob = commit.Tree["transfer.json"]?.Target as Blob ?? throw new InvalidDataException("Transfer receipt is missing.");
        var envelope = CanonicalDesignJson.Deserialize<TransferReceipt>(blob.GetContentText());
        // A valid receipt commit has exactly one tree entry and one parent, and that parent is the
        // imported checkpoint commit.
        if (envelope.SchemaId != "torlavo.specification.git-transfer-receipt.v1" ||
            envelope.Result.OperationId == Guid.Empty || commit.Tree.Count != 1 ||
            commit.Parents.Count() != 1 ||
            commit.Parents.Single().Sha != envelope.Result.Checkpoint.CommitId)
            throw new InvalidDataException("Invalid transfer receipt or retained result.");
        return envelope;
    }

    private void ValidateTransferResult(Repository repository, SpecificationGitTransferResult result)
    {
        var commit = RequireCommit(repository, result.Checkpoint.CommitId);
        var snapshot = Read(commit);
        if (snapshot.RevisionHash != result.Checkpoint.RevisionHash ||
            snapshot.Root.Revision != result.Checkpoint.Revision ||
            commit.Parents.FirstOrDefault()?.Sha != result.Checkpoint.ParentCommitId)
            throw new InvalidDataException("Transfer receipt disagrees with its retained specification.");
        // Each baseline listed in the result is re-read with requireCurrentTag set, so the check
        // fails if any of them can no longer be read that way.
        foreach (var identity in result.Baselines) ReadBaseline(repository, identity, requireCurrentTag: true);
    }

    /// <summary>
    /// Checks an archive against its own manifest and returns a new archive built from fresh
    /// arrays, so later changes to the caller's lists or bytes cannot reach the validated copy.
    /// </summary>
    private SpecificationGitTransferArchive CopyTransfer(SpecificationGitTransferArchive archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(archive.Manifest);
        ArgumentNullException.ThrowIfNull(archive.Bundle);
        if (archive.Bundle.Length > 67_108_864)
            throw new InvalidDataException("Git transfer bundle exceeds the supported size limit.");
        var manifest = archive.Manifest;
        // Schema, workflow and byte count must match, and object, commit, file and byte counts
        // must stay within fixed limits before any bundle bytes are examined.
        if (manifest.SchemaId != "torlavo.specification.git-transfer.v1" ||
            manifest.WorkflowId != _workflowId || manifest.BundleBytes != archive.Bundle.Length ||
            manifest.References is null || manifest.Commits is null || manifest.Files is null ||
            manifest.ObjectCount is < 1 or > 100_000 || manifest.FileBytes is < 0 or > 268_435_456L ||
            manifest.Commits.Count > 10_000 || manifest.Files.Count > 100_000)
            throw new InvalidDataException("Unsupported, incomplete or oversized Git transfer manifest.");
        ValidateTransferRefs(manifest.References, manifest.DraftCommit);
        manifest = manifest with { References = manifest.References.ToArray(), Commits = manifest.Commits.ToArray(), Files = manifest.Files.ToArray() };
        var bytes = archive.Bundle.ToArray();
        var header = BundleHeader(manifest.References);
        // The bytes must start with the exact header for the manifest refs, then a Git pack
        // header: "PACK", a big-endian version of 2 or 3, and a big-endian object count equal to
        // ObjectCount. The 32-byte floor covers that 12-byte pack header, and the hash of all
        // bytes must equal BundleHash.
        if (bytes.Length < header.Length + 32 || !bytes.AsSpan(..header.Length).SequenceEqual(header) ||
            !bytes.AsSpan(header.Length, 4).SequenceEqual("PACK"u8) ||
            BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(header.Length + 4, 4)) is not (2 or 3) ||
            BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(header.Length + 8, 4)) != manifest.ObjectCount ||
            ArtifactHash.Compute(bytes) != manifest.BundleHash)
            throw new InvalidDataException("Bundle bytes, refs or object count disagree with the reviewed manifest.");
        return new(manifest, bytes);
    }
}
