/*
 * Stores one design workflow's specification in a Git repository through LibGit2Sharp, while the
 * type's summary describes SHA-256 artifact identities above Git's SHA-1 ids. A checkpoint writes
 * the snapshot's files under a per-workflow prefix into a new commit on the workflow's draft
 * branch. Each mutating call also records an operation receipt keyed by a request hash, so a
 * repeat with the same operation id returns the stored result instead of writing again. History
 * views walk first-parent ancestry and keep only commits whose design package or flow arrangement
 * changed, and frozen baselines are read through spec-baselines tags. Ref changes are built as
 * text update lines and handed to Publish.
 */
using TorlaVo.Core;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using LibGit2Sharp;

namespace TorlaVo.Git.Specification;

/// <summary>
/// Preserves ordinary Git's SHA-1 identifiers for the specification
/// repository while using SHA-256 artifact identities above the storage layer.
/// </summary>
public sealed partial class SpecificationGitRepository
{
    /// <summary>
    /// Validates tracked CAD sources without changing retained specification content.
    /// </summary>
    public SpecificationCadTrackingReport CheckCadSources(
        SpecificationSnapshot snapshot,
        CancellationToken token = default) =>
        CaptureTrackedCad(snapshot, null, token).Report;

    /// <summary>
    /// Copies only previously accepted or explicit user-selected sources for preview.
    /// </summary>
    public IReadOnlyList<SpecificationCadFile> PrepareTrackedCad(
        SpecificationSnapshot snapshot,
        SpecificationCadTrackingReport report,
        CancellationToken token = default)
    {
        // The report is checked against this snapshot and must allow review before any source is
        // captured again.
        report.ValidateContext(snapshot);
        if (!report.CanReview)
        {
            throw new InvalidOperationException(
                "Resolve source problems and check again before reviewing changes.");
        }
        // Unlike CheckCadSources, which passes null, this capture passes the branch commit stored
        // in the report.
        var capture = CaptureTrackedCad(snapshot, report.BranchCommit, token);
        var retainedFiles = snapshot.ExportFiles();
        // Sources follow the CAD document's order. Each one takes the freshly captured file under
        // its name when the capture has one, and otherwise the retained copy exported from the
        // snapshot at the artifact's relative path.
        SpecificationCadFile[] sources =
        [
            .. SpecificationCadDocument.Read(snapshot).Sources
                .Select(source => new SpecificationCadFile(
                    source.Name,
                    capture.Files.GetValueOrDefault(source.Name)
                        ?? retainedFiles[source.Artifact.RelativePath]))
        ];
        // The assembled list is checked against the report before it is returned, so a preview
        // cannot drift from what was reviewed.
        report.ValidatePreview(snapshot, sources);
        return sources;
    }

    /// <summary>
    /// Reads one frozen specification through a validated local reference.
    /// </summary>
    private static SpecificationBaselineIdentity CatalogBaseline(
        Repository repository, string workflow,
        CatalogRef reference, CancellationToken cancellationToken)
    {
        // Both names are cut from the ref by prefix length. For example,
        // "refs/tags/spec-baselines/w1/v2" with workflow "w1" gives the tag name
        // "spec-baselines/w1/v2" and the baseline name "v2". The ref must therefore already start
        // with this workflow's baseline prefix.
        var tagName = reference.Name["refs/tags/".Length..];
        var baselineName = reference.Name[("refs/tags/spec-baselines/" + workflow + "/").Length..];
        // The baseline name must pass the same segment check that the constructor applies to
        // workflow ids.
        ValidateSegment(baselineName);
        // The ref must point at an annotated tag whose own name matches. Its target is a metadata
        // commit with exactly one parent, and that parent is the retained content commit.
        var annotation = repository.Lookup<TagAnnotation>(reference.Target)
            ?? throw new InvalidDataException("The frozen summary has no annotation.");
        if (annotation.Name != tagName || annotation.Target is not Commit metadata
            || metadata.Parents.Count() != 1)
        {
            throw new InvalidDataException("The frozen summary has invalid metadata ancestry.");
        }
        var contentCommit = metadata.Parents.Single();
        Blob? packageBlob = null;
        // Baseline records live under .torlavo/design-workflows/<workflow>/baselines in the
        // metadata commit's tree, not in the content commit.
        var tree = metadata.Tree[ExecutionRoot + workflow + "/baselines"]?.Target as Tree;
        if (tree is null)
        {
            throw new InvalidDataException("The frozen summary has no metadata record.");
        }
        SpecificationBaselineRecord? record = null;
        long treeBytes = 0;
        var entries = 0;
        // Every entry must be a regular-file blob. The loop allows at most 1024 entries and 2 MiB
        // of blob data in total, and sizes are added before a blob is read, so an oversized tree
        // fails before its content is decoded.
        foreach (var entry in tree)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (++entries > 1024 || entry is not { Target: Blob blob, Mode: Mode.NonExecutableFile or Mode.ExecutableFile }
                || (treeBytes += blob.Size) > 2 * 1024 * 1024)
            {
                throw new InvalidDataException("The frozen summary exceeds its metadata budget.");
            }
            using var stream = blob.GetContentStream();
            // The decoder throws on invalid UTF-8 instead of substituting replacement characters.
            using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(
                encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true));
            var value = CanonicalDesignJson.Deserialize<SpecificationBaselineRecord>(reader.ReadToEnd());
            // Records for other baselines or workflows are skipped.
            if (value.Name != baselineName || value.WorkflowId != workflow)
            {
                continue;
            }
            // A second matching record, or a record whose file name is not its BaselineId in "N"
            // format (32 hex digits, no hyphens) plus ".json", makes the lookup ambiguous.
            if (record is not null || entry.Name != $"{value.BaselineId:N}.json")
            {
                throw new InvalidDataException("The frozen summary has ambiguous metadata.");
            }
            record = value;
        }
        // The record must name the tag's content commit, and that commit must hold a regular-file
        // design-package.json of at most 2 MiB.
        if (record is null || record.ContentCommit != contentCommit.Sha
            || contentCommit.Tree[ExecutionRoot + workflow + "/design-package.json"] is not
                { Target: Blob packageEntry, Mode: Mode.NonExecutableFile or Mode.ExecutableFile }
            || packageEntry.Size > 2 * 1024 * 1024)
        {
            throw new InvalidDataException("The frozen summary has no matching retained content.");
        }
        packageBlob = packageEntry;
        using var packageStream = packageBlob.GetContentStream();
        using var packageReader = new StreamReader(
            packageStream, new System.Text.UTF8Encoding(
                encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true));
        var package = CanonicalDesignJson.Deserialize<DesignPackage>(packageReader.ReadToEnd());
        // All five identity fields of the package must equal the record. A record that names the
        // right commit but a different revision or schema is still rejected.
        if (record.PackageId != package.RevisionRoot.PackageId
            || record.Revision != package.RevisionRoot.Revision
            || record.DesignRevisionHash != package.DesignRevisionHash
            || record.DesignSchemaId != package.RevisionRoot.SchemaId
            || record.DesignSchemaVersion != package.RevisionRoot.SchemaVersion)
        {
            throw new InvalidDataException("The frozen summary does not match its metadata.");
        }
        // The identity carries the tag name, the annotated tag object's id, the metadata commit
        // and the content commit, which ContinueBaseline later uses to verify the tag.
        return new SpecificationBaselineIdentity(
            tagName, repository.Lookup(reference.Target)!.Sha,
            metadata.Sha, contentCommit.Sha);
    }

    /// <summary>
    /// Reads a matching checkpoint result without publishing or modifying the retained operation.
    /// </summary>
    public SpecificationCheckpoint? ReadCheckpointResult(Guid operationId)
    {
        // The method returns null when the operation ref does not exist, and it never writes.
        ValidateOperation(operationId);
        using var repository = OpenRepository();
        var reference = OperationRef(operationId);
        var receiptCommit = DirectTarget(repository, reference);
        if (receiptCommit is null)
        {
            return null;
        }
        // The request hash is taken from the stored receipt itself, so the hash comparison in
        // ReadReceipt passes without the caller knowing the original request.
        var latest = CanonicalDesignJson.Deserialize<OperationReceipt>((RequireCommit(repository, receiptCommit).Tree["operation.json"]?.Target as Blob
                ?? throw new InvalidDataException("Operation receipt is missing.")).GetContentText());
        var current = ReadReceipt(repository, reference, latest.RequestHash);
        var checkpoint = current.Checkpoint;
        // A receipt that holds a baseline result, or has no checkpoint, belongs to another
        // command, so the method throws instead of returning null.
        if (checkpoint is null || current.Baseline is not null)
        {
            throw new InvalidOperationException("The operation identity belongs to another kind of command.");
        }
        // The checkpoint is trusted only if the commit it names still reads back with the same
        // revision and revision hash.
        var snapshot = Read(RequireCommit(repository, checkpoint.CommitId));
        if (snapshot.RevisionHash != checkpoint.RevisionHash
            || snapshot.Root.Revision != checkpoint.Revision)
        {
            throw new InvalidDataException("Checkpoint receipt disagrees with retained content.");
        }
        return checkpoint;
    }

    /// <summary>
    /// Creates or returns the detached continuation draft for one fixed catalog entry.
    /// Confirmation verifies the exact tag identity; publication rejects stale or racing names.
    /// </summary>
    public SpecificationCheckpoint ContinueBaseline(SpecificationBaselineIdentity identity, Guid operationId)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ValidateOperation(operationId);
        // This hash must stay identical to the one in the public ReadContinuationReceipt, or
        // retries and reads would stop finding the stored result.
        var requestHash = CanonicalDesignJson.ComputeHash(
            new { operation = "continue-baseline", workflowId = _workflowId, identity });
        using var repository = OpenRepository();
        // A retry with the same operation id and identity returns the stored checkpoint before any
        // other check runs.
        var existing = ReadContinuationReceipt(repository, identity, operationId, requestHash);
        if (existing is not null)
        {
            return existing;
        }
        if (DirectTarget(repository, DraftRef) is not null)
        {
            throw new InvalidOperationException(
                "A current draft already exists. Open it before continuing this design.");
        }

        // The tag must still be current, and no branch may be selected, before a draft can be
        // opened from the baseline.
        var baseline = ReadBaseline(repository, identity, requireCurrentTag: true);
        RequireUnselectedBranch();
        var sourceCommit = RequireCommit(repository, identity.ContentCommit);
        // No new commit is made. The checkpoint names the content commit itself, and its first
        // parent as the parent, with the unchanged flag false.
        var checkpoint = new SpecificationCheckpoint(
            sourceCommit.Sha, sourceCommit.Parents.FirstOrDefault()?.Sha,
            baseline.Snapshot.Root.Revision, baseline.Snapshot.RevisionHash, false);
        var receipt = new OperationReceipt(requestHash, checkpoint, Baseline: null);
        // The receipt commit is built on the source commit, so the receipt refers to the content
        // it describes.
        var receiptCommit = CreateReceipt(repository, receipt, sourceCommit);
        // The lines use git update-ref stdin syntax. "verify" checks that the tag still points at
        // the recorded tag object, and each "create" requires its ref not to exist yet, so a retag
        // or a racing draft is rejected.
        var updates = $"verify refs/tags/{identity.TagName} {identity.TagObjectId}\n"
            + $"create {DraftRef} {sourceCommit.Sha}\n"
            + $"create {OperationRef(operationId)} {receiptCommit.Sha}\n";
        Publish(updates);
        return checkpoint;
    }

    /// <summary>
    /// Reads one continuation result without publishing.
    /// </summary>
    public SpecificationCheckpoint? ReadContinuationReceipt(
        SpecificationBaselineIdentity identity, Guid operationId)
    {
        // This public form only recomputes the request hash and delegates, without publishing
        // anything.
        ArgumentNullException.ThrowIfNull(identity);
        ValidateOperation(operationId);
        using var repository = OpenRepository();
        var request = CanonicalDesignJson.ComputeHash(
            new { operation = "continue-baseline", workflowId = _workflowId, identity });
        return ReadContinuationReceipt(repository, identity, operationId, request);
    }

    private SpecificationCheckpoint? ReadContinuationReceipt(
        Repository repository, SpecificationBaselineIdentity identity,
        Guid operationId, ArtifactHash requestHash)
    {
        // The method returns null when there is no receipt for this operation and request.
        var receipt = ReadReceipt(repository, OperationRef(operationId), requestHash);
        if (receipt is null)
        {
            return null;
        }
        var checkpoint = receipt.Checkpoint
            ?? throw new InvalidDataException("The continuation receipt has no checkpoint.");
        var retained = Read(RequireCommit(repository, checkpoint.CommitId));
        // The checkpoint must name exactly the identity's content commit and still match the
        // retained revision and revision hash.
        if (checkpoint.CommitId != identity.ContentCommit || checkpoint.Revision != retained.Root.Revision
            || checkpoint.RevisionHash != retained.RevisionHash)
        {
            throw new InvalidDataException("The continuation receipt disagrees with its retained content.");
        }
        return checkpoint;
    }

    /// <summary>
    /// Lists changed commits reachable from several baselines, each validated against its current
    /// tag, newest revision first.
    /// </summary>
    public IReadOnlyList<SpecificationCheckpoint> FrozenHistory(
        IReadOnlyList<SpecificationBaselineIdentity> baselines,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baselines);
        using var repository = OpenRepository();
        // The seen set is shared across all baselines. A walk stops at the first commit already
        // visited, so ancestry shared by several baselines is listed only once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var checkpoints = new List<SpecificationCheckpoint>();
        foreach (var identity in baselines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _ = ReadBaseline(repository, identity, requireCurrentTag: true);
            for (var commit = RequireCommit(repository, identity.ContentCommit);
                commit is not null && seen.Add(commit.Sha);)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The 10,000 budget counts distinct commits across all baselines, including
                // commits that are skipped.
                if (seen.Count > 10_000)
                {
                    throw new InvalidDataException("The retained history exceeds the supported traversal budget.");
                }
                // Walk ancestry by following the first parent. Merge parents are
                // reachable for traversal but are not the shown working lineage.
                var parent = commit.Parents.FirstOrDefault();
                var currentPackage = commit.Tree[_prefix + "design-package.json"];
                var parentPackage = parent?.Tree[_prefix + "design-package.json"];
                var currentFlow = commit.Tree[_prefix + "presentation/flow-arrangement.json"];
                var parentFlow = parent?.Tree[_prefix + "presentation/flow-arrangement.json"];
                // A commit is skipped when it has no design package, or when both its package blob
                // and flow blob ids equal its parent's. For example, parent (package A, flow F)
                // and commit (A, G) is kept. A root commit with a package is always kept, because
                // the parent ids are null.
                if (currentPackage is null || (currentPackage.Target.Id == parentPackage?.Target.Id
                    && currentFlow?.Target.Id == parentFlow?.Target.Id))
                {
                    commit = parent;
                    continue;
                }
                var snapshot = Read(commit);
                checkpoints.Add(new SpecificationCheckpoint(
                    commit.Sha, parent?.Sha, snapshot.Root.Revision, snapshot.RevisionHash, false));
                commit = parent;
            }
        }
        // Walks from several baselines interleave, so the result is sorted by revision, newest
        // first, with the commit id breaking ties ordinally for a stable order.
        return checkpoints
            .OrderByDescending(static value => value.Revision)
            .ThenBy(static value => value.CommitId, StringComparer.Ordinal)
            .ToArray();
    }

    private const string ZeroOid = "0000000000000000000000000000000000000000";
    private const int SharedSnapshotCapacity = 24;
    private const int ExecutionArtifactLimit = 20 * 1024 * 1024;
    /// <summary>
    /// Each workflow gets its own subdirectory under this root. The checkpoint prefix and the
    /// baseline metadata paths are both built from it.
    /// </summary>
    private const string ExecutionRoot = ".torlavo/design-workflows/";
    private const int MaximumTrackedDrafts = 16;
    private readonly string _projectDirectory;
    private readonly string _workflowId;
    private readonly bool _isBare;
    private readonly string? _actorName;
    private readonly string? _actorEmail;
    private readonly string _prefix;
    private readonly Dictionary<string, SpecificationSnapshot> _snapshots = new(StringComparer.Ordinal);

    /// <summary>
    /// The public constructor opens a non-bare repository with no explicit actor.
    /// </summary>
    public SpecificationGitRepository(string projectDirectory, string workflowId)
        : this(projectDirectory, workflowId, isBare: false)
    {
    }

    private SpecificationGitRepository(
        string projectDirectory, string workflowId, bool isBare,
        string? actorName = null, string? actorEmail = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDirectory);
        ValidateSegment(workflowId);
        _projectDirectory = Path.GetFullPath(projectDirectory);
        _workflowId = workflowId;
        _isBare = isBare;
        _actorName = actorName;
        _actorEmail = actorEmail;
        // For example, workflow "w1" gives the prefix ".torlavo/design-workflows/w1/", under which
        // every checkpoint file is written.
        _prefix = $"{ExecutionRoot}{workflowId}/";
        // Validate repository access at construction time.
        using (OpenRepository()) { }
    }

    /// <summary>
    /// Each workflow has one draft branch. Checkpoint moves it, and ContinueBaseline creates it.
    /// </summary>
    public string DraftRef => "refs/heads/spec-drafts/" + _workflowId;

    /// <summary>
    /// This is the only way to get a bare instance or set the actor name and email. Bare instances
    /// skip the ignore-policy checks in Checkpoint.
    /// </summary>
    public static SpecificationGitRepository OpenBare(
        string repositoryDirectory, string workflowId,
        string? actorName = null, string? actorEmail = null) =>
        new(repositoryDirectory, workflowId, isBare: true, actorName, actorEmail);

    public static void Initialize(string projectDirectory)
    {
        var path = Path.GetFullPath(projectDirectory);
        // Repository.Discover searches upward from the path, so a directory inside an existing
        // repository is not initialized again.
        if (Repository.Discover(path) is null)
        {
            Repository.Init(path);
        }
    }

    public int SnapshotReads { get; private set; }

    /// <summary>
    /// Returns the draft branch's commit id, or null when the workflow has no draft yet.
    /// </summary>
    public string? GetDraftTip()
    {
        using var repository = OpenRepository();
        return DirectTarget(repository, DraftRef);
    }

    public SpecificationSnapshot Read(string commitId)
    {
        using var repository = OpenRepository();
        return Read(RequireCommit(repository, commitId));
    }

    public IReadOnlyList<SpecificationCheckpoint> History(
        string? startCommit = null, CancellationToken cancellationToken = default)
    {
        using var repository = OpenRepository();
        // When no start commit is given, the walk starts at the draft tip, and it returns an empty
        // list when there is no draft.
        var start = startCommit ?? DirectTarget(repository, DraftRef);
        if (start is null)
        {
            return [];
        }
        var checkpoints = new List<SpecificationCheckpoint>();
        var commit = RequireCommit(repository, start);
        var visited = 0;
        while (commit is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The budget counts every commit visited, including skipped ones. For example, 10,001
            // commits on the first-parent chain throw even if few of them changed.
            if (++visited > 10_000)
            {
                throw new InvalidDataException(
                    "The retained history exceeds the supported traversal budget.");
            }
            // Follow the first parent only. Merge parents remain reachable for
            // traversal but are not shown as part of the working lineage.
            var parent = commit.Parents.FirstOrDefault();
            var currentPackage = commit.Tree[_prefix + "design-package.json"];
            var parentPackage = parent?.Tree[_prefix + "design-package.json"];
            var currentFlow = commit.Tree[_prefix + "presentation/flow-arrangement.json"];
            var parentFlow = parent?.Tree[_prefix + "presentation/flow-arrangement.json"];
            // This is the same change rule as FrozenHistory, written positively. The result stays
            // in walk order, newest first, and is not sorted.
            if (currentPackage is not null && (currentPackage.Target.Id != parentPackage?.Target.Id
                || currentFlow?.Target.Id != parentFlow?.Target.Id))
            {
                var snapshot = Read(commit);
                checkpoints.Add(new SpecificationCheckpoint(
                    commit.Sha, parent?.Sha, snapshot.Root.Revision, snapshot.RevisionHash, false));
            }
            commit = parent;
        }
        return checkpoints.AsReadOnly();
    }

    public SpecificationCheckpoint Checkpoint(
        SpecificationSnapshot snapshot, string? expectedTip, Guid operationId,
        string message, string? seedCommit = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ValidateOperation(operationId);
        if (expectedTip is not null)
        {
            ValidateOid(expectedTip);
        }
        if (seedCommit is not null)
        {
            ValidateOid(seedCommit);
        }
        // These are the files the snapshot should produce, keyed by path relative to the workflow
        // prefix.
        var desired = CheckpointFiles(snapshot);
        // The hash covers per-file content hashes sorted by path, so the map's enumeration order
        // does not affect it, while any change in message, tip or seed gives a different request.
        var requestHash = CanonicalDesignJson.ComputeHash(new
        {
            operation = "checkpoint",
            workflowId = _workflowId,
            expectedTip,
            seedCommit,
            message,
            files = desired.OrderBy(static pair => pair.Key, StringComparer.Ordinal)
                .Select(static pair => new
                { path = pair.Key, hash = ArtifactHash.Compute(pair.Value) })
                .ToArray()
        });
        using var repository = OpenRepository();
        var reference = OperationRef(operationId);
        var existing = ReadReceipt(repository, reference, requestHash);
        if (existing is not null)
        {
            // A replay returns the stored checkpoint only after it is checked against the retained
            // commit, and nothing is written.
            var existingCheckpoint = existing.Checkpoint
                ?? throw new InvalidDataException("Operation receipt has the wrong result kind.");
            var retained = Read(RequireCommit(repository, existingCheckpoint.CommitId));
            if (retained.RevisionHash != existingCheckpoint.RevisionHash
                || retained.Root.Revision != existingCheckpoint.Revision)
            {
                throw new InvalidDataException("Checkpoint receipt disagrees with retained content.");
            }
            return existingCheckpoint;
        }
        // Optimistic concurrency means the draft tip must equal expectedTip, and a null
        // expectedTip requires that no draft exists. The update line below repeats the same
        // expectation at publish time.
        if (DirectTarget(repository, DraftRef) != expectedTip)
        {
            throw new InvalidOperationException(
                "The specification checkpoint changed. Refresh without discarding the local draft.");
        }
        // Do not attach an unrelated clone or frozen baseline to a workflow.
        if (expectedTip is null && seedCommit is null
            && repository.Refs.Any(reference =>
                TrackedWorkflow(reference.CanonicalName) == _workflowId))
        {
            throw new InvalidOperationException(
                "Cloned drafts remain. Choose a saved source to continue, or create a different workflow.");
        }
        // A fresh start, with no tip and no seed, is also refused while any spec-baselines tag for
        // this workflow exists.
        if (expectedTip is null && seedCommit is null
            && ReferenceNames(repository, ["refs/tags/spec-baselines/" + _workflowId + "/"])
                .Length != 0)
        {
            throw new InvalidOperationException(
                "Frozen specifications remain. Choose a baseline to continue, or create a different workflow.");
        }
        RequireUnselectedBranch();
        // The parent is the expected tip, then the seed, then HEAD's tip, and it is null in an
        // empty repository, which yields a root commit.
        var parentId = expectedTip ?? seedCommit;
        var parent = parentId is null
            ? repository.Head.Tip
            : RequireCommit(repository, parentId);
        // Descent is enforced only when the parent already holds a design package. A parent
        // without one, such as an ordinary project commit, accepts any snapshot.
        if (parent?.Tree[_prefix + "design-package.json"] is not null)
        {
            RequireDescendant(Read(parent), snapshot);
        }
        // Starting from the parent's full tree keeps files outside the prefix. Desired files
        // overwrite their paths, while stale files under the prefix are not removed here.
        var tree = parent is null
            ? new TreeDefinition()
            : TreeDefinition.From(parent.Tree);
        // In a working repository, an ignored attributes or specification file would be skipped by
        // ordinary Git tools, so the checkpoint fails instead.
        if (!_isBare && repository.Ignore.IsPathIgnored(".torlavo/design-workflows/.gitattributes"))
        {
            throw new InvalidOperationException(
                "Required specification Git attributes are ignored by Git: " + ".torlavo/design-workflows/.gitattributes" + ". Update the project's ignore policy explicitly.");
        }
        SpecificationGitAttributes.AddToTree(repository, tree, parent?.Tree);
        foreach (var (name, bytes) in desired)
        {
            var path = _prefix + name;
            if (!_isBare && repository.Ignore.IsPathIgnored(path))
            {
                throw new InvalidOperationException(
                    "Required specification file is ignored by Git: " + path + ". Update the project's ignore policy explicitly.");
            }
            using var stream = new MemoryStream(bytes, writable: false);
            tree.Add(path, repository.ObjectDatabase.CreateBlob(stream), Mode.NonExecutableFile);
        }
        var treeId = repository.ObjectDatabase.CreateTree(tree);
        // When the new tree equals the parent's, the parent commit is reused and marked unchanged.
        // A receipt is still written and the draft still moves to that commit, which may be a seed
        // or HEAD commit.
        var unchanged = parent is not null && parent.Tree.Id == treeId.Id;
        var signature = Signature(repository);
        var parents = parent is null ? [] : new[] { parent };
        var commit = unchanged ? parent!
            : repository.ObjectDatabase.CreateCommit(
                signature, signature, message, treeId, parents, prettifyMessage: false);
        var checkpoint = new SpecificationCheckpoint(
            commit.Sha, commit.Parents.FirstOrDefault()?.Sha,
            snapshot.Root.Revision, snapshot.RevisionHash, unchanged);
        var receipt = new OperationReceipt(requestHash, checkpoint, Baseline: null);
        var receiptCommit = CreateReceipt(repository, receipt, commit);
        // The draft update carries the expected old value, and the operation ref must not exist
        // yet, so a concurrent checkpoint or a reused operation id fails at publish.
        var updates = $"update {DraftRef} {commit.Sha} {expectedTip ?? ZeroOid}\n"
            + $"create {reference} {receiptCommit.Sha}\n";
        Publish(updates);
        return checkpoint;
    }
}
