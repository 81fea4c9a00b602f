using TorlaVo.Core.Power.Selection;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>The demo's hierarchical sheets (with the materialization warnings ahead of the generator's) and the regulator selection they were built from.</summary>
public sealed record DemoHierarchyResult(
    HierarchyGenerationResult Hierarchy,
    RegulatorSelectionReport Selection);
