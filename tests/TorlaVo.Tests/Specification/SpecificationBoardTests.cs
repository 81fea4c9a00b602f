/*
 * Checks the board setup editor and the stackup comparison. The first test drives
 * SpecificationBoardSetupEditor through its text fields, its review flag and Build. The second
 * reads a written KiCad board with SpecificationCadStackup and compares it with an intended
 * stackup.
 */
using System.Text;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.Specification;

public class SpecificationBoardTests
{
    [Fact]
    public void The_board_editor_builds_a_reviewed_outline_and_reports_a_hole_off_the_board()
    {
        var snapshot = SpecificationStarters.Create(SpecificationStarters.Watch, new PackageId(Guid.Parse("0b5d7c1e-2f3a-4b6c-8d9e-0a1b2c3d4e5f")));
        var editor = new SpecificationBoardSetupEditor(snapshot)
        {
            Shape = "rectangle", Width = "50", Height = "30", Holes = "3, 3, 3.2", CopperLayers = "4", Thickness = "1.6"
        };

        Assert.True(editor.HasSketch);
        Assert.StartsWith("Outline preview", editor.Validation);
        // Four copper layers give the two outer layers, with In1.Cu and In2.Cu between them.
        Assert.Equal(["F.Cu", "In1.Cu", "In2.Cu", "B.Cu"], editor.LayerLabels);
        // Build refuses until Reviewed is set, so a definition is only built from an outline that
        // has been confirmed.
        Assert.Throws<InvalidOperationException>(() => editor.Build());
        editor.Reviewed = true;
        var definition = editor.Build();
        Assert.Equal(50m, definition.Outline.Width);
        Assert.Equal(4, definition.Stackup.CopperLayerCount);

        // Changing the hole's first value from 3 to 49 on an outline 50 wide takes the hole off
        // the board. The edit also clears Reviewed and the sketch, so Build needs a new review.
        editor.Holes = "49, 3, 3.2";
        Assert.False(editor.Reviewed);
        Assert.False(editor.HasSketch);
        Assert.Contains("hole", editor.Validation);
    }

    [Fact]
    public void A_written_board_stack_is_compared_with_the_intended_stackup()
    {
        const string board = """
            (kicad_pcb (version 20240108) (generator "pcbnew")
              (general (thickness 1.6))
              (layers (0 "F.Cu" signal) (31 "B.Cu" signal))
              (setup (stackup
                (layer "F.Cu" (type "copper") (thickness 0.035))
                (layer "dielectric 1" (type "core") (thickness 1.51) (material "FR4") (epsilon_r 4.5) (loss_tangent 0.02))
                (layer "B.Cu" (type "copper") (thickness 0.035))
                (copper_finish "ENIG") (dielectric_constraints no)))
            )
            """;
        var stack = SpecificationCadStackup.Read(Encoding.UTF8.GetBytes(board));
        Assert.True(stack.CanUse);
        Assert.Equal(2, stack.CopperCount);
        // The row of type "core" maps to DielectricCore, and the two copper rows give CopperCount
        // 2.
        Assert.Equal(["Copper", "DielectricCore", "Copper"], stack.Layers.Select(row => row.Value.Kind));

        var intent = new SpecificationBoardStackup("torlavo.specification.board-stackup.v1", 4, 1.6m, "FR4", "");
        var checks = SpecificationStackupComparison.Compare(intent, stack, StableDesignId.Parse("boardplan:11111111-2222-3333-4444-555555555555"));
        // The intent asks for 4 copper layers against the file's 2, so copper count differs, while
        // the intended thickness of 1.6 matches.
        Assert.Equal("Differs", checks.Single(check => check.Id == "stack-copper-count").Status);
        Assert.Equal("Matches", checks.Single(check => check.Id == "stack-board-thickness").Status);
    }
}
