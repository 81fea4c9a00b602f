/*
 * Runs AI task branches and the specification store against real Git repositories, created in
 * temporary folders and deleted afterwards. The branch tests start from one base commit and open a
 * task branch named "ai/" plus the task name. They commit on it, then accept, reject or roll it
 * back, and check the current branch, the head commit, the working files and that the task branch
 * is gone. The specification tests write a draft checkpoint and a frozen baseline to a bare
 * repository and read them back. They also move a specification to a second repository through an
 * exported transfer that is inspected before import.
 */
using LibGit2Sharp;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Git;
using TorlaVo.Git.Specification;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.Git;

public class GitTests
{
    [Fact]
    public void Ai_task_branch_is_begun_committed_diffed_accepted_and_rejected()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-git-").FullName;
        try
        {
            Repository.Init(dir);
            var board = Path.Combine(dir, "board.kicad_pcb");
            File.WriteAllText(board, "base\n");
            using var git = new GitService(dir);
            git.StageAll();
            // BeginTask records this base commit as the task's BaseCommitSha, and accept and
            // reject are measured against it.
            var baseSha = git.Commit("base");
            var manager = new AiTaskBranchManager(git);
            var baseBranch = manager.CurrentBranch;
            Assert.True(manager.CanBeginTask);

            var accepted = manager.BeginTask("t1");
            Assert.Equal("ai/t1", manager.CurrentBranch);
            Assert.Equal(baseSha, accepted.BaseCommitSha);
            File.WriteAllText(board, "changed\n");
            var notes = Path.Combine(dir, "notes.txt");
            File.WriteAllText(notes, "outside");
            // CommitChangesExact takes the list of paths allowed to change. The untracked
            // notes.txt lies outside that list, so the commit is refused until the file is
            // deleted.
            Assert.Throws<InvalidOperationException>(() => manager.CommitChangesExact(accepted, "edit", ["board.kicad_pcb"]));
            File.Delete(notes);
            var taskSha = manager.CommitChangesExact(accepted, "edit", ["board.kicad_pcb"]);
            Assert.Equal(taskSha, manager.HeadCommitSha);
            var diff = Assert.Single(manager.GetDiff(accepted));
            Assert.Equal(("board.kicad_pcb", GitChangeType.Modified, "base\n", "changed\n"),
                (diff.FilePath, diff.ChangeType, diff.OldContent, diff.NewContent));
            // Accepting returns to the base branch with its head at the task commit, and it
            // deletes the task branch.
            manager.AcceptTask(accepted);
            Assert.Equal(baseBranch, manager.CurrentBranch);
            Assert.Equal(taskSha, manager.HeadCommitSha);
            Assert.Null(git.GetBranchTipSha("ai/t1"));

            var rejected = manager.BeginTask("t2");
            File.WriteAllText(notes, "extra");
            File.WriteAllText(board, "rejected\n");
            // CommitChanges takes no path list, so the new notes.txt is committed along with the
            // board edit. The diff then has one modified entry and one added entry.
            manager.CommitChanges(rejected, "extra");
            Assert.Equal([GitChangeType.Modified, GitChangeType.Added],
                manager.GetDiff(rejected).OrderBy(entry => entry.FilePath).Select(entry => entry.ChangeType));
            // Rejecting leaves the base branch at the accepted commit and restores the working
            // files to it. The board text goes back to "changed", and notes.txt, which only the
            // rejected commit held, is removed.
            manager.RejectTask(rejected);
            Assert.Equal(baseBranch, manager.CurrentBranch);
            Assert.Equal(taskSha, manager.HeadCommitSha);
            Assert.Equal("changed\n", File.ReadAllText(board));
            Assert.False(File.Exists(notes));
            Assert.Null(git.GetBranchTipSha("ai/t2"));
            Assert.True(manager.CanBeginTask);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Ai_task_rollback_requires_restored_files_and_returns_to_the_exact_base()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-git-").FullName;
        try
        {
            Repository.Init(dir);
            var board = Path.Combine(dir, "board.kicad_pcb");
            File.WriteAllText(board, "base\n");
            using var git = new GitService(dir);
            git.StageAll();
            var baseSha = git.Commit("base");
            var manager = new AiTaskBranchManager(git);
            var baseBranch = manager.CurrentBranch;

            var task = manager.BeginTask("t3");
            File.WriteAllText(board, "changed\n");
            var taskSha = manager.CommitChangesExact(task, "edit", ["board.kicad_pcb"]);
            // Rollback is refused while the board still differs from its base text, and the task
            // branch stays current.
            Assert.Throws<InvalidOperationException>(() => manager.RollbackTask(task, taskSha, ["board.kicad_pcb"]));
            Assert.Equal("ai/t3", manager.CurrentBranch);

            File.WriteAllText(board, "base\n");
            // Once the listed file holds its base text again, rollback returns to the base branch
            // at the exact base commit. It deletes the task branch and leaves no working changes.
            manager.RollbackTask(task, taskSha, ["board.kicad_pcb"]);
            Assert.Equal(baseBranch, manager.CurrentBranch);
            Assert.Equal(baseSha, manager.HeadCommitSha);
            Assert.Null(git.GetBranchTipSha("ai/t3"));
            Assert.False(manager.HasWorkingChanges);
            // A second rollback of the same task completes without an exception.
            manager.RollbackTask(task, taskSha, ["board.kicad_pcb"]);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Rejecting_a_nested_ai_task_makes_its_parent_task_current_again()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-git-").FullName;
        try
        {
            Repository.Init(dir);
            File.WriteAllText(Path.Combine(dir, "board.kicad_pcb"), "base\n");
            using var git = new GitService(dir);
            git.StageAll();
            git.Commit("base");
            var manager = new AiTaskBranchManager(git);

            var parent = manager.BeginTask("outer");
            // The inner task starts while the outer one is current, so rejecting it must fall back
            // to ai/outer rather than to the base branch.
            var nested = manager.BeginTask("inner");
            manager.RejectTask(nested);
            Assert.Equal("ai/outer", manager.CurrentBranch);
            Assert.Equal(parent, manager.CurrentExecution);
            // Ending review of the rejected inner task leaves the parent current; only ending the
            // parent's own review clears it.
            manager.EndReviewExecution(nested);
            Assert.Equal(parent, manager.CurrentExecution);
            manager.EndReviewExecution(parent);
            Assert.Null(manager.CurrentExecution);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    private static SpecificationSnapshot WatchSpecification() =>
        SpecificationStarters.Create(SpecificationStarters.Watch, new PackageId(Guid.Parse("4f1c2a9e-8d3b-4c5e-9a7f-1b2c3d4e5f60")));

    [Fact]
    public void A_specification_baseline_is_written_and_read_back_from_a_bare_repository()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-spec-bare-").FullName;
        try
        {
            Repository.Init(dir, isBare: true);
            var snapshot = WatchSpecification();
            var writer = SpecificationGitRepository.OpenBare(dir, "watch", "Tester", "tester@example.com");
            var checkpoint = writer.Checkpoint(snapshot, null, Guid.NewGuid(), "Start the watch specification");
            Assert.Equal(checkpoint.CommitId, writer.GetDraftTip());
            // The market scope passed here holds "US" twice; the reader below expects it
            // deduplicated and ordered as ["EU/EEA", "US"].
            var frozen = writer.Freeze(checkpoint.CommitId, "first", ["US", "EU/EEA", "US"], Guid.NewGuid());
            // A second freeze under the same name is refused.
            Assert.Throws<InvalidOperationException>(() => writer.Freeze(checkpoint.CommitId, "first", ["US"], Guid.NewGuid()));

            var reader = SpecificationGitRepository.OpenBare(dir, "watch");
            // The reader opens without author details and finds the baseline by its name plus the
            // tag object id that Freeze returned.
            var baseline = reader.OpenBaseline("first", frozen.Identity.TagObjectId);
            Assert.Equal(frozen.Identity, baseline.Identity);
            Assert.Equal(checkpoint.CommitId, baseline.Identity.ContentCommit);
            Assert.Equal(["EU/EEA", "US"], baseline.Record.MarketScope);
            Assert.True(baseline.Snapshot.HasSameContent(snapshot));
            Assert.Equal(checkpoint.CommitId, Assert.Single(reader.FrozenHistory([baseline.Identity])).CommitId);
            var entry = Assert.Single(reader.Catalog(new SpecificationCatalogQuery(null, null, true, false)).Entries);
            Assert.Equal(("watch", "LTE-M smart watch", 1), (entry.WorkflowId, entry.ProductName, entry.BaselineCount));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void A_specification_transfer_is_exported_and_imported_into_another_repository()
    {
        var source = Directory.CreateTempSubdirectory("torlavo-spec-from-").FullName;
        var destination = Directory.CreateTempSubdirectory("torlavo-spec-to-").FullName;
        try
        {
            SpecificationGitRepository.Initialize(source);
            var snapshot = WatchSpecification();
            var checkpoint = new SpecificationGitRepository(source, "watch").Checkpoint(snapshot, null, Guid.NewGuid(), "Start");
            var archive = new SpecificationGitRepository(source, "watch").ExportTransfer();
            Assert.Equal(checkpoint.CommitId, archive.Manifest.DraftCommit);

            SpecificationGitRepository.Initialize(destination);
            var receiver = new SpecificationGitRepository(destination, "watch");
            // The hash of the inspected transfer becomes the reviewed value passed to
            // ImportTransfer, which ties the import to what was inspected.
            var reviewed = CanonicalDesignJson.ComputeHash(receiver.InspectTransfer(archive));
            // The tampered copy keeps every byte of the bundle except the last, whose lowest bit
            // is flipped.
            var tampered = archive with { Bundle = [.. archive.Bundle[..^1], (byte)(archive.Bundle[^1] ^ 1)] };
            Assert.ThrowsAny<InvalidDataException>(() => receiver.ImportTransfer(tampered, reviewed, null, Guid.NewGuid()));
            // After the refused import the destination still has no draft tip, so nothing from the
            // tampered bundle was kept.
            Assert.Null(receiver.GetDraftTip());

            var operation = Guid.NewGuid();
            var result = receiver.ImportTransfer(archive, reviewed, null, operation);
            Assert.Equal(checkpoint.CommitId, result.Checkpoint.CommitId);
            Assert.Equal(checkpoint.CommitId, receiver.GetDraftTip());
            Assert.Equal(snapshot.RevisionHash, receiver.Read(checkpoint.CommitId).RevisionHash);
            // Repeating the import with the same operation id must return a result that serializes
            // identically to the first.
            Assert.Equal(CanonicalDesignJson.Serialize(result),
                CanonicalDesignJson.Serialize(receiver.ImportTransfer(archive, reviewed, null, operation)));
        }
        finally
        {
            Directory.Delete(source, recursive: true);
            Directory.Delete(destination, recursive: true);
        }
    }
}
