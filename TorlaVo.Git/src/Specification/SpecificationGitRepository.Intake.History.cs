/*
 * Rebuilds and checks the stored history of a specification interview and the production files of
 * a frozen execution. ReadIntakeHistory starts at a checkpoint commit and follows first parents
 * back to the commit that began the conversation. It checks each saved record's size, canonical
 * bytes, identity, captured source and successor link, and collects the records newest first.
 * ReadProductionFiles reads an execution's production package index and reports the state of every
 * file it declares, comparing each blob with the recorded size and hash. Any inconsistency throws
 * InvalidDataException. An absent index, or a census no available control requires, yields an
 * empty list.
 */
using System;
using System.Linq;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository {
    /// <summary>
    /// The result is newest first, so history[0] is the checkpoint named by identity and the last
    /// entry has Sequence 1. The walk ends only at a Sequence 1 checkpoint, and the 128-entry cap
    /// stops a broken chain from running without bound.
    /// </summary>
    private System.Collections.Generic.List<TorlaVo.Specification.SpecificationIntakeCheckpointView> ReadIntakeHistory(LibGit2Sharp.Repository repository, TorlaVo.Specification.SpecificationIntakeCheckpointIdentity identity) {
        if (identity.ConversationId == System.Guid.Empty)
            throw new System.ArgumentException("A conversation identity is required.", nameof(identity));
        var history = new System.Collections.Generic.List<TorlaVo.Specification.SpecificationIntakeCheckpointView>();
        var commit = RequireCommit(repository, identity.CommitId);
        var path = IntakePath(identity.ConversationId);
        while (true) {
            // The record must be a plain non-executable blob of at most 1 MiB. A directory, link
            // or executable entry at the path is rejected the same way as a missing one.
            if (commit.Tree[path] is not { Mode: LibGit2Sharp.Mode.NonExecutableFile, Target: LibGit2Sharp.Blob blob } || blob.Size > 1_048_576)
                throw new System.IO.InvalidDataException("A saved conversation checkpoint is missing or too large.");
            var bytes = BlobBytes(blob);
            var checkpoint = TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Deserialize<TorlaVo.Specification.SpecificationIntakeCheckpoint>(System.Text.Encoding.UTF8.GetString(bytes));
            // Re-exporting the parsed checkpoint and comparing bytes rejects records that parse
            // but are spelled differently, so each stored record has exactly one accepted
            // encoding.
            if (!bytes.AsSpan().SequenceEqual(checkpoint.ExportBytes()))
                throw new System.IO.InvalidDataException("The saved interview record must use its canonical encoding.");
            var source = Read(commit);
            checkpoint.Validate(source);
            // The count is checked before Add, so at most 128 checkpoints are accepted.
            if (checkpoint.ConversationId != identity.ConversationId || history.Count >= 128)
                throw new System.IO.InvalidDataException("Invalid saved conversation identity or history length.");
            var current = new TorlaVo.Specification.SpecificationIntakeCheckpointView(new(identity.ConversationId, commit.Sha), checkpoint, source);
            // Because the walk runs backwards, the entry added last is the newer one. It checks
            // that the current, older checkpoint is its valid predecessor, with each checkpoint
            // judged against the source captured in its own commit.
            if (history.Count > 0) {
                var newer = history[^1];
                newer.Checkpoint.ValidateSuccessor(checkpoint, newer.Source, source);
            }
            history.Add(current);
            var parents = commit.Parents.ToArray();
            // Merge commits are always rejected. A later checkpoint needs exactly one parent,
            // while the first may also be a root commit with none.
            if (parents.Length > 1 || (checkpoint.Sequence > 1 && parents.Length is not 1))
                throw new System.IO.InvalidDataException("Saved conversation history must have linear checkpoint ancestry.");
            var previousTree = parents.FirstOrDefault()?.Tree;
            // With no parent, previousTree is null and the diff reports every file as added, so
            // the whole tree must lie under the record path or _prefix.
            using var changes = repository.Diff.Compare<LibGit2Sharp.TreeChanges>(previousTree, commit.Tree);
            // Paths are normalised to forward slashes before comparison, so the check does not
            // depend on the separator the diff reports.
            if (changes.Any(change => change.Path.Replace('\\', '/') != path && !change.Path.Replace('\\', '/').StartsWith(_prefix, System.StringComparison.Ordinal)))
                throw new System.IO.InvalidDataException("Saved conversations may only change their own record and captured specification source.");
            if (checkpoint.Sequence == 1) {
                // For the first checkpoint, the parent must not already hold this conversation's
                // record. If the parent already had specification source under _prefix, its root
                // package id must equal the new one.
                if (previousTree?[path] is not null || (previousTree?[_prefix.TrimEnd('/')] is not null && Read(parents[0]).Root.PackageId != source.Root.PackageId))
                    throw new System.IO.InvalidDataException("A new interview must retain its specification package and cannot replace earlier history.");
                break;
            }
            commit = parents[0];
        }
        // Empty request ids are skipped, so several checkpoints without a request may coexist. Two
        // checkpoints sharing a non-empty id, such as sequences 2 and 3 carrying the same request,
        // fail.
        var requestIds = history.Select(static view => view.Checkpoint.RequestId).Where(static id => id != System.Guid.Empty).ToArray();
        if (requestIds.Distinct().Count() != requestIds.Length)
            throw new System.IO.InvalidDataException("The saved interview reuses an earlier request identity.");
        return history;
    }

    /// <summary>
    /// The first element describes the index itself, and the rest follow index.Files in order.
    /// </summary>
    private static System.Collections.Generic.List<TorlaVo.Specification.SpecificationExecutionArtifact> ReadProductionFiles(LibGit2Sharp.Commit commit, string workflowId, TorlaVo.Core.Design.Artifacts.ArtifactHash inputHash, System.Collections.Generic.IReadOnlyList<TorlaVo.Specification.SpecificationExecutionArtifact> controls) {
        var indexPath = $"{ExecutionRoot.TrimEnd('/')}/{workflowId}/production-package-index.json";
        if (commit.Tree[indexPath] is null)
            return [];
        // The index is capped at 256 KiB, separately from the ExecutionArtifactLimit used for the
        // census and the payloads.
        var indexBlob = RequireExecutionBlob(commit, indexPath, 262_144);
        var index = TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Deserialize<TorlaVo.Specification.SpecificationProductionPackageIndex>(indexBlob.GetContentText(System.Text.Encoding.UTF8));
        index.Validate();
        if (index.WorkflowId != workflowId || index.RunInputHash != inputHash)
            throw new System.IO.InvalidDataException("The production inventory belongs to another frozen execution.");
        var censusPath = $"{index.DirectoryPath}/{index.Census.Path}";
        // SingleOrDefault throws if two controls share the census path. A matching control that is
        // not available leaves the census unchecked and the payloads unlisted.
        var censusIsRequired = controls.SingleOrDefault(file => file.Path == censusPath) is { IsAvailable: true };
        if (!censusIsRequired)
            return [];
        var census = RequireExecutionBlob(commit, censusPath, ExecutionArtifactLimit);
        // The census must match both the recorded size and the content hash before any payload is
        // listed.
        if (census.Size != index.Census.Size || TorlaVo.Core.Design.Artifacts.ArtifactHash.Compute(BlobBytes(census)) != index.Census.ContentHash)
            throw new System.IO.InvalidDataException("The production inventory no longer matches its recorded census.");
        var mutableFiles = new System.Collections.Generic.List<TorlaVo.Specification.SpecificationExecutionArtifact> { new("ProductionExport", indexPath, "Available", indexBlob.Id.Sha, indexBlob.Size) };
        foreach (var declared in index.Files) {
            var path = $"{index.DirectoryPath}/{declared.Path}";
            // Payload and control paths must be disjoint, and any overlap fails the whole read
            // rather than one entry.
            if (controls.Any(controlFile => controlFile.Path == path))
                throw new System.IO.InvalidDataException("A production payload cannot also be a stage control artifact.");
            var entry = commit.Tree[path];
            // Only a non-executable blob counts. A subdirectory or executable at the declared path
            // leaves blob null and is reported as an unsupported file type.
            var blob = entry is { Mode: LibGit2Sharp.Mode.NonExecutableFile, Target: LibGit2Sharp.Blob supported } ? supported : null;
            var status = "Available";
            if (entry is null)
                status = "Missing at this commit";
            else if (blob is null)
                status = "Unsupported file type";
            else if (blob.Size != declared.Size || blob.Size > ExecutionArtifactLimit || TorlaVo.Core.Design.Artifacts.ArtifactHash.Compute(BlobBytes(blob)) != declared.ContentHash)
                status = "Differs from package inventory";
            // Missing and unsupported entries are still listed, with no object id and size 0, so
            // callers see every declared file.
            mutableFiles.Add(new("ProductionExport", path, status, blob?.Id.Sha, blob?.Size ?? 0));
        }
        return mutableFiles;
    }
}
