using LibGit2Sharp;
using TorlaVo.Git;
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
            Assert.Throws<InvalidOperationException>(() => manager.CommitChangesExact(accepted, "edit", ["board.kicad_pcb"]));
            File.Delete(notes);
            var taskSha = manager.CommitChangesExact(accepted, "edit", ["board.kicad_pcb"]);
            Assert.Equal(taskSha, manager.HeadCommitSha);
            var diff = Assert.Single(manager.GetDiff(accepted));
            Assert.Equal(("board.kicad_pcb", GitChangeType.Modified, "base\n", "changed\n"),
                (diff.FilePath, diff.ChangeType, diff.OldContent, diff.NewContent));
            manager.AcceptTask(accepted);
            Assert.Equal(baseBranch, manager.CurrentBranch);
            Assert.Equal(taskSha, manager.HeadCommitSha);
            Assert.Null(git.GetBranchTipSha("ai/t1"));

            var rejected = manager.BeginTask("t2");
            File.WriteAllText(notes, "extra");
            File.WriteAllText(board, "rejected\n");
            manager.CommitChanges(rejected, "extra");
            Assert.Equal([GitChangeType.Modified, GitChangeType.Added],
                manager.GetDiff(rejected).OrderBy(entry => entry.FilePath).Select(entry => entry.ChangeType));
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
            Assert.Throws<InvalidOperationException>(() => manager.RollbackTask(task, taskSha, ["board.kicad_pcb"]));
            Assert.Equal("ai/t3", manager.CurrentBranch);

            File.WriteAllText(board, "base\n");
            manager.RollbackTask(task, taskSha, ["board.kicad_pcb"]);
            Assert.Equal(baseBranch, manager.CurrentBranch);
            Assert.Equal(baseSha, manager.HeadCommitSha);
            Assert.Null(git.GetBranchTipSha("ai/t3"));
            Assert.False(manager.HasWorkingChanges);
            manager.RollbackTask(task, taskSha, ["board.kicad_pcb"]);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
