/*
 * Stages a run's outputs in a fresh git repository created with LibGit2Sharp and checks the index
 * afterwards. Staging the board also stages the run's saved workflow file under
 * .torlavo/design-workflows/run1 but leaves an unrelated file unstaged. A path outside the working
 * tree and a path that does not exist are refused with different exceptions.
 */
using LibGit2Sharp;
using TorlaVo.AI.Specification;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SpecificationExecutionWorkspaceTests
{
    [Fact]
    public void A_stage_stages_its_outputs_with_the_saved_workflow_and_refuses_a_file_outside_the_working_tree()
    {
        var root = Directory.CreateTempSubdirectory("torlavo-run-").FullName;
        var outside = Path.Combine(Path.GetTempPath(), "torlavo-outside-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            Repository.Init(root);
            var workflowDirectory = Directory.CreateDirectory(Path.Combine(root, ".torlavo", "design-workflows", "run1")).FullName;
            File.WriteAllText(Path.Combine(workflowDirectory, "design-spec.json"), "{}");
            var board = Path.Combine(root, "run1.kicad_pcb");
            File.WriteAllText(board, "(kicad_pcb)");
            File.WriteAllText(Path.Combine(root, "untouched.txt"), "not an output");
            File.WriteAllText(outside, "elsewhere");

            SpecificationExecutionWorkspace.StageOutputs(root, "run1", [board]);

            // Index paths are sorted ordinally so the check does not depend on the order the
            // entries come back in.
            using (var repository = new Repository(root))
                Assert.Equal(
                    [".torlavo/design-workflows/run1/design-spec.json", "run1.kicad_pcb"],
                    repository.Index.Select(entry => entry.Path).Order(StringComparer.Ordinal).ToArray());
            Assert.Throws<InvalidOperationException>(() => SpecificationExecutionWorkspace.StageOutputs(root, "run1", [outside]));
            Assert.Throws<FileNotFoundException>(() => SpecificationExecutionWorkspace.StageOutputs(root, "run1", ["missing.kicad_pcb"]));
        }
        finally
        {
            File.Delete(outside);
            Directory.Delete(root, recursive: true);
        }
    }
}
