namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>The repair a quality round can take.</summary>
public enum RepairAction
{
    /// <summary>
    /// Some actions match DesignDeltaKind values, but the two enums are separate and are not cast
    /// between each other.
    /// </summary>
    RegenerateSchematic,
    RegenerateBoard,
    RerouteNets,
    AdjustBoardSize,
    ReportOnly,
    AddDecoupling,
    InsertBlock,
    SetZoneConnection,
    BiasPlacement,
    /// <summary>The finding needs no repair; the planner keeps it as a note.</summary>
    NoAction
}
