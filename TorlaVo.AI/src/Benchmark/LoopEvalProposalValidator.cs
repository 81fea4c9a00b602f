using TorlaVo.AI.Quality.Orchestration;

namespace TorlaVo.AI.Benchmark;

/// <summary>
/// Whether a planner's agenda item is an executable proposal: an action with a deterministic
/// implementation and a target in that action's encoding (<see cref="RepairActionVocabulary.TargetEncodingHelp"/>),
/// parsed exactly as <see cref="RepairActionExecutor"/> parses it.
/// </summary>
public static class LoopEvalProposalValidator
{
    public static bool IsProposalValid(RepairAgendaItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        string target = item.Target ?? string.Empty;
        return item.Action switch
        {
            RepairAction.RegenerateSchematic or RepairAction.RegenerateBoard => true,
            RepairAction.RerouteNets => target.Split(',').Any(net => !string.IsNullOrWhiteSpace(net)),
            RepairAction.AddDecoupling => !string.IsNullOrWhiteSpace(target),
            RepairAction.InsertBlock => RepairActionExecutor.TryParseBlockRef(target, out _),
            RepairAction.SetZoneConnection => RepairActionExecutor.TryParseZoneTarget(target, out _, out _),
            RepairAction.BiasPlacement => RepairActionExecutor.TryParseBiasTarget(target, out _, out _),
            RepairAction.AdjustBoardSize => RepairActionExecutor.TryParseSize(target, out _, out _),
            _ => false,
        };
    }
}
