/*
 * Stores and reads research checkpoints, each kept on its own branch as a chain of commits that
 * change a single JSON record. RetainResearch appends the next checkpoint to the current branch
 * tip, or starts a new chain on the frozen run-plan commit, merging in the preceding chapter's
 * commit when there is one. The private ReadResearch walks a chain back to its plan commit and
 * recursively validates preceding chapters. A ResearchReadContext passed between these calls
 * shares cached plan views within one operation. TryLeaseResearch provides an exclusive per-id
 * lock file, and ResearchSummaries lists metadata without the lineage checks.
 */
using System;
using System.Linq;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository {
    /// <summary>
    /// Each research id gets one branch ref, named by appending its 32-digit N-format id to this
    /// prefix.
    /// </summary>
    private string ResearchPrefix => $"refs/heads/spec-research/{_workflowId}/";

    private string ResearchPath(System.Guid id) => _prefix + $"research/{id:N}.json";

    /// <summary>
    /// Returns an open lock-file stream that the caller owns. While it stays open, FileShare.None
    /// makes any other open of the same file throw IOException, which this method turns into null.
    /// The file sits under the repository's Git directory, keyed by workflow and id, and is created
    /// on first use and not deleted here.
    /// </summary>
    public System.IO.FileStream TryLeaseResearch(System.Guid id) {
        if (id == System.Guid.Empty)
            throw new System.ArgumentException("A research identity is required.", nameof(id));
        using var repository = OpenRepository();
        var directory = System.IO.Path.Combine(repository.Info.Path, "torlavo-research-leases", _workflowId);
        System.IO.Directory.CreateDirectory(directory);
        try {
            return new(System.IO.Path.Combine(directory, id.ToString("N") + ".lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
        } catch (System.IO.IOException) {
            return null;
        }
    }

    /// <summary>
    /// Retaining bytes identical to the stored tip returns that tip unchanged. Otherwise
    /// expectedCommit must equal the current tip, or be null when no branch exists, so the append
    /// acts as a compare-and-swap on the branch.
    /// </summary>
    public TorlaVo.Specification.SpecificationResearchCheckpointView RetainResearch(TorlaVo.Specification.SpecificationResearchCheckpoint checkpoint, string expectedCommit) {
        var replacement = checkpoint.Export();
        using var repository = OpenRepository();
        var plan = ReadRunPlan(repository, checkpoint.Request.Plan);
        var reads = new ResearchReadContext();
        // Seeding the read context with the plan just loaded lets ReadResearch reuse it instead of
        // reading it again.
        reads.Plans.Add(plan.Identity, plan);
        var refName = ResearchPrefix + checkpoint.Request.Id.ToString("N");
        var existingCommit = DirectTarget(repository, refName);
        if (existingCommit is not null) {
            // The existing tip, including its full lineage, is validated before anything is
            // appended to it.
            var existing = ReadResearch(repository, new(checkpoint.Request.Id, existingCommit), reads: reads);
            if (existing.Checkpoint.Export().AsSpan().SequenceEqual(replacement))
                return existing;
            // Example: for a tip at sequence 4, not complete, with 7 responses used, an accepted
            // checkpoint has sequence 5, the same request hash and chapter, and 7 or more
            // responses. A caller still holding the sequence 3 commit fails here.
            if (existingCommit != expectedCommit || existing.Checkpoint.IsComplete
                || checkpoint.Sequence != existing.Checkpoint.Sequence + 1
                || existing.Checkpoint.Request.ContentHash != checkpoint.Request.ContentHash
                || checkpoint.ResponsesUsed < existing.Checkpoint.ResponsesUsed
                || !SameChapter(existing.Checkpoint.Record.Chapter, checkpoint.Record.Chapter))
                throw new System.InvalidOperationException("The research checkpoint changed or belongs to another request. Existing research was preserved.");
        } else if (expectedCommit is not null || checkpoint.Sequence != 1)
            throw new System.InvalidOperationException("The expected research checkpoint is missing. Existing research was preserved.");
        // Only a chain's first checkpoint checks its chapter link. Later ones must keep the same
        // chapter through SameChapter, and ReadResearch verifies the link from the chain's first
        // commit.
        if (existingCommit is null && checkpoint.Record.Chapter is { } chapter) {
            if (chapter.Previous.Id == checkpoint.Request.Id)
                throw new System.IO.InvalidDataException("A chapter cannot precede itself.");
            chapter.ValidateSource(ReadResearch(repository, chapter.Previous, reads: reads), checkpoint.Record.Plan);
        }

        // A new chain starts on the frozen plan commit, which ReadResearch later requires as the
        // first parent of sequence 1.
        var parent = RequireCommit(repository, existingCommit ?? plan.Identity.CommitId);
        var tree = LibGit2Sharp.TreeDefinition.From(parent.Tree);
        var path = ResearchPath(checkpoint.Request.Id);
        using var blob = new System.IO.MemoryStream(replacement, writable: false);
        // Only the research record changes over the parent's tree, matching the single-change rule
        // in ReadResearch. Sequence 1 shows it as Added and later checkpoints as Modified.
        tree.Add(path, repository.ObjectDatabase.CreateBlob(blob), LibGit2Sharp.Mode.NonExecutableFile);
        var signature = Signature(repository);
        // A chain's first commit with a chapter gets the preceding chapter's commit as its second
        // parent. ReadResearch expects two parents there and one everywhere else.
        var parents = existingCommit is not null || checkpoint.Record.Chapter is null
            ? new[] { parent }
            : new[] { parent, RequireCommit(repository, checkpoint.Record.Chapter.Previous.CommitId) };
        var retained = repository.ObjectDatabase.CreateCommit(
            signature,
            signature,
            checkpoint.IsComplete ? "Complete specification research response" : "Retain specification research checkpoint",
            repository.ObjectDatabase.CreateTree(tree),
            parents,
            prettifyMessage: false);
        // The request first checks that the run-source ref still names the plan's tag object. It
        // then updates the branch, giving existingCommit, or ZeroOid when creating, as the
        // expected old value.
        Publish(
            $"verify {RunSourcePrefix}{plan.Identity.RunId:N} {plan.Plan.Source.TagObjectId}\n" +
            $"update {refName} {retained.Sha} {existingCommit ?? ZeroOid}\n");
        return new(new(checkpoint.Request.Id, retained.Sha), checkpoint);
    }

    /// <summary>
    /// Taking 201 names is enough to tell whether the 200 limit is exceeded. One
    /// ResearchReadContext is shared, so a plan read for one checkpoint is reused for the others.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TorlaVo.Specification.SpecificationResearchCheckpointView> ResearchCheckpoints() {
        using var repository = OpenRepository();
        var names = ReferenceNames(repository, [ResearchPrefix]).Take(201).ToArray();
        if (names.Length > 200)
            throw new System.IO.InvalidDataException("Research checkpoint discovery exceeds its limit.");
        var reads = new ResearchReadContext();
        return names.Order(System.StringComparer.Ordinal).Select(name => {
            var text = name[ResearchPrefix.Length..];
            // The round trip rejects names that parse but are not canonical, such as uppercase hex
            // digits, so each id maps to exactly one ref name.
            if (!System.Guid.TryParseExact(text, "N", out var id) || id == System.Guid.Empty || id.ToString("N") != text)
                throw new System.IO.InvalidDataException("A research reference has an invalid identity.");
            return ReadResearch(repository, new(id, DirectTarget(repository, name)), reads: reads);
        }).ToArray();
    }

    /// <summary>
    /// Validates the whole chain using a fresh read context.
    /// </summary>
    public TorlaVo.Specification.SpecificationResearchCheckpointView ReadResearch(TorlaVo.Specification.SpecificationResearchCheckpointIdentity identity) {
        using var repository = OpenRepository();
        return ReadResearch(repository, identity, reads: null);
    }

    /// <summary>
    /// Returns null when no branch exists for the id, and otherwise reads and validates the current
    /// tip.
    /// </summary>
    public TorlaVo.Specification.SpecificationResearchCheckpointView? LatestResearch(System.Guid id) {
        if (id == System.Guid.Empty)
            throw new System.ArgumentException("A research identity is required.", nameof(id));
        using var repository = OpenRepository();
        var commit = DirectTarget(repository, ResearchPrefix + id.ToString("N"));
        return commit is null ? null : ReadResearch(repository, new(id, commit), reads: null);
    }

    /// <summary>
    /// chapters collects every research id visited across recursive chapter reads, so a chapter
    /// leading back to a visited id, or more than 200 chapters in all, fails. The tip checkpoint is
    /// returned only after every commit back to the plan has been checked.
    /// </summary>
    private TorlaVo.Specification.SpecificationResearchCheckpointView ReadResearch(LibGit2Sharp.Repository repository, TorlaVo.Specification.SpecificationResearchCheckpointIdentity identity, System.Collections.Generic.HashSet<System.Guid>? chapters = null, ResearchReadContext? reads = null) {
        if (identity.Id == System.Guid.Empty)
            throw new System.ArgumentException("A research identity is required.", nameof(identity));
        chapters ??= [];
        reads ??= new();
        if (!chapters.Add(identity.Id) || chapters.Count > 200)
            throw new System.IO.InvalidDataException("The research chapter history is cyclic or exceeds its limit.");
        var commit = RequireCommit(repository, identity.CommitId);
        var path = ResearchPath(identity.Id);
        var first = ReadResearchBlob(commit, path);
        if (first.Request.Id != identity.Id)
            throw new System.IO.InvalidDataException("The selected research identity disagrees with its retained request.");
        // At most eight plan views are cached. When a ninth distinct plan arrives, the whole cache
        // is emptied rather than one entry being evicted.
        if (!reads.Plans.TryGetValue(first.Request.Plan, out var planView)) {
            planView = ReadRunPlan(repository, first.Request.Plan);
            if (reads.Plans.Count == 8)
                reads.Plans.Clear();
            reads.Plans.Add(planView.Identity, planView);
        }
        // The run-source ref written with the plan must still point at the same tag object.
        // Removing or retargeting it makes every research record of that run unreadable.
        if (DirectTarget(repository, RunSourcePrefix + planView.Identity.RunId.ToString("N")) != planView.Plan.Source.TagObjectId)
            throw new System.IO.InvalidDataException("The run's retained source annotation was removed or changed.");
        var firstBoundary = reads.ReadBoundary(commit, path, first);
        long expectedSequence = first.Sequence;
        int expectedResponses = first.ResponsesUsed;
        // Walks from the tip to sequence 1 one parent at a time. Each step expects the sequence to
        // drop by one and ResponsesUsed not to rise as the walk moves backward.
        while (true) {
            var current = reads.ReadBoundary(commit, path, null);
            // Only the sequence 1 commit of a chain that has a chapter carries two parents.
            int expectedParents = expectedSequence is 1 && first.Record.Chapter is not null ? 2 : 1;
            // Example: a tip at sequence 3 with 5 responses accepts a sequence 2 parent with 5 or
            // fewer. A parent claiming 6 is rejected, as is any older commit marked complete.
            // Request and chapter hashes must match the tip's throughout.
            if (current.Sequence != expectedSequence || current.RequestHash != firstBoundary.RequestHash || current.ResponsesUsed > expectedResponses || commit.Parents.Count() != expectedParents
                || (commit.Sha != identity.CommitId && current.IsComplete) || current.ChapterHash != firstBoundary.ChapterHash)
                throw new System.IO.InvalidDataException("The research checkpoint history has invalid request or sequence lineage.");
            var parents = commit.Parents.ToArray();
            // parents[0] exists because the parent count has already been checked to be at least
            // one.
            var parent = parents[0];
            using var previousChanges = repository.Diff.Compare<LibGit2Sharp.TreeChanges>(parent.Tree, commit.Tree);
            // The diff is taken against the first parent only, so the merged-in chapter's files do
            // not count as changes.
            if (previousChanges.Count != 1 || previousChanges.Single().Path.Replace('\\', '/') != path || previousChanges.Single().Status != (expectedSequence is 1 ? LibGit2Sharp.ChangeKind.Added : LibGit2Sharp.ChangeKind.Modified))
                throw new System.IO.InvalidDataException("A research checkpoint may only change its own research record.");
            if (expectedSequence is 1) {
                // Anchors the chain to the exact commit the plan ref pointed to when the plan view
                // was read.
                if (parent.Sha != planView.Identity.CommitId)
                    throw new System.IO.InvalidDataException("The research checkpoint is not anchored to its exact frozen plan.");
                if (first.Record.Chapter is { } chapter) {
                    if (parents[1].Sha != chapter.Previous.CommitId)
                        throw new System.IO.InvalidDataException("The preceding chapter is not retained by its exact Git parent.");
                    // Recurses with the same chapters set and read context, so cycles and the 200
                    // limit are counted across the whole chapter chain.
                    chapter.ValidateSource(ReadResearch(repository, chapter.Previous, chapters, reads), first.Record.Plan);
                }
                // The returned view carries the tip record read at the start, not the sequence 1
                // record reached here.
                return new(identity, first);
            }
            expectedSequence--;
            expectedResponses = current.ResponsesUsed;
            commit = parent;
        }
    }

    /// <summary>
    /// Compares the System.Text.Json output of both chapters, so two null chapters are equal and a
    /// null chapter never equals a non-null one.
    /// </summary>
    private static bool SameChapter(TorlaVo.Specification.SpecificationCircuitChapter? left, TorlaVo.Specification.SpecificationCircuitChapter? right)
        => System.Text.Json.JsonSerializer.Serialize(left) == System.Text.Json.JsonSerializer.Serialize(right);

    private static TorlaVo.Specification.SpecificationResearchCheckpoint ReadResearchBlob(LibGit2Sharp.Commit commit, string path) {
        // Only the blob type and a 16 MiB cap are checked here, not the file mode.
        if (commit.Tree[path]?.Target is not LibGit2Sharp.Blob blob || blob.Size > 16_777_216)
            throw new System.IO.InvalidDataException("The research checkpoint is missing or too large.");
        return TorlaVo.Specification.SpecificationResearchCheckpoint.Read(BlobBytes(blob));
    }

    /// <summary>
    /// Reads only the metadata in each branch tip. Unlike ResearchCheckpoints, it does not validate
    /// lineage, plans or chapters, so it reports whatever the tip record holds.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TorlaVo.Specification.SpecificationResearchSummary> ResearchSummaries() {
        using var repository = OpenRepository();
        var names = ReferenceNames(repository, [ResearchPrefix]).Take(201).ToArray();
        if (names.Length > 200)
            throw new System.IO.InvalidDataException("Research checkpoint discovery exceeds its limit.");
        return names.Order(System.StringComparer.Ordinal).Select(name => {
            var text = name[ResearchPrefix.Length..];
            if (!System.Guid.TryParseExact(text, "N", out var id) || id == System.Guid.Empty || id.ToString("N") != text)
                throw new System.IO.InvalidDataException("A research reference has an invalid identity.");
            var identity = new TorlaVo.Specification.SpecificationResearchCheckpointIdentity(id, DirectTarget(repository, name));
            var commit = RequireCommit(repository, identity.CommitId);
            if (commit.Tree[ResearchPath(id)]?.Target is not LibGit2Sharp.Blob blob || blob.Size > 16_777_216)
                throw new System.IO.InvalidDataException("The research checkpoint is missing or too large.");
            // The strict UTF-8 decoder throws on invalid bytes instead of substituting replacement
            // characters.
            var metadata = TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Deserialize<ResearchMetadata>(new System.Text.UTF8Encoding(false, true).GetString(BlobBytes(blob)));
            return metadata.Summary(identity);
        }).ToArray();
    }
}
