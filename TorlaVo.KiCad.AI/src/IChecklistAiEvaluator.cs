using TorlaVo.KiCad.Core.Checklists;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Evaluates one checklist check with a model. A result that cannot be established comes back as
/// needs_information, never as a pass.
/// </summary>
public interface IChecklistAiEvaluator
{
    Task<CheckResult> EvaluateAsync(ChecklistAiRequest request, CancellationToken cancellationToken = default);
}
