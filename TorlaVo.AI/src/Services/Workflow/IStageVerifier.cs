using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Reports every check on this stage's own output as findings, reading the workflow's own
/// existing outputs.
/// </summary>
public interface IStageVerifier
{
    /// <summary>
    /// The stage whose output this verifier checks; it should match exactly one WorkflowStage.
    /// </summary>
    WorkflowStage Stage { get; }
    IReadOnlyList<ReviewFinding> Verify(DesignWorkflow workflow);
}
