/*
 * Imports a specification transfer archive into a temporary Git repository and checks it before
 * use. StageTransfer gives the pack bytes that follow the bundle header to git index-pack and
 * lists the stored objects. It then creates the manifest's refs, walks every object they reach
 * with CollectTransferGraph, and rebuilds the manifest with TransferManifest to compare it in
 * canonical JSON. ValidateTransferContent then reads each ref according to its prefix and returns
 * the baseline identities. ValidateTransferRefs and TransferDestinationRef check ref names against
 * TransferPrefixes, and they depend on the position of each prefix in that array.
 */
using LibGit2Sharp;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Git.Internal;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository
{
    /// <summary>
    /// Returns a stage only after every check below passes: pack limits, exact object set, manifest
    /// equality and content rules. The caller then owns the stage and its repository.
    /// </summary>
    private TransferStage StageTransfer(SpecificationGitTransferArchive archive, CancellationToken cancellationToken)
    {
        // The pack is taken to start right after a header rebuilt from the manifest's refs, so the
        // validator and index-pack both skip exactly that many bytes of the bundle.
        SpecificationTransferPackValidator.Validate(archive.Bundle, BundleHeader(archive.Manifest.References).Length, cancellationToken);
        // Any exception after this point disposes the stage before it is rethrown, so a rejected
        // archive does not leave a stage behind.
        TransferStage stage = new();
        try
        {
            SpecificationGitTransferCommand.Run(stage.Path, ["index-pack", "--stdin", "--strict", "--threads=1", $"--max-input-size={SpecificationGitTransferLimits.BundleBytes}"], archive.Bundle.AsMemory(BundleHeader(archive.Manifest.References).Length), 4096, cancellationToken);
            // Each output line has the form "oid size", and a trailing '\r' is trimmed before
            // splitting, so fields[0] is the object id and fields[1] is its expanded size.
            string[][] actual = Encoding.ASCII.GetString(SpecificationGitTransferCommand.Run(stage.Path, ["cat-file", "--batch-all-objects", "--batch-check=%(objectname) %(objectsize)"], ReadOnlyMemory<byte>.Empty, 6400000, cancellationToken)).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r').Split(' ')).ToArray();
            // Checks the declared object count and the summed expanded size before the graph walk,
            // so an oversized pack is rejected without loading objects through LibGit2Sharp.
            if (actual.Length != archive.Manifest.ObjectCount || actual.Sum(fields => long.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture)) > SpecificationGitTransferLimits.ExpandedObjectBytes) throw new InvalidDataException("Transfer object count or expanded size exceeds its supported bound.");
            using var stagedRepository = new Repository(stage.Path);
            // Creates all manifest refs in one update-ref transaction. Ref lookups in
            // ValidateTransferContent, such as DirectTarget for run plans, need these refs to
            // exist in the stage.
            SpecificationGitCommand.Run(stage.Path, ["update-ref", "--stdin"], "start\noption no-deref\n" + string.Concat(archive.Manifest.References.Select(reference => $"create {reference.Name} {reference.ObjectId}\n")) + "prepare\ncommit\n");
            stage.Graph = CollectTransferGraph(stagedRepository, archive.Manifest.References, cancellationToken);
            // The pack must hold exactly the objects reachable from the refs, with nothing extra.
            // The manifest must also match a manifest rebuilt from the graph and bundle, including
            // the bundle hash, length and sorted commit and file lists.
            if (!stage.Graph.Objects.SetEquals(actual.Select(fields => fields[0])) || CanonicalDesignJson.Serialize(archive.Manifest) != CanonicalDesignJson.Serialize(TransferManifest(archive.Manifest.DraftCommit, archive.Manifest.References, stage.Graph, archive.Bundle))) throw new InvalidDataException("The review manifest does not describe the exact complete Git object graph.");
            stage.Baselines = ValidateTransferContent(stagedRepository, archive.Manifest.References, archive.Manifest.DraftCommit, stage.Graph, cancellationToken);
            return stage;
        }
        catch { stage.Dispose(); throw; }
    }

    /// <summary>
    /// Commits are sorted ordinally, and files by path, then object id, then mode. This fixed order
    /// makes the canonical JSON comparison in StageTransfer independent of the order of the graph
    /// walk.
    /// </summary>
    private SpecificationGitTransferManifest TransferManifest(string draft, IReadOnlyList<SpecificationGitTransferRef> references, TransferGraph graph, byte[] bundle) => new("torlavo.specification.git-transfer.v1", _workflowId, draft, ArtifactHash.Compute(bundle), bundle.Length, graph.Objects.Count, graph.FileBytes, references, [.. graph.Commits.Order(StringComparer.Ordinal)], [.. graph.Files.OrderBy(file => file.Path, StringComparer.Ordinal).ThenBy(file => file.ObjectId, StringComparer.Ordinal).ThenBy(file => file.Mode)]);

    /// <summary>
    /// A name counts as a transfer ref if it is the draft ref or starts with any entry of
    /// TransferPrefixes.
    /// </summary>
    private bool IsTransferRef(string name) => name == DraftRef || TransferPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Positions matter. Index 0 holds baseline tags, 1 and 2 operations and imported operations, 3
    /// and 4 transfer receipts and imported ones, and 5 to 8 run plans, run sources, research and
    /// intake. TransferDestinationRef and ValidateTransferContent select behaviour by these
    /// indices.
    /// </summary>
    private string[] TransferPrefixes =>
    [
        $"refs/tags/spec-baselines/{_workflowId}/", $"refs/torlavo/spec-operations/{_workflowId}/", $"refs/torlavo/spec-imported-operations/{_workflowId}/", $"refs/torlavo/spec-transfer-receipts/{_workflowId}/", $"refs/torlavo/spec-imported-transfer-receipts/{_workflowId}/", RunPlanPrefix, RunSourcePrefix, ResearchPrefix, IntakePrefix
    ];

    private string TransferReceiptRef(Guid operationId) => $"refs/torlavo/spec-transfer-receipts/{_workflowId}/{operationId:N}";

    /// <summary>
    /// Rejects the list unless it holds 1 to the limit of non-null entries with unique names in
    /// ordinal order. Exactly one entry must be the draft ref pointing at the given draft id.
    /// </summary>
    private void ValidateTransferRefs(IReadOnlyList<SpecificationGitTransferRef> references, string draft)
    {
        ValidateOid(draft);
        if (references.Count is < 1 or > SpecificationGitTransferLimits.References || references.Any(reference => reference is null || reference.Name is null || reference.ObjectId is null) || references.Select(reference => reference.Name).Distinct(StringComparer.Ordinal).Count() != references.Count || !references.Select(reference => reference.Name).SequenceEqual(references.Select(reference => reference.Name).Order(StringComparer.Ordinal)) || references.Count(reference => reference.Name == DraftRef && reference.ObjectId == draft) != 1) throw new InvalidDataException("Transfer refs must be unique, sorted, scoped and include the exact draft.");
        // Maps each ref to the name it gets after archival. Two refs may share a destination only
        // if they carry the same object id.
        var destinations = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var reference in references)
        {
            ValidateOid(reference.ObjectId);
            var destination = TransferDestinationRef(reference);
            if (destinations.TryGetValue(destination, out var existing) && existing != reference.ObjectId) throw new InvalidDataException("Transfer refs conflict after receipt archival.");
            destinations[destination] = reference.ObjectId;
        }
    }

    /// <summary>
    /// Maps a ref to its destination name and enforces the shape of the name after its prefix. It
    /// throws for any name outside the draft ref and TransferPrefixes.
    /// </summary>
    private string TransferDestinationRef(SpecificationGitTransferRef reference)
    {
        if (reference.Name == DraftRef) return DraftRef;
        var prefixes = TransferPrefixes;
        var index = Array.FindIndex(prefixes, prefix => reference.Name.StartsWith(prefix, StringComparison.Ordinal));
        if (index < 0) throw new InvalidDataException("Transfer contains an out-of-scope Git reference.");
        var suffix = reference.Name[prefixes[index].Length..];
        // Baseline tags keep their name after the segment check on the baseline id.
        if (index == 0) { ValidateSegment(suffix); return reference.Name; }
        // Run plan, run source, research and intake refs need a single non-empty Guid in the exact
        // lowercase "N" form that ToString("N") produces, so other letter cases are rejected.
        if (index is >= 5 and <= 8) { if (!Guid.TryParseExact(suffix, "N", out var scoped) || scoped == Guid.Empty || suffix != scoped.ToString("N")) throw new InvalidDataException("Invalid scoped run-plan identity."); return reference.Name; }
        var segments = suffix.Split('/');
        // Archived forms at indices 2 and 4 need "<guid>/<oid>" whose second segment equals the
        // ref's own object id. Live forms at indices 1 and 3 need only "<guid>".
        var valid = index is 2 or 4 ? segments.Length == 2 && Guid.TryParseExact(segments[0], "N", out var operation) && operation != Guid.Empty && segments[0] == operation.ToString("N") && segments[1] == reference.ObjectId : segments.Length == 1 && Guid.TryParseExact(segments[0], "N", out var imported) && imported != Guid.Empty && segments[0] == imported.ToString("N");
        if (!valid) throw new InvalidDataException("Invalid scoped receipt identity.");
        // A live operation or receipt ref is moved under the next prefix, the archived one, with
        // its object id appended. For example, prefix 1 plus "abc…" becomes prefix 2 plus
        // "abc…/<oid>".
        return index is 1 or 3 ? prefixes[index + 1] + suffix + "/" + reference.ObjectId : reference.Name;
    }

    /// <summary>
    /// Rebuilds the v2 bundle header from the refs. With one 40-character id and name "refs/x",
    /// this gives 16 bytes of signature, a 48-byte ref line and a blank line, 65 bytes in total.
    /// </summary>
    private static byte[] BundleHeader(IReadOnlyList<SpecificationGitTransferRef> references) => Encoding.ASCII.GetBytes("# v2 git bundle\n" + string.Concat(references.Select(reference => $"{reference.ObjectId} {reference.Name}\n")) + "\n");

    private static bool IsCommitAncestor(string ancestor, Commit descendant)
    {
        Stack<Commit> commits = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        commits.Push(descendant);
        // A depth-first walk over parents with a seen set, so shared history is visited once. A
        // commit counts as its own ancestor.
        while (commits.TryPop(out var commit)) if (seen.Add(commit.Sha)) { if (commit.Sha == ancestor) return true; foreach (var parent in commit.Parents) commits.Push(parent); }
        return false;
    }

    /// <summary>
    /// A depth-first walk from every ref that records each object once, each commit, each file path
    /// with its mode and size, and total blob bytes. It throws as soon as any limit is passed.
    /// </summary>
    private static TransferGraph CollectTransferGraph(Repository repository, IReadOnlyList<SpecificationGitTransferRef> references, CancellationToken cancellationToken)
    {
        TransferGraph graph = new();
        HashSet<(string TreeId, string Prefix)> visitedTrees = [];
        Stack<(GitObject Object, string Prefix, int Depth)> pending = new();
        // A ref whose object is not in the staged repository rejects the transfer.
        foreach (var reference in references) pending.Push((repository.Lookup(reference.ObjectId) ?? throw new InvalidDataException("A transfer object is missing."), "", 0));
        while (pending.TryPop(out var current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var added = graph.Objects.Add(current.Object.Sha);
            // Depth counts tree nesting from a commit's root tree and resets to 0 for every
            // commit. The prefix length bounds the path of the deepest entry.
            if (graph.Objects.Count > SpecificationGitTransferLimits.Objects || current.Depth > 128 || current.Prefix.Length > 4096) throw new InvalidDataException("Git transfer exceeds the supported object or tree depth limit.");
            switch (current.Object)
            {
                // Commits, tags and blobs are expanded only the first time they are seen, so
                // shared history and shared blobs are counted once.
                case Commit commit when added:
                    graph.Commits.Add(commit.Sha);
                    if (graph.Commits.Count > SpecificationGitTransferLimits.Commits) throw new InvalidDataException("Git transfer exceeds the supported commit limit.");
                    pending.Push((commit.Tree, "", 0));
                    foreach (var parent in commit.Parents) pending.Push((parent, "", 0));
                    break;
                case TagAnnotation tag when added:
                    pending.Push((tag.Target, "", 0));
                    break;
                case Tree tree:
                    // Trees are expanded once per (tree, path) pair rather than once per tree. The
                    // same subtree at two paths therefore adds file entries under both paths.
                    if (!visitedTrees.Add((tree.Sha, current.Prefix))) continue;
                    if (visitedTrees.Count > 100000) throw new InvalidDataException("Git transfer expands to too many tree paths.");
                    foreach (var entry in tree)
                    {
                        var path = current.Prefix + entry.Name;
                        if (entry.TargetType == TreeEntryTargetType.Tree) pending.Push((entry.Target, path + "/", current.Depth + 1));
                        else
                        {
                            // A non-blob target has no size here and is recorded with length 0.
                            long byteLength = entry.Target is Blob entryBlob ? entryBlob.Size : 0;
                            graph.Files.Add(new(path, entry.Target.Id.Sha, (int)entry.Mode, byteLength));
                            if (graph.Files.Count > SpecificationGitTransferLimits.Files) throw new InvalidDataException("Git transfer exceeds the supported file inventory limit.");
                            // Entries with mode 0xE000 are listed as files but not followed, so
                            // their target is never added to Objects or FileBytes.
                            if ((int)entry.Mode != 0xE000) pending.Push((entry.Target, path, current.Depth + 1));
                        }
                    }
                    break;
                // Blob bytes are added once per blob, even when several paths point at the same
                // blob.
                case Blob blob when added:
                    graph.FileBytes += blob.Size;
                    if (graph.FileBytes > SpecificationGitTransferLimits.ExpandedObjectBytes) throw new InvalidDataException("Git transfer exceeds the supported expanded file size.");
                    break;
            }
        }
        return graph;
    }

    /// <summary>
    /// Reads the draft snapshot as the reference package and checks workflow history and every
    /// non-draft ref against it. It returns the baseline identities sorted by tag name.
    /// </summary>
    private SpecificationBaselineIdentity[] ValidateTransferContent(Repository repository, IReadOnlyList<SpecificationGitTransferRef> references, string draft, TransferGraph graph, CancellationToken cancellationToken)
    {
        var expected = Read(RequireCommit(repository, draft));
        var snapshots = new Dictionary<string, SpecificationSnapshot>(StringComparer.Ordinal);
        var intakeCommits = references.Where(reference => reference.Name.StartsWith(IntakePrefix, StringComparison.Ordinal)).SelectMany(ValidateIntakeCheckpointHistory).Select(view => view.Identity.CommitId).ToHashSet(StringComparer.Ordinal);
        HashSet<string> reachable = new(StringComparer.Ordinal);
        Stack<GitObject> reachablePending = new(references.Where(reference => reference.Name != "refs/torlavo/spec-transfer.lock").Select(reference => repository.Lookup(reference.ObjectId)!));
        while (reachablePending.TryPop(out var item))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (item is TagAnnotation tag) reachablePending.Push(tag.Target);
            if (item is Commit commit && reachable.Add(commit.Sha)) foreach (var parent in commit.Parents) reachablePending.Push(parent);
        }
        intakeCommits.ExceptWith(reachable);
        foreach (var commitId in graph.Commits)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var commit = RequireCommit(repository, commitId);
            // Only commits whose tree contains the design package under _prefix are checked. Other
            // commits in the graph, such as receipts and plans, are skipped.
            if (commit.Tree[_prefix + "design-package.json"] is null) continue;
            var snapshot = SnapshotAtCommit(commit);
            if (snapshot.Root.PackageId != expected.Root.PackageId) throw new InvalidDataException("Transferred workflow history contains a different package identity.");
            // Each parent that also carries the design package is passed with the child snapshot
            // to RequireDescendant, so every package step in the history is checked.
            foreach (var parent in commit.Parents.Where(parent => parent.Tree[_prefix + "design-package.json"] is not null)) RequireDescendant(SnapshotAtCommit(parent), snapshot);
        }
        List<SpecificationBaselineIdentity> baselines = [];
        foreach (var reference in references)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (reference.Name.StartsWith(TransferPrefixes[0], StringComparison.Ordinal))
            {
                var tag = repository.Lookup<TagAnnotation>(reference.ObjectId) ?? throw new InvalidDataException("Transferred baseline must be an annotated tag.");
                if (tag.Target is not Commit metadata) throw new InvalidDataException("Baseline metadata commit is missing.");
                var baselineId = reference.Name[TransferPrefixes[0].Length..];
                var record = FindBaselineRecord(metadata, baselineId);
                // The tag name is stored without "refs/tags/". It is paired with the tag, its
                // metadata commit and the content commit that the baseline record names.
                SpecificationBaselineIdentity baseline = new(reference.Name["refs/tags/".Length..], tag.Sha, metadata.Sha, record.ContentCommit);
                ReadBaseline(repository, baseline, true);
                var content = RequireCommit(repository, record.ContentCommit);
                using var changes = repository.Diff.Compare<TreeChanges>(content.Tree, metadata.Tree);
                // The metadata commit must differ from the content commit by exactly one added
                // file, the record at BaselinePath for this baseline. Backslashes are normalised
                // before the path is compared.
                if (changes.Count != 1 || changes.Single().Status != ChangeKind.Added || changes.Single().Path.Replace('\\', '/') != _prefix + BaselinePath(record.BaselineId)) throw new InvalidDataException("A baseline metadata commit may only add its own baseline record.");
                baselines.Add(baseline);
            }
            else if (reference.Name.StartsWith(TransferPrefixes[1], StringComparison.Ordinal) || reference.Name.StartsWith(TransferPrefixes[2], StringComparison.Ordinal))
            {
                var receipt = RequireCommit(repository, reference.ObjectId);
                var operation = CanonicalDesignJson.Deserialize<OperationReceipt>((receipt.Tree["operation.json"]?.Target as Blob ?? throw new InvalidDataException("Imported operation receipt is missing.")).GetContentText());
                // A receipt tree must contain only operation.json. The receipt must hold exactly
                // one of a checkpoint or a baseline, never both and never neither.
                if (receipt.Tree.Count != 1 || (operation.Checkpoint is null) == (operation.Baseline is null)) throw new InvalidDataException("Imported operation receipt must retain exactly one result.");
                ReadReceipt(repository, reference.Name, operation.RequestHash);
                if (operation.Checkpoint is { } checkpoint)
                {
                    var commit = RequireCommit(repository, checkpoint.CommitId);
                    var result = SnapshotAtCommit(commit);
                    // The checkpoint must agree with the commit it names. For a root commit,
                    // FirstOrDefault gives null, so the recorded parent id must also be null.
                    if (result.Root.PackageId != expected.Root.PackageId || checkpoint.Revision != result.Root.Revision || checkpoint.RevisionHash != result.RevisionHash || checkpoint.ParentCommitId != commit.Parents.FirstOrDefault()?.Sha) throw new InvalidDataException("Imported operation receipt disagrees with its retained checkpoint.");
                }
                else
                {
                    ReadBaseline(repository, operation.Baseline!, true);
                }
            }
            else if (reference.Name.StartsWith(RunPlanPrefix, StringComparison.Ordinal))
            {
                _ = ReadRunPlan(repository, new(Guid.ParseExact(reference.Name[RunPlanPrefix.Length..], "N"), reference.ObjectId));
            }
            else if (reference.Name.StartsWith(RunSourcePrefix, StringComparison.Ordinal))
            {
                var runId = Guid.ParseExact(reference.Name[RunSourcePrefix.Length..], "N");
                // A run source ref is valid only if the run plan ref for the same run id was also
                // created in the stage. The plan is read from that ref rather than from the
                // source's own object.
                var plan = DirectTarget(repository, RunPlanPrefix + runId.ToString("N")) ?? throw new InvalidDataException("A retained run source must have its matching run plan.");
                _ = ReadRunPlan(repository, new(runId, plan));
            }
            else if (reference.Name.StartsWith(ResearchPrefix, StringComparison.Ordinal))
            {
                _ = ReadResearch(repository, new(Guid.ParseExact(reference.Name[ResearchPrefix.Length..], "N"), reference.ObjectId));
            }
            else if (reference.Name.StartsWith(IntakePrefix, StringComparison.Ordinal))
            {
                _ = ReadIntakeHistory(repository, new(Guid.ParseExact(reference.Name[IntakePrefix.Length..], "N"), reference.ObjectId));
            }
            else if (reference.Name != DraftRef)
            {
                // Any other non-draft ref is read as a transfer receipt. In a name such as
                // refs/torlavo/spec-transfer-receipts/W/<op>, the '/'-split part at index 4 is
                // <op>, and it must equal the receipt's operation id.
                var receipt = ReadTransferReceiptObject(repository, reference.ObjectId);
                ValidateTransferResult(repository, receipt.Result);
                if (reference.Name.Split('/')[4] != receipt.Result.OperationId.ToString("N")) throw new InvalidDataException("Transferred import receipt has a different operation identity.");
            }
        }
        // Ordinal order by tag name keeps the returned array stable whatever the ref order.
        return [.. baselines.OrderBy(baseline => baseline.TagName, StringComparer.Ordinal)];
    }
}
