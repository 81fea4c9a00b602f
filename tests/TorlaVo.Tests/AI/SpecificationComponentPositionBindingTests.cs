using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SpecificationComponentPositionBindingTests
{
    [Fact]
    public void Board_placement_needs_a_recorded_outline_while_earlier_stages_and_a_run_without_positions_pass()
    {
        var snapshot = SpecificationStarters.Create(SpecificationStarters.SmokeAlarm, new PackageId(Guid.NewGuid()));

        // The starter's outline is still a placeholder, so the positioning review is owed from board placement on.
        SpecificationComponentPositionBinding.RequireForStage(snapshot, WorkflowStage.SchematicGeneration);
        var refused = Assert.Throws<InvalidOperationException>(() =>
            SpecificationComponentPositionBinding.RequireForStage(snapshot, WorkflowStage.BoardPlacement));
        Assert.Contains("Record the board outline", refused.Message);
        Assert.Throws<InvalidOperationException>(() => SpecificationComponentPositionBinding.RequireForStage(snapshot, WorkflowStage.Routing));

        // No saved positions: the configuration gets no PLACE directive.
        var configuration = new DesignSpec();
        SpecificationComponentPositionBinding.Apply(snapshot, configuration);
        Assert.Empty(configuration.AdditionalRequirements);
    }
}
