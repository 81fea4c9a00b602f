/*
 * Freezes a chosen content commit of a specification workflow into a named exploration baseline.
 * The baseline is a metadata commit whose only parent is that content commit and whose tree adds
 * one canonical JSON record, and an annotated tag under spec-baselines/<workflow>/<name> points to
 * it. Freeze checks an operation receipt before writing, so a repeated operation id returns the
 * stored baseline. It publishes the tag and receipt refs in one update-ref transaction. Opening,
 * listing and reading rebuild the identity from the tag, annotation, metadata commit and record,
 * and reject any mismatch with the content snapshot. Snapshots come from commit trees through a
 * per-instance cache and a bounded shared cache.
 */
using System.Diagnostics;
using System.Text;
using LibGit2Sharp;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Identity;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

/// <summary>Stores exploration baselines in a validated metadata namespace.</summary>
public sealed partial class SpecificationGitRepository
{
    /// <summary>
    /// Validation, the receipt lookup and both conflict checks run before any object is written.
    /// The blob, tree, commit, tag annotation and receipt objects become reachable only when
    /// Publish creates both refs at the end.
    /// </summary>
    public SpecificationBaselineView Freeze(
        string contentCommit,
        string name,
        IReadOnlyList<string> marketScope,
        Guid operationId)
    {
        ValidateOid(contentCommit);
        ValidateSegment(name);
        ValidateOperation(operationId);
        var markets = ValidateMarkets(marketScope);
        // The request hash covers the operation kind, workflow, content commit, name and
        // normalized markets. Scopes ["US","EU/EEA","US"] and ["EU/EEA","US"] therefore hash the
        // same.
        var request = CanonicalDesignJson.ComputeHash(new
        {
            operation = "freeze", workflow = _workflowId, content = contentCommit,
            name, markets
        });
        using var repository = OpenRepository();
        var receipt = ReadReceipt(repository, OperationRef(operationId), request);
        // A receipt for this operation that holds no baseline belongs to another kind of
        // operation, so it is rejected rather than replayed.
        if (receipt is not null) return ReadBaseline(
            repository, receipt.Baseline ?? throw new InvalidDataException(
                "Operation receipt has the wrong result kind."));
        var tag = "spec-baselines/" + _workflowId + "/" + name;
        if (DirectTarget(repository, "refs/tags/" + tag) is not null)
            throw new InvalidOperationException(
                "This baseline name is already frozen. Choose a new name.");
        var selectedContent = RequireCommit(repository, contentCommit);
        // The record path is keyed by operation id. If the content tree already holds that path,
        // adding the record would silently replace it, so the freeze is refused.
        if (selectedContent.Tree[_prefix + BaselinePath(operationId)] is not null)
            throw new InvalidOperationException(
                "This baseline record identity is already present in the selected content.");
        var snapshot = Read(selectedContent);
        // Validates the complete predecessor history before freezing.
        snapshot.GetPredecessorHistory();
        var record = new SpecificationBaselineRecord("torlavo.specification.baseline", "v1",
            operationId, _workflowId, name, "exploration", snapshot.Root.PackageId,
            snapshot.Root.Revision, contentCommit, snapshot.RevisionHash, snapshot.Root.SchemaId,
            snapshot.Root.SchemaVersion, markets, Dependencies(snapshot));
        // The builder starts from the full content tree, so the metadata commit carries all
        // content plus the new record under the baselines directory.
        var builder = TreeDefinition.From(selectedContent.Tree);
        using var recordStream = new MemoryStream(CanonicalDesignJson.SerializeToUtf8Bytes(record), false);
        builder.Add(_prefix + BaselinePath(operationId), repository.ObjectDatabase.CreateBlob(recordStream),
            Mode.NonExecutableFile);
        var signature = Signature(repository);
        // The content commit is the only parent. BaselineIdentity and ReadBaseline later require
        // exactly this single-parent lineage.
        var commit = repository.ObjectDatabase.CreateCommit(signature, signature,
            "Freeze exploration specification: " + name,
            repository.ObjectDatabase.CreateTree(builder), [selectedContent], false);
        var annotation = repository.ObjectDatabase.CreateTagAnnotation(tag, commit, signature,
            $"Local exploration baseline {operationId:D}; no design approval is implied.");
        var identity = new SpecificationBaselineIdentity(tag, annotation.Sha, commit.Sha, selectedContent.Sha);
        var completed = CreateReceipt(repository,
            new OperationReceipt(request, null, identity,
                "torlavo.specification.operation-receipt", "v1"), commit);
        // In git update-ref --stdin, "create" fails if the ref already exists. A racing freeze
        // with the same name or operation id therefore cannot overwrite a published baseline.
        Publish($"create refs/tags/{tag} {annotation.Sha}\ncreate {OperationRef(operationId)} {completed.Sha}\n");
        // The new baseline is reread through the full validation path, not built from the local
        // values.
        return ReadBaseline(repository, identity);
    }
    /// <summary>
    /// A non-null expectedTagObjectId pins the tag object, and a retagged name is rejected instead
    /// of silently followed.
    /// </summary>
    public SpecificationBaselineView OpenBaseline(string name, string? expectedTagObjectId = null)
    {
        ValidateSegment(name);
        if (expectedTagObjectId is not null)
            ValidateOid(expectedTagObjectId);
        using var repository = OpenRepository();
        var tagName = "spec-baselines/" + _workflowId + "/" + name;
        var tagTarget = DirectTarget(repository, "refs/tags/" + tagName) ??
            throw new KeyNotFoundException("Baseline does not exist.");
        if (expectedTagObjectId is not null && tagTarget != expectedTagObjectId)
            throw new InvalidOperationException(
                "The baseline tag moved. The pinned baseline identity has not been changed.");
        var annotation = repository.Lookup<TagAnnotation>(tagTarget) ??
            throw new InvalidDataException("Baseline must be an annotated tag.");
        if (annotation.Target is not Commit metadata)
            throw new InvalidDataException("Baseline tag must target a metadata commit.");
        // The content commit comes from the record, and ReadBaseline then checks it against the
        // metadata commit's parent.
        var record = FindBaselineRecord(metadata, name);
        return ReadBaseline(repository, new SpecificationBaselineIdentity(tagName,
            annotation.Sha, metadata.Sha, record.ContentCommit));
    }

    public SpecificationBaselineView ReadBaseline(SpecificationBaselineIdentity identity)
    {
        using var repository = OpenRepository();
        return ReadBaseline(repository, identity);
    }

    /// <summary>
    /// This skips the check that the tag ref still points at the pinned object. A moved or deleted
    /// tag still yields the baseline while its objects remain readable.
    /// </summary>
    public SpecificationBaselineView ReadPinnedBaseline(SpecificationBaselineIdentity identity)
    {
        using var repository = OpenRepository();
        return ReadBaseline(repository, identity, requireCurrentTag: false);
    }

    /// <summary>
    /// Each run gets one ref that points at the baseline's tag object. Repeating the call with the
    /// same baseline does nothing, and a different baseline throws.
    /// </summary>
    public void RetainBaselineForRun(Guid runId, SpecificationBaselineIdentity identity)
    {
        if (runId == Guid.Empty) throw new ArgumentException("A run identity is required.", nameof(runId));
        using var repository = OpenRepository();
        // This checks that the baseline is intact and that its tag is still current before the run
        // ref is written.
        ReadBaseline(repository, identity);
        var refName = $"refs/torlavo/specification-runs/{runId:N}";
        var existing = DirectTarget(repository, refName);
        if (existing == identity.TagObjectId) return;
        if (existing is not null) throw new InvalidOperationException("This run already retains another baseline.");
        repository.Refs.Add(refName, new ObjectId(identity.TagObjectId));
    }

    /// <summary>
    /// Every matching tag goes through BaselineIdentity, which throws on any malformed baseline, so
    /// a single broken tag fails the whole listing. Results are sorted ordinally by tag name.
    /// </summary>
    public IReadOnlyList<SpecificationBaselineIdentity> Baselines()
    {
        using var repository = OpenRepository();
        var prefix = "refs/tags/spec-baselines/" + _workflowId + "/";
        return Array.AsReadOnly(ReferenceNames(repository, [prefix])
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
            .Select(name => BaselineIdentity(repository, name[prefix.Length..]))
            .OrderBy(identity => identity.TagName, StringComparer.Ordinal)
            .ToArray());
    }

    private SpecificationBaselineIdentity BaselineIdentity(Repository repository, string name)
    {
        ValidateSegment(name);
        var tagName = "spec-baselines/" + _workflowId + "/" + name;
        var tagTarget = DirectTarget(repository, "refs/tags/" + tagName) ??
            throw new KeyNotFoundException("Baseline does not exist.");
        var annotation = repository.Lookup<TagAnnotation>(tagTarget) ??
            throw new InvalidDataException("Baseline must be an annotated tag.");
        if (annotation.Target is not Commit metadata)
            throw new InvalidDataException("Baseline tag must target a metadata commit.");
        var record = FindBaselineRecord(metadata, name);
        // The lineage rule matches Freeze: one parent, equal to the record's content commit.
        if (metadata.Parents.Count() != 1 || metadata.Parents.Single().Sha != record.ContentCommit)
            throw new InvalidDataException("Baseline metadata lineage does not match its record.");
        return new SpecificationBaselineIdentity(tagName, annotation.Sha,
            metadata.Sha, record.ContentCommit);
    }

    /// <summary>
    /// Each link of the pinned identity is checked in turn: the oid formats, the workflow prefix,
    /// the current tag (optional), the annotation name and target, the metadata parentage, the
    /// record, and finally the record against a freshly read snapshot.
    /// </summary>
    private SpecificationBaselineView ReadBaseline(Repository repository,
        SpecificationBaselineIdentity identity, bool requireCurrentTag = true)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ValidateOid(identity.TagObjectId);
        ValidateOid(identity.MetadataCommit);
        ValidateOid(identity.ContentCommit);
        var tagPrefix = "spec-baselines/" + _workflowId + "/";
        if (!identity.TagName.StartsWith(tagPrefix, StringComparison.Ordinal))
            throw new InvalidDataException("Baseline belongs to another workflow.");
        // The baseline name is the tag name after the workflow prefix, and it must still be a
        // valid single segment.
        var name = identity.TagName[tagPrefix.Length..];
        ValidateSegment(name);
        if (requireCurrentTag && DirectTarget(repository, "refs/tags/" + identity.TagName) !=
            identity.TagObjectId)
            throw new InvalidOperationException(
                "The pinned baseline tag was moved or deleted.");
        var annotation = repository.Lookup<TagAnnotation>(identity.TagObjectId) ??
            throw new InvalidDataException("Baseline annotation is missing.");
        var metadata = RequireCommit(repository, identity.MetadataCommit);
        if (annotation.Name != identity.TagName || annotation.Target.Id != metadata.Id ||
            metadata.Parents.Count() != 1 ||
            metadata.Parents.Single().Sha != identity.ContentCommit)
            throw new InvalidDataException(
                "Baseline annotation or metadata lineage does not match its pinned identity.");
        // The record is found by name inside the metadata commit, while the snapshot is read from
        // the content commit. Both must agree below.
        var record = FindBaselineRecord(metadata, name);
        var snapshot = Read(RequireCommit(repository, identity.ContentCommit));
        // This walks the full predecessor history, so a content commit with inconsistent history
        // fails here.
        snapshot.GetPredecessorHistory();
        // Dependencies are compared in order. Dependencies() always returns them sorted by path,
        // so a record written by Freeze matches as long as the inputs are unchanged.
        if (record.ContentCommit != identity.ContentCommit || record.WorkflowId != _workflowId ||
            record.PackageId != snapshot.Root.PackageId || record.Revision != snapshot.Root.Revision ||
            record.DesignRevisionHash != snapshot.RevisionHash || record.DesignSchemaId !=
            snapshot.Root.SchemaId || record.DesignSchemaVersion != snapshot.Root.SchemaVersion ||
            !record.Dependencies.SequenceEqual(Dependencies(snapshot)))
            throw new InvalidDataException(
                "Baseline record does not match the retained specification content and dependencies.");
        // Market scope is checked again, so a record with an empty or unknown market is refused
        // even when every hash matches.
        ValidateMarkets(record.MarketScope);
        return new SpecificationBaselineView(identity, record, snapshot);
    }

    /// <summary>
    /// Every blob in the baselines directory is deserialized and filtered by name and workflow.
    /// Exactly one record may match, and its file must be named &lt;BaselineId:N&gt;.json. An empty
    /// match skips the indexing because || short-circuits.
    /// </summary>
    private SpecificationBaselineRecord FindBaselineRecord(Commit metadata, string name)
    {
        if (metadata.Tree[_prefix + "baselines"]?.Target is not Tree records)
            throw new InvalidDataException("Baseline metadata record is missing.");
        var entries = records.Where(entry => entry.Target is Blob)
            .Select(entry => CanonicalDesignJson.Deserialize<SpecificationBaselineRecord>(
                ((Blob)entry.Target).GetContentText()))
            .Where(record => record.Name == name && record.WorkflowId == _workflowId).ToArray();
        if (entries.Length != 1 || records[$"{entries[0].BaselineId:N}.json"] is null)
            throw new InvalidDataException(
                "Baseline metadata must have exactly one matching stable record.");
        return entries[0];
    }

    /// <summary>
    /// The per-instance cache is keyed by commit sha alone. The shared static cache adds the
    /// project directory and workflow prefix, so separate repositories or workflows never share
    /// entries.
    /// </summary>
    private SpecificationSnapshot Read(Commit commit)
    {
        var key = _projectDirectory + "|" + _prefix + commit.Sha;
        if (_snapshots.TryGetValue(commit.Sha, out var found)) return found;
        lock (s_snapshotLock)
            if (s_snapshots.TryGetValue(key, out found))
            {
                _snapshots[commit.Sha] = found;
                return found;
            }
        // The prefix with its trailing '/' removed names the workflow directory within the commit
        // tree.
        if (commit.Tree[_prefix.TrimEnd('/')]?.Target is not Tree tree)
            throw new InvalidDataException("This commit does not contain the requested specification workflow.");
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        ReadTree(tree, string.Empty, files);
        // SnapshotReads counts only real tree parses, not cache hits.
        var snapshot = SpecificationSnapshot.Open(files);
        SnapshotReads++;
        _snapshots[commit.Sha] = snapshot;
        // Parsing happens outside the lock, so concurrent readers may both parse the same commit.
        // TryAdd keeps the first result, and the queue is appended only on a successful add.
        // Eviction removes the oldest inserted key once the count exceeds SharedSnapshotCapacity,
        // and hits do not refresh a key's position.
        lock (s_snapshotLock)
            if (s_snapshots.TryAdd(key, snapshot))
            {
                s_snapshotOrder.Enqueue(key);
                while (s_snapshotOrder.Count > SharedSnapshotCapacity)
                    s_snapshots.Remove(s_snapshotOrder.Dequeue());
            }
        return snapshot;
    }

    /// <summary>
    /// Paths are built relative to the workflow directory with '/' separators. Only regular and
    /// executable blobs are read. Symbolic-link blobs and submodule entries fall to the else branch
    /// and throw.
    /// </summary>
    private static void ReadTree(Tree tree, string prefix, Dictionary<string, byte[]> files)
    {
        foreach (var entry in tree)
        {
            var path = prefix + entry.Name;
            if (entry.Target is Tree child) ReadTree(child, path + "/", files);
            else if (entry.Target is Blob blob && entry.Mode is Mode.NonExecutableFile or Mode.ExecutableFile)
            {
                using var stream = blob.GetContentStream();
                using var bytes = new MemoryStream();
                stream.CopyTo(bytes); files.Add(path, bytes.ToArray());
            }
            else throw new InvalidDataException(
                "A specification workflow cannot resolve symbolic links or submodules.");
        }
    }

    /// <summary>
    /// This builds the set of files to keep. It includes manifest artifacts, the package and
    /// manifest files, the authoritative inputs of every predecessor root, and evidence paths. It
    /// also takes an existing flow arrangement and the history files for revisions 1 to Revision-1
    /// (Revision 4 gives revision-1..3). Then come the validated change records and intake reviews.
    /// </summary>
    private static Dictionary<string, byte[]> CheckpointFiles(SpecificationSnapshot snapshot)
    {
        var revisions = snapshot.GetPredecessorHistory();
        var source = snapshot.ExportFiles();
        var paths = snapshot.Package.ArtifactManifest.Entries.Select(entry => entry.Artifact.RelativePath)
            .Append("design-package.json").Append("artifact-manifest.json").ToHashSet(StringComparer.Ordinal);
        paths.UnionWith(revisions.SelectMany(root => root.AuthoritativeInputs)
            .Select(input => input.Artifact.RelativePath));
        paths.UnionWith(SpecificationEvidence.RetainedPaths(snapshot));
        if (source.ContainsKey("presentation/flow-arrangement.json"))
            paths.Add("presentation/flow-arrangement.json");
        for (var revision = 1L; revision < snapshot.Root.Revision; revision++)
            paths.Add($"history/revision-{revision}.json");
        foreach (var path in source.Keys.Where(path => path.StartsWith("changes/", StringComparison.Ordinal) &&
            path.EndsWith(".json", StringComparison.Ordinal)))
        {
            var change = CanonicalDesignJson.Deserialize<DesignChangeSet>(Encoding.UTF8.GetString(source[path]));
            // A change record must be executable and named after its id with ':' replaced by '-',
            // or the whole checkpoint is rejected.
            if (!change.IsExecutable || path != "changes/" + change.Id.Value.ToString().Replace(':', '-') + ".json")
                throw new InvalidDataException(
                    "Only sealed, identified draft change records may be checkpointed.");
            paths.Add(path);
        }
        // This set includes every changes/ path selected so far, including any that came from the
        // manifest or inputs. It is then used to validate intake reviews and suggestion keys.
        var changes = paths.Where(path => path.StartsWith("changes/", StringComparison.Ordinal))
            .Select(path => CanonicalDesignJson.Deserialize<DesignChangeSet>(
                Encoding.UTF8.GetString(source[path]))).ToArray();
        foreach (var path in source.Keys.Where(path => path.StartsWith("intake/reviews/", StringComparison.Ordinal)))
        {
            SpecificationIntakeReview.Read(path, source[path], changes);
            paths.Add(path);
        }
        foreach (var change in changes.Where(value => value.IdempotencyKey.StartsWith("intake/", StringComparison.Ordinal)))
        {
            // For a key "intake/sha256:abc/..." the suggestion is "sha256:abc". suggestion[7..]
            // drops the seven-character "sha256:" prefix, so the review must exist at
            // intake/reviews/abc.json.
            var suggestion = change.IdempotencyKey.Split('/')[1];
            if (!suggestion.StartsWith("sha256:", StringComparison.Ordinal) ||
                !paths.Contains("intake/reviews/" + suggestion[7..] + ".json"))
                throw new InvalidDataException(
                    "The accepted AI suggestion is missing its retained intake review.");
        }
        // Every selected path is looked up in the exported files, so a path that was selected but
        // not exported throws KeyNotFoundException.
        return paths.ToDictionary(path => path, path => source[path], StringComparer.Ordinal);
    }

    private static void RequireDescendant(
        SpecificationSnapshot previous, SpecificationSnapshot next)
    {
        // The successor must keep the package id and must not lower the revision. An equal
        // revision is allowed and then checked against the root itself.
        if (previous.Root.PackageId != next.Root.PackageId ||
            next.Root.Revision < previous.Root.Revision)
            throw new InvalidOperationException(
                "Checkpoint would replace the package or move its lineage backwards. Prepare a restoration successor instead.");
        DesignRevisionRootHashCheck(previous, next);
        SpecificationEvidence.ValidateSuccessor(previous, next);
    }

    private static void DesignRevisionRootHashCheck(
        SpecificationSnapshot previous, SpecificationSnapshot next)
    {
        var predecessor = CanonicalDesignJson.Serialize(previous.Root);
        // With equal revisions the next root itself is compared. Otherwise the root with the
        // previous revision number is taken from the next snapshot's history, and Single throws if
        // that revision is absent or repeated.
        var nextPredecessor = CanonicalDesignJson.Serialize(next.Root.Revision == previous.Root.Revision
            ? next.Root
            : next.GetPredecessorHistory().Single(root => root.Revision == previous.Root.Revision));
        if (predecessor != nextPredecessor)
            throw new InvalidOperationException(
                "Checkpoint is not a descendant of the current specification history.");
    }

    /// <summary>
    /// Distinct uses the dependency type's default equality, so two inputs sharing a path but not a
    /// hash both stay. The ordinal path sort makes the array order deterministic for the
    /// SequenceEqual check in ReadBaseline.
    /// </summary>
    private static SpecificationBaselineDependency[] Dependencies(SpecificationSnapshot snapshot) =>
        snapshot.Root.AuthoritativeInputs.Select(input => new SpecificationBaselineDependency(
            input.Artifact.RelativePath, input.Artifact.ContentHash))
            .Distinct().OrderBy(value => value.Path, StringComparer.Ordinal).ToArray();
    private static string[] ValidateMarkets(IReadOnlyList<string> marketScope)
    {
        ArgumentNullException.ThrowIfNull(marketScope);
        // Markets are deduplicated and sorted ordinally before checking. Only the exact strings
        // EU/EEA and US pass, and an empty scope is rejected.
        var markets = marketScope.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        if (markets.Length == 0 || markets.Any(value => value is not ("EU/EEA" or "US")))
            throw new ArgumentException(
                "Declare the exploration baseline's market scope using EU/EEA and/or US.",
                nameof(marketScope));
        return markets;
    }

    private Repository OpenRepository()
    {
        var repository = new Repository(_projectDirectory);
        // A bare repository is identified by its git directory and a non-bare one by its working
        // directory. The match must equal _projectDirectory exactly, ignoring case only on
        // Windows, so a nested directory that discovers a parent repository is refused.
        var actual = _isBare ? repository.Info.Path : repository.Info.WorkingDirectory;
        if (repository.Info.IsBare != _isBare || !string.Equals(
            Path.TrimEndingDirectorySeparator(actual),
            Path.TrimEndingDirectorySeparator(_projectDirectory),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            // The mismatched repository is disposed here because the caller never receives it to
            // dispose.
            repository.Dispose();
            throw new InvalidOperationException(
                "Specification history requires the exact requested repository root and repository kind.");
        }
        return repository;
    }

    /// <summary>Prevents an independent branch from moving a checked-out worktree under a writer.</summary>
    private void RequireUnselectedBranch()
    {
        // A bare repository has no checked-out worktrees, so there is nothing to check.
        if (_isBare) return;
        var worktrees = SpecificationGitCommand.Run(_projectDirectory,
            ["worktree", "list", "--porcelain"]);
        // Porcelain output has one "branch <ref>" line per worktree with a checked-out branch. The
        // trimmed line must equal DraftRef exactly to count.
        if (worktrees.Split('\n').Any(
            line => line.TrimEnd('\r') == "branch " + DraftRef))
            throw new InvalidOperationException(
                "The specification history branch is checked out in a worktree. Switch that worktree before checkpointing.");
    }

    /// <summary>Publishes an atomic reference transaction.</summary>
    private void Publish(string commands) => SpecificationGitCommand.Run(_projectDirectory,
        ["update-ref", "--stdin"], "start\noption no-deref\n" + commands + "prepare\ncommit\n");

    /// <summary>
    /// Returns the object id of a direct ref, or null if the ref is absent, and throws for symbolic
    /// refs. On Windows, paths at or above the 248-character threshold go through git instead of
    /// libgit2sharp.
    /// </summary>
    private static string? DirectTarget(Repository repository, string name)
    {
        if (OperatingSystem.IsWindows() &&
            Path.Combine(repository.Info.Path, name).Length >= 248)
        {
            // Over-long reference paths are queried through git directly instead of libgit2sharp.
            var root = repository.Info.IsBare ? repository.Info.Path : repository.Info.WorkingDirectory;
            var lines = SpecificationGitCommand.Run(root,
                ["for-each-ref", "--count=1", "--format=%(refname) %(objectname) %(symref)", name]);
            // Each line splits into refname, objectname and symref. A direct ref prints an empty
            // symref, for example "refs/tags/a <oid> " gives ["refs/tags/a", "<oid>", ""]. The
            // exact refname match filters out prefix matches from the pattern.
            var parts = lines.Split('\n', StringSplitOptions.RemoveEmptyEntries
                ).Select(line => line.TrimEnd('\r').Split(' '))
                .SingleOrDefault(fields => fields[0] == name);
            if (parts is null) return null;
            if (parts.Length > 2 && parts[2].Length != 0)
                throw new InvalidDataException("Specification references cannot be symbolic.");
            return parts[1];
        }
        var reference = repository.Refs[name];
        if (reference is null) return null;
        // Any reference that is not direct is treated as symbolic and rejected, the same rule as
        // the git branch above.
        if (reference is not DirectReference) throw new InvalidDataException("Specification references cannot be symbolic."); return reference.TargetIdentifier;
    }
}
