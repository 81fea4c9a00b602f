/*
 * Stores each interview conversation of a workflow on its own branch under
 * refs/heads/spec-intake/{workflow}/, with one commit per checkpoint. Each commit holds the full
 * specification snapshot plus the checkpoint document. RetainIntake appends to that branch after
 * replay, expected-head and succession checks, and starts a new branch from the draft ref's commit
 * or from HEAD. The read methods rebuild a branch through ReadIntakeHistory, whose first entry is
 * used as the newest checkpoint. TryLeaseIntake offers a per-conversation exclusive lock file that
 * callers can hold around a write.
 */
using System.Globalization;
using LibGit2Sharp;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository
{
    private string IntakePrefix =>
        "refs/heads/spec-intake/" + _workflowId + "/";
    /// <summary>
    /// The N format gives 32 hex digits without hyphens, the same form used as the branch name
    /// suffix.
    /// </summary>
    private string IntakePath(Guid id) => $".torlavo/specification-intake/{_workflowId}/{id:N}.json";

    /// <summary>
    /// Serializes writers when two local MCP processes race to create the first checkpoint of a
    /// missing branch. The lock is local coordination state, never branch content.
    /// </summary>
    public FileStream? TryLeaseIntake(Guid conversationId)
    {
        if (conversationId == Guid.Empty)
            throw new ArgumentException("A conversation identity is required.", nameof(conversationId));
        using var repository = OpenRepository();
        // Lease files live under the repository's Git directory, grouped per workflow, so they are
        // outside any commit tree.
        var directory = Path.Combine(repository.Info.Path, "torlavo-intake-leases", _workflowId);
        Directory.CreateDirectory(directory);
        try
        {
            // With FileShare.None, a second open of the same lock fails with an IOException while
            // the first stream is alive, and that failure becomes null. The caller owns the
            // returned stream and releases the lease by disposing it; the file itself stays in
            // place.
            return new(Path.Combine(directory, conversationId.ToString("N") + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Publishes one exact source snapshot and its frozen question at an externally linearized boundary.
    /// No internal commit or ref update can occur between the caller's head preflight and this write.
    /// </summary>
    public SpecificationIntakeCheckpointView RetainIntake(SpecificationIntakeCheckpoint checkpoint,
        SpecificationSnapshot source, string? expectedCommit)
    {
        // The checkpoint is validated against the caller's snapshot and again against the snapshot
        // rebuilt from the exact bytes about to be committed.
        checkpoint.Validate(source);
        var files = CheckpointFiles(source);
        var immutableSource = SpecificationSnapshot.Open(files);
        checkpoint.Validate(immutableSource);
        using var repository = OpenRepository();
        var referenceName = IntakePrefix + checkpoint.ConversationId.ToString("N");
        // The new commit is built in the object database and only the ref moves, so the currently
        // checked-out branch of a working repository is refused.
        if (!_isBare && repository.Head.CanonicalName == referenceName)
            throw new InvalidOperationException(
                "Leave the saved conversation branch before writing another checkpoint.");
        var currentTarget = DirectTarget(repository, referenceName);
        var history = currentTarget is null
            ? [] : ReadIntakeHistory(repository, new(checkpoint.ConversationId, currentTarget));
        // A stored checkpoint with the same content hash counts as a retry and returns the stored
        // view when the source matches. Because this runs before the expected-head check, a retry
        // succeeds even after the branch has moved past it.
        if (history.FirstOrDefault(item => item.Checkpoint.ContentHash == checkpoint.ContentHash) is { } replay)
        {
            if (!replay.Source.HasSameContent(immutableSource))
                throw new InvalidOperationException(
                    "This saved interview operation has different source content.");
            return replay;
        }
        // For a new branch both values must be null; otherwise the caller must name the exact
        // current head.
        if (currentTarget != expectedCommit)
            throw new InvalidOperationException(
                "This conversation changed. Open its latest saved checkpoint before continuing.");
        if (history.Count == 0)
        {
            if (checkpoint.Sequence != 1)
                throw new InvalidDataException(
                    "A new saved conversation must start at its first boundary.");
        }
        else
        {
            checkpoint.ValidateSuccessor(history[0].Checkpoint, immutableSource, history[0].Source);
            // A request id seen before is accepted only if the newest checkpoint carries it too.
            // For example, ids A, B and then A again is rejected.
            if (history.Any(item => item.Checkpoint.RequestId == checkpoint.RequestId) &&
                history[0].Checkpoint.RequestId != checkpoint.RequestId)
                throw new InvalidDataException(
                    "A later conversation question cannot reuse an earlier request identity.");
        }

        // A new conversation branches from the draft ref's commit, or else from HEAD's tip. That
        // tip is null in an empty repository, which leads to a parentless commit.
        var parentSha = currentTarget is null
            ? DirectTarget(repository, DraftRef)
            : currentTarget;
        var parent = parentSha is null
            ? repository.Head.Tip : RequireCommit(repository, parentSha);
        // Only a new branch whose parent already holds the workflow folder is checked for a
        // matching package id, since later checkpoints take their parent from the branch itself.
        if (currentTarget is null &&
            parent?.Tree[_prefix.TrimEnd('/')] is not null &&
            Read(parent).Root.PackageId != immutableSource.Root.PackageId)
        {
            throw new InvalidDataException(
                "The interview source belongs to another specification package.");
        }
        var tree = parent is null
            ? new TreeDefinition() : TreeDefinition.From(parent.Tree);
        // Removing the whole workflow folder before adding the snapshot drops files missing from
        // the new snapshot, while other parent paths, including earlier intake files, carry over.
        tree.Remove(_prefix.TrimEnd('/'));
        foreach (var (path, bytes) in files)
        {
            using var stream = new MemoryStream(bytes, writable: false);
            tree.Add(_prefix + path, repository.ObjectDatabase.CreateBlob(stream), Mode.NonExecutableFile);
        }
        using (var messageStream = new MemoryStream(checkpoint.ExportBytes(), writable: false))
            tree.Add(IntakePath(checkpoint.ConversationId),
                repository.ObjectDatabase.CreateBlob(messageStream), Mode.NonExecutableFile);

        var signature = Signature(repository);
        // The checkpoint status becomes the commit message, kept verbatim because prettifyMessage
        // is false.
        var commit = repository.ObjectDatabase.CreateCommit(signature, signature,
            checkpoint.Status, repository.ObjectDatabase.CreateTree(tree),
            parent is null ? Array.Empty<Commit>() : [parent], prettifyMessage: false);
        // In git's update-ref stdin syntax, the last value is the expected old target, and ZeroOid
        // stands in when the branch did not exist.
        Publish(
            $"update {referenceName} {commit.Sha} {currentTarget ?? ZeroOid}\n");
        return new(new(checkpoint.ConversationId, commit.Sha), checkpoint, immutableSource);
    }

    public IReadOnlyList<SpecificationIntakeCheckpointView> IntakeCheckpoints()
    {
        using var repository = OpenRepository();
        // Taking 201 names is enough to detect more than 200 branches without listing them all.
        var references = ReferenceNames(repository, [IntakePrefix]).Take(201).ToArray();
        if (references.Length > 200)
            throw new InvalidDataException(
                "Saved conversation discovery exceeds its limit.");
        return references.Select(reference =>
        {
            var text = reference[IntakePrefix.Length..];
            // The round-trip comparison rejects any spelling other than lowercase N format, such
            // as uppercase hex that TryParseExact accepts.
            if (!Guid.TryParseExact(text, "N", out var id) || id == Guid.Empty || text != id.ToString("N"))
                throw new InvalidDataException(
                    "A saved conversation reference has an invalid identity.");
            // Each branch contributes only its newest checkpoint.
            return ReadIntakeHistory(repository,
                new(id, DirectTarget(repository, reference)))[0];
        }).ToArray();
    }

    /// <summary>Reads exactly one independent conversation without walking another branch.</summary>
    public SpecificationIntakeCheckpointView ReadIntake(SpecificationIntakeCheckpointIdentity identity)
    {
        using var repository = OpenRepository();
        return ReadIntakeHistory(repository, identity)[0];
    }

    /// <summary>Reads the newest durable cursor of every independent conversation.</summary>
    public IReadOnlyList<SpecificationIntakeSummary> IntakeSummaries()
    {
        using var repository = OpenRepository();
        // SavedAt is the committer time in UTC round-trip format, which is fixed width, so ordinal
        // descending order puts the most recently saved conversation first.
        return IntakeCheckpoints()
            .Select(view => new SpecificationIntakeSummary(view.Identity,
                view.Checkpoint.Message(), view.Checkpoint.Status, view.Source.Root.Revision,
                view.Checkpoint.Sequence,
                RequireCommit(repository, view.Identity.CommitId)
                .Committer.When.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)))
            .OrderByDescending(static value => value.SavedAt, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Reconstructs the exact frozen text and completed turns even after a later source edit.
    /// In-progress user turns remain private while their immutable source head is retained by Git.
    /// </summary>
    public SpecificationIntakeConversation ReadIntakeConversation(SpecificationIntakeCheckpointIdentity identity)
    {
        using var repository = OpenRepository();
        var history = ReadIntakeHistory(repository, identity);
        // The transcript starts from the oldest checkpoint's History and then adds the last two
        // messages of each complete checkpoint, oldest first. For example, three checkpoints with
        // two complete add four messages.
        var messages = new List<SpecificationConversationMessage>(history[^1].Checkpoint.History());
        foreach (var view in history.AsEnumerable().Reverse()
            .Where(static view => view.Checkpoint.IsComplete))
            messages.AddRange(view.Checkpoint.Messages().TakeLast(2));
        return new(history[0], messages);
    }

    /// <summary>Compares one exact durable checkpoint with the current frozen intake ref.</summary>
    public bool ContainsIntake(SpecificationIntakeCheckpoint checkpoint)
    {
        using var repository = OpenRepository();
        var target = DirectTarget(repository,
            IntakePrefix + checkpoint.ConversationId.ToString("N"));
        // True only when the conversation branch exists and some checkpoint on it has the same
        // content hash.
        return target is not null && ReadIntakeHistory(repository,
            new(checkpoint.ConversationId, target))
            .Any(view => view.Checkpoint.ContentHash == checkpoint.ContentHash);
    }

    /// <summary>Reads this client's exact durable branch head without a global status read.</summary>
    public SpecificationIntakeCheckpointView? LatestIntake(Guid conversationId)
    {
        if (conversationId == Guid.Empty)
            throw new ArgumentException("A conversation identity is required.", nameof(conversationId));
        using var repository = OpenRepository();
        var target = DirectTarget(repository, IntakePrefix + conversationId.ToString("N"));
        // Null means the conversation has no branch yet, and in that state RetainIntake expects a
        // null head.
        return target is null ? null : ReadIntakeHistory(repository,
            new(conversationId, target))[0];
    }
}
